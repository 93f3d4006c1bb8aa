// Stand-in for UnityEngine.Networking: network ids given to each live NetworkIdentity, and a
// writer and reader over real bytes. The host is server and only client, so every object is found
// locally.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public readonly uint Value;
        public NetworkInstanceId(uint value) { Value = value; }
        public override string ToString() => Value.ToString();
    }

    public class NetworkIdentity : MonoBehaviour
    {
        static uint lastId;
        internal static readonly Dictionary<uint, GameObject> live = new Dictionary<uint, GameObject>();
        public NetworkInstanceId netId;
        public bool hasAuthority = true;

        void Awake()
        {
            netId = new NetworkInstanceId(++lastId);
            live[netId.Value] = gameObject;
        }

        void OnDestroy() => live.Remove(netId.Value);
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        public void Write(NetworkInstanceId id) => new BinaryWriter(stream).Write(id.Value);
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] data) { reader = new BinaryReader(new MemoryStream(data)); }
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
    }
}

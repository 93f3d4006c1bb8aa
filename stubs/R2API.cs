// Stand-in for R2API, the modding API: the language token table, prefab copies, the content the
// mod adds (which the host reads to spawn the survivor) and NetworkingAPI, which here delivers a
// message back to this machine through its bytes, as a host that is also the only client gets it.
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class LanguageAPI
    {
        internal static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        public static void Add(string key, string value) => tokens[key] = value;
    }

    public static class PrefabAPI
    {
        static GameObject holder;

        /// <summary>A copy kept under an inactive holder, so that nothing on it wakes or runs until it is instantiated.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder)
            {
                holder = new GameObject("Prefabs");
                holder.SetActive(false);
            }
            var copy = UnityEngine.Object.Instantiate(g, holder.transform, false);
            copy.name = nameToSet;
            return copy;
        }
    }

    public static class ContentAddition
    {
        /// <summary>Stand-in only: what the host finds the survivors in.</summary>
        public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        static readonly List<object> content = new List<object>();

        public static bool AddBody(GameObject bodyPrefab) { content.Add(bodyPrefab); return true; }
        public static bool AddSurvivorDef(SurvivorDef survivorDef) { survivorDefs.Add(survivorDef); return true; }
        public static bool AddSkillDef(SkillDef skillDef) { content.Add(skillDef); return true; }
        public static bool AddSkillFamily(SkillFamily skillFamily) { content.Add(skillFamily); return true; }
    }
}

namespace R2API.Networking
{
    using R2API.Networking.Interfaces;

    public enum NetworkDestination { Clients = 1 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> messageTypes = new HashSet<Type>();
        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => messageTypes.Add(typeof(TMessage));
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        /// <summary>Written to bytes, read into a new message of the registered type, and received.</summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            if (!NetworkingAPI.messageTypes.Contains(message.GetType()))
            {
                Debug.LogError("[NetworkingAPI] " + message.GetType().Name + " is not a registered message type");
                return;
            }
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var received = (INetMessage)Activator.CreateInstance(message.GetType());
            received.Deserialize(new NetworkReader(writer.ToArray()));
            received.OnReceived();
        }
    }
}

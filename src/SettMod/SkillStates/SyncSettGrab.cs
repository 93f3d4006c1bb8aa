/*
 * Two network messages: one carries a grabber id and a target id, the other only a target id. On
 * receipt each message resolves its ids to local objects with Util.FindNetworkObject. The grab
 * message passes both objects to SettGrabController.Apply. The release message calls Release on
 * the SettGrabController found on the target.
 */
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SettMod.SkillStates
{
    public class SyncSettGrab : INetMessage, ISerializableObject
    {
        NetworkInstanceId grabberId;
        NetworkInstanceId targetId;

        /// <summary>
        /// The empty constructor lets the receiving side create an instance for Deserialize to
        /// fill.
        /// </summary>
        public SyncSettGrab()
        {
        }

        public SyncSettGrab(NetworkInstanceId grabberId, NetworkInstanceId targetId)
        {
            this.grabberId = grabberId;
            this.targetId = targetId;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(grabberId);
            writer.Write(targetId);
        }

        public void Deserialize(NetworkReader reader)
        {
            // Reads must follow the order Serialize wrote: grabber first, then target.
            grabberId = reader.ReadNetworkId();
            targetId = reader.ReadNetworkId();
        }

        public void OnReceived()
        {
            GameObject grabberObject = Util.FindNetworkObject(grabberId);
            GameObject targetObject = Util.FindNetworkObject(targetId);
            // Either object may be null if its id isn't found on this peer; both are passed on
            // unchecked.
            SettGrabController.Apply(grabberObject, targetObject);
        }
    }

    public class SyncSettRelease : INetMessage, ISerializableObject
    {
        NetworkInstanceId targetId;

        public SyncSettRelease()
        {
        }

        public SyncSettRelease(NetworkInstanceId targetId)
        {
            this.targetId = targetId;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(targetId);
        }

        public void Deserialize(NetworkReader reader)
        {
            targetId = reader.ReadNetworkId();
        }

        public void OnReceived()
        {
            GameObject targetObject = Util.FindNetworkObject(targetId);
            // Nothing happens if the target isn't found here or has no SettGrabController.
            if (!targetObject) return;

            SettGrabController controller = targetObject.GetComponent<SettGrabController>();
            if (controller) controller.Release();
        }
    }
}

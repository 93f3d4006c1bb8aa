using RoR2;
using UnityEngine;

namespace SettMod.SkillStates
{
    /// <summary>
    /// Sits on a grabbed target and holds it at the grabber's right hand every frame until released.
    /// Applied and released on every machine through SyncSettGrab and SyncSettRelease.
    /// </summary>
    public class SettGrabController : MonoBehaviour
    {
        private Transform hand;

        public static SettGrabController Apply(GameObject grabber, GameObject target)
        {
            if (!grabber || !target) return null;
            SettGrabController controller = target.GetComponent<SettGrabController>();
            if (!controller) controller = target.AddComponent<SettGrabController>();
            Transform model = grabber.GetComponent<ModelLocator>().modelTransform;
            controller.hand = model.GetComponent<ChildLocator>().FindChild("R_Hand");
            return controller;
        }

        public void Release()
        {
            // Destroy waits for the end of the frame, so the hand is dropped now to stop the hold at once.
            hand = null;
            Destroy(this);
        }

        private void LateUpdate()
        {
            if (hand) transform.position = hand.position;
        }
    }
}

using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SettMod.SkillStates
{
    /// <summary>
    /// Grabs the nearest living enemy in reach and leaps with it along the aim. A ground indicator
    /// marks the landing point and closes as the leap goes on. Grab and release reach every machine
    /// through SyncSettGrab and SyncSettRelease.
    /// </summary>
    public class ShowStopper : BaseState
    {
        public const float grabRadius = 8f;
        public const float leapDistance = 12f;
        public const float leapDuration = 1f;
        public const float indicatorRadius = 6f;

        private CharacterBody target;
        private SettGroundIndicator indicator;
        private Vector3 leapDirection;

        public override void OnEnter()
        {
            base.OnEnter();
            target = FindTarget();
            // Nothing in reach: the skill ends at once and nothing is sent.
            if (!target)
            {
                outer.SetNextStateToMain();
                return;
            }
            new SyncSettGrab(GetComponent<NetworkIdentity>().netId, target.GetComponent<NetworkIdentity>().netId).Send(NetworkDestination.Clients);

            leapDirection = GetAimRay().direction;
            Vector3 landing = transform.position + leapDirection * leapDistance;
            indicator = SettGroundIndicator.Create(indicatorRadius);
            // The landing point is the ground below the end of the leap, found as the indicator probes it.
            if (Physics.Raycast(landing + Vector3.up * SettGroundIndicator.probeHeight, Vector3.down, out RaycastHit hit, SettGroundIndicator.probeDepth, LayerIndex.world.mask)) indicator.SetGround(hit.point, hit.normal);
            else indicator.SetGround(landing, Vector3.up);
        }

        private CharacterBody FindTarget()
        {
            CharacterBody nearest = null;
            float nearestDistance = grabRadius;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body == characterBody || body.teamComponent.teamIndex == characterBody.teamComponent.teamIndex || !body.healthComponent.alive) continue;
                float distance = Vector3.Distance(body.transform.position, transform.position);
                if (distance <= nearestDistance)
                {
                    nearest = body;
                    nearestDistance = distance;
                }
            }
            return nearest;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!target) return;
            // The last step is cut at the leap's end, so the leap covers its distance and no more.
            float step = Mathf.Min(fixedAge, leapDuration) - Mathf.Min(fixedAge - Time.fixedDeltaTime, leapDuration);
            characterMotor.rootMotion += leapDirection * (leapDistance / leapDuration * step);
            if (indicator) indicator.SetClosing(1f - fixedAge / leapDuration);
            if (isAuthority && fixedAge >= leapDuration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Landing, or being cut short, lets the target go and clears the marker.
            if (target) new SyncSettRelease(target.GetComponent<NetworkIdentity>().netId).Send(NetworkDestination.Clients);
            if (indicator) Destroy(indicator.gameObject);
            base.OnExit();
        }
    }
}

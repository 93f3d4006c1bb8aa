using EntityStates;
using RoR2;
using SettMod.Modules;
using UnityEngine;

namespace SettMod.SkillStates.Emotes
{
    /// <summary>
    /// An emote on the body's state machine. Subclasses set the animation, sound and duration before
    /// calling OnEnter. It turns the camera to SettCameraParams.EMOTE until it ends, after its
    /// duration or as soon as the player moves or jumps.
    /// </summary>
    public class BaseEmote : BaseState
    {
        public string animString;
        public string soundString;
        public float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayAnimation("FullBody, Override", animString);
            if (!string.IsNullOrEmpty(soundString)) Util.PlaySound(soundString, gameObject);
            SetCamera(SettCameraParams.EMOTE);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            bool moved = inputBank.moveVector != Vector3.zero || inputBank.jump.down;
            if (isAuthority && (moved || fixedAge >= duration)) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            SetCamera(SettCameraParams.DEFAULT);
            base.OnExit();
        }

        // Anything may cut an emote short, a skill or another emote.
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        private void SetCamera(SettCameraParams cameraParams)
        {
            if (cameraTargetParams) cameraTargetParams.cameraParams = SettSurvivor.cameraParams[(int)cameraParams];
        }
    }
}

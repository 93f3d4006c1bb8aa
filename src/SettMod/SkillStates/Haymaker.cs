using EntityStates;
using SettMod.Modules;
using UnityEngine;

namespace SettMod.SkillStates
{
    /// <summary>
    /// Charges while the secondary skill is held: energy gathers in the right hand and a gold aura
    /// lights the body, brighter with full grit. Letting go, or a full charge, throws the punch and
    /// spends all grit.
    /// </summary>
    public class Haymaker : BaseState
    {
        public const float maxChargeTime = 1.5f;
        public const float releaseDuration = 0.3f;
        public const float fullGritIntensity = 2.5f;

        private GritComponent gritComponent;
        private SettHandEnergy handEnergy;
        private SettGoldAura goldAura;
        private bool fullGrit;
        private bool released;
        private float releaseAge;

        public override void OnEnter()
        {
            base.OnEnter();
            gritComponent = GetComponent<GritComponent>();
            // Read once: grit taken while charging does not turn the punch into a full-grit one.
            fullGrit = gritComponent && gritComponent.IsFull();
            handEnergy = SettHandEnergy.Create(FindModelChild("R_Hand"));
            goldAura = SettGoldAura.Create(characterBody, fullGrit);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!released)
            {
                float charge = Mathf.Clamp01(fixedAge / maxChargeTime);
                if (handEnergy) handEnergy.SetCharge(charge);
                if (goldAura) goldAura.SetIntensity(charge * (fullGrit ? fullGritIntensity : 1f));
                if (!inputBank.skill2.down || charge >= 1f)
                {
                    released = true;
                    releaseAge = fixedAge;
                    if (handEnergy) handEnergy.Release(fullGrit);
                    if (gritComponent) gritComponent.SpendAll();
                }
            }
            else if (isAuthority && fixedAge >= releaseAge + releaseDuration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (handEnergy) handEnergy.Stop();
            if (goldAura) goldAura.Stop();
            base.OnExit();
        }
    }
}

using BepInEx;
using R2API.Networking;
using RoR2.UI;
using SettMod.Modules;
using SettMod.SkillStates;
using SettMod.UI;

namespace SettMod
{
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class SettPlugin : BaseUnityPlugin
    {
        public const string MODUID = "com.SettMod.Sett";
        public const string MODNAME = "SettMod";
        public const string MODVERSION = "1.0.0";

        private void Awake()
        {
            Modules.Config.ReadConfig(Config);
            NetworkingAPI.RegisterMessageType<SyncSettGrab>();
            NetworkingAPI.RegisterMessageType<SyncSettRelease>();
            SettTokens.AddTokens();
            SettSurvivor.CreateSurvivor();
            HUD.onHudTargetChangedGlobal += OnHudTargetChanged;
        }

        /// <summary>
        /// The HUD's one grit gauge shows a target that has grit, and is made the first time one is
        /// targeted; for any other target it is hidden.
        /// </summary>
        private static void OnHudTargetChanged(HUD hud)
        {
            GritComponent grit = hud.targetBodyObject ? hud.targetBodyObject.GetComponent<GritComponent>() : null;
            GritGauge gauge = hud.healthBar ? hud.healthBar.GetComponentInChildren<GritGauge>(true) : null;
            if (!gauge && grit) gauge = GritGauge.Create(hud);
            if (!gauge) return;
            gauge.source = grit;
            gauge.gameObject.SetActive(grit);
        }
    }
}

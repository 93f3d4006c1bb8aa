using RoR2;
using UnityEngine;

namespace SettMod.Modules
{
    internal static class Assets
    {
        /// <summary>The game's standard shader, for materials made without a template.</summary>
        internal static Shader hotpoo = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
    }
}

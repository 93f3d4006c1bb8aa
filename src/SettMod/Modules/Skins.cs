/*
 * Turns a SkinDefInfo into a new SkinDef by copying each field across one to one; CreateSkins uses
 * it to build the default skin.
 */
using RoR2;
using UnityEngine;

namespace SettMod.Modules
{
    internal static class Skins
    {
        /// <summary>
        /// Fields left unset stay null and reach the SkinDef as null.
        /// </summary>
        internal class SkinDefInfo
        {
            internal SkinDef[] BaseSkins;
            internal Sprite Icon;
            internal string NameToken;
            internal UnlockableDef UnlockableDef;
            internal GameObject RootObject;
            internal CharacterModel.RendererInfo[] RendererInfos;
            internal SkinDef.MeshReplacement[] MeshReplacements;
            internal SkinDef.GameObjectActivation[] GameObjectActivations;
            internal SkinDef.ProjectileGhostReplacement[] ProjectileGhostReplacements;
            internal SkinDef.MinionSkinReplacement[] MinionSkinReplacements;
            internal string Name;
        }

        /// <summary>
        /// Does no checking or defaulting; what the caller supplies is exactly what the skin gets.
        /// </summary>
        internal static SkinDef CreateSkinDef(SkinDefInfo info)
        {
            SkinDef skinDef = ScriptableObject.CreateInstance<SkinDef>();
            skinDef.name = info.Name;
            skinDef.nameToken = info.NameToken;
            skinDef.icon = info.Icon;
            skinDef.unlockableDef = info.UnlockableDef;
            skinDef.rootObject = info.RootObject;
            skinDef.baseSkins = info.BaseSkins;
            skinDef.rendererInfos = info.RendererInfos;
            skinDef.meshReplacements = info.MeshReplacements;
            skinDef.gameObjectActivations = info.GameObjectActivations;
            skinDef.projectileGhostReplacements = info.ProjectileGhostReplacements;
            skinDef.minionSkinReplacements = info.MinionSkinReplacements;
            return skinDef;
        }
    }
}

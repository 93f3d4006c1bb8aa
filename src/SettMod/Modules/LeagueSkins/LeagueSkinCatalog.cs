/*
 * Holds a static table of Sett skin definitions. One helper derives every folder, file name, name
 * token and icon from a two-digit skin number. Each entry gives a display name, a default texture,
 * optional per-part texture overrides and the mesh parts to hide. The shared emote props are
 * hidden in every skin.
 */
using System.Collections.Generic;

namespace SettMod.Modules.LeagueSkins
{
    internal static class LeagueSkinCatalog
    {
        /// <summary>
        /// Must stay declared above definitions: static fields initialize in text order, and Skin
        /// copies this array while building definitions.
        /// </summary>
        private static readonly string[] EmoteProps = new string[] { "Joke", "Wolverine" };

        private static LeagueSkinDefinition Skin(int id, string displayName, string defaultTexture, Dictionary<string, string> partTextures, params string[] hiddenParts)
        {
            // Pads to two digits, so 5 would give "05". Skin 38 yields folder "Skin38", mesh
            // "sett_skin38.skn", skeleton "sett_skin38.skl", token "SETT_SKIN38_NAME" and icon
            // "settloadscreen_38.tex".
            string skinId = id.ToString("00");
            List<string> hidden = new List<string>(EmoteProps);
            hidden.AddRange(hiddenParts);
            return new LeagueSkinDefinition
            {
                folder = "Skin" + skinId,
                meshFile = "sett_skin" + skinId + ".skn",
                skeletonFile = "sett_skin" + skinId + ".skl",
                nameToken = "SETT_SKIN" + skinId + "_NAME",
                displayName = displayName,
                iconTexture = "settloadscreen_" + skinId + ".tex",
                defaultTexture = defaultTexture,
                partTextures = partTextures ?? new Dictionary<string, string>(),
                hiddenParts = hidden.ToArray()
            };
        }

        /// <summary>
        /// Six skins, each hiding the emote props followed by its own extra parts.
        /// </summary>
        internal static readonly LeagueSkinDefinition[] definitions = new LeagueSkinDefinition[]
        {
            Skin(38, "Spirit Blossom",
                "sett_skin38_tx_cm.tex",
                new Dictionary<string, string> { { "Hair_Beads_Wisps", "sett_skin38_beadshairwisps_tx_cm.tex" }, { "Hand_Beads", "sett_skin38_beadshairwisps_tx_cm.tex" }, { "Wisps_Base", "sett_skin38_beadshairwisps_tx_cm.tex" } },
                "Arms_Kanmei", "Arms_Akana", "Wisps_Ult", "VFX_Badger", "Barbell", "Badger_Akana", "Badger_Kanmei"),
            Skin(45, "Soul Fighter", "sett_skin45_tx_cm.tex", null, "TV", "FX_Hand", "FX_Claws", "FX1", "FX2"),
            Skin(56, "HEARTSTEEL", "sett_skin56_tx_cm.tex", null, "Cat", "Robot"),
            Skin(66, "Radiant Serpent",
                "sett_skin66_base_tx_cm.tex",
                new Dictionary<string, string> { { "SnakeBase", "sett_skin66_snake_tx_cm.tex" } },
                "Dark", "SnakeDark", "Gold", "Emblem", "SnakeW", "Envelopes"),
            Skin(67, "Spirit Blossom Springs", "sett_skin67_tx_cm.tex", null, "Steam", "Cloud"),
            Skin(76, "HEARTSTEEL: Live My Life", "sett_skin76_tx_cm.tex", null, "Recall_Shirt", "Recall_Props", "Hairw", "Recall_Body", "Recall_Net", "Tear")
        };
    }
}

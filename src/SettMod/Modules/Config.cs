using BepInEx.Configuration;
using UnityEngine;

namespace SettMod.Modules
{
    /// <summary>
    /// The emote keys, read from the plugin's config file at start. A key changed in the file takes
    /// effect at the next start.
    /// </summary>
    internal static class Config
    {
        internal static ConfigEntry<KeyCode> tauntKeybind;
        internal static ConfigEntry<KeyCode> jokeKeybind;
        internal static ConfigEntry<KeyCode> laughKeybind;
        internal static ConfigEntry<KeyCode> danceKeybind;

        internal static void ReadConfig(ConfigFile config)
        {
            tauntKeybind = config.Bind("Emotes", "Taunt", KeyCode.Alpha1, "Key that plays the Taunt emote");
            jokeKeybind = config.Bind("Emotes", "Joke", KeyCode.Alpha2, "Key that plays the Joke emote");
            laughKeybind = config.Bind("Emotes", "Laugh", KeyCode.Alpha3, "Key that plays the Laugh emote");
            danceKeybind = config.Bind("Emotes", "Dance", KeyCode.Alpha4, "Key that plays the Dance emote");
        }
    }
}

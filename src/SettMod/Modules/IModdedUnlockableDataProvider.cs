/*
 * Declares a read-only contract for an unlockable and its linked achievement: name and description
 * tokens, identifiers including a prerequisite, a sprite, and two text callbacks.
 */
using RoR2;
using System;
using UnityEngine;

namespace SettMod.Modules
{
    internal interface IModdedUnlockableDataProvider
    {
        string AchievementDescToken { get; }
        string AchievementIdentifier { get; }
        string AchievementNameToken { get; }
        /// <summary>
        /// Delegates rather than plain strings, so the text is produced whenever the callback is
        /// invoked.
        /// </summary>
        Func<string> GetHowToUnlock { get; }
        Func<string> GetUnlocked { get; }
        string PrerequisiteUnlockableIdentifier { get; }
        Sprite Sprite { get; }
        string UnlockableIdentifier { get; }
        string UnlockableNameToken { get; }
    }
}

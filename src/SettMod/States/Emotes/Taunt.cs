/*
 * Four emote states that each pick an animation name, a duration and, except Dance, a sound name,
 * then call base.OnEnter, so these values are set before the inherited entry code runs.
 */
using EntityStates;
using RoR2;
using SettMod.SkillStates.Emotes;
using RoR2.CameraModes;
using UnityEngine;
using SettMod.Modules;

namespace SettMod.States.Emotes
{
    public class Dance : BaseEmote
    {
        /// <summary>
        /// Left false, Dance plays "Dance"; true switches it to "DanceSpam". SettMain creates Dance
        /// without setting it.
        /// </summary>
        public bool spam = false;
        public override void OnEnter()
        {
            if (spam)
            {
                animString = "DanceSpam";
            }
            else
            {
                animString = "Dance";
            }
            // float.MaxValue gives Dance no fixed end, as with Joke.
            duration = float.MaxValue;
            base.OnEnter();
        }
    }
    public class Joke : BaseEmote
    {
        public override void OnEnter()
        {
            animString = "Joke";
            // No length is known for the Joke animation, so like Dance it runs until the player
            // moves or jumps.
            duration = float.MaxValue;
            soundString = "SettJoke";
            base.OnEnter();
        }
    }
    public class Laugh : BaseEmote
    {
        public override void OnEnter()
        {
            animString = "Laugh";
            // A fixed length in seconds, unlike Dance and Joke.
            duration = 3.667f;
            soundString = "SettLaugh";
            base.OnEnter();
        }
    }
    public class Taunt : BaseEmote
    {
        public override void OnEnter()
        {
            animString = "Taunt";
            duration = 6.417f;
            soundString = "SettTaunt";
            base.OnEnter();
        }
    }
}

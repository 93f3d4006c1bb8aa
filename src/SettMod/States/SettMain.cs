using System.Linq;
using EntityStates;
using RoR2;
using SettMod.Modules;
using UnityEngine;

namespace SettMod.States
{
    public class SettMain : GenericCharacterMain
    {
        public LocalUser localUser;
        public override void OnEnter()
        {
            base.OnEnter();
            // Only the first local user is read. Its UI focus is what stops the emote hotkeys. A
            // dedicated server has none, and there no emote key is read.
            localUser = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault();
        }

        public override void Update()
        {
            base.Update();
            // Emotes start only on the authority, only on the ground, only with a local user, and
            // never while a UI element has focus, so typing in chat cannot trigger them.
            if (base.isAuthority && base.characterMotor.isGrounded && localUser != null && !localUser.isUIFocused)
            {
                // Only one emote can start per frame. The keys are checked in the order taunt,
                // joke, laugh, dance, and the first one pressed wins.
                if (Input.GetKeyDown(Config.tauntKeybind.Value))
                {
                    outer.SetInterruptState(new Emotes.Taunt(), InterruptPriority.Any);
                    return;
                }
                else if (Input.GetKeyDown(Config.jokeKeybind.Value))
                {
                    outer.SetInterruptState(new Emotes.Joke(), InterruptPriority.Any);
                    return;
                }
                else if (Input.GetKeyDown(Config.laughKeybind.Value))
                {
                    outer.SetInterruptState(new Emotes.Laugh(), InterruptPriority.Any);
                    return;
                }
                else if (Input.GetKeyDown(Config.danceKeybind.Value))
                {
                    outer.SetInterruptState(new Emotes.Dance(), InterruptPriority.Any);
                    return;
                }
            }
        }
    }
}

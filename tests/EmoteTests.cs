/*
 * Drives a started host with console commands and frame steps, then reads the "Body" state machine
 * to check which emote runs and what it changes on the model, the sounds and the camera. Each test
 * starts its own host in a using block. Settings that live outside the host are put back in
 * finally blocks: chat focus, the local user list and console output. Press queues every key
 * before it advances any frames, so keys given together are seen on the same frame.
 */
using System;
using System.IO;
using EntityStates;
using RoR2;
using SettMod.States;
using SettMod.States.Emotes;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class EmoteTests
{
    /// <summary>
    /// The state machine is looked up again on every call, so the result shows the state after the
    /// latest frame steps.
    /// </summary>
    static EntityState Body(Host host) => EntityStateMachine.FindByCustomName(host.sett, "Body").state;

    static void Press(Host host, params string[] keys)
    {
        foreach (string key in keys) host.Run("key " + key);
        // The key is read on the next frame and the emote takes over on the one after.
        host.Frames(2);
    }

    [Fact]
    public void Taunt_plays_with_its_sound_and_camera_and_ends_after_its_duration()
    {
        using Host host = Hosts.Start();
        Press(host, "Alpha1");
        Assert.IsType<Taunt>(Body(host));
        Assert.Equal("Taunt", host.model.GetComponent<Animator>().playingState);
        Assert.Equal("SettTaunt", Util.playedSounds[^1]);
        Assert.Equal("EMOTE", host.sett.GetComponent<CameraTargetParams>().cameraParams.name);
        // 6.417 s is 385.02 frames; the first frame of the emote already counts.
        host.Frames(383);
        // 2 + 383 frames is still short of 385.02, so the emote holds. Three more frames pass its
        // end, which returns the body to SettMain and the camera to its default parameters.
        Assert.IsType<Taunt>(Body(host));
        host.Frames(3);
        Assert.IsType<SettMain>(Body(host));
        Assert.Equal("DEFAULT", host.sett.GetComponent<CameraTargetParams>().cameraParams.name);
    }

    [Theory]
    [InlineData("ground off")]
    [InlineData("focus on")]
    [InlineData("authority off")]
    public void No_emote_starts_in_the_air_while_chat_has_focus_or_without_authority(string blocker)
    {
        using Host host = Hosts.Start();
        try
        {
            // Authority is switched off on the network identity itself. The other two blockers are
            // console commands and are passed on as they stand.
            if (blocker == "authority off") host.sett.GetComponent<NetworkIdentity>().hasAuthority = false;
            else host.Run(blocker);
            Press(host, "Alpha1");
            Assert.IsType<SettMain>(Body(host));
        }
        finally
        {
            // This runs for every blocker and also when an assertion throws.
            host.Run("focus off");
        }
    }

    [Fact]
    public void A_host_with_no_local_user_starts_sett_without_errors_and_plays_no_emote()
    {
        // The first local user and the console writer are saved so they can be restored. The user
        // list is emptied before the host starts, so the plugin starts with no local user.
        LocalUser player = LocalUserManager.localUsersList[0];
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        try
        {
            LocalUserManager.localUsersList.Clear();
            Console.SetOut(log);
            using Host host = Hosts.Start();
            Press(host, "Alpha1");
            Assert.IsType<SettMain>(Body(host));
            // A start without errors is checked by searching the captured console output for
            // "[Error]".
            Assert.DoesNotContain("[Error]", log.ToString());
        }
        finally
        {
            Console.SetOut(console);
            LocalUserManager.localUsersList.Add(player);
        }
    }

    [Fact]
    public void Of_keys_down_together_the_first_in_taunt_joke_laugh_dance_order_wins()
    {
        using Host host = Hosts.Start();
        // The keys are pressed in the order dance, joke, laugh. Joke wins because the ranking is
        // taunt, joke, laugh, dance, not the order of pressing.
        Press(host, "Alpha4", "Alpha2", "Alpha3");
        Assert.IsType<Joke>(Body(host));
        // A one-frame jump leaves Joke so that the next press starts from SettMain.
        host.Run("jump on");
        host.Frames(1);
        host.Run("jump off");
        // With Joke out of the set, Laugh ranks above Dance.
        Press(host, "Alpha4", "Alpha3");
        Assert.IsType<Laugh>(Body(host));
        Assert.Equal("SettLaugh", Util.playedSounds[^1]);
    }

    [Fact]
    public void Dance_runs_until_the_player_moves()
    {
        using Host host = Hosts.Start();
        Press(host, "Alpha4");
        // 3600 frames is a minute at the 60 frames a second implied above, and Dance is still
        // running.
        host.Frames(60 * 60);
        Assert.IsType<Dance>(Body(host));
        host.Run("move 0 1");
        host.Frames(1);
        Assert.IsType<SettMain>(Body(host));
        // Moving also keeps a new emote from lasting.
        Press(host, "Alpha1");
        Assert.IsType<SettMain>(Body(host));
    }

    [Fact]
    public void The_keys_are_read_from_the_config_file_at_start()
    {
        using Host host = Hosts.Start(config: "[Emotes]\nTaunt = T\nJoke = Banana\n");
        Press(host, "Alpha1");
        Assert.IsType<SettMain>(Body(host));
        Press(host, "T");
        Assert.IsType<Taunt>(Body(host));
        // One frame of movement ends the Taunt. Stopping afterwards lets the next emote last.
        host.Run("move 0 1");
        host.Frames(1);
        host.Run("move 0 0");
        // A value that can't be read leaves the key at its default.
        Press(host, "Alpha2");
        Assert.IsType<Joke>(Body(host));
        // The saved file keeps the custom Taunt key and also lists keys absent from the given text
        // at their defaults, such as Dance.
        string written = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "com.SettMod.Sett.cfg"));
        Assert.Contains("Taunt = T", written);
        Assert.Contains("Dance = Alpha4", written);
    }
}

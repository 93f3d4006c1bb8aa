/*
 * Exercises Sett's skills through the "Weapon" state machine. Haymaker charges with hand energy
 * and a gold aura, then releases and spends grit. Show Stopper grabs the nearest living enemy and
 * leaps with it onto the marked ground. Grab and release sync messages move and free a target.
 * Tests hold and release skill slots by console command, step frames, and then inspect the spawned
 * effect objects and their private fields.
 */
using System.Linq;
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using SettMod.Modules;
using SettMod.SkillStates;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class SkillTests
{
    static EntityState Weapon(Host host) => EntityStateMachine.FindByCustomName(host.sett, "Weapon").state;
    /// <summary>
    /// The network id is what the grab and release messages carry to find their objects.
    /// </summary>
    static NetworkInstanceId Id(GameObject gameObject) => gameObject.GetComponent<NetworkIdentity>().netId;

    /// <summary>
    /// Each row pairs the damage taken before charging with the aura intensity per charge, light
    /// range and burst size expected for that much grit.
    /// </summary>
    [Theory]
    [InlineData(50f, 2.5f, 24f, 70)]
    [InlineData(10f, 1f, 18f, 45)]
    public void Haymaker_charges_hand_energy_and_a_gold_aura_then_releases_and_spends_grit(float damage, float intensityPerCharge, float lightRange, int burst)
    {
        using Host host = Hosts.Start();
        host.Run("damage " + damage);
        host.Run("hold 2");
        // 45 frames is 0.75 s and the charge reads 0.5, which fits the self-release after 91
        // frames in the next test.
        host.Frames(45);
        Assert.IsType<Haymaker>(Weapon(host));
        SettHandEnergy energy = Object.FindObjectsOfType<SettHandEnergy>().Single();
        SettGoldAura aura = Object.FindObjectsOfType<SettGoldAura>().Single();
        Transform hand = host.model.GetComponent<ChildLocator>().FindChild("R_Hand");
        Assert.Equal(hand.position, energy.transform.position);
        Assert.Equal(0.5f, (float)Host.Field(energy, "charge"), 1);
        // The aura's intensity is the charge times the per-charge value for this grit: 0.5 × 2.5 =
        // 1.25 for 50 damage.
        Assert.Equal(0.5f * intensityPerCharge, (float)Host.Field(aura, "intensity"), 1);
        Assert.Equal(lightRange, aura.GetComponentInChildren<Light>().range);

        host.Run("release 2");
        host.Frames(1);
        Assert.Equal(burst, energy.transform.Find("Burst").GetComponent<ParticleSystem>().particleCount);
        // The release spends all grit.
        Assert.Equal(0f, host.sett.GetComponent<GritComponent>().GetCurrentGrit());
        // Back to main 0.3 s after the release; the hand energy lingers 0.6 s for its particles.
        host.Frames(19);
        // 20 frames after the release is past 0.3 s, so the aura is gone.
        Assert.IsType<Idle>(Weapon(host));
        Assert.Empty(Object.FindObjectsOfType<SettGoldAura>());
        // 57 frames is 0.95 s, past the 0.3 s state plus the 0.6 s linger.
        host.Frames(37);
        Assert.Empty(Object.FindObjectsOfType<SettHandEnergy>());
    }

    [Fact]
    public void Haymaker_releases_by_itself_at_full_charge()
    {
        using Host host = Hosts.Start();
        host.Run("hold 2");
        host.Frames(91);
        // With no damage taken there is no grit, and a full-charge release bursts 45 particles.
        Assert.Equal(45, Object.FindObjectsOfType<SettHandEnergy>().Single().transform.Find("Burst").GetComponent<ParticleSystem>().particleCount);
    }

    [Fact]
    public void Show_Stopper_grabs_the_nearest_enemy_and_leaps_with_it_onto_the_marked_ground()
    {
        using Host host = Hosts.Start();
        // This world-layer box at z 12 is 1 high, so its top is at y 1, where the indicator sits.
        GameObject step = new GameObject("Step", typeof(BoxCollider)) { layer = LayerIndex.world.intVal };
        step.transform.position = new Vector3(0f, 0.5f, 12f);
        step.GetComponent<BoxCollider>().size = new Vector3(4f, 1f, 4f);
        try
        {
            // Measured from the origin, the first enemy is about 4.24 away and the second about
            // 2.24, so the second is grabbed.
            GameObject far = host.SpawnEnemy(3f, 3f), near = host.SpawnEnemy(-2f, 1f);
            host.Run("hold 4");
            host.Frames(1);
            host.Run("release 4");
            Assert.IsType<ShowStopper>(Weapon(host));
            Assert.NotNull(near.GetComponent<SettGrabController>());
            Assert.Null(far.GetComponent<SettGrabController>());
            SettGroundIndicator indicator = Object.FindObjectsOfType<SettGroundIndicator>().Single();
            Assert.Equal(new Vector3(0f, 1f, 12f), indicator.transform.position);

            host.Frames(30);
            // After 30 frames, or 0.5 s, sett is halfway to z 12 and the indicator's closing
            // fraction is 0.5. The grabbed enemy is held at the right hand.
            Assert.Equal(6f, host.sett.transform.position.z, 1);
            Assert.Equal(host.model.GetComponent<ChildLocator>().FindChild("R_Hand").position, near.transform.position);
            Assert.Equal(0.5f, (float)Host.Field(indicator, "closingFraction"), 1);

            // At 61 frames the leap has ended on the step, the grab controller is removed and the
            // indicator is destroyed. A destroyed Unity object compares as false.
            host.Frames(31);
            Assert.IsType<Idle>(Weapon(host));
            Assert.Equal(12f, host.sett.transform.position.z, 3);
            Assert.Null(near.GetComponent<SettGrabController>());
            Assert.False(indicator);
        }
        finally
        {
            // The step is made outside the host, so it is destroyed here even when an assertion
            // throws.
            Object.DestroyImmediate(step);
        }
    }

    [Fact]
    public void Show_Stopper_with_no_living_enemy_in_reach_ends_at_once()
    {
        using Host host = Hosts.Start();
        // Each candidate is ruled out in a different way: one is 8.5 away, out of reach, one is on
        // the player team, and one has zero health. The skill therefore ends within a frame with
        // no grab, no indicator and no movement.
        host.SpawnEnemy(0f, 8.5f);
        host.SpawnEnemy(1f, 0f).GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
        host.SpawnEnemy(0f, 1f).GetComponent<HealthComponent>().health = 0f;
        host.Run("hold 4");
        host.Frames(1);
        host.Run("release 4");
        host.Frames(1);
        Assert.IsType<Idle>(Weapon(host));
        Assert.Empty(Object.FindObjectsOfType<SettGrabController>());
        Assert.Empty(Object.FindObjectsOfType<SettGroundIndicator>());
        Assert.Equal(Vector3.zero, host.sett.transform.position);
    }

    [Fact]
    public void Grab_messages_travel_as_bytes_and_a_release_for_a_missing_target_does_nothing()
    {
        using Host host = Hosts.Start();
        GameObject enemy = host.SpawnEnemy(5f, 5f);
        // The grab message is sent directly, without the skill. One frame later the enemy is at
        // sett's right hand.
        new SyncSettGrab(Id(host.sett), Id(enemy)).Send(NetworkDestination.Clients);
        host.Frames(1);
        Assert.Equal(host.model.GetComponent<ChildLocator>().FindChild("R_Hand").position, enemy.transform.position);

        // No object has the id uint.MaxValue, so this release leaves the grab in place. The
        // release with the enemy's own id then removes the controller after one frame.
        new SyncSettRelease(new NetworkInstanceId(uint.MaxValue)).Send(NetworkDestination.Clients);
        Assert.NotNull(enemy.GetComponent<SettGrabController>());
        new SyncSettRelease(Id(enemy)).Send(NetworkDestination.Clients);
        host.Frames(1);
        Assert.Null(enemy.GetComponent<SettGrabController>());
    }
}

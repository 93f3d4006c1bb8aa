/*
 * Checks grit: damage taken fills it up to half of full health, and after a pause without damage
 * it drains. A gauge under the HUD health bar shows a fill, a trailing bar and whole numbers. The
 * helpers look up components again on every call. Gauge includes inactive children, so it is still
 * found while hidden.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using SettMod.Modules;
using SettMod.UI;
using TMPro;
using UnityEngine.UI;
using Xunit;

public class GritTests
{
    static GritComponent Grit(Host host) => host.sett.GetComponent<GritComponent>();
    static GritGauge Gauge(Host host) => host.hud.healthBar.GetComponentInChildren<GritGauge>(true);
    /// <summary>
    /// Single throws if no image or more than one image has the name, so a missing or duplicated
    /// bar fails here.
    /// </summary>
    static Image Bar(Host host, string name) => Gauge(host).GetComponentsInChildren<Image>(true).Single(i => i.name == name);

    [Fact]
    public void Damage_taken_becomes_grit_up_to_half_of_full_health()
    {
        using Host host = Hosts.Start();
        host.Run("damage 20");
        Assert.Equal(20f, Grit(host).GetCurrentGrit());
        host.Run("damage 40");
        // 20 + 40 would be 60, but grit stops at 50, which is half of full health.
        Assert.Equal(50f, Grit(host).GetCurrentGrit());
        Assert.Equal(50f, Grit(host).GetMaxGrit());
    }

    [Fact]
    public void Grit_drains_at_its_maximum_a_second_after_four_seconds_without_damage()
    {
        using Host host = Hosts.Start();
        host.Run("damage 20");
        // 235 frames is just under four seconds, so nothing has drained yet.
        host.Frames(235);
        Assert.Equal(20f, Grit(host).GetCurrentGrit());
        // 4.2 s after the damage, 0.2 s of draining at 50 a second.
        host.Frames(17);
        // 20 less 10 drained leaves 10. The range allows a frame either way.
        Assert.InRange(Grit(host).GetCurrentGrit(), 9f, 11f);
    }

    [Fact]
    public void The_gauge_fills_with_grit_and_shows_whole_numbers_under_the_health_bar()
    {
        using Host host = Hosts.Start();
        host.Run("damage 20.9");
        host.Frames(1);
        // 20.9 / 50 is 0.418. The fill uses the exact grit, while the number below shows 20.
        Assert.Equal(0.418f, Bar(host, "GritFill").fillAmount, 3);
        SpriteAsNumberManager numbers = Gauge(host).GetComponentInChildren<SpriteAsNumberManager>();
        Assert.Equal((20, 50), (numbers.currentValue, numbers.maxValue));
        // One bar and the spacing below the 24-high health bar.
        Assert.Equal(-28f, Gauge(host).GetComponent<UnityEngine.RectTransform>().anchoredPosition.y);
    }

    [Fact]
    public void Without_number_rollers_the_gauge_writes_its_texts()
    {
        using Host host = Hosts.Start(spriteNumbers: false);
        host.Run("damage 20.9");
        host.Frames(1);
        TextMeshProUGUI[] texts = Gauge(host).GetComponentsInChildren<TextMeshProUGUI>();
        Assert.Equal(new[] { "20", "50" }, texts.Where(t => t.name != "Slash").Select(t => t.text));
    }

    [Fact]
    public void The_gauge_hides_for_a_target_without_grit_and_returns_for_one_with_it()
    {
        using Host host = Hosts.Start();
        // The spawned enemy has no grit, so the gauge hides. Switching back to sett shows it
        // again, and Single confirms that the switch did not add a second gauge.
        host.hud.targetBodyObject = host.SpawnEnemy(5f, 5f);
        host.Frames(1);
        Assert.False(Gauge(host).gameObject.activeSelf);
        host.hud.targetBodyObject = host.sett;
        host.Frames(1);
        Assert.True(Gauge(host).gameObject.activeSelf);
        Assert.Single(host.hud.healthBar.GetComponentsInChildren<GritGauge>(true));
    }

    [Fact]
    public void The_trail_holds_after_a_drop_then_follows_at_its_speed()
    {
        using Host host = Hosts.Start();
        host.Run("damage 50");
        host.Frames(1);
        // 50 damage fills the bar to 1. SpendAll empties the fill at once while the trail stays
        // full.
        Grit(host).SpendAll();
        // 18 frames is 0.3 s, inside the 0.4 s hold.
        host.Frames(18);
        Assert.Equal(0f, Bar(host, "GritFill").fillAmount);
        Assert.Equal(1f, Bar(host, "GritTrail").fillAmount);
        // 0.4 s of hold, then 0.5 s at 0.8 of the bar a second.
        host.Frames(36);
        // 54 frames is 0.9 s in total: 0.4 s of hold, then 0.5 s at 0.8 a second lowers the trail
        // by 0.4, to about 0.6.
        Assert.InRange(Bar(host, "GritTrail").fillAmount, 0.59f, 0.62f);
    }

    [Fact]
    public void A_body_with_no_health_leaves_the_gauge_empty()
    {
        using Host host = Hosts.Start();
        // With full health at zero, 10 damage still leaves the fill at 0 and the fill image
        // switched off.
        host.sett.GetComponent<HealthComponent>().fullHealth = 0f;
        host.Run("damage 10");
        host.Frames(1);
        Assert.Equal(0f, Bar(host, "GritFill").fillAmount);
        Assert.False(Bar(host, "GritFill").enabled);
    }
}

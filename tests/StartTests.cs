/*
 * Starts a host and checks that the last added survivor is the Sett body, with its name, starting
 * states, skin count and a visible grit gauge fed by its GritComponent.
 */
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using SettMod.Modules;
using SettMod.States;
using SettMod.UI;
using Xunit;

public class StartTests
{
    [Fact]
    public void The_plugin_adds_Sett_whose_body_runs_SettMain_with_seven_skins_under_the_grit_gauge()
    {
        using Host host = Hosts.Start();
        SurvivorDef survivor = ContentAddition.survivorDefs.Last();
        Assert.Equal("SettBody", survivor.bodyPrefab.name);
        Assert.Equal("Sett", Language.GetString(survivor.displayNameToken));
        Assert.IsType<SettMain>(EntityStateMachine.FindByCustomName(host.sett, "Body").state);
        Assert.IsType<Idle>(EntityStateMachine.FindByCustomName(host.sett, "Weapon").state);
        Assert.Equal(1 + 6, host.model.GetComponent<ModelSkinController>().skins.Length);
        // Passing true also finds an inactive gauge, so a hidden one fails the next assertion
        // instead of returning null.
        GritGauge gauge = host.hud.healthBar.GetComponentInChildren<GritGauge>(true);
        Assert.True(gauge.gameObject.activeInHierarchy);
        Assert.Same(host.sett.GetComponent<GritComponent>(), gauge.source);
    }
}

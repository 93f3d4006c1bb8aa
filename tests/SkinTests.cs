using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using SettMod.Modules;
using SettMod.Modules.LeagueSkins;
using UnityEngine;
using Xunit;

public class SkinTests
{
    static readonly string[] Folders = { "Skin38", "Skin45", "Skin56", "Skin66", "Skin67", "Skin76" };

    static SkinnedMeshRenderer Part(Host host, string folder, string part) => host.model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name == "LeagueSkin_" + folder + "_" + part);

    static IEnumerable<(string bone, float weight)> Weights(SkinnedMeshRenderer renderer, BoneWeight w) =>
        new[] { (w.boneIndex0, w.weight0), (w.boneIndex1, w.weight1), (w.boneIndex2, w.weight2), (w.boneIndex3, w.weight3) }.Where(p => p.Item2 > 0f).Select(p => (renderer.bones[p.Item1].name, p.Item2));

    [Fact]
    public void Each_skin_shows_only_its_own_parts_on_the_model_and_the_display()
    {
        using Host host = Hosts.Start();
        for (int skin = 1; skin <= 6; skin++)
        {
            string output = host.Run("skin " + skin);
            string[] active = host.model.GetComponentsInChildren<SkinnedMeshRenderer>().Select(r => r.name).ToArray();
            Assert.NotEmpty(active);
            Assert.All(active, name => Assert.StartsWith("LeagueSkin_" + Folders[skin - 1] + "_", name));
            Assert.Contains(active[0], output);
        }
        host.Run("skin 0");
        Assert.Equal(new[] { SettSurvivor.meshChildName }, host.model.GetComponentsInChildren<SkinnedMeshRenderer>().Select(r => r.name));
        Assert.Equal(host.model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.name), SettSurvivor.displayPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.name));
    }

    [Fact]
    public void Parts_are_built_as_the_catalog_says_with_a_material_per_texture_and_a_square_icon()
    {
        using Host host = Hosts.Start();
        string[] built = host.model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.name).Where(n => n.StartsWith("LeagueSkin_Skin38_")).ToArray();
        // Arms_Kanmei is hidden by the catalog and Joke is an emote prop.
        Assert.Equal(new[] { "LeagueSkin_Skin38_Body", "LeagueSkin_Skin38_Hair_Beads_Wisps", "LeagueSkin_Skin38_Hand_Beads" }, built);
        Assert.Equal("sett_skin38_tx_cm.tex", Part(host, "Skin38", "Body").sharedMaterial.mainTexture.name);
        Assert.Equal("sett_skin38_beadshairwisps_tx_cm.tex", Part(host, "Skin38", "Hand_Beads").sharedMaterial.mainTexture.name);
        Assert.Same(Part(host, "Skin38", "Hand_Beads").sharedMaterial, Part(host, "Skin38", "Hair_Beads_Wisps").sharedMaterial);
        // The snake's DXT1 texture uses transparency, the base texture does not.
        Assert.True(Part(host, "Skin66", "SnakeBase").sharedMaterial.IsKeywordEnabled("CUTOUT"));
        Assert.False(Part(host, "Skin66", "Body").sharedMaterial.IsKeywordEnabled("CUTOUT"));
        // The 12x8 loadscreen becomes an 8x8 icon.
        Sprite icon = host.model.GetComponent<ModelSkinController>().skins[1].icon;
        Assert.Equal((8, 8), (icon.texture.width, icon.texture.height));
        Assert.Equal("<color=#ffa700>Spirit Blossom</color>", Language.GetString("SETT_SKIN38_NAME"));
    }

    [Fact]
    public void Joints_map_onto_the_rig_and_weights_come_from_the_base_where_the_skin_has_none()
    {
        using Host host = Hosts.Start();
        // The ponytail joint is not in the base: its part rides rigidly on Head, its nearest ancestor there.
        SkinnedMeshRenderer hair = Part(host, "Skin38", "Hair_Beads_Wisps");
        Assert.All(hair.sharedMesh.boneWeights, w => Assert.Equal(new[] { ("Head", 1f) }, Weights(hair, w)));

        // Skin45's left hip is turned 45 degrees from the base's, past the rebind limit, so the top of
        // its left leg takes the base's weights near it, torso included; skin67's keeps its own.
        SkinnedMeshRenderer turned = Part(host, "Skin45", "Body"), straight = Part(host, "Skin67", "Body");
        int legTop = Array.FindIndex(turned.sharedMesh.vertices, v => v == new Vector3(0.08f, 0.9f, 0f));
        Assert.Contains("Pelvis", Weights(turned, turned.sharedMesh.boneWeights[legTop]).Select(p => p.bone));
        Assert.Equal(new[] { "L_Hip", "L_Knee" }, Weights(straight, straight.sharedMesh.boneWeights[legTop]).Select(p => p.bone).OrderBy(b => b));

        // The cape's share on its own joint is transferred from the nearest base vertices: leg weights
        // arrive on the hips, and the base's coat tail bone is never used.
        SkinnedMeshRenderer cape = Part(host, "Skin45", "Cape");
        string[] capeBones = cape.sharedMesh.boneWeights.SelectMany(w => Weights(cape, w)).Select(p => p.bone).Distinct().ToArray();
        Assert.Contains("Spine", capeBones);
        Assert.Contains(capeBones, b => b.EndsWith("_Hip"));
        Assert.DoesNotContain(capeBones, b => b.Contains("Knee") || b.Contains("Foot") || b.Contains("Coattail") || b == "Cape");
    }

    [Fact]
    public void Meshes_are_rebased_rewound_and_keep_four_normalised_weights()
    {
        using Host host = Hosts.Start();
        // The jacket's indices count from its own first vertex: read so, it spans both arms.
        Bounds jacket = Part(host, "Skin56", "Jacket").sharedMesh.bounds;
        Assert.Equal(-0.6f, jacket.min.x, 3);
        Assert.Equal(0.6f, jacket.max.x, 3);
        // The file's first triangle 0, 1, 2 is wound the other way round.
        Assert.Equal(new[] { 0, 2, 1 }, Part(host, "Skin38", "Body").sharedMesh.triangles.Take(3));
        foreach (SkinnedMeshRenderer part in host.model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.name.StartsWith("LeagueSkin_")))
            Assert.All(part.sharedMesh.boneWeights, w => Assert.Equal(1f, w.weight0 + w.weight1 + w.weight2 + w.weight3, 4));
    }

    [Fact]
    public void A_missing_or_broken_skin_is_logged_and_skipped()
    {
        LeagueSkinDefinition missing = LeagueSkinCatalog.definitions[0], broken = LeagueSkinCatalog.definitions[1];
        string missingMesh = missing.meshFile, brokenMesh = broken.meshFile;
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        try
        {
            missing.meshFile = "sett_skin38_missing.skn";
            broken.meshFile = broken.iconTexture;
            Console.SetOut(log);
            using Host host = Hosts.Start();
            Assert.Equal(1 + 4, host.model.GetComponent<ModelSkinController>().skins.Length);
            Assert.Contains("Missing embedded mesh or skeleton for Skin38", log.ToString());
            Assert.Contains("Failed to build Skin45", log.ToString());
            Assert.Contains("Built Skin76", log.ToString());
        }
        finally
        {
            Console.SetOut(console);
            missing.meshFile = missingMesh;
            broken.meshFile = brokenMesh;
        }
    }
}

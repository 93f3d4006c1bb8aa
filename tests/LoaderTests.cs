using System;
using System.IO;
using System.Linq;
using SettMod.Modules.LeagueSkins;
using UnityEngine;
using Xunit;

public class LoaderTests
{
    const int Dxt1 = 10, Dxt5 = 12, Bgra8 = 20;

    static byte[] Tex(int format, int width, int height, bool mips, params byte[] data) =>
        new byte[] { (byte)'T', (byte)'E', (byte)'X', 0, (byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8), 1, (byte)format, 0, (byte)(mips ? 1 : 0) }.Concat(data).ToArray();

    static byte[] Dxt1Block(ushort c0, ushort c1, uint selectors) => BitConverter.GetBytes(c0).Concat(BitConverter.GetBytes(c1)).Concat(BitConverter.GetBytes(selectors)).ToArray();

    // The icon's pixels, flipped back to the file's row order.
    static Color32[] Decoded(byte[] file)
    {
        Texture2D texture = LeagueTextures.LoadIcon(file, "icon").texture;
        Color32[] pixels = texture.GetPixels32();
        return Enumerable.Range(0, texture.height).Reverse().SelectMany(y => pixels.Skip(y * texture.width).Take(texture.width)).ToArray();
    }

    static void AssertColor(byte r, byte g, byte b, byte a, Color32 color) => Assert.Equal((r, g, b, a), (color.r, color.g, color.b, color.a));

    [Fact]
    public void Files_of_another_format_are_refused()
    {
        byte[] skeleton = LeagueResources.Load("Base", "sett.skl");
        skeleton[4] ^= 1;
        Assert.Throws<InvalidDataException>(() => LeagueSkeleton.Read(skeleton));
        byte[] mesh = LeagueResources.Load("Base", "sett.skn");
        mesh[4] = mesh[5] = 0;
        Assert.Throws<InvalidDataException>(() => LeagueMesh.Read(mesh));
        mesh[0] ^= 1;
        Assert.Throws<InvalidDataException>(() => LeagueMesh.Read(mesh));
        Assert.Null(LeagueTextures.Load(Tex(11, 4, 4, false, new byte[16]), "t", out _));
        Assert.Null(LeagueTextures.LoadIcon(new byte[] { (byte)'D', (byte)'D', (byte)'S' }.Concat(new byte[30]).ToArray(), "t"));
    }

    [Fact]
    public void Skeletons_give_names_parents_and_rest_positions()
    {
        LeagueSkeleton skeleton = LeagueSkeleton.Read(LeagueResources.Load("Base", "sett.skl"));
        int hand = skeleton.index["R_Hand"];
        Assert.Equal("Spine", skeleton.names[skeleton.parents[hand]]);
        Assert.Equal(-1, skeleton.parents[skeleton.index["Root"]]);
        Assert.Equal(new Vector3(-60f, 130f, 0f), (Vector3)skeleton.rest[hand].GetColumn(3));
        Assert.Equal(Enumerable.Range(0, skeleton.names.Length).Select(i => (ushort)i), skeleton.influences);
    }

    [Theory]
    [InlineData("Base", "sett.skn")] // version 1, 52-byte vertices
    [InlineData("Skin45", "sett_skin45.skn")] // version 4, 56-byte vertices
    [InlineData("Skin66", "sett_skin66.skn")] // version 4, 52-byte vertices
    public void Both_mesh_layouts_read_the_same_geometry(string folder, string file)
    {
        LeagueMesh mesh = LeagueMesh.Read(LeagueResources.Load(folder, file));
        LeagueMeshPart body = mesh.parts[0];
        Assert.Equal(("Body", 0, 0), (body.name, body.vertexStart, body.indexStart));
        Assert.Equal(new ushort[] { 0, 1, 2, 0, 2, 3 }, mesh.indices.Take(6));
        Assert.Equal(new Vector3(-15f, 90f, 5f), mesh.positions[0]);
        Assert.Equal(new Vector3(0f, 0f, 1f), mesh.normals[0]);
        Assert.Equal(new Vector2(1f, 0f), mesh.uvs[1]);
        Assert.Equal(1f, mesh.weights[0]);
        Assert.Equal(1, mesh.boneIndices[0]);
        Assert.Equal(mesh.parts.Last().vertexStart + mesh.parts.Last().vertexCount, mesh.positions.Length);
    }

    [Fact]
    public void Mip_levels_are_read_largest_first_only_when_the_file_holds_every_level()
    {
        // 4x1 BGRA8 has levels of 16, 8 and 4 bytes, stored smallest first.
        byte[] levels = Enumerable.Repeat((byte)1, 4).Concat(Enumerable.Repeat((byte)2, 8)).Concat(Enumerable.Repeat((byte)3, 16)).ToArray();
        byte[] largestFirst = Enumerable.Repeat((byte)3, 16).Concat(Enumerable.Repeat((byte)2, 8)).Concat(Enumerable.Repeat((byte)1, 4)).ToArray();
        Assert.Equal(largestFirst, LeagueTextures.Load(Tex(Bgra8, 4, 1, true, levels), "t", out _).GetRawTextureData());
        // A file short of a level keeps only the top level, from the end of the file.
        Assert.Equal(Enumerable.Repeat((byte)3, 16), LeagueTextures.Load(Tex(Bgra8, 4, 1, true, levels.Skip(1).ToArray()), "t", out _).GetRawTextureData());
        // Without mips the top level follows the header.
        Assert.Equal(levels.Take(16), LeagueTextures.Load(Tex(Bgra8, 4, 1, false, levels), "t", out _).GetRawTextureData());
        // Block levels round each side up to whole blocks, at least one: 10x6, 5x3, 2x1 and 1x1 DXT1 take 48, 16, 8 and 8 bytes.
        Assert.Equal(80, LeagueTextures.Load(Tex(Dxt1, 10, 6, true, new byte[80]), "t", out _).GetRawTextureData().Length);
        Assert.Equal(96, LeagueTextures.Load(Tex(Dxt5, 10, 6, false, new byte[96]), "t", out _).GetRawTextureData().Length);
    }

    [Fact]
    public void Dxt1_decodes_four_colours_or_three_and_transparent_and_drops_pixels_past_the_edge()
    {
        // A 6x4 image is two blocks wide: four-colour red to blue, then three-colour blue to red.
        byte[] blocks = Dxt1Block(0xF800, 0x001F, 0xE4).Concat(Dxt1Block(0x001F, 0xF800, 0xE4)).ToArray();
        Color32[] pixels = Decoded(Tex(Dxt1, 6, 4, false, blocks));
        Assert.Equal(16, pixels.Length);
        // The centre square keeps columns 1 to 4: block one's indices 1, 2, 3, then block two's index 0.
        AssertColor(0, 0, 255, 255, pixels[0]);
        AssertColor(170, 0, 85, 255, pixels[1]);
        AssertColor(85, 0, 170, 255, pixels[2]);
        AssertColor(0, 0, 255, 255, pixels[3]);
        // In three-colour mode index 2 is the even mix and index 3 transparent black.
        Color32[] second = Decoded(Tex(Dxt1, 4, 4, false, Dxt1Block(0x001F, 0xF800, 0xE4)));
        AssertColor(127, 0, 127, 255, second[2]);
        AssertColor(0, 0, 0, 0, second[3]);
    }

    [Fact]
    public void Dxt5_interpolates_alpha_in_either_mode_and_always_four_colours()
    {
        byte[] Block(byte a0, byte a1) => new byte[] { a0, a1, 2 << 3, 0, 0, 0, 0, 0 }.Concat(Dxt1Block(0x001F, 0xF800, 0x08)).ToArray();
        // Eight interpolated alphas: selector 2 gives (6 * 255 + 0) / 7.
        Color32[] eight = Decoded(Tex(Dxt5, 4, 4, false, Block(255, 0)));
        AssertColor(0, 0, 255, 255, eight[0]);
        AssertColor(85, 0, 170, 218, eight[1]);
        // Six interpolated alphas: selector 2 gives (4 * 0 + 255) / 5.
        Assert.Equal(51, Decoded(Tex(Dxt5, 4, 4, false, Block(0, 255)))[1].a);
    }

    [Fact]
    public void Icons_are_cropped_to_the_centre_square_flipped_and_reordered_from_bgra()
    {
        // 4x2 BGRA8: each pixel's blue byte is its column, its red byte its row.
        byte[] data = Enumerable.Range(0, 8).SelectMany(i => new byte[] { (byte)(i % 4), 7, (byte)(i / 4), 200 }).ToArray();
        Texture2D icon = LeagueTextures.LoadIcon(Tex(Bgra8, 4, 2, false, data), "icon").texture;
        Assert.Equal((2, 2), (icon.width, icon.height));
        Color32[] pixels = icon.GetPixels32();
        // Rows are flipped, so the file's first row comes last; columns 1 and 2 are kept.
        AssertColor(1, 7, 1, 200, pixels[0]);
        AssertColor(1, 7, 2, 200, pixels[1]);
        AssertColor(0, 7, 1, 200, pixels[2]);
        AssertColor(0, 7, 2, 200, pixels[3]);
    }

    [Fact]
    public void Only_dxt1_blocks_in_three_colour_mode_that_pick_index_three_have_alpha()
    {
        bool Alpha(int format, byte[] data) { LeagueTextures.Load(Tex(format, 4, 4, false, data), "t", out bool alpha); return alpha; }
        Assert.False(Alpha(Dxt1, Dxt1Block(0xF800, 0x001F, 0xFFFFFFFF)));
        Assert.False(Alpha(Dxt1, Dxt1Block(0x001F, 0xF800, 0x0000AAAA)));
        Assert.True(Alpha(Dxt1, Dxt1Block(0x001F, 0xF800, 0xC0000000)));
        Assert.True(Alpha(Dxt5, new byte[16]));
        Assert.True(Alpha(Bgra8, new byte[64]));
    }
}

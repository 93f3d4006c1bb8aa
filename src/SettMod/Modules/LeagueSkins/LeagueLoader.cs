/*
 * Reads skin assets embedded in the assembly and turns them into Unity data: a skeleton parsed
 * from .skl bytes, a skinned mesh from .skn bytes, and textures from a TEX container.
 * LeagueResources supplies the raw bytes and LeagueBytes provides the little-endian field reads
 * used by the skeleton and mesh parsers. For textures, ReadHeader validates the header, LevelSizes
 * and TopLevel locate the pixel data, Load uploads it as a GPU texture, and LoadIcon decodes it on
 * the CPU to build a cropped sprite. LeagueSkinDefinition and BuiltLeagueSkin only hold data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SettMod.Modules.LeagueSkins;

internal static class LeagueResources
{
    /// <summary>
    /// Cached on the first Load call and reused afterwards, so resources are listed only once.
    /// </summary>
    static string[] resourceNames;

    /// <summary>
    /// Matches by suffix, case-insensitively, and the first match wins. For folder "A" and file
    /// "b.skn" the suffix is ".LeagueSkins.A.b.skn". Returns null when nothing matches; otherwise
    /// it returns the whole resource copied into a new array.
    /// </summary>
    internal static byte[] Load(string folder, string file)
    {
        var assembly = typeof(LeagueResources).Assembly;
        if (resourceNames == null) resourceNames = assembly.GetManifestResourceNames();
        var suffix = ".LeagueSkins." + folder + "." + file;
        var name = resourceNames.FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (name == null) return null;
        using (var stream = assembly.GetManifestResourceStream(name))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }
}

internal static class LeagueBytes
{
    internal static Vector3 ReadVector3(byte[] d, int o) => new Vector3(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8));
    internal static Quaternion ReadQuaternion(byte[] d, int o) => new Quaternion(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8), BitConverter.ToSingle(d, o + 12));
    /// <summary>
    /// Stops at the first zero byte, after max bytes, or at the end of the array, whichever comes
    /// first, so the string never includes the terminator.
    /// </summary>
    internal static string ReadString(byte[] d, int o, int max)
    {
        var end = o;
        while (end < d.Length && end < o + max && d[end] != 0) end++;
        return System.Text.Encoding.ASCII.GetString(d, o, end - o);
    }
}

internal class LeagueSkeleton
{
    internal string[] names;
    internal int[] parents;
    /// <summary>
    /// Each entry is the inverse of the joint's own stored translation, rotation and scale, not a
    /// product along the parent chain.
    /// </summary>
    internal Matrix4x4[] rest;
    internal ushort[] influences;
    /// <summary>
    /// A duplicate joint name maps to the last joint that used it.
    /// </summary>
    internal Dictionary<string, int> index = new Dictionary<string, int>();

    /// <summary>
    /// Rejects data whose fixed magic value at byte 4 does not match. Header fields give the joint
    /// count, the influence count, and the offsets of the joint table and the influence table.
    /// </summary>
    internal static LeagueSkeleton Read(byte[] d)
    {
        if (BitConverter.ToUInt32(d, 4) != 0x22fd4fc3) throw new InvalidDataException("Unsupported .skl format");
        var joints = BitConverter.ToUInt16(d, 14);
        var influenceCount = (int)BitConverter.ToUInt32(d, 16);
        var jointOffset = BitConverter.ToInt32(d, 20);
        var influenceOffset = BitConverter.ToInt32(d, 28);
        var result = new LeagueSkeleton { names = new string[joints], parents = new int[joints], rest = new Matrix4x4[joints], influences = new ushort[influenceCount] };
        for (var i = 0; i < joints; i++)
        {
            // Joint records are 100 bytes each. The parent is an int16 at +4, translation at +56,
            // scale at +68 and the rotation quaternion at +80.
            var o = jointOffset + i * 100;
            result.parents[i] = BitConverter.ToInt16(d, o + 4);
            var translation = LeagueBytes.ReadVector3(d, o + 56);
            var scale = LeagueBytes.ReadVector3(d, o + 68);
            var rotation = LeagueBytes.ReadQuaternion(d, o + 80);
            result.rest[i] = Matrix4x4.TRS(translation, rotation, scale).inverse;
            var tableOffset = o + 96;
            // The name offset stored at +96 is relative to that field itself, not to the start of
            // the file.
            var nameOffset = tableOffset + BitConverter.ToInt32(d, tableOffset);
            result.names[i] = LeagueBytes.ReadString(d, nameOffset, 256);
            result.index[result.names[i]] = i;
        }
        for (var i = 0; i < influenceCount; i++) result.influences[i] = BitConverter.ToUInt16(d, influenceOffset + i * 2);
        return result;
    }
}

internal class LeagueMeshPart { internal string name; internal int vertexStart, vertexCount, indexStart, indexCount; }

internal class LeagueMesh
{
    internal ushort[] indices;
    internal Vector3[] positions, normals;
    internal Vector2[] uvs;
    internal byte[] boneIndices;
    internal float[] weights;
    internal List<LeagueMeshPart> parts = new List<LeagueMeshPart>();

    /// <summary>
    /// Requires the fixed magic value and a nonzero version. Parts come first as 80-byte records (a
    /// 64-byte name and four int32s), followed by the index and vertex counts, the uint16 indices
    /// and the vertices.
    /// </summary>
    internal static LeagueMesh Read(byte[] d)
    {
        if (BitConverter.ToUInt32(d, 0) != 0x112233) throw new InvalidDataException("Unsupported .skn format");
        var version = BitConverter.ToUInt16(d, 4);
        if (version == 0) throw new InvalidDataException("Unsupported .skn version 0");
        var result = new LeagueMesh();
        var o = 8;
        var pieces = BitConverter.ToInt32(d, o);
        o += 4;
        for (var i = 0; i < pieces; i++)
        {
            result.parts.Add(new LeagueMeshPart { name = LeagueBytes.ReadString(d, o, 64), vertexStart = BitConverter.ToInt32(d, o + 64), vertexCount = BitConverter.ToInt32(d, o + 68), indexStart = BitConverter.ToInt32(d, o + 72), indexCount = BitConverter.ToInt32(d, o + 76) });
            o += 80;
        }
        // Version 4 has four extra bytes before the counts, and after them a vertex size plus
        // further header bytes; the 48-byte skip covers both. Every other version uses the fixed
        // 52-byte vertex.
        if (version == 4) o += 4;
        var indexCount = BitConverter.ToInt32(d, o);
        var vertexCount = BitConverter.ToInt32(d, o + 4);
        o += 8;
        var vertexSize = 52;
        if (version == 4)
        {
            vertexSize = BitConverter.ToInt32(d, o);
            o += 48;
        }
        result.indices = new ushort[indexCount];
        for (var i = 0; i < indexCount; i++) result.indices[i] = BitConverter.ToUInt16(d, o + i * 2);
        o += indexCount * 2;
        result.positions = new Vector3[vertexCount];
        result.normals = new Vector3[vertexCount];
        result.uvs = new Vector2[vertexCount];
        result.boneIndices = new byte[vertexCount * 4];
        result.weights = new float[vertexCount * 4];
        for (var i = 0; i < vertexCount; i++)
        {
            // The vertex layout is position (12 bytes), four bone-index bytes at +12, four float
            // weights at +16, normal at +32 and UV at +44, which makes 52 bytes. Any bytes past
            // that in a larger vertex are skipped.
            var v = o + i * vertexSize;
            result.positions[i] = LeagueBytes.ReadVector3(d, v);
            for (var j = 0; j < 4; j++)
            {
                result.boneIndices[i * 4 + j] = d[v + 12 + j];
                result.weights[i * 4 + j] = BitConverter.ToSingle(d, v + 16 + j * 4);
            }
            result.normals[i] = LeagueBytes.ReadVector3(d, v + 32);
            result.uvs[i] = new Vector2(BitConverter.ToSingle(d, v + 44), BitConverter.ToSingle(d, v + 48));
        }
        return result;
    }
}

internal static class LeagueTextures
{
    /// <summary>
    /// These are the format codes read from header byte 9; any other code makes ReadHeader return
    /// false.
    /// </summary>
    const int Dxt1 = 10, Dxt5 = 12, Bgra8 = 20;

    /// <summary>
    /// Needs at least 12 bytes starting with "TEX". Width and height are uint16 values at 4 and 6,
    /// and byte 11 being nonzero marks mip data.
    /// </summary>
    static bool ReadHeader(byte[] d, out int width, out int height, out int format, out bool hasMips)
    {
        width = height = format = 0;
        hasMips = false;
        if (d == null || d.Length < 12 || d[0] != 'T' || d[1] != 'E' || d[2] != 'X') return false;
        width = BitConverter.ToUInt16(d, 4);
        height = BitConverter.ToUInt16(d, 6);
        format = d[9];
        hasMips = d[11] != 0;
        return format == Dxt1 || format == Dxt5 || format == Bgra8;
    }

    /// <summary>
    /// BGRA uses 4 bytes per pixel. DXT formats round up to 4x4 blocks of 8 (DXT1) or 16 (DXT5)
    /// bytes, so a 6x6 DXT1 level is 2x2 blocks, or 32 bytes, and even a 1x1 level takes one full
    /// block.
    /// </summary>
    static int LevelSize(int format, int width, int height) => format == Bgra8 ? width * height * 4 : Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * (format == Dxt1 ? 8 : 16);

    /// <summary>
    /// Halves each side down to 1x1, so a 4x2 texture gives three levels: 4x2, 2x1 and 1x1.
    /// </summary>
    static List<int> LevelSizes(int format, int width, int height)
    {
        var result = new List<int>();
        while (true)
        {
            result.Add(LevelSize(format, width, height));
            if (width == 1 && height == 1) break;
            width = Math.Max(1, width / 2);
            height = Math.Max(1, height / 2);
        }
        return result;
    }

    static byte[] TopLevel(byte[] d, int format, int width, int height, bool hasMips)
    {
        var size = LevelSize(format, width, height);
        var data = new byte[size];
        // With mips, the largest level sits at the end of the data; without them, it follows the
        // 12-byte header.
        Array.Copy(d, hasMips ? d.Length - size : 12, data, 0, size);
        return data;
    }

    internal static Texture2D Load(byte[] d, string name, out bool hasAlpha)
    {
        hasAlpha = false;
        if (!ReadHeader(d, out var width, out var height, out var format, out var hasMips)) return null;
        var textureFormat = format == Dxt5 ? TextureFormat.DXT5 : format == Dxt1 ? TextureFormat.DXT1 : TextureFormat.BGRA32;
        var sizes = LevelSizes(format, width, height);
        // Mips are used only when the level sizes add up exactly to the bytes after the header.
        // Otherwise only the top level is uploaded and the texture is created without mips.
        var mips = hasMips && sizes.Sum() == d.Length - 12;
        byte[] mipData;
        if (mips)
        {
            mipData = new byte[sizes.Sum()];
            var read = d.Length;
            var write = 0;
            // Levels are stored smallest first, so reading backward from the end produces the
            // largest-first order that LoadRawTextureData expects.
            foreach (var size in sizes)
            {
                read -= size;
                Array.Copy(d, read, mipData, write, size);
                write += size;
            }
        }
        else mipData = TopLevel(d, format, width, height, hasMips);
        var texture = new Texture2D(width, height, textureFormat, mips) { name = name, wrapMode = TextureWrapMode.Repeat };
        texture.LoadRawTextureData(mipData);
        // The second argument releases the CPU copy, so the pixels cannot be read back afterwards;
        // LoadIcon decodes the bytes itself for this reason.
        texture.Apply(false, true);
        var top = TopLevel(d, format, width, height, hasMips);
        // BGRA and DXT5 are always reported as having alpha. DXT1 counts only when some block of
        // the top level actually selects a transparent texel.
        hasAlpha = format == Bgra8 || format == Dxt5 || format == Dxt1 && Dxt1HasAlpha(top);
        return texture;
    }

    /// <summary>
    /// In DXT1, a block with c0 &lt;= c1 uses three-colour mode, where selector 3 means
    /// transparent; blocks with c0 &gt; c1 have no transparency.
    /// </summary>
    static bool Dxt1HasAlpha(byte[] data)
    {
        for (var i = 0; i + 8 <= data.Length; i += 8)
        {
            var c0 = BitConverter.ToUInt16(data, i);
            var c1 = BitConverter.ToUInt16(data, i + 2);
            if (c0 <= c1)
            {
                var selectors = BitConverter.ToUInt32(data, i + 4);
                for (var p = 0; p < 16; p++) if ((selectors >> p * 2 & 3) == 3) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Decodes only the top level, returning null on a bad header, and builds an RGBA sprite
    /// pivoted at its centre.
    /// </summary>
    internal static Sprite LoadIcon(byte[] d, string name)
    {
        if (!ReadHeader(d, out var width, out var height, out var format, out var hasMips)) return null;
        var colors = Decode(TopLevel(d, format, width, height, hasMips), format, width, height);
        // Crop the centred square.
        var size = Math.Min(width, height);
        // For a 300x200 icon, size is 200 and left is 50, so columns 50 through 249 are kept; a
        // 200x300 icon keeps rows 50 through 249 the same way.
        var left = (width - size) / 2;
        var top = (height - size) / 2;
        // Rows are flipped vertically.
        var pixels = new Color32[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                pixels[(size - 1 - y) * size + x] = colors[(top + y) * width + left + x];
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
        texture.SetPixels32(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// Widens each 5- or 6-bit channel to 0-255; a 5-bit value of 16 becomes 16*255/31 = 131.
    /// </summary>
    static Color32 Color565(ushort c) => new Color32((byte)((c >> 11 & 31) * 255 / 31), (byte)((c >> 5 & 63) * 255 / 63), (byte)((c & 31) * 255 / 31), 255);
    /// <summary>
    /// Integer weighted average of the colour channels, always opaque; weights 2 and 1 give the
    /// colour one third of the way from a to b.
    /// </summary>
    static Color32 Mix(Color32 a, Color32 b, int wa, int wb)
    {
        var total = wa + wb;
        return new Color32((byte)((a.r * wa + b.r * wb) / total), (byte)((a.g * wa + b.g * wb) / total), (byte)((a.b * wa + b.b * wb) / total), 255);
    }

    /// <summary>
    /// Output is row-major starting from the first block row. BGRA bytes are reordered into RGBA.
    /// </summary>
    static Color32[] Decode(byte[] data, int format, int width, int height)
    {
        var result = new Color32[width * height];
        if (format == Bgra8)
        {
            for (var i = 0; i < result.Length; i++) result[i] = new Color32(data[i * 4 + 2], data[i * 4 + 1], data[i * 4], data[i * 4 + 3]);
            return result;
        }
        var blockSize = format == Dxt1 ? 8 : 16;
        var blocksWide = Math.Max(1, (width + 3) / 4);
        var blocksHigh = Math.Max(1, (height + 3) / 4);
        var colors = new Color32[4];
        var alphas = new byte[8];
        for (var by = 0; by < blocksHigh; by++)
            for (var bx = 0; bx < blocksWide; bx++)
            {
                var o = (by * blocksWide + bx) * blockSize;
                ulong alphaBits = 0;
                if (format == Dxt5)
                {
                    alphas[0] = data[o];
                    alphas[1] = data[o + 1];
                    // When a0 > a1 there are six interpolated alphas; with a0=255 and a1=0,
                    // alphas[2] is 6*255/7 = 218. Otherwise there are four, plus fixed 0 and 255.
                    if (alphas[0] > alphas[1])
                        for (var i = 1; i < 7; i++) alphas[i + 1] = (byte)(((7 - i) * alphas[0] + i * alphas[1]) / 7);
                    else
                    {
                        for (var i = 1; i < 5; i++) alphas[i + 1] = (byte)(((5 - i) * alphas[0] + i * alphas[1]) / 5);
                        alphas[6] = 0;
                        alphas[7] = 255;
                    }
                    // Holds the 48 bits of 3-bit alpha indices, one index per pixel.
                    for (var i = 0; i < 6; i++) alphaBits |= (ulong)data[o + 2 + i] << 8 * i;
                    // Moves past the 8-byte alpha block to the colour block that follows.
                    o += 8;
                }
                var c0 = BitConverter.ToUInt16(data, o);
                var c1 = BitConverter.ToUInt16(data, o + 2);
                colors[0] = Color565(c0);
                colors[1] = Color565(c1);
                // DXT5 colour blocks always use the four-colour mode, whatever the order of c0 and
                // c1.
                if (c0 > c1 || format == Dxt5)
                {
                    colors[2] = Mix(colors[0], colors[1], 2, 1);
                    colors[3] = Mix(colors[0], colors[1], 1, 2);
                }
                else
                {
                    colors[2] = Mix(colors[0], colors[1], 1, 1);
                    colors[3] = new Color32(0, 0, 0, 0);
                }
                var selectors = BitConverter.ToUInt32(data, o + 4);
                for (var y = 0; y < 4; y++)
                    for (var x = 0; x < 4; x++)
                    {
                        var px = bx * 4 + x;
                        var py = by * 4 + y;
                        // Skips pixels of edge blocks that lie outside a width or height not
                        // divisible by 4.
                        if (px >= width || py >= height) continue;
                        var index = y * 4 + x;
                        var color = colors[(int)(selectors >> index * 2 & 3)];
                        if (format == Dxt5) color.a = alphas[(int)(alphaBits >> index * 3 & 7)];
                        result[py * width + px] = color;
                    }
            }
        return result;
    }
}

internal class LeagueSkinDefinition
{
    internal string folder;
    internal string meshFile;
    internal string skeletonFile;
    internal string nameToken;
    internal string displayName;
    internal string iconTexture;
    internal string defaultTexture;
    internal Dictionary<string, string> partTextures = new Dictionary<string, string>();
    /// <summary>
    /// Empty arrays rather than null, so these can be iterated without checks when left unset.
    /// </summary>
    internal string[] hiddenParts = new string[0];
    internal string[] rigidParts = new string[0];
}

internal class BuiltLeagueSkin
{
    internal LeagueSkinDefinition definition;
    internal List<GameObject> parts = new List<GameObject>();
    internal Sprite icon;
}

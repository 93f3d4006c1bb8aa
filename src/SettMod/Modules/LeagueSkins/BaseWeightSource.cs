/*
 * Builds a point cloud from an embedded base mesh, with vertex positions moved into the body
 * renderer's space, and indexes the points in a uniform spatial hash grid so Nearest can find the
 * closest ones to any point. Each point carries up to four bone transforms and normalized weights.
 * Create skips excluded mesh parts and ignored joints, and moves left and right knee, foot and toe
 * influences onto the hip. Nearest searches the grid in growing cubic shells around the query
 * point and returns the k closest weighted points with their distances. The grid, cellSize and
 * minDistance are set only inside Create, so instances must come from Create, which returns null
 * when the mesh resource is missing.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SettMod.Modules.LeagueSkins
{
    internal class BaseWeightSource
    {
        /// <summary>
        /// One entry per kept base vertex; bones and weights hold four slots per point, at index
        /// point * 4 + slot.
        /// </summary>
        internal Vector3[] positions;
        internal Transform[] bones;
        internal float[] weights;

        /// <summary>
        /// Edge length of one grid cell, set in Create to 1/40 of the largest extent of the points'
        /// bounds.
        /// </summary>
        private float cellSize;
        /// <summary>
        /// Set in Create to a tenth of cellSize.
        /// </summary>
        internal float minDistance;
        /// <summary>
        /// Maps a packed cell key to the indices of the weighted points inside that cell.
        /// </summary>
        private readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();

        /// <summary>
        /// Shells farther than this many cells from the query cell are never searched, so Nearest
        /// can return fewer than k points.
        /// </summary>
        private const int MaxRings = 30;

        internal static BaseWeightSource Create(LeagueSkeleton baseSkeleton, GameObject bodyModel, SkinnedMeshRenderer bodyRenderer)
        {
            byte[] bytes = LeagueResources.Load("Base", "sett.skn");
            if (bytes == null)
            {
                Debug.LogWarning("[Sett LeagueSkins] Missing embedded base mesh, extra bones will stay rigid");
                return null;
            }

            LeagueMesh baseMesh = LeagueMesh.Read(bytes);
            Dictionary<string, Transform> bones = LeagueSkinBuilder.Bones(bodyModel);
            Matrix4x4 leagueToRenderer = LeagueSkinBuilder.LeagueToRenderer(bodyModel, bodyRenderer);
            // Part names are compared without regard to case.
            HashSet<string> excluded = new HashSet<string>(LeagueSkinBuilder.BaseExcludedParts, StringComparer.OrdinalIgnoreCase);
            List<int> vertices = new List<int>();

            foreach (LeagueMeshPart part in baseMesh.parts)
            {
                if (excluded.Contains(part.name))
                {
                    continue;
                }
                // Stops at the end of the position array, so a part whose range runs past it is
                // cut short.
                for (int i = part.vertexStart; i < part.vertexStart + part.vertexCount && i < baseMesh.positions.Length; i++)
                {
                    vertices.Add(i);
                }
            }

            BaseWeightSource source = new BaseWeightSource
            {
                positions = new Vector3[vertices.Count],
                bones = new Transform[vertices.Count * 4],
                weights = new float[vertices.Count * 4]
            };

            // Seeded from the first point, because a default Bounds sits at the origin and would
            // stretch to include it.
            Bounds bounds = new Bounds();
            for (int i = 0; i < vertices.Count; i++)
            {
                int vertex = vertices[i];
                Vector3 position = leagueToRenderer.MultiplyPoint3x4(baseMesh.positions[vertex]);
                source.positions[i] = position;
                if (i == 0)
                {
                    bounds = new Bounds(position, Vector3.zero);
                }
                else
                {
                    bounds.Encapsulate(position);
                }

                for (int j = 0; j < 4; j++)
                {
                    float weight = baseMesh.weights[vertex * 4 + j];
                    int slot = baseMesh.boneIndices[vertex * 4 + j];
                    // A slot is dropped when it has no weight, when its influence index or node
                    // index is out of range, when its joint is ignored, or when no transform
                    // matches the remapped name; a dropped slot keeps a null bone and a weight of
                    // 0.
                    if (weight <= 0f || slot >= baseSkeleton.influences.Length)
                    {
                        continue;
                    }
                    int nodeIndex = baseSkeleton.influences[slot];
                    if (nodeIndex >= baseSkeleton.names.Length)
                    {
                        continue;
                    }
                    string footName = baseSkeleton.names[nodeIndex];
                    if (IsIgnored(footName))
                    {
                        continue;
                    }
                    string jointName = LegToHip(footName);
                    if (bones.TryGetValue(jointName, out Transform target))
                    {
                        source.bones[i * 4 + j] = target;
                        source.weights[i * 4 + j] = weight;
                    }
                }

                float sum = 0f;
                for (int j = 0; j < 4; j++)
                {
                    sum += source.weights[i * 4 + j];
                }
                // If at least half the weight survived, the slots are rescaled to sum to 1. For
                // example, kept weights 0.6 and 0.2 sum to 0.8 and become 0.75 and 0.25. Below
                // half, the whole vertex is cleared.
                if (sum >= 0.5f)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        source.weights[i * 4 + j] /= sum;
                    }
                }
                else
                {
                    for (int j = 0; j < 4; j++)
                    {
                        source.bones[i * 4 + j] = null;
                        source.weights[i * 4 + j] = 0f;
                    }
                }
            }

            // For example, a largest extent of 2 gives cells of 0.05. The fallback covers bounds
            // of zero size, which occur when there are no points or all points coincide.
            source.cellSize = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z) / 40f;
            if (source.cellSize <= 0f)
            {
                source.cellSize = 0.05f;
            }
            source.minDistance = source.cellSize * 0.1f;
            for (int i = 0; i < source.positions.Length; i++)
            {
                // Cleared points stay in the positions array but never enter the grid, so Nearest
                // never returns them.
                if (source.weights[i * 4] <= 0f && source.weights[i * 4 + 1] <= 0f && source.weights[i * 4 + 2] <= 0f && source.weights[i * 4 + 3] <= 0f)
                {
                    continue;
                }
                long cell = source.Key(source.Cell(source.positions[i].x), source.Cell(source.positions[i].y), source.Cell(source.positions[i].z));
                if (!source.grid.TryGetValue(cell, out List<int> indices))
                {
                    indices = new List<int>();
                    source.grid[cell] = indices;
                }
                indices.Add(i);
            }
            return source;
        }

        /// <summary>
        /// Only names of three or more characters of the form "L_..." or "R_..." are remapped.
        /// "R_Foot" becomes "R_Hip", while "L_Arm" and "Spine" come back unchanged.
        /// </summary>
        private static string LegToHip(string jointName)
        {
            if (jointName.Length < 3 || jointName[1] != '_' || (jointName[0] != 'L' && jointName[0] != 'R'))
            {
                return jointName;
            }
            if (jointName.IndexOf("Knee", StringComparison.OrdinalIgnoreCase) >= 0 ||
                jointName.IndexOf("Foot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                jointName.IndexOf("Toe", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return jointName[0] + "_Hip";
            }
            return jointName;
        }

        /// <summary>
        /// True when any keyword appears anywhere in the name, ignoring case.
        /// </summary>
        private static bool IsIgnored(string jointName)
        {
            foreach (string keyword in LeagueSkinBuilder.TransferIgnoredBoneKeywords)
            {
                if (jointName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private int Cell(float value)
        {
            // Flooring sends negative coordinates to the cell below. With a cell size of 0.05,
            // -0.01 falls in cell -1 rather than cell 0.
            return Mathf.FloorToInt(value / cellSize);
        }

        private long Key(int x, int y, int z)
        {
            // Keeps the low 21 bits of each coordinate, so -1 is packed as 0x1FFFFF, and
            // coordinates that differ by a multiple of 2^21 share a key.
            return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF);
        }

        /// <summary>
        /// Returns up to k pairs of point index and Euclidean distance, nearest first.
        /// </summary>
        internal List<KeyValuePair<int, float>> Nearest(Vector3 point, int k)
        {
            int cx = Cell(point.x);
            int cy = Cell(point.y);
            int cz = Cell(point.z);
            List<KeyValuePair<int, float>> nearest = new List<KeyValuePair<int, float>>();

            // Shell r covers the cells whose largest per-axis offset from the query cell is
            // exactly r; shell 0 is the query cell itself.
            for (int ring = 0; ring <= MaxRings; ring++)
            {
                for (int x = -ring; x <= ring; x++)
                {
                    for (int y = -ring; y <= ring; y++)
                    {
                        for (int z = -ring; z <= ring; z++)
                        {
                            // Inner cells were already visited in earlier shells, so they are
                            // skipped.
                            if (Math.Max(Math.Abs(x), Math.Max(Math.Abs(y), Math.Abs(z))) != ring)
                            {
                                continue;
                            }
                            if (!grid.TryGetValue(Key(cx + x, cy + y, cz + z), out List<int> indices))
                            {
                                continue;
                            }
                            foreach (int index in indices)
                            {
                                nearest.Add(new KeyValuePair<int, float>(index, (positions[index] - point).sqrMagnitude));
                            }
                        }
                    }
                }
                // Any point in an unvisited shell is at least ring * cellSize away from the query
                // point. Once the kth candidate lies within that radius, later shells cannot
                // change the result. In shell 0 the radius is 0, so only exact hits stop the
                // search there.
                if (nearest.Count >= k)
                {
                    nearest.Sort((a, b) => a.Value.CompareTo(b.Value));
                    float radius = ring * cellSize;
                    // Requires k of at least 1 so that the kth entry can be indexed.
                    if (nearest[k - 1].Value <= radius * radius)
                    {
                        break;
                    }
                }
            }

            // Sorts again because the search may end at MaxRings without sorting, then trims the
            // list to k.
            nearest.Sort((a, b) => a.Value.CompareTo(b.Value));
            if (nearest.Count > k)
            {
                nearest.RemoveRange(k, nearest.Count - k);
            }
            // The search compares squared distances and takes one square root per returned point
            // at the end.
            for (int i = 0; i < nearest.Count; i++)
            {
                nearest[i] = new KeyValuePair<int, float>(nearest[i].Key, Mathf.Sqrt(nearest[i].Value));
            }
            return nearest;
        }
    }
}

/*
 * Draws a ground-hugging disc marker from two stacked meshes that share one polar vertex layout
 * and one triangle list, each textured with a generated ring texture. Create builds that layout
 * once, and SetGround then moves the root and re-raycasts every vertex onto the world when the
 * center shifts or a short timer runs out. Update changes only UVs and material tint. The marker
 * layer's texture turns one way, while the closing layer's texture turns the other way twice as
 * fast and is scaled so its ring sits at closingFraction of the radius.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace SettMod.SkillStates
{
    // Ground target marker: spinning segmented gold ring with a second ring that closes from the outside in.
    public class SettGroundIndicator : MonoBehaviour
    {
        /// <summary>
        /// Degrees per second the marker texture turns; the closing texture turns at minus twice
        /// this rate.
        /// </summary>
        public const float rotationSpeed = 25f;
        public const float groundOffset = 0.3f;
        public const float ringSeparation = 0.1f;
        public const float brightness = 0.5f;
        /// <summary>
        /// With 16 rings of 48 segments plus a center vertex, each mesh has 769 vertices, and every
        /// rebuild casts one ray per vertex.
        /// </summary>
        public const int rings = 16;
        public const int segments = 48;
        /// <summary>
        /// While the center stays still, geometry is still re-probed once this many seconds have
        /// passed, so terrain changes under the marker are picked up.
        /// </summary>
        public const float rebuildInterval = 0.05f;
        /// <summary>
        /// Rays start this far above the center and reach probeDepth down, so ground from 8 units
        /// above to 22 units below the center is found.
        /// </summary>
        public const float probeHeight = 8f;
        public const float probeDepth = 30f;

        /// <summary>
        /// Static and shared by all instances; they are built once and not destroyed in OnDestroy.
        /// </summary>
        private static Texture2D markerTexture;
        private static Texture2D closingTexture;

        private Mesh markerMesh;
        private Mesh closingMesh;
        private Material markerMaterial;
        private Material closingMaterial;
        /// <summary>
        /// baseVertices and liftedVertices are rewritten in place on each rebuild, while
        /// flatPositions holds the x/z offsets fixed at setup.
        /// </summary>
        private Vector3[] baseVertices;
        private Vector3[] liftedVertices;
        private Vector2[] flatPositions;
        private Vector2[] markerUVs;
        private Vector2[] closingUVs;

        private float radius;
        private float spin;
        private float rebuildTimer;
        private Vector3 lastCenter;
        private bool hasGeometry;
        /// <summary>
        /// The default of 1 puts the closing ring at the outer edge; lower values pull it toward
        /// the center.
        /// </summary>
        private float closingFraction = 1f;
        private float intensity = 1f;

        public static SettGroundIndicator Create(float radius)
        {
            // Until SetGround runs, every vertex is at zero, so the triangles are degenerate and
            // nothing shows, and hasGeometry keeps UpdateUVs from running.
            var instance = new GameObject("SettGroundIndicator").AddComponent<SettGroundIndicator>();
            instance.radius = radius;
            instance.Setup();
            return instance;
        }

        public void SetGround(Vector3 point, Vector3 normal)
        {
            // Vertex offsets are world x/z and heights are world y, so the root must stay
            // unrotated for the raycast heights to line up.
            transform.rotation = Quaternion.identity;
            // Rebuilds on first use, on a move of more than 0.25 units (compared as squared
            // length, 0.0625), or when the timer expires. Smaller moves inside the interval leave
            // the marker at the last center.
            if (!hasGeometry || (point - lastCenter).sqrMagnitude > 0.25f * 0.25f || rebuildTimer <= 0f)
            {
                transform.position = point;
                lastCenter = point;
                rebuildTimer = rebuildInterval;
                RebuildGeometry();
            }
        }

        /// <summary>
        /// Clamped to 0..1; UpdateUVs and the closing tint read it every frame.
        /// </summary>
        public void SetClosing(float fraction) => closingFraction = Mathf.Clamp01(fraction);

        public void SetIntensity(float value) => intensity = Mathf.Max(0f, value);

        private void Setup()
        {
            EnsureTextures();

            var baseMaterial = SettGoldAura.GetMaterial();
            markerMaterial = CreateMaterial(baseMaterial, markerTexture, 3000);
            closingMaterial = CreateMaterial(baseMaterial, closingTexture, 3001);

            // Vertex 0 is the center; the ring vertices follow ring by ring, as laid out by
            // VertexIndex.
            int vertexCount = rings * segments + 1;
            baseVertices = new Vector3[vertexCount];
            liftedVertices = new Vector3[vertexCount];
            flatPositions = new Vector2[vertexCount];
            markerUVs = new Vector2[vertexCount];
            closingUVs = new Vector2[vertexCount];
            var colors = new Color[vertexCount];

            flatPositions[0] = Vector2.zero;
            colors[0] = Color.white;
            for (int ring = 1; ring <= rings; ring++)
            {
                // Rings are evenly spaced out to the full radius; for example, radius 8 puts ring
                // 4 at 8*4/16 = 2.
                float r = radius * ring / rings;
                for (int segment = 0; segment < segments; segment++)
                {
                    float angle = segment * Mathf.PI * 2f / segments;
                    int index = VertexIndex(ring, segment);
                    flatPositions[index] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r;
                    colors[index] = Color.white;
                }
            }

            var triangles = BuildTriangles();
            markerMesh = CreateMesh("SettGroundIndicatorMarker", baseVertices, colors, triangles);
            closingMesh = CreateMesh("SettGroundIndicatorClosing", liftedVertices, colors, triangles);

            CreateLayer("Marker", markerMesh, markerMaterial);
            CreateLayer("Closing", closingMesh, closingMaterial);
        }

        /// <summary>
        /// Ring 1, segment 0 maps to 1; ring 16, segment 47 maps to 1 + 15*48 + 47 = 768, the last
        /// vertex.
        /// </summary>
        private static int VertexIndex(int ring, int segment) => 1 + (ring - 1) * segments + segment;

        private static int[] BuildTriangles()
        {
            int perRingTriangles = segments;
            // 48 fan triangles plus 15 ring gaps of 96 triangles give 1488 triangles, or 4464
            // indices.
            var triangles = new int[(perRingTriangles + (rings - 1) * perRingTriangles * 2) * 3];
            int t = 0;
            for (int segment = 0; segment < segments; segment++)
            {
                // b wraps with modulo, so segment 47 joins back to segment 0 and the disc closes.
                int a = segment;
                int b = (segment + 1) % segments;
                triangles[t++] = 0;
                triangles[t++] = VertexIndex(1, b);
                triangles[t++] = VertexIndex(1, a);
            }

            // Each segment between ring and ring+1 becomes a quad of two triangles.
            for (int ring = 1; ring < rings; ring++)
            {
                for (int segment = 0; segment < segments; segment++)
                {
                    int a = (segment + 1) % segments;
                    int outerA = VertexIndex(ring, segment);
                    int outerB = VertexIndex(ring, a);
                    int innerA = VertexIndex(ring + 1, segment);
                    int innerB = VertexIndex(ring + 1, a);
                    triangles[t++] = outerA;
                    triangles[t++] = outerB;
                    triangles[t++] = innerA;
                    triangles[t++] = outerB;
                    triangles[t++] = innerB;
                    triangles[t++] = innerA;
                }
            }
            return triangles;
        }

        private static Mesh CreateMesh(string name, Vector3[] vertices, Color[] colors, int[] triangles)
        {
            var mesh = new Mesh();
            mesh.name = name;
            // Vertices and UVs are reassigned often, so the mesh is flagged for frequent updates.
            mesh.MarkDynamic();
            mesh.vertices = vertices;
            mesh.colors = colors;
            // Zero UVs only fill the slot so the arrays match in length; UpdateUVs replaces them
            // every frame once geometry exists.
            mesh.uv = new Vector2[vertices.Length];
            mesh.triangles = triangles;
            return mesh;
        }

        private void CreateLayer(string name, Mesh mesh, Material material)
        {
            var layer = new GameObject(name);
            layer.transform.SetParent(transform, false);
            layer.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = layer.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Gives sorting orders 0 and 1, so the closing layer draws after the marker, in the
            // same order as the render queues.
            renderer.sortingOrder = material.renderQueue - 3000;
        }

        private void RebuildGeometry()
        {
            var center = transform.position;
            int world = (int)LayerIndex.world.mask;
            for (int i = 0; i < flatPositions.Length; i++)
            {
                var flat = flatPositions[i];
                var origin = new Vector3(center.x + flat.x, center.y + probeHeight, center.z + flat.y);
                // Height is relative to the root, and a miss leaves that vertex flat at the
                // center's height.
                float height = Physics.Raycast(origin, Vector3.down, out var hit, probeDepth, world)
                    ? hit.point.y - center.y
                    : 0f;
                baseVertices[i] = new Vector3(flat.x, height + groundOffset, flat.y);
                // The closing layer sits ringSeparation above the marker so the two transparent
                // surfaces do not lie on the same plane.
                liftedVertices[i] = new Vector3(flat.x, height + groundOffset + ringSeparation, flat.y);
            }

            markerMesh.vertices = baseVertices;
            // Bounds must follow the new heights, or the renderer may cull the mesh wrongly.
            markerMesh.RecalculateBounds();
            closingMesh.vertices = liftedVertices;
            closingMesh.RecalculateBounds();
            hasGeometry = true;
        }

        private void UpdateUVs()
        {
            float markerAngle = spin * Mathf.Deg2Rad;
            float closingAngle = -spin * 2f * Mathf.Deg2Rad;
            // Flat offsets span -radius..radius, and this maps them onto 0..1 of the texture;
            // radius 5 gives a scale of 0.1.
            float markerScale = 1f / (radius * 2f);
            // The 0.01 floor keeps the scale finite at fraction 0. Radius 10 at fraction 0.5 gives
            // a scale of 0.1, so a vertex 4.7 away lands at texture radius 0.94, inside the
            // closing band of 0.9–0.99.
            float closingRadius = radius * Mathf.Max(0.01f, closingFraction);
            // Outside closingRadius, UVs leave 0..1, and the clamped wrap repeats edge texels
            // whose alpha is 0, so only the ring shows.
            float closingScale = 1f / (closingRadius * 2f);
            float markerCos = Mathf.Cos(markerAngle);
            float markerSin = Mathf.Sin(markerAngle);
            float closingCos = Mathf.Cos(closingAngle);
            float closingSin = Mathf.Sin(closingAngle);

            for (int i = 0; i < flatPositions.Length; i++)
            {
                var flat = flatPositions[i];
                // Each flat offset is rotated by the spin angle, then scaled and centered on the
                // texture.
                markerUVs[i] = new Vector2(
                    0.5f + (flat.x * markerCos - flat.y * markerSin) * markerScale,
                    0.5f + (flat.x * markerSin + flat.y * markerCos) * markerScale);
                closingUVs[i] = new Vector2(
                    0.5f + (flat.x * closingCos - flat.y * closingSin) * closingScale,
                    0.5f + (flat.x * closingSin + flat.y * closingCos) * closingScale);
            }

            markerMesh.uv = markerUVs;
            closingMesh.uv = closingUVs;
        }

        private void Update()
        {
            rebuildTimer -= Time.deltaTime;
            spin = (spin + rotationSpeed * Time.deltaTime) % 360f;
            if (hasGeometry) UpdateUVs();

            // The pulse swings between 0.7 and 1.0, so at intensity 1 the marker alpha ranges from
            // 0.28 to 0.4.
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 10f);
            Tint(markerMaterial, 0.8f * intensity * pulse * brightness);
            // The closing alpha rises as the ring shrinks, from 0.3 at fraction 1 to 0.5 at
            // fraction 0 (intensity 1); Tint clamps the result to 0..1.
            Tint(closingMaterial, (0.6f + 0.4f * (1f - closingFraction)) * intensity * brightness);
        }

        private void OnDestroy()
        {
            // The materials and meshes were created per instance and are not freed with the
            // GameObject, so they are destroyed here.
            if (markerMaterial) Destroy(markerMaterial);
            if (closingMaterial) Destroy(closingMaterial);
            if (markerMesh) Destroy(markerMesh);
            if (closingMesh) Destroy(closingMesh);
        }

        private static Material CreateMaterial(Material baseMaterial, Texture2D texture, int renderQueue)
        {
            var material = new Material(baseMaterial);
            material.renderQueue = renderQueue;
            // Each property is set only if the base shader has it, because setting a missing one
            // would have no effect.
            if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
            if (material.HasProperty("_Boost")) material.SetFloat("_Boost", 1f);
            if (material.HasProperty("_AlphaBoost")) material.SetFloat("_AlphaBoost", 1f);
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)CullMode.Off);
            material.mainTexture = texture;
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_Cloud1Tex")) material.SetTexture("_Cloud1Tex", Texture2D.whiteTexture);
            if (material.HasProperty("_Cloud2Tex")) material.SetTexture("_Cloud2Tex", Texture2D.whiteTexture);
            if (material.HasProperty("_InvFade")) material.SetFloat("_InvFade", probeDepth);
            return material;
        }

        private static void Tint(Material material, float alpha)
        {
            if (!material) return;
            // Every layer gets the same gold color, and only the alpha varies.
            var color = new Color(1f, 0.8f, 0.35f, Mathf.Clamp01(alpha));
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        }

        private static void EnsureTextures()
        {
            // Uses Unity's overloaded null check, so textures that were destroyed are rebuilt too.
            if (!markerTexture) markerTexture = BuildTexture(true);
            if (!closingTexture) closingTexture = BuildTexture(false);
        }

        private static float Band(float r, float inner, float outer, float softness)
        {
            // A trapezoid that is 0 outside inner..outer and ramps over softness. For example,
            // Band(0.94, 0.93, 0.995, 0.015) = min(0.667, 1) = 0.667.
            float fromInner = Mathf.Clamp01((r - inner) / softness);
            float toOuter = Mathf.Clamp01((outer - r) / softness);
            return Mathf.Min(fromInner, toOuter);
        }

        private static Texture2D BuildTexture(bool marker)
        {
            const int size = 256;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // Clamp wrapping matters because the closing UVs extend past 0..1 when the ring
            // shrinks.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centers map to -1..1, so r is 0 at the texture center and 1 at the
                    // edge midpoints.
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float alpha;
                    if (marker)
                    {
                        float angle = Mathf.Atan2(v, u) * Mathf.Rad2Deg + 180f;
                        float eyeGap = Mathf.Abs(Mathf.Repeat(angle, probeDepth) - 15f) > 12.5f ? 1f : 0f;
                        float outerRing = Band(r, 0.93f, 0.995f, 0.015f);
                        float midRing = Band(r, 0.86f, 0.88f, 0.01f) * 0.6f;
                        float wedges = Band(r, 0.78f, 0.9f, 0.01f) * eyeGap * 0.8f;
                        float pupilRing = Band(r, 0.3f, 0.33f, 0.01f) * 0.7f;
                        float center = Mathf.Clamp01((0.06f - r) / 0.02f) * 0.8f;
                        float inside = r < 0.93f ? Mathf.Lerp(0.04f, 0.2f, r / 0.93f) : 0f;
                        // Features are combined by maximum rather than sum, so overlapping rings
                        // never exceed their own strongest alpha.
                        alpha = Mathf.Max(outerRing, Mathf.Max(midRing, Mathf.Max(wedges, Mathf.Max(pupilRing, Mathf.Max(center, inside)))));
                    }
                    else
                    {
                        // The closing texture is a single soft ring near the edge, and its
                        // position on the ground comes only from the UV scale.
                        alpha = Band(r, 0.9f, 0.99f, 0.03f);
                    }
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            texture.Apply();
            return texture;
        }
    }
}

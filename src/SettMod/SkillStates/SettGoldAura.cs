/*
 * Gives a character body a flickering gold point light at its feet and builds one shared additive
 * particle material for the aura effect. Create parents a new object to the body, and Setup sizes
 * the light from the body's capsule. Update then sets the light's brightness each frame from the
 * intensity given to SetIntensity, until Stop detaches and destroys the object. GetMaterial builds
 * the material once and caches it in a static field, trying a cloud-shader material from an
 * addressable prefab, then built-in shaders, then a legacy material. It also sets generated
 * falloff and colour-ramp textures on it through setters that skip properties the chosen shader
 * lacks.
 */
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.AddressableAssets;
using SettMod.Modules;
using System;

namespace SettMod.SkillStates
{
    public class SettGoldAura : MonoBehaviour
    {
        private static Material auraMaterial;
        private static Texture2D softTexture;
        private static Texture2D rampTexture;

        public const float brightness = 1f;

        private Light auraLight;
        private float intensity;
        private float bodyHeight;
        private bool stopping;

        public static SettGoldAura Create(CharacterBody body, bool fullGrit)
        {
            // A null or destroyed body gives null, so callers must check the result.
            if (!body) return null;

            var auraObject = new GameObject("SettGoldAura");
            auraObject.transform.SetParent(body.transform, false);
            // InverseTransformPoint turns the world-space foot position into the body's local
            // space, so the child sits at the feet while following the body.
            auraObject.transform.localPosition = body.transform.InverseTransformPoint(body.footPosition);

            var aura = auraObject.AddComponent<SettGoldAura>();
            aura.Setup(body, fullGrit);
            return aura;
        }

        /// <summary>
        /// Clamped to 0–2.5, so Update's light intensity peaks at 3 × 2.5 × 1.25 = 9.375.
        /// </summary>
        public void SetIntensity(float value) => intensity = Mathf.Clamp(value, 0f, 2.5f);

        public void Stop()
        {
            // The flag makes repeated Stop calls do nothing and also halts Update.
            if (stopping) return;
            stopping = true;
            if (auraLight) auraLight.enabled = false;
            // Destroy only takes effect at the end of the frame; detaching first, keeping the
            // world position, takes the object out of the body's hierarchy right away.
            transform.SetParent(null, true);
            Destroy(gameObject);
        }

        private void Setup(CharacterBody body, bool fullGrit)
        {
            var capsule = body.GetComponent<CapsuleCollider>();
            // Without a capsule the height falls back to 3. A capsule height of 2 puts the light
            // at 1 and gives a range of 16 with full grit or 12 without.
            bodyHeight = capsule ? capsule.height : 3f;

            var lightObject = new GameObject("AuraLight");
            lightObject.transform.SetParent(transform, false);
            lightObject.transform.localPosition = Vector3.up * (bodyHeight * 0.5f);

            auraLight = lightObject.AddComponent<Light>();
            auraLight.type = LightType.Point;
            auraLight.color = new Color(1f, 0.78f, 0.25f);
            auraLight.range = bodyHeight * (fullGrit ? 8f : 6f);
            // Starts dark; Update raises it from the intensity value.
            auraLight.intensity = 0f;
            auraLight.shadows = LightShadows.None;
        }

        private void Update()
        {
            if (stopping) return;

            float value = intensity;
            if (auraLight)
            {
                // Perlin noise sampled along one fixed row at 14× time gives a fast wobble of
                // about 0.75–1.25. At intensity 1 the light then varies between about 2.25 and
                // 3.75.
                float flicker = 0.75f + 0.5f * Mathf.PerlinNoise(Time.time * 14f, 0.37f);
                auraLight.intensity = 3f * value * flicker;
            }
        }

        internal static Material GetMaterial()
        {
            // Built at most once while the cached material lives, and shared by every caller.
            if (auraMaterial) return auraMaterial;

            EnsureTextures();

            Material baseMaterial = null;
            var sonicBoom = Addressables.LoadAssetAsync<GameObject>("RoR2/Junk/Treebot/SonicBoomEffect.prefab").WaitForCompletion();
            if (sonicBoom)
            {
                var renderers = sonicBoom.GetComponentsInChildren<ParticleSystemRenderer>(true);
                foreach (var renderer in renderers)
                {
                    var source = renderer.sharedMaterial;
                    // Takes the first renderer whose shader name contains "Cloud" and copies its
                    // material, so the prefab's own material is left unchanged.
                    if (!source || !source.shader || !source.shader.name.Contains("Cloud")) continue;
                    baseMaterial = new Material(source);
                    break;
                }
            }

            if (!baseMaterial)
            {
                var shader = Shader.Find("Sprites/Default");
                if (!shader) shader = Shader.Find("Legacy Shaders/Particles/Additive");
                if (shader) baseMaterial = new Material(shader);
            }

            // Last fallback: a copy of a legacy material, or a bare Standard-shader material if
            // that fails to load.
            if (!baseMaterial)
            {
                var source = LegacyResourcesAPI.Load<Material>("Materials/matVagrantEnergized");
                baseMaterial = source ? new Material(source) : new Material(Shader.Find("Standard"));
            }

            baseMaterial.mainTexture = softTexture;
            SetTexture(baseMaterial, "_MainTex", softTexture);
            SetTexture(baseMaterial, "_RemapTex", rampTexture);
            SetColor(baseMaterial, "_TintColor", new Color(1f, 0.85f, 0.45f, 1f));
            SetColor(baseMaterial, "_Color", new Color(1f, 0.85f, 0.45f, 1f));
            SetFloat(baseMaterial, "_Boost", 2.5f);
            SetFloat(baseMaterial, "_AlphaBoost", 1.5f);
            // One/One blending makes the material additive.
            SetFloat(baseMaterial, "_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            SetFloat(baseMaterial, "_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            SetFloat(baseMaterial, "_InvFade", 0.5f);
            SetFloat(baseMaterial, "_Cull", (float)UnityEngine.Rendering.CullMode.Off);

            auraMaterial = baseMaterial;
            return auraMaterial;
        }

        private static void EnsureTextures()
        {
            // 64×64 radial falloff. Pixel centres map to −1..1, alpha is 1 − distance, clamped and
            // then smoothstepped. At distance 0.5 alpha is 0.5, at 0.75 it is about 0.16, and in
            // the corners it is 0.
            if (!softTexture)
            {
                const int size = 64;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float u = (x + 0.5f) / size * 2f - 1f;
                        float v = (y + 0.5f) / size * 2f - 1f;
                        float dist = Mathf.Sqrt(u * u + v * v);
                        float alpha = Mathf.Clamp01(1f - dist);
                        alpha = alpha * alpha * (3f - 2f * alpha);
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                    }
                }
                tex.Apply();
                softTexture = tex;
            }

            // 256×4 colour ramp running from transparent black through orange and gold to white.
            // Alpha reaches 1 at 30% of the width.
            if (!rampTexture)
            {
                const int width = 256;
                var tex = new Texture2D(width, 4, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                var gradient = new Gradient();
                gradient.SetKeys(new[]
                {
                    new GradientColorKey(new Color(0f, 0f, 0f), 0f),
                    new GradientColorKey(new Color(0.9f, 0.35f, 0.02f), 0.30f),
                    new GradientColorKey(new Color(1f, 0.72f, 0.15f), 0.60f),
                    new GradientColorKey(new Color(1f, 0.95f, 0.65f), 0.85f),
                    new GradientColorKey(Color.white, 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.30f),
                    new GradientAlphaKey(1f, 1f),
                });
                for (int x = 0; x < width; x++)
                {
                    // Dividing by width − 1 makes the first column sample 0 and the last sample
                    // exactly 1.
                    var color = gradient.Evaluate(x / (float)(width - 1));
                    for (int y = 0; y < 4; y++) tex.SetPixel(x, y, color);
                }
                tex.Apply();
                rampTexture = tex;
            }
        }

        /// <summary>
        /// Checking HasProperty lets the same setup calls run on whichever fallback shader was
        /// chosen.
        /// </summary>
        private static void SetTexture(Material material, string property, Texture texture)
        {
            if (material.HasProperty(property)) material.SetTexture(property, texture);
        }

        private static void SetColor(Material material, string property, Color color)
        {
            if (material.HasProperty(property)) material.SetColor(property, color);
        }

        private static void SetFloat(Material material, string property, float value)
        {
            if (material.HasProperty(property)) material.SetFloat(property, value);
        }
    }
}

/*
 * Drives three child particle systems that track a hand transform: a flickering core whose size
 * follows charge, motes that streak inward while charging, and a burst emitted once on release.
 * The root is not parented to the hand; LateUpdate copies the hand's position instead. After
 * Release, fade drains to zero in a quarter second, shrinking the core and turning off the motes.
 * Stop ends emission and destroys the object 0.6 seconds later.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SettMod.SkillStates
{
    // Hand volume: core fireball, gathering motes, and the launch burst.
    public class SettHandEnergy : MonoBehaviour
    {
        public const float sizeScale = 1f;
        public const float coreSize = 1.1f;
        /// <summary>
        /// Radius of the sphere surface the gather motes spawn on; their speed is derived from it
        /// so they reach the center.
        /// </summary>
        public const float gatherRadius = 2.2f;

        private Transform hand;
        private ParticleSystem core;
        private ParticleSystem gather;
        private ParticleSystem burst;
        private float charge;
        /// <summary>
        /// Multiplies charge for the core; it starts at 1 and only falls after Release.
        /// </summary>
        private float fade = 1f;
        private bool released;
        private bool stopping;

        public static SettHandEnergy Create(Transform hand)
        {
            if (!hand) return null;
            // The object is created at the hand but not parented to it, so following the hand
            // depends on LateUpdate.
            var instance = new GameObject("SettHandEnergy") { transform = { position = hand.position } }.AddComponent<SettHandEnergy>();
            instance.hand = hand;
            instance.Setup();
            return instance;
        }

        public void SetCharge(float value) => charge = Mathf.Clamp01(value);

        public void Release(bool fullGrit)
        {
            // The guard limits Release to one burst even if it is called again.
            if (released) return;
            released = true;
            if (burst) burst.Emit(fullGrit ? 70 : 45);
        }

        public void Stop()
        {
            if (stopping) return;
            stopping = true;
            // StopEmitting lets live particles finish; the 0.6 s delay outlasts the longest
            // lifetime set here, 0.35 s for the burst.
            if (core) core.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (gather) gather.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Destroy(gameObject, 0.6f);
        }

        private void Setup()
        {
            var material = SettGoldAura.GetMaterial();

            core = CreateSystem("Core", material, ParticleSystemRenderMode.Billboard, 120);
            var core0 = core.main;
            core0.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            core0.startSpeed = 0f;
            // Zero until LateUpdate sets a size from the current charge.
            core0.startSize = 0f;
            core0.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            core0.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f), new Color(1f, 0.8f, 0.3f));
            var coreShape = core.shape;
            // With the shape off and zero speed, core particles spawn at the center and stay
            // there.
            coreShape.enabled = false;

            gather = CreateSystem("Gather", material, ParticleSystemRenderMode.Stretch, 300);
            float lifetime = 0.22f;
            float radius = gatherRadius;
            var gather0 = gather.main;
            gather0.startLifetime = lifetime;
            // With a negative speed, particles move inward from the sphere surface. At 2.2/0.22 =
            // 10 units per second, they cover the radius exactly within their lifetime.
            gather0.startSpeed = -radius / lifetime;
            gather0.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            gather0.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.95f, 0.7f), new Color(1f, 0.7f, 0.2f));
            var gatherShape = gather.shape;
            gatherShape.enabled = true;
            gatherShape.shapeType = ParticleSystemShapeType.Sphere;
            gatherShape.radius = radius;
            // A thickness of 0 spawns motes only on the surface, so each one travels the full
            // radius.
            gatherShape.radiusThickness = 0f;
            var gatherRenderer = gather.GetComponent<ParticleSystemRenderer>();
            gatherRenderer.lengthScale = 3f;
            gatherRenderer.velocityScale = 0.04f;

            burst = CreateSystem("Burst", material, ParticleSystemRenderMode.Stretch, 200);
            var burst0 = burst.main;
            burst0.loop = false;
            burst0.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            burst0.startSpeed = new ParticleSystem.MinMaxCurve(12f, 28f);
            burst0.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.25f);
            burst0.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f), new Color(1f, 0.72f, 0.18f));
            // World space leaves burst particles where they were emitted instead of dragging them
            // along with the hand.
            burst0.simulationSpace = ParticleSystemSimulationSpace.World;
            var burstShape = burst.shape;
            burstShape.enabled = true;
            burstShape.shapeType = ParticleSystemShapeType.Sphere;
            burstShape.radius = 0.3f;
            var burstRenderer = burst.GetComponent<ParticleSystemRenderer>();
            burstRenderer.lengthScale = 2.5f;
            burstRenderer.velocityScale = 0.03f;

            core.Play();
            gather.Play();
        }

        private ParticleSystem CreateSystem(string name, Material material, ParticleSystemRenderMode mode, int maxParticles)
        {
            var host = new GameObject(name);
            host.transform.SetParent(transform, false);
            var system = host.AddComponent<ParticleSystem>();
            // Unity does not allow changing duration while a system plays, so the freshly added
            // system is halted first.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.duration = 1f;
            main.maxParticles = maxParticles;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Local;
            var emission = system.emission;
            // Emission starts off; the core and gather rates are set each frame in LateUpdate, and
            // the burst uses only Emit.
            emission.rateOverTime = 0f;

            var colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var gradient = new Gradient();
            // Particles fade in over the first 20% of their life and fade out by the end, shifting
            // from white to gold.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 1f, 1f), 0f),
                    new GradientColorKey(new Color(1f, 0.75f, 0.2f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.2f),
                    new GradientAlphaKey(0f, 1f),
                });
            colorOverLifetime.color = gradient;

            var renderer = host.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = mode;
            renderer.material = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return system;
        }

        private void LateUpdate()
        {
            if (hand) transform.position = hand.position;
            // After Stop, emission settings are left alone so that nothing restarts.
            if (stopping) return;
            if (released) fade = Mathf.Max(0f, fade - Time.deltaTime * 4f);

            float volume = charge * fade;
            float flicker = 1f + 0.12f * Mathf.Sin(Time.time * 30f);
            if (core)
            {
                var main = core.main;
                // At full volume the core is 1.1 times the flicker (0.968–1.232); at 0.5 it is
                // 0.6875 times the flicker.
                float size = coreSize * (0.25f + 0.75f * volume) * flicker;
                main.startSize = new ParticleSystem.MinMaxCurve(size * 0.8f, size * 1.2f);
                var emission = core.emission;
                emission.rateOverTime = volume > 0.01f ? 90f : 0f;
            }
            if (gather)
            {
                var emission = gather.emission;
                // At full charge, 300 motes per second times 0.22 s gives about 66 alive, under
                // the 300 cap.
                emission.rateOverTime = released ? 0f : 40f + 260f * charge;
            }
        }
    }
}

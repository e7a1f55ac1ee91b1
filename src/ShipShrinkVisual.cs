/*
 * Builds a temporary cast effect at a point by copying the particle systems of a native spawn
 * effect: vfx_spawn for a burst, vfx_prespawn for the lingering version. Each source system is
 * cloned into its own holder under a new inactive root. The clone has its scripts and nested
 * systems removed and its timing retuned. An orange point light is then added, and the root is
 * activated, played and scheduled for destruction. On any failure the partly built root is
 * destroyed, null is returned, and only the first error is logged.
 */
using System;
using UnityEngine;
using Jotunn.Managers;

namespace PortableShips
{
    /// <summary>Native boss-summon particles for ship transitions.</summary>
    internal static class ShipShrinkVisual
    {
        /// <summary>
        /// Limits error logging to the first failure for the whole process.
        /// </summary>
        private static bool reported;

        internal static GameObject Create(Vector3 point, Quaternion rotation, bool burst)
        {
            GameObject effect = null;
            try
            {
                GameObject source = PrefabManager.Instance.GetPrefab(burst ? "vfx_spawn" : "vfx_prespawn");
                if (!source)
                {
                    throw new InvalidOperationException("Native boss summon particles unavailable.");
                }
                effect = new GameObject("PortableShips.CastMagic");
                // Built inactive, so no copy starts before all of them are configured.
                effect.SetActive(false);
                effect.transform.SetPositionAndRotation(point + Vector3.up * 0.2f, rotation);
                effect.transform.localScale = new Vector3(1.5f, 1f, 1.5f);
                foreach (ParticleSystem system in source.GetComponentsInChildren<ParticleSystem>(true))
                {
                    GameObject holder = new GameObject(system.name);
                    holder.transform.SetParent(effect.transform, false);
                    GameObject clone = UnityEngine.Object.Instantiate(system.gameObject, holder.transform, false);
                    // Scripts are stripped so each copy is only a particle system, with no source
                    // behaviour.
                    foreach (MonoBehaviour script in clone.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        UnityEngine.Object.DestroyImmediate(script);
                    }
                    foreach (ParticleSystem nested in clone.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // Nested systems get their own copy from the outer loop, so they are
                        // removed here rather than copied twice.
                        if (nested && nested.gameObject != clone) UnityEngine.Object.DestroyImmediate(nested.gameObject);
                    }
                    // Reproduces the source system's pose relative to the source root; for
                    // example, a system 1 unit above the source root sits 1 unit above the holder,
                    // before the root's 1.5 horizontal scale.
                    clone.transform.localPosition = source.transform.InverseTransformPoint(system.transform.position);
                    clone.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * system.transform.rotation;
                    ParticleSystem copy = clone.GetComponent<ParticleSystem>();
                    copy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var main = copy.main;
                    main.playOnAwake = false;
                    main.startDelay = 0f;
                    // A burst plays once for 0.4 s; the lingering version loops in 2.5 s cycles.
                    main.duration = burst ? 0.4f : 2.5f;
                    main.loop = !burst;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, burst ? 1.2f : 0.9f);
                    main.startSizeMultiplier *= 1.5f;
                    // Clamped to 600..1200: a source limit of 300 becomes 600, 1000 stays 1000,
                    // and 5000 becomes 1200.
                    main.maxParticles = Mathf.Min(1200, Mathf.Max(main.maxParticles, 600));
                    var emission = copy.emission;
                    emission.rateOverTime = burst ? 40f : 120f;
                    // Adds one burst at time zero, 100 particles for a burst or 50 otherwise, on
                    // top of the steady emission rate.
                    emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(burst ? 100 : 50)) });
                    clone.SetActive(true);
                }
                Light light = effect.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.45f, 0.15f);
                light.range = 7f;
                light.intensity = burst ? 2f : 1.2f;
                light.shadows = LightShadows.None;
                effect.SetActive(true);
                foreach (ParticleSystem system in effect.GetComponentsInChildren<ParticleSystem>()) { system.Play(); }
                // The root is destroyed after 1.8 s for a burst or 3.5 s otherwise, which also
                // ends the looping systems.
                UnityEngine.Object.Destroy(effect, burst ? 1.8f : 3.5f);
                return effect;
            }
            catch (Exception exception)
            {
                if (effect) UnityEngine.Object.Destroy(effect);
                if (!reported)
                {
                    reported = true;
                    PortableShipsPlugin.Instance.Error("Ship cast visuals: " + exception.Message);
                }
                return null;
            }
        }
    }
}

/*
 * Borrows the Greater Wisp's looping fire particle system and its material so fire can be cloned
 * onto other objects. Ready runs Find on first access, which loads the wisp prefab through
 * Addressables (or LegacyResourcesAPI if that fails), picks the first looping system that looks
 * like fire, and records its size, rate and lifetime for callers. Find runs at most once, because
 * searched is set before any loading, so a failed lookup leaves Ready false for the rest of the
 * session. Spawn clones the template stripped to its particles, and Size, Times, Scale and
 * ScaleTravel let callers resize a clone in proportion.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrolyMod
{
    internal static class BrolyWispFire
    {
        private const string BodyKey = "RoR2/Base/GreaterWisp/GreaterWispBody.prefab";
        private const string MaterialKey = "RoR2/Base/GreaterWisp/matGreaterWispFire.mat";

        /// <summary>
        /// Together with template and material this is the cached lookup state; nothing here resets
        /// it.
        /// </summary>
        private static bool searched;
        private static ParticleSystem template;
        private static Material material;

        /// <summary>
        /// Set by Find only when it succeeds, so these read 0 until then.
        /// </summary>
        public static float TemplateSize { get; private set; }
        public static float TemplateRate { get; private set; }
        public static float TemplateLifetime { get; private set; }

        public static bool Ready
        {
            get
            {
                if (!searched) Find();
                // True only when Find kept both a template and a material; Find clears template
                // when the material is missing, so one without the other cannot pass.
                return template && material;
            }
        }

        private static void Find()
        {
            searched = true;

            GameObject prefab = Load<GameObject>(BodyKey);
            if (!prefab) prefab = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/GreaterWispBody");
            if (!prefab)
            {
                BrolyPlugin.Log.LogWarning("Wisp fire: couldn't load the Greater Wisp.");
                return;
            }

            // materials are kept by the models, since particle renderers often point at material instances that are no longer there
            Dictionary<Renderer, Material> fromModel = new Dictionary<Renderer, Material>();
            // Maps each renderer to its CharacterModel default material; a later model overwrites
            // an earlier entry for the same renderer.
            foreach (RoR2.CharacterModel model in prefab.GetComponentsInChildren<RoR2.CharacterModel>(true))
            {
                foreach (RoR2.CharacterModel.RendererInfo info in model.baseRendererInfos)
                    if (info.renderer && info.defaultMaterial) fromModel[info.renderer] = info.defaultMaterial;
            }

            Material found = null;
            // Every particle system is logged, but only the first looping one named Fire, or whose
            // material name contains Fire, becomes the template; later matches are skipped by the
            // template check.
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystemRenderer rend = ps.GetComponent<ParticleSystemRenderer>();
                Material mat = rend ? rend.sharedMaterial : null;
                // The model's material is used only when the renderer's own shared material is
                // empty.
                if (!mat && rend) fromModel.TryGetValue(rend, out mat);
                BrolyPlugin.Log.LogInfo($"Wisp fire: particles {ps.name} (material {(mat ? mat.name : "none")}, loop {ps.main.loop}, " +
                                        $"render {(rend ? rend.renderMode.ToString() : "-")}, size {Size(ps):0.00}, rate {ps.emission.rateOverTimeMultiplier:0.0})");

                if (template || !ps.main.loop) continue;
                if (ps.name == "Fire" || (mat && mat.name.Contains("Fire")))
                {
                    template = ps;
                    found = mat;
                }
            }

            // If no template was chosen or its material was empty, the material is loaded by its
            // address instead.
            if (!found) found = Load<Material>(MaterialKey);

            if (!template)
            {
                BrolyPlugin.Log.LogWarning("Wisp fire: found no fire particles on the Greater Wisp.");
                return;
            }
            if (!found)
            {
                BrolyPlugin.Log.LogWarning("Wisp fire: couldn't load matGreaterWispFire.");
                template = null;
                return;
            }

            TemplateSize = Size(template);
            // Kept at least 1, so a template emitting 0 per second still reports 1.
            TemplateRate = Mathf.Max(1f, template.emission.rateOverTimeMultiplier);
            // A constant lifetime 2, or a random one from 1.5 to 2, gives 2; a lifetime whose
            // constantMax is 0 falls back to the multiplier.
            TemplateLifetime = template.main.startLifetime.constantMax > 0
                ? template.main.startLifetime.constantMax
                : template.main.startLifetimeMultiplier;
            material = found;
            // The remap texture is read only to be reported in the log line below.
            Texture remap = found.HasProperty("_RemapTex") ? found.GetTexture("_RemapTex") : null;
            BrolyPlugin.Log.LogInfo($"Wisp fire: using {template.name} with {found.name} ({(found.shader ? found.shader.name : "no shader")}, ramp {(remap ? remap.name : "none")}).");
        }

        /// <summary>
        /// Loads synchronously by blocking on the Addressables handle; any exception becomes a
        /// logged warning and a null result, so callers test the result instead of catching.
        /// </summary>
        private static T Load<T>(string key) where T : UnityEngine.Object
        {
            try
            {
                var handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(key);
                return handle.WaitForCompletion();
            }
            catch (System.Exception e)
            {
                BrolyPlugin.Log.LogWarning($"Wisp fire: couldn't load {key}: {e.Message}");
                return null;
            }
        }

        // a particle system's base size no matter what its curves are doing
        // a constant curve can be a random one
        public static float Size(ParticleSystem system)
        {
            // Example: a random size between 0.5 and 2 gives 2, a constant 1.2 gives 1.2, and a
            // curve gives its multiplier.
            ParticleSystem.MinMaxCurve start = system.main.startSize;
            switch (start.mode)
            {
                case ParticleSystemCurveMode.TwoConstants: return Mathf.Max(start.constantMin, start.constantMax);
                case ParticleSystemCurveMode.Constant: return start.constant;
                default: return system.main.startSizeMultiplier;
            }
        }

        /// <summary>
        /// Multiplies a curve by k without changing its mode: constant 3 with k 2 gives 6, random 1
        /// to 2 gives 2 to 4, and curves keep their shape with curveMultiplier scaled. MinMaxCurve
        /// is a struct, so c is a copy and the caller must assign the result back.
        /// </summary>
        public static ParticleSystem.MinMaxCurve Times(ParticleSystem.MinMaxCurve c, float k)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant: return new ParticleSystem.MinMaxCurve(c.constant * k);
                case ParticleSystemCurveMode.TwoConstants: return new ParticleSystem.MinMaxCurve(c.constantMin * k, c.constantMax * k);
                default: c.curveMultiplier *= k; return c;
            }
        }

        // size, rate and travel, so the fire stays in proportion to whatever it is on
        public static void Scale(ParticleSystem system, float size, float rate)
        {
            // Unity's module structs write through to the particle system, so assigning to main
            // and emission changes the system itself.
            ParticleSystem.MainModule main = system.main;
            main.startSize = Times(main.startSize, size);

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = Times(emission.rateOverTime, rate);

            // The same size factor scales travel, so with size 0.5 a start speed of 4 becomes 2
            // and gravity halves too.
            ScaleTravel(system, size);
        }

        // its speed, with gravity and everything driving it, so its reach stays in proportion to its size
        public static void ScaleTravel(ParticleSystem system, float size)
        {
            ParticleSystem.MainModule main = system.main;
            main.startSpeed = Times(main.startSpeed, size);
            main.gravityModifier = Times(main.gravityModifier, size);

            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            // Only enabled modules are scaled; a disabled module keeps its unscaled values.
            if (velocity.enabled)
            {
                velocity.x = Times(velocity.x, size);
                velocity.y = Times(velocity.y, size);
                velocity.z = Times(velocity.z, size);
            }
            ParticleSystem.ForceOverLifetimeModule force = system.forceOverLifetime;
            if (force.enabled)
            {
                force.x = Times(force.x, size);
                force.y = Times(force.y, size);
                force.z = Times(force.z, size);
            }
            ParticleSystem.NoiseModule noise = system.noise;
            if (noise.enabled) noise.strength = Times(noise.strength, size);
        }


        public static ParticleSystem Spawn(Transform parent = null)
        {
            // Returns null when the lookup failed, so callers must handle having no fire.
            if (!Ready) return null;

            // Instantiated with worldPositionStays false, then the local transform is reset below
            // so the clone sits exactly on parent, or at the origin when parent is null.
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            go.name = "WispFire";

            // none of the borrowed fabric: the light, sound, the wisps billowing smaller away from it
            foreach (Transform child in go.transform) UnityEngine.Object.Destroy(child.gameObject);
            // Destroy is deferred to the end of the frame, so the removed children and components
            // still exist during this call; only Transform, ParticleSystem and its renderer are
            // kept.
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c is Transform || c is ParticleSystem || c is ParticleSystemRenderer) continue;
                UnityEngine.Object.Destroy(c);
            }
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            // Activated in case the template's object was inactive in the prefab.
            go.SetActive(true);

            ParticleSystem system = go.GetComponent<ParticleSystem>();
            // Stopped and cleared, with playOnAwake off, so the clone emits nothing until the
            // caller plays it, leaving time to apply Scale first.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;

            // the wisp's own material
            system.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;

            return system;
        }
    }
}

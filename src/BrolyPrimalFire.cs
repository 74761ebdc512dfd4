using System.Collections.Generic;
using FaintAnimeUtilities;
using RoR2;
using UnityEngine;

namespace BrolyMod
{
    // Broly's Primal form gives off flames from his hair, eyes, chest, wrists,
    // ankles and tail. Each part gets a particle system emitting from that part's
    // skinned mesh; when Primal ends they stop emitting and let what's out burn
    // out where it is.
    internal class BrolyPrimalFire : MonoBehaviour
    {
        // Where each flame starts on his model, its rate, size and how much it
        // grows as the flames get stronger.
        private static readonly (string part, string system, float rate, float size, float flare)[] Parts =
        {
            ("Hair", "Hair_Primal", 60f, 0.55f, 1.6f),
            ("Eyes", "Eyes_Primal", 16f, 0.16f, 1f),
            ("Chest", "Emit_Chest_Primal", 30f, 0.28f, 1f),
            ("Wrists", "Emit_Wrists_Primal", 22f, 0.28f, 1.9f),
            ("Ankles", "Emit_Ankles_Primal", 22f, 0.30f, 1.9f),
            ("Tail", "Tail_Primal", 24f, 0.26f, 1f),
        };

        // How much more of it there is, and how large, at each strength.
        private static readonly float[] RateMult = { 1f, 1.8f, 2.6f };
        /// <summary>
        /// Indexed by strength 0, 1 or 2, so each table needs exactly three entries.
        /// </summary>
        private static readonly float[] SizeMult = { 1f, 1.35f, 1.6f };

        // How much brighter it burns at each strength.
        private static readonly float[] Brightness = { 1f, 1.6f, 2.2f };

        private CharacterBody body;
        private FormController forms;
        private BrolyRageController rage;
        private ModelLocator locator;

        private class Flames
        {
            public ParticleSystem system;
            public Material material;
            public Color tint;
            public float boost;
            public ParticleSystem.MinMaxCurve rate;
            public ParticleSystem.MinMaxCurve size;
            // How much this one grows as the flames get stronger.
            public float flare;
        }
        private readonly List<Flames> flames = new List<Flames>();

        private readonly List<GameObject> spawned = new List<GameObject>();
        /// <summary>
        /// built is never reset, so the flames are built once per body, the first time Primal
        /// shows, and reused after that.
        /// </summary>
        private bool built, burning;

        // The strength it's tuned for: -1 for none yet, and 0/1/2 for neither,
        // one or both of rage and Ki charging.
        private int strength = -1;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            forms = GetComponent<FormController>();
            rage = GetComponent<BrolyRageController>();
            locator = GetComponent<ModelLocator>();
        }

        private int Strength()
        {
            int i = 0;
            if (rage && rage.IsActive) i++;
            if (forms && forms.IsChargingKi) i++;
            return i;
        }

        private void Update()
        {
            var model = locator ? locator.modelTransform : null;
            // Flames only show in the form abbreviated "PRIMAL", and are hidden while cloaked; a
            // missing body doesn't block them.
            bool want = model != null && forms && forms.CurrentForm != null && forms.CurrentForm.abbreviation == "PRIMAL" && (!body || !body.hasCloakBuff);
            if (want && !built) Build(model);
            if (want != burning) SetBurning(want);
            if (burning)
            {
                int s = Strength();
                // Only retuned when the strength changes, not every frame.
                if (s != strength) SetStrength(s);
            }
        }

        private void Build(Transform model)
        {
            built = true;
            // The shared wisp fire when it's available, otherwise the part's own prefab.
            bool fit = BrolyWispFire.Ready;
            foreach (var (key, part, rate, size, flare) in Parts)
            {
                // Every active skinned mesh whose name starts with the part's prefix gets its own
                // flames, so one part can match several meshes or none.
                foreach (var mesh in model.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    if (!mesh.name.StartsWith(part) || !mesh.sharedMesh) continue;
                    if (fit)
                    {
                        var fx = BrolyWispFire.Spawn(model);
                        fx.name = "PrimalFire_" + key;
                        spawned.Add(fx.gameObject);
                        // Scales the shared template to this part's values; the 0.01 floor keeps a
                        // zero template size from dividing by zero.
                        BrolyWispFire.Scale(fx, size / Mathf.Max(0.01f, BrolyWispFire.TemplateSize), rate / BrolyWispFire.TemplateRate);
                        Add(fx, mesh, flare);
                    }
                    else
                    {
                        var prefab = BrolyAssets.Prefab(BrolyNames.FxPrimalFire(key));
                        // A part with no prefab of its own is skipped and has no flames.
                        if (!prefab) continue;
                        var fx = UnityEngine.Object.Instantiate(prefab, model, false);
                        spawned.Add(fx);
                        foreach (var system in fx.GetComponentsInChildren<ParticleSystem>(true)) Add(system, mesh, flare);
                    }
                }
            }
        }

        private void Add(ParticleSystem system, SkinnedMeshRenderer part, float flare)
        {
            var main = system.main;
            // World space leaves flames where they were emitted as he moves, so they trail behind
            // and can burn out after he leaves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Shape scaling makes the emitter follow the mesh's scale.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.playOnAwake = false;

            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
            shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            shape.skinnedMeshRenderer = part;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            shape.scale = Vector3.one;

            // Cleared at once so nothing shows until SetBurning starts it.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // Reading .material gives this renderer its own material instance, which is why
            // OnDestroy destroys it.
            var material = system.GetComponent<ParticleSystemRenderer>().material;
            // The starting tint, boost, rate and size are kept so each strength is worked out from
            // them, not from the last one.
            flames.Add(new Flames {
                system = system,
                material = material,
                tint = material && material.HasProperty("_TintColor") ? material.GetColor("_TintColor") : Color.white,
                boost = material && material.HasProperty("_Boost") ? material.GetFloat("_Boost") : 1f,
                rate = system.emission.rateOverTime,
                size = system.main.startSize,
                flare = flare,
            });
        }

        private void SetBurning(bool on)
        {
            burning = on;
            foreach (var flame in flames)
            {
                if (!flame.system) continue;
                // On the way out, it stops emitting and lets what's out burn out.
                if (on) flame.system.Play(true);
                else flame.system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            // Forces SetStrength to run on the next burning frame, even if the strength is
            // unchanged.
            strength = -1;
        }

        private void SetStrength(int strength)
        {
            this.strength = strength;
            foreach (var flame in flames)
            {
                if (!flame.system) continue;
                var emission = flame.system.emission;
                // At strength 1 the part's flare is used as is; at 2 its growth is 1.5 times as
                // much, so hair at 1.6 gives 1 + 0.6 × 1.5 = 1.9.
                float s = strength == 0 ? 1f : strength == 1 ? flame.flare : 1f + (flame.flare - 1f) * 1.5f;
                // Hair at strength 2: 60 × 2.6 × 1.9 ≈ 296 per second.
                emission.rateOverTime = BrolyWispFire.Times(flame.rate, RateMult[strength] * s);
                var main = flame.system.main;
                main.startSize = BrolyWispFire.Times(flame.size, SizeMult[strength] * s);
                if (!flame.material) continue;
                if (flame.material.HasProperty("_Boost"))
                    flame.material.SetFloat("_Boost", flame.boost * Brightness[strength]);
                else if (flame.material.HasProperty("_TintColor"))
                {
                    // Where there's no boost to drive, the brightness goes in
                    // through the tint's rgb and its alpha is left alone.
                    var c = flame.tint * Brightness[strength];
                    c.a = flame.tint.a;
                    flame.material.SetColor("_TintColor", c);
                }
            }
        }

        private void OnDestroy()
        {
            foreach (var fx in spawned) if (fx) UnityEngine.Object.Destroy(fx);
            // Destroys the material instances made when Add read the renderer's material.
            foreach (var flame in flames) if (flame.material) UnityEngine.Object.Destroy(flame.material);
        }
    }
}

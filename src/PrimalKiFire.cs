using UnityEngine;

namespace BrolyMod
{
    /// <summary>
    /// Gives one of Broly's ki weapons the fire treatment, without editing
    /// his weapon: the fire rides along as a companion emitter glued to the
    /// weapon object, and is fit to it every so often -- its shape becomes
    /// the weapon's bounds, its flame size follows the shape's radius and
    /// its rate the shape's surface.
    /// </summary>
    internal class PrimalKiFire : MonoBehaviour
    {
        /// <summary>
        /// Filled once in Start with every renderer under the weapon, inactive ones included, so
        /// parts switched on later are measured without searching again.
        /// </summary>
        private readonly System.Collections.Generic.List<Renderer> renderers =
            new System.Collections.Generic.List<Renderer>();

        private const float RefitTime = 0.2f;
        /// Emission density over the shape's surface — the same at any size.
        private const float FlamesPerSquareMetre = 5f;
        private const float MinRate = 14f, MaxRate = 260f;
        /// Flame size as a fraction of the shape's radius, and the clamp on
        /// how far that size can grow.
        private const float FlameSizeOfRadius = 0.9f;
        private const float MinFlameSize = 0.2f, MaxFlameSize = 4.5f;

        private ParticleSystem fire;
        private ParticleSystem.MinMaxCurve baseSize;
        private ParticleSystem.MinMaxCurve baseRate;
        private float baseSizeValue;
        private float refit;
        /// The travel scale currently applied to the flames above their
        /// template — so each refit can divide it back out and apply the new one.
        private float travelApplied = 1f;

        private void Start()
        {
            fire = BrolyWispFire.Spawn();
            // With no companion spawned, every later method returns early, so the weapon simply
            // goes without fire.
            if (!(bool)fire) return;
            fire.name = "PrimalKiFire_" + name;
            var main = fire.main;
            // World simulation leaves flames already emitted behind as the weapon moves, trailing
            // it rather than being dragged along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            baseSize = main.startSize;
            baseRate = fire.emission.rateOverTime;
            // Floored at 0.01 because Fit divides by it; a zero template size would otherwise give
            // an infinite flame size.
            baseSizeValue = Mathf.Max(0.01f, BrolyWispFire.TemplateSize);
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                renderers.Add(r);
            // Placed on the weapon before the first Fit and Play, so no flames appear at the
            // emitter's spawn point.
            fire.transform.SetPositionAndRotation(transform.position,
                transform.rotation);
            Fit();
            fire.Play(true);
        }

        private void LateUpdate()
        {
            // Unity's overloaded bool is false for a destroyed object as well as for null.
            if (!fire) return;
            fire.transform.position = transform.position;
            fire.transform.rotation = transform.rotation;
            var on = gameObject.activeInHierarchy;
            // Emission is switched only when it differs from the weapon's active state, so Play is
            // not called again every frame.
            if (on != fire.isEmitting)
            {
                if (on) fire.Play(true);
                else fire.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            // Refitting is spaced RefitTime apart rather than done every frame, since Fit walks
            // every renderer and eight corners of each.
            refit -= Time.deltaTime;
            if (refit <= 0f) Fit();
        }

        private void OnDisable()
        {
            // Only emission stops; flames already alive burn out, and OnDestroy decides the
            // emitter's lifetime.
            if (fire)
                fire.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        /// The companion outlives its weapon only long enough for its last
        /// flames to burn out.
        private void OnDestroy()
        {
            if (!fire) return;
            fire.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // Lingers for the template lifetime plus half a second, never less than one second, so
            // the last flames can finish.
            Object.Destroy(fire.gameObject,
                Mathf.Max(1f, BrolyWispFire.TemplateLifetime + 0.5f));
        }

        private void Fit()
        {
            refit = RefitTime;

            // The weapon, measured — in its own local space, so (with world
            // simulation) the bounds move as it does.
            var bounds = new Bounds();
            var bounded = false;
            var particleBounds = new Bounds();
            var particleBounded = false;
            // Destroyed, disabled or inactive renderers are skipped, so the shape follows only
            // what is visible now.
            foreach (var r in renderers)
            {
                if (!r || !r.enabled || !r.gameObject.activeInHierarchy)
                    continue;
                // Particle systems are measured separately. Meshes are taken
                // from their own local bounds through their transform (a skinned
                // mesh's bounds are relative to its root bone); anything
                // else (line and trail renderers, whose bounds are in world
                // space) is taken as it is.
                if (r is ParticleSystemRenderer) Encapsulate(ref particleBounds, ref particleBounded, r.bounds, null);
                else if (r is MeshRenderer || r is SkinnedMeshRenderer) Encapsulate(ref bounds, ref bounded, r.localBounds,
                    r is SkinnedMeshRenderer skinned && skinned.rootBone ? skinned.rootBone : r.transform);
                else Encapsulate(ref bounds, ref bounded, r.bounds, null);
            }
            // Without any mesh, the weapon's particle systems give its shape.
            if (!bounded)
            {
                // Meshes and line renderers take priority; particle bounds are used only when none
                // of those were found.
                bounds = particleBounds;
                bounded = particleBounded;
            }
            if (!bounded)
            {
                // Nothing worth bounding yet — a small default shape.
                bounds = new Bounds(Vector3.zero, Vector3.one * 0.6f);
            }

            // The shape follows the weapon's current scale.
            var scale = transform.lossyScale;
            var extent = Vector3.Scale(bounds.size, new Vector3(
                Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            // Each side is at least 0.3, so a flat or thin weapon still gets a shape with volume.
            extent = Vector3.Max(extent, Vector3.one * 0.3f);
            var smallest = Mathf.Min(extent.x, Mathf.Min(extent.y, extent.z));
            var largest = Mathf.Max(extent.x, Mathf.Max(extent.y, extent.z));
            // The radius the flames are sized from: half the thinnest side
            // for a box, the sphere's own radius for a sphere.
            var flameRadius = smallest * 0.5f;
            float surface;

            var shape = fire.shape;
            shape.enabled = true;
            // The bounds centre is local and unscaled, so it is multiplied by the scale to match
            // the scaled extent.
            shape.position = Vector3.Scale(bounds.center, scale);
            shape.rotation = Vector3.zero;
            // A sphere when no side reaches 1.8 times the thinnest. Extent 1 × 1.2 × 1.5 gives a
            // sphere of radius 3.7 / 6 ≈ 0.62; 1 × 1 × 2 gives a box.
            if (largest < smallest * 1.8f)
            {
                // The radius is the average half-side, so the sphere sits between the box's
                // inscribed and enclosing sizes.
                var radius = (extent.x + extent.y + extent.z) / 6f;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = radius;
                shape.radiusThickness = 0.15f;
                shape.scale = Vector3.one;
                surface = 4f * Mathf.PI * radius * radius;
                flameRadius = radius;
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.boxThickness = Vector3.zero;
                // The box is shrunk by the same 0.9 factor used for flame size, so flames sit
                // inside the weapon's outline.
                shape.scale = extent * FlameSizeOfRadius;
                surface = 2f * (extent.x * extent.y + extent.y * extent.z
                    + extent.x * extent.z);
            }

            // Example: box sides 0.4 × 0.4 × 2 give radius 0.2, times 0.9 is 0.18, clamped up to
            // 0.2.
            var size = Mathf.Clamp(flameRadius * FlameSizeOfRadius,
                MinFlameSize, MaxFlameSize);
            // Example: that box has surface 2 × (0.16 + 0.8 + 0.8) = 3.52, which times 5 is 17.6
            // flames a second, within 14 to 260.
            var rate = Mathf.Clamp(surface * FlamesPerSquareMetre,
                MinRate, MaxRate);
            // A weapon scaled down to almost nothing gets no flames.
            if (Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y),
                Mathf.Abs(scale.z))) < 0.05f)
                rate = 0f;
            var main = fire.main;
            // Start size and rate are scaled from the curves captured in Start, never from the
            // current ones, so repeated refits do not compound.
            main.startSize = BrolyWispFire.Times(baseSize, size / baseSizeValue);
            var emission = fire.emission;
            emission.rateOverTime = BrolyWispFire.Times(baseRate,
                rate / BrolyWispFire.TemplateRate);

            // Flame travel scales with flame size: the previous factor is
            // divided back out and the new one applied.
            var grow = size / baseSizeValue;
            // Travel is rescaled on the live system, so only the ratio to the factor already
            // applied is passed. A size going from 1 to 1.5 times the template passes 1.5 and then
            // stores it.
            BrolyWispFire.ScaleTravel(fire, grow / travelApplied);
            travelApplied = grow;
        }

        /// <summary>Folds the eight corners of a bounds — through
        /// <paramref name="space"/> if given — into this object's local space,
        /// growing the result to cover them.</summary>
        private void Encapsulate(ref Bounds into, ref bool any, Bounds b,
            Transform space)
        {
            var min = b.min;
            var max = b.max;
            // Bits 0, 1 and 2 of i choose min or max on x, y and z, which covers all eight
            // corners.
            for (int i = 0; i < 8; i++)
            {
                var p = new Vector3(
                    (i & 1) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z);
                // Mesh local bounds go through their own transform into world space; bounds
                // already in world space skip this step.
                if (space) p = space.TransformPoint(p);
                p = transform.InverseTransformPoint(p);
                // The first corner seeds the bounds, because a default Bounds would always include
                // the origin.
                if (!any)
                {
                    into = new Bounds(p, Vector3.zero);
                    any = true;
                }
                else
                {
                    into.Encapsulate(p);
                }
            }
        }
    }
}

// Stand-in for the Unity engine: colliders, Rigidbody, Physics queries (against collider shapes/bounds), Camera.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }


public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
}

public class Collider : Component
{
    bool m_Enabled = true;
    public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    public bool isTrigger;
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    public virtual Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    // First hit of a ray (unit direction) on the shape grown by `grow`; rays starting inside miss, as in Unity.
    internal virtual bool Cast(Vector3 origin, Vector3 dir, float grow, out float t, out Vector3 normal)
    {
        var b = bounds;
        b.Expand(grow * 2f);
        return Physics.RayBox(origin, dir, b, out t, out normal);
    }
    internal static Bounds WorldBounds(Transform t, Bounds local)
    {
        Vector3 a = local.min, c = local.max;
        var w = new Bounds(t.TransformPoint(a), Vector3.zero);
        for (int i = 1; i < 8; i++)
            w.Encapsulate(t.TransformPoint(new Vector3((i & 1) == 0 ? a.x : c.x, (i & 2) == 0 ? a.y : c.y, (i & 4) == 0 ? a.z : c.z)));
        return w;
    }
    internal static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    Vector3 WorldCenter => transform.TransformPoint(center);
    float WorldRadius => radius * MaxAbs(transform.lossyScale);
    public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
    public override Vector3 ClosestPoint(Vector3 p)
    {
        Vector3 c = WorldCenter, d = p - c;
        float r = WorldRadius;
        return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
    }
    internal override bool Cast(Vector3 o, Vector3 dir, float grow, out float t, out Vector3 n)
    {
        Vector3 c = WorldCenter, m = o - c;
        float r = WorldRadius + grow, b = Vector3.Dot(m, dir), cc = m.sqrMagnitude - r * r, disc = b * b - cc;
        t = 0; n = Vector3.zero;
        if (cc <= 0f || b > 0f || disc < 0f) return false;
        t = -b - Mathf.Sqrt(disc);
        n = (o + dir * t - c).normalized;
        return true;
    }
}

/// <summary>
/// Casts hit this box's world-axis bounds through the base Collider.Cast. A rotated box is hit as
/// its larger enclosing axis-aligned box, unlike Unity, which tests the rotated box itself.
/// </summary>
public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;
    public override Bounds bounds => WorldBounds(transform, new Bounds(center, size));
    public override Vector3 ClosestPoint(Vector3 p)
    {
        var local = new Bounds(center, size);
        Vector3 l = transform.InverseTransformPoint(p);
        return local.Contains(l) ? p : transform.TransformPoint(local.ClosestPoint(l));
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f, height = 2f;
    public int direction = 1;
    void Segment(out Vector3 a, out Vector3 b, out float r)
    {
        Vector3 s = transform.lossyScale, axis = Vector3.zero;
        axis[direction] = 1f;
        float other = 0f;
        for (int i = 0; i < 3; i++) if (i != direction) other = Mathf.Max(other, Mathf.Abs(s[i]));
        r = radius * other;
        Vector3 c = transform.TransformPoint(center), dir = transform.TransformDirection(axis).normalized;
        float half = Mathf.Max(0f, height * 0.5f * Mathf.Abs(s[direction]) - r);
        a = c - dir * half; b = c + dir * half;
    }
    /// <summary>
    /// Casts against a capsule also use these axis-aligned bounds, square corners included, unlike
    /// Unity, which tests the rounded capsule shape.
    /// </summary>
    public override Bounds bounds
    {
        get
        {
            Segment(out var a, out var b, out float r);
            var w = new Bounds(a, Vector3.zero);
            w.Encapsulate(b);
            w.Expand(2f * r);
            return w;
        }
    }
    public override Vector3 ClosestPoint(Vector3 p)
    {
        Segment(out var a, out var b, out float r);
        Vector3 ab = b - a;
        float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        Vector3 q = a + ab * t, d = p - q;
        return d.sqrMagnitude <= r * r ? p : q + d.normalized * r;
    }
}

public class Rigidbody : Component
{
    public Vector3 velocity;
    public float mass = 1f;
    public bool useGravity = true, isKinematic, detectCollisions = true;
    public Vector3 position { get => transform.position; set => transform.position = value; }
    /// <summary>
    /// Velocity changes at once here, scaled by fixedDeltaTime for Force and Acceleration. Unity
    /// applies added forces during the next physics step, so reading velocity straight after the
    /// call does not show them there.
    /// </summary>
    public void AddForce(Vector3 force, ForceMode mode)
    {
        if (isKinematic) return;
        float m = Mathf.Max(mass, 1e-7f), dt = Time.fixedDeltaTime;
        velocity += mode == ForceMode.Force ? force * dt / m : mode == ForceMode.Acceleration ? force * dt
                  : mode == ForceMode.Impulse ? force / m : force;
    }
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5, AllLayers = -1;
    public static bool queriesHitTriggers = true;

    static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
    {
        bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        foreach (var c in Component.all.ToArray())
            if (c is Collider col && !col.destroyed && col.enabled && (triggers || !col.isTrigger)
                && (mask & (1 << col.gameObject.layer)) != 0 && col.gameObject.activeInHierarchy) yield return col;
    }

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Live(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    // Nearest hit of a ray (radius 0) or swept sphere against the live colliders.
    static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction q)
    {
        hit = default;
        Vector3 dir = direction.normalized;
        if (dir == Vector3.zero) return false;
        float best = maxDistance;
        bool any = false;
        foreach (var c in Live(mask, q))
        {
            if (!c.Cast(origin, dir, radius, out float t, out Vector3 n) || t > best) continue;
            Vector3 centre = origin + dir * t;
            best = t;
            any = true;
            hit = new RaycastHit { collider = c, distance = t, normal = n, point = radius > 0f ? c.ClosestPoint(centre) : centre };
        }
        return any;
    }

    // Slab test of a ray against a box; a ray starting inside misses, as in Unity.
    internal static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float tHit, out Vector3 normal)
    {
        float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
        int axis = -1;
        Vector3 min = b.min, max = b.max;
        tHit = 0; normal = Vector3.zero;
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
            float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tMin) { tMin = t1; axis = i; }
            tMax = Mathf.Min(tMax, t2);
        }
        if (tMin > tMax || tMax < 0f) return false;
        if (tMin < 0f || axis < 0) return false;
        tHit = tMin;
        normal[axis] = -Mathf.Sign(d[axis]);
        return true;
    }
}

/// <summary>
/// Empty here: none of Unity's Camera members exist in this stub.
/// </summary>
public class Camera : Behaviour
{
}

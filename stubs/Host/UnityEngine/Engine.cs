// Stand-in for the Unity engine: the lifecycle (Awake/OnEnable/Start/.../OnDestroy), Instantiate and Destroy, Time, Input, Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

internal static class Engine
{
    static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
    internal static readonly List<(Object obj, float at)> pending = new List<(Object, float)>();

    // A lifecycle method (any visibility, no parameters) declared anywhere in the class chain.
    static MethodInfo Method(Type type, string name)
    {
        if (methods.TryGetValue((type, name), out var m)) return m;
        for (var t = type; m == null && t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return methods[(type, name)] = m;
    }
    internal static void Call(Object o, string name)
    {
        var m = Method(o.GetType(), name);
        if (m == null) return;
        try { m.Invoke(o, null); }
        catch (TargetInvocationException e) { GameHost.Host.Report(e.InnerException ?? e); }
    }

    // Awake once the object is first active in the hierarchy; OnEnable/OnDisable as (active and enabled) changes.
    internal static void UpdateState(Component c)
    {
        if (c.destroyed || c.go == null) return;
        bool active = c.go.activeInHierarchy;
        if (active && !c.awoken)
        {
            c.awoken = true;
            Call(c, "Awake");
            if (c.destroyed) return;
            active = c.go.activeInHierarchy;
        }
        bool on = active && c.awoken && (!(c is Behaviour b) || b.enabled);
        if (on == c.onEnabled) return;
        c.onEnabled = on;
        Call(c, on ? "OnEnable" : "OnDisable");
    }
    internal static void Refresh(GameObject g)
    {
        foreach (var o in g.Tree(true).ToArray())
            foreach (var c in o.components.ToArray()) UpdateState(c);
    }

    internal static void Destroy(Object o, float t)
    {
        if (o) pending.Add((o, Time.time + Math.Max(0f, t)));
    }
    internal static void ProcessDestroys()
    {
        // OnDestroy may destroy more; those due now go in the same frame.
        for (var due = Due(); due.Count > 0; due = Due()) foreach (var p in due) DestroyNow(p.obj);
        GameObject.all.RemoveAll(g => g.destroyed);
    }
    static List<(Object obj, float at)> Due()
    {
        var due = pending.Where(p => p.at <= Time.time + 1e-4f).ToList();
        pending.RemoveAll(p => p.at <= Time.time + 1e-4f);
        return due;
    }
    internal static void DestroyNow(Object o)
    {
        if (!o) return;
        if (o is GameObject g)
        {
            if (GameHost.Host.IsPrefabRoot(g)) return;
            var tree = g.Tree(true).ToArray();
            foreach (var x in tree)
                foreach (var c in x.components.ToArray())
                    if (c.onEnabled && !c.destroyed) { c.onEnabled = false; Call(c, "OnDisable"); }
            foreach (var x in tree)
                foreach (var c in x.components.ToArray())
                    if (c.awoken && !c.destroyed) Call(c, "OnDestroy");
            foreach (var x in tree)
            {
                foreach (var c in x.components) c.destroyed = true;
                x.destroyed = true;
            }
            g.transform.SetParentRaw(null);
        }
        else if (o is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
        else if (o is Component c)
        {
            if (c.onEnabled) { c.onEnabled = false; Call(c, "OnDisable"); }
            if (c.awoken) Call(c, "OnDestroy");
            c.destroyed = true;
            c.go.components.Remove(c);
        }
        else
        {
            if (o is ScriptableObject) { Call(o, "OnDisable"); Call(o, "OnDestroy"); }
            o.destroyed = true;
        }
    }

    static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static T Clone<T>(T original, Transform parent, bool stays, bool setPose, Vector3 pos, Quaternion rot) where T : Object
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        if (!(original is GameObject) && !(original is Component))
        {
            var copy = (Object)memberwiseClone.Invoke(original, null);
            copy.NewId();
            copy.dontDestroy = false;
            // Apart from lists and arrays, every field keeps the memberwise-clone value, so other
            // reference fields are shared with the original and [NonSerialized] fields keep the
            // original's values; Unity builds a fresh instance and copies the serialized data into
            // it.
            CopyFields(original, copy, new Dictionary<Object, Object>(), true);
            copy.name = original.name + "(Clone)";
            copy.OnCloned();
            if (copy is ScriptableObject) { Call(copy, "Awake"); Call(copy, "OnEnable"); }
            return (T)copy;
        }
        var src = original as GameObject ?? ((Component)(Object)original).gameObject;
        var map = new Dictionary<Object, Object>();
        var pairs = new List<(Component, Component)>();
        var root = CopyTree(src, map, pairs);
        root.name = src.name + "(Clone)";
        Transform rt = root.transform, st = src.transform;
        if (setPose) { rt.SetParentRaw(parent); rt.position = pos; rt.rotation = rot; }
        else if (parent != null && !stays) rt.SetParentRaw(parent);
        else
        {
            rt.localPosition = st.position; rt.localRotation = st.rotation; rt.localScale = st.lossyScale;
            if (parent != null)
            {
                rt.SetParentRaw(parent);
                rt.position = st.position; rt.rotation = st.rotation;
                rt.localScale = new Vector3(st.lossyScale.x / Nz(parent.lossyScale.x), st.lossyScale.y / Nz(parent.lossyScale.y), st.lossyScale.z / Nz(parent.lossyScale.z));
            }
        }
        foreach (var (from, to) in pairs) CopyFields(from, to, map, false);
        Refresh(root);
        return (T)map[original];
    }
    static float Nz(float f) => f == 0 ? 1 : f;

    static GameObject CopyTree(GameObject s, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
    {
        var g = new GameObject(s.name) { layer = s.layer, tag = s.tag, m_Active = s.m_Active };
        map[s] = g;
        map[s.transform] = g.transform;
        g.transform.localPosition = s.transform.localPosition;
        g.transform.localRotation = s.transform.localRotation;
        g.transform.localScale = s.transform.localScale;
        foreach (var c in s.components)
        {
            if (c is Transform || c.destroyed) continue;
            var cc = (Component)Activator.CreateInstance(c.GetType(), true);
            g.Attach(cc);
            map[c] = cc;
            pairs.Add((c, cc));
        }
        foreach (var child in s.transform.children.ToArray())
            if (!child.gameObject.destroyed) CopyTree(child.gameObject, map, pairs).transform.SetParentRaw(g.transform);
        return g;
    }

    // Copies every instance field below Component/Object (not [NonSerialized] ones, not delegates), remapping references.
    static void CopyFields(object src, object dst, Dictionary<Object, Object> map, bool collectionsOnly)
    {
        for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Private fields are copied too, where Unity copies only public fields and those
                // marked [SerializeField]; a skipped field keeps whatever the constructor or field
                // initializer gave it.
                if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                var v = f.GetValue(src);
                if (collectionsOnly && !(v is IList)) continue;
                f.SetValue(dst, Remap(v, map, 0));
            }
    }
    static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();
    static bool Plain(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
        if (!t.IsValueType) return false;
        if (plain.TryGetValue(t, out bool p)) return p;
        plain[t] = true;
        return plain[t] = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => Plain(f.FieldType));
    }
    static object Remap(object v, Dictionary<Object, Object> map, int depth)
    {
        switch (v)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out var m) ? m : o;
            case Array a when a.Rank == 1:
                var arr = (Array)a.Clone();
                if (depth < 4 && !Plain(a.GetType().GetElementType()))
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(a.GetValue(i), map, depth + 1), i);
                return arr;
        }
        var type = v.GetType();
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && depth < 4)
        {
            var list = (IList)Activator.CreateInstance(type);
            foreach (var x in (IList)v) list.Add(Remap(x, map, depth + 1));
            return list;
        }
        if (type.IsValueType && depth < 4 && !Plain(type))
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(v, Remap(f.GetValue(v), map, depth + 1));
        return v;
    }
}

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; } = 0.02f;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float fixedTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static int frameCount { get; private set; }
    /// <summary>
    /// fixedTime advances by each frame's dt rather than in fixedDeltaTime steps as in Unity, and
    /// there is no time scale, so time and unscaledTime always stay equal.
    /// </summary>
    internal static void Advance(float dt) { deltaTime = dt; time += dt; fixedTime += dt; unscaledTime += dt; frameCount++; }
    internal static void Reset() { time = fixedTime = unscaledTime = 0f; frameCount = 0; }
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, RightShift = 303, LeftShift, RightControl, LeftControl, Mouse0 = 323, Mouse1
}

// Keyboard state set by the host; Down holds for the whole frame after the change.
public static class Input
{
    static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);
    public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
    internal static void EndFrame() { before.Clear(); before.UnionWith(held); }
    internal static void Clear() { held.Clear(); before.Clear(); }
}

public enum LogType { Error, Warning, Exception }

public static class Debug
{
    public static void LogWarning(object message) => Emit(LogType.Warning, message);
    public static void LogError(object message) => Emit(LogType.Error, message);
    /// <summary>
    /// Only the exception's type name and message are printed; Unity's LogException also logs the
    /// stack trace.
    /// </summary>
    public static void LogException(Exception e) => Emit(LogType.Exception, e.GetType().Name + ": " + e.Message);
    static void Emit(LogType type, object message)
    {
        string text = message?.ToString() ?? "Null";
        Console.WriteLine($"[{type,-9}: Unity Log] {text}");
    }
}

[AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0;
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
}

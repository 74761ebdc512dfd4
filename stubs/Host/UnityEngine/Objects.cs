// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Transform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    static int lastId;
    [NonSerialized] internal int id = ++lastId;
    [NonSerialized] internal bool destroyed, dontDestroy;
    string m_Name = "";
    public virtual string name { get => m_Name; set => m_Name = value; }
    internal void NewId() { id = ++lastId; destroyed = false; }
    internal virtual void OnCloned() { }

    static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
    public static implicit operator bool(Object o) => !Dead(o);
    public static bool operator ==(Object a, Object b) { bool da = Dead(a), db = Dead(b); return da || db ? da && db : ReferenceEquals(a, b); }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
    public override int GetHashCode() => id;
    public override string ToString() => name + " (" + GetType().FullName + ")";

    public static void Destroy(Object obj) => Engine.Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) => Engine.Destroy(obj, t);
    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        // The mark goes to the root of target's hierarchy. Unity instead warns and keeps nothing
        // alive for an object that is not a root.
        if (go) go.transform.root.gameObject.dontDestroy = true;
    }
    public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, true, false, default, default);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        Engine.Clone(original, parent, worldPositionStays, false, default, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Engine.Clone(original, null, true, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
        Engine.Clone(original, parent, true, true, position, rotation);
    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.all.Where(g => g && g.activeInHierarchy).Cast<Object>().Concat(Component.all.Where(c => c && c.gameObject.activeInHierarchy)).OfType<T>().ToArray();
}

public sealed partial class GameObject : Object
{
    internal static readonly List<GameObject> all = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();
    internal bool m_Active = true;
    Transform m_Transform;
    /// <summary>
    /// Any integer is stored as the layer. Unity rejects a layer outside 0 to 31 with an error.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted as a tag. Unity throws when the tag is not defined in the project.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public GameObject(string name) { this.name = name; all.Add(this); Attach(m_Transform = new Transform()); }

    public Transform transform => m_Transform;
    public bool activeSelf => m_Active;
    public bool activeInHierarchy
    {
        get { for (var t = m_Transform; t != null; t = t.m_Parent) if (!t.gameObject.m_Active) return false; return true; }
    }
    public void SetActive(bool value)
    {
        if (m_Active == value || destroyed) return;
        m_Active = value;
        Engine.Refresh(this);
    }

    internal void Attach(Component c) { c.go = this; components.Add(c); Component.all.Add(c); }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (type == null || type.IsAbstract || !typeof(Component).IsAssignableFrom(type) || type == typeof(Transform))
        {
            Debug.LogError($"AddComponent: can't add {type} to {name}");
            return null;
        }
        foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            if (r.m_Type0 != null && !r.m_Type0.IsAbstract && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
        if (type.IsDefined(typeof(DisallowMultipleComponent), true) && components.Any(c => c.GetType() == type))
        {
            Debug.LogWarning($"The component {type.Name} can't be added because {name} already contains the same component.");
            return null;
        }
        var comp = (Component)Activator.CreateInstance(type, true);
        Attach(comp);
        Engine.UpdateState(comp);
        return comp;
    }

    public Component GetComponent(Type type)
    {
        foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
        return null;
    }
    public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;
    public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

    internal IEnumerable<GameObject> Tree(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        var stack = new Stack<GameObject>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var g = stack.Pop();
            yield return g;
            var kids = g.transform.children;
            for (int i = kids.Count - 1; i >= 0; i--)
                if (!kids[i].gameObject.destroyed && (includeInactive || kids[i].gameObject.m_Active)) stack.Push(kids[i].gameObject);
        }
    }
    IEnumerable<GameObject> Ancestors(bool includeInactive)
    {
        for (var t = m_Transform; t != null; t = t.m_Parent)
            if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
    }
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
    public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => Ancestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

}

public class Component : Object
{
    internal static readonly List<Component> all = new List<Component>();
    [NonSerialized] internal GameObject go;
    [NonSerialized] internal bool awoken, started, onEnabled;
    public GameObject gameObject => go;
    public Transform transform => go?.transform;
    public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; } }
    public T GetComponent<T>() => go.GetComponent<T>();
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    bool m_Enabled = true;
    public bool enabled
    {
        get => m_Enabled;
        set { if (m_Enabled == value) return; m_Enabled = value; if (go != null) Engine.UpdateState(this); }
    }
}

public class MonoBehaviour : Behaviour { }

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        Engine.Call(so, "Awake");
        Engine.Call(so, "OnEnable");
        return so;
    }
}


public class Transform : Component, IEnumerable
{
    Vector3 m_LocalPosition;
    Quaternion m_LocalRotation = Quaternion.identity;
    Vector3 m_LocalScale = Vector3.one;
    [NonSerialized] internal Transform m_Parent;
    [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
    internal Transform() { }

    public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
    public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.normalized; }
    public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
    public Transform parent { get => m_Parent; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_Parent) if (t == p) return true; return false; }

    public Vector3 position
    {
        get => m_Parent != null ? m_Parent.TransformPoint(m_LocalPosition) : m_LocalPosition;
        set => m_LocalPosition = m_Parent != null ? m_Parent.InverseTransformPoint(value) : value;
    }
    public Quaternion rotation
    {
        get { var r = m_LocalRotation; for (var t = m_Parent; t != null; t = t.m_Parent) r = t.m_LocalRotation * r; return r; }
        set => m_LocalRotation = (m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value).normalized;
    }
    public Vector3 lossyScale => m_Parent != null ? Vector3.Scale(m_Parent.lossyScale, m_LocalScale) : m_LocalScale;
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

    public Vector3 TransformPoint(Vector3 p)
    {
        for (var t = this; t != null; t = t.m_Parent) p = t.m_LocalPosition + t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, p);
        return p;
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
        return Div(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition), m_LocalScale);
    }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    static Vector3 Div(Vector3 a, Vector3 s) => new Vector3(s.x == 0 ? 0 : a.x / s.x, s.y == 0 ? 0 : a.y / s.y, s.z == 0 ? 0 : a.z / s.z);

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (!p) p = null;
        if (p == m_Parent) return;
        if (p != null && p.IsChildOf(this)) { Debug.LogError($"Can't parent {name} under its own child {p.name}"); return; }
        Vector3 wp = position, ws = lossyScale;
        Quaternion wr = rotation;
        SetParentRaw(p);
        if (worldPositionStays)
        {
            position = wp;
            rotation = wr;
            m_LocalScale = p != null ? Div(ws, p.lossyScale) : ws;
        }
        Engine.Refresh(gameObject);
    }
    internal void SetParentRaw(Transform p)
    {
        m_Parent?.children.Remove(this);
        m_Parent = p;
        p?.children.Add(this);
    }
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
}

// Stand-in for the Unity engine: shaders, materials, textures, sprites, meshes and renderers (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class Shader : Object
{
    static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
    // The standard properties with their default values (what a material reads before it sets them).
    static readonly Dictionary<string, object> standard = new Dictionary<string, object>
    {
        ["_Color"] = Color.white, ["_MainTex"] = null, ["_EmColor"] = Color.black, ["_EmTex"] = null, ["_EmPower"] = 1f,
        ["_TintColor"] = new Color(0.5f, 0.5f, 0.5f, 0.5f), ["_Cutoff"] = 0.5f, ["_BumpMap"] = null, ["_Cull"] = 2f
    };
    internal readonly Dictionary<string, object> properties;
    Shader(string name, Dictionary<string, object> props) { this.name = name; properties = props; }

    // Any named shader exists here; an undeclared one has the standard properties.
    public static Shader Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Unlike Unity, whose Shader.Find returns null for a shader it cannot find, a new shader
        // is made and cached here for any non-empty name.
        if (!known.TryGetValue(name, out var s) || !s) known[name] = s = new Shader(name, new Dictionary<string, object>(standard));
        return s;
    }
    public bool HasProperty(string name) => properties.ContainsKey(name);
}

public class Material : Object
{
    Shader m_Shader;
    Dictionary<string, object> values = new Dictionary<string, object>();
    public Material(Shader shader) { m_Shader = shader; }
    public Material(Material source) { name = source.name; CopyPropertiesFromMaterial(source); }
    internal override void OnCloned() => values = new Dictionary<string, object>(values);
    public Shader shader { get => m_Shader; set => m_Shader = value; }
    /// <summary>
    /// Here a value set on the material alone also makes HasProperty true; Unity answers from the
    /// material's shader only.
    /// </summary>
    public bool HasProperty(string name) => values.ContainsKey(name) || (m_Shader && m_Shader.HasProperty(name));
    T Get<T>(string name) => (values.TryGetValue(name, out var v) || (m_Shader && m_Shader.properties.TryGetValue(name, out v))) && v is T t ? t : default;
    public Color GetColor(string name) => Get<Color>(name);
    public float GetFloat(string name) => Get<float>(name);
    public Texture GetTexture(string name) => Get<Texture>(name);
    public void SetColor(string name, Color value) => values[name] = value;
    public void SetFloat(string name, float value) => values[name] = value;
    public void SetTexture(string name, Texture value) => values[name] = value;
    public void CopyPropertiesFromMaterial(Material m)
    {
        m_Shader = m.m_Shader;
        values = new Dictionary<string, object>(m.values);
    }
}

public enum TextureFormat { RGBA32 = 4 }

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
}

public sealed class Texture2D : Texture
{
    Color[] pixels;
    static Texture2D white;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width; this.height = height;
        pixels = new Color[Math.Max(0, width * height)];
    }
    public static Texture2D whiteTexture => white ? white : (white = Filled(Color.white));
    static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }
    public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
    public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture size"); pixels = (Color[])colors.Clone(); }
    /// <summary>
    /// Does nothing in this stub; in Unity, Apply uploads the pixel changes made by SetPixel and
    /// SetPixels to the GPU.
    /// </summary>
    public void Apply() { }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
        texture ? new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit } : null;
}

public sealed class Mesh : Object
{
    Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
    int[] m_Triangles = new int[0];
    public Bounds bounds { get; set; }
    /// <summary>
    /// Fixed at true here, whereas in Unity a mesh imported without Read/Write enabled reports
    /// false.
    /// </summary>
    public bool isReadable => true;
    public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
    public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])value.Clone(); }
    public int[] triangles { get => (int[])m_Triangles.Clone(); set { m_Triangles = (int[])value.Clone(); RecalculateBounds(); } }
    public void RecalculateBounds()
    {
        if (m_Vertices.Length == 0) { bounds = default; return; }
        var b = new Bounds(m_Vertices[0], Vector3.zero);
        foreach (var v in m_Vertices) b.Encapsulate(v);
        bounds = b;
    }
    // A centred box of the given size: 4 vertices per face with the face normal, 2 triangles per face.
    internal static Mesh Box(Vector3 size, string name)
    {
        var verts = new List<Vector3>(); var norms = new List<Vector3>(); var tris = new List<int>();
        Vector3 h = size * 0.5f;
        for (int axis = 0; axis < 3; axis++)
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3 n = Vector3.zero, u = Vector3.zero, v = Vector3.zero;
                n[axis] = sign; u[(axis + 1) % 3] = 1; v[(axis + 2) % 3] = sign;
                int start = verts.Count;
                foreach (var (a, b) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    verts.Add(Vector3.Scale(n + u * a + v * b, h));
                    norms.Add(n);
                }
                tris.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
        var mesh = new Mesh { name = name, vertices = verts.ToArray(), normals = norms.ToArray(), triangles = tris.ToArray() };
        mesh.bounds = new Bounds(Vector3.zero, size);
        return mesh;
    }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Renderer : Component
{
    bool m_Enabled = true;
    Material[] m_Materials = new Material[0];
    [NonSerialized] HashSet<Material> instances = new HashSet<Material>();
    Bounds? m_LocalBounds;
    public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    public Material sharedMaterial
    {
        get => m_Materials.Length > 0 ? m_Materials[0] : null;
        set { if (m_Materials.Length == 0) m_Materials = new Material[1]; else m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; }
    }
    // Reading material gives this renderer its own copy, named "<name> (Instance)".
    Material Own(int i)
    {
        var m = m_Materials[i];
        if (!m || instances.Contains(m)) return m;
        var copy = new Material(m) { name = m.name + " (Instance)" };
        instances.Add(copy);
        return m_Materials[i] = copy;
    }
    public Material material { get => m_Materials.Length > 0 ? Own(0) : null; set => sharedMaterial = value; }
    internal virtual Bounds MeshBounds => default;
    internal virtual Transform BoundsSpace => transform;
    public Bounds localBounds { get => m_LocalBounds ?? MeshBounds; set => m_LocalBounds = value; }
    public virtual Bounds bounds => Collider.WorldBounds(BoundsSpace, localBounds);
}

public class MeshRenderer : Renderer
{
    internal override Bounds MeshBounds { get { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : default; } }
}

public enum SkinQuality { Auto = 0 }

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh;
    public Transform[] bones = new Transform[0];
    public Transform rootBone;
    public bool updateWhenOffscreen;
    public SkinQuality quality;
    internal override Bounds MeshBounds => sharedMesh ? sharedMesh.bounds : default;
    internal override Transform BoundsSpace => rootBone ? rootBone : transform;
}

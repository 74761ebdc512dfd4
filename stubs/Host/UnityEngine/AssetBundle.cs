// Stand-in for the Unity engine: AssetBundle, reading the placeholder text bundle (one asset or part a line, nested by indent).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine;

public sealed class AssetBundle : Object
{
    static readonly Dictionary<string, AssetBundle> loaded = new Dictionary<string, AssetBundle>();
    readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

    // A file already loaded (and not unloaded) gives the same bundle again.
    public static AssetBundle LoadFromFile(string path)
    {
        string full = Path.GetFullPath(path);
        // Unity instead logs an error and returns null when a bundle from the same file is still
        // loaded.
        if (loaded.TryGetValue(full, out var b) && b) return b;
        if (!File.Exists(full)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
        b = new AssetBundle { name = Path.GetFileName(full) };
        b.Parse(File.ReadAllLines(full));
        return loaded[full] = b;
    }

    void Parse(string[] lines)
    {
        var stack = new List<(int depth, GameObject go)>();
        for (int n = 0; n < lines.Length; n++)
        {
            string line = lines[n];
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
            int depth = (line.Length - line.TrimStart(' ').Length) / 2;
            string[] words = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string kind = words[0];
            var opts = words.Skip(1).Where(w => w.Contains('=')).ToDictionary(w => w.Substring(0, w.IndexOf('=')), w => w.Substring(w.IndexOf('=') + 1));
            var args = words.Skip(1).Where(w => !w.Contains('=')).ToArray();
            while (stack.Count > 0 && stack[stack.Count - 1].depth >= depth) stack.RemoveAt(stack.Count - 1);
            GameObject parent = stack.Count > 0 ? stack[stack.Count - 1].go : null;
            try
            {
                if (depth > 0 && parent == null) throw new FormatException("indented line without a parent");
                if (kind == "animator") { (parent ?? throw new FormatException("animator needs a parent")).AddComponent<Animator>(); continue; }
                string name = args.Length > 0 ? args[0] : throw new FormatException("missing name");
                if (kind == "texture")
                {
                    if (parent != null) throw new FormatException("texture must be top level");
                    var tex = new Texture2D(int.Parse(args[1]), int.Parse(args[2])) { name = name };
                    tex.SetPixels(Enumerable.Repeat(Color.white, tex.width * tex.height).ToArray());
                    tex.Apply();
                    assets[name] = tex;
                    continue;
                }
                if (kind != "object" && kind != "child" && kind != "mesh" && kind != "skinned" && kind != "particles")
                    throw new FormatException("unknown kind " + kind);
                var go = new GameObject(name);
                go.transform.SetParent(parent ? parent.transform : GameHost.Host.PrefabRoot, false);
                if (opts.TryGetValue("pos", out var pos)) go.transform.localPosition = Vec(pos);
                Vector3 size = opts.TryGetValue("size", out var s) ? Vec(s) : Vector3.one;
                Material mat = opts.TryGetValue("material", out var m) ? new Material(Shader.Find("Standard")) { name = m } : null;
                if (kind == "mesh")
                {
                    go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(size, name);
                    go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                }
                else if (kind == "skinned")
                {
                    var smr = go.AddComponent<SkinnedMeshRenderer>();
                    smr.sharedMesh = Mesh.Box(size, name);
                    smr.sharedMaterial = mat;
                    smr.localBounds = smr.sharedMesh.bounds;
                    smr.rootBone = parent ? parent.transform : null;
                }
                else if (kind == "particles")
                {
                    go.AddComponent<ParticleSystem>();
                    if (mat) go.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
                }
                if (parent == null) assets[name] = go;
                stack.Add((depth, go));
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
            {
                Debug.LogWarning($"{name}: line {n + 1} skipped ({e.Message}): {line.Trim()}");
            }
        }
    }
    static Vector3 Vec(string s)
    {
        var p = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(p[0], p[1], p[2]);
    }

    static string Key(string name) => Path.GetFileNameWithoutExtension(name ?? "");
    public bool Contains(string name) => assets.ContainsKey(Key(name));
    public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
    public Object LoadAsset(string name, Type type)
    {
        if (!assets.TryGetValue(Key(name), out var a) || !a) return null;
        if (type.IsInstanceOfType(a)) return a;
        return a is GameObject g && typeof(Component).IsAssignableFrom(type) ? g.GetComponent(type) : null;
    }
}

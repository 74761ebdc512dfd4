// Small working replacement of the helper library FaintAnimeUtilities: presentation (HUD meters, model and camera control, cinematics, materials, placeholder art, options pages, title-screen figure).
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace FaintAnimeUtilities;

// Meters beside the portrait; each frame they read their functions.
public class FighterHud : MonoBehaviour
{
    public class Meter
    {
        public Sprite portrait, glow, button;
        public Func<float> fill;
        public Func<Color> color;
        public Func<bool> full, active;
        public Func<string> label;
        // What the last frame read.
        public float Fill;
        public Color Color;
        public bool Full, Active;
        public string Label = "";

        public void Read()
        {
            Fill = fill != null ? Mathf.Clamp01(fill()) : 0f;
            Color = color != null ? color() : Color.white;
            Full = full != null && full();
            Active = active != null && active();
            Label = label != null ? label() ?? "" : "";
        }
    }

    public List<Meter> Meters { get; private set; } = new List<Meter>();

    void Awake() => Meters = new List<Meter>();

    public void AddPortraitMeter(Sprite portrait, Sprite glow, Func<float> fill, Func<Color> color, Func<bool> full,
        Func<string> label, Sprite button, Func<bool> active)
    {
        var meter = new Meter { portrait = portrait, glow = glow, fill = fill, color = color, full = full, label = label, button = button, active = active };
        meter.Read();
        Meters.Add(meter);
    }

    void Update()
    {
        foreach (var m in Meters) m.Read();
    }
}

// Model-side presentation: body tilt, straining pose, camera zoom/rise/held height.
public class FighterModelController : MonoBehaviour
{
    ModelLocator locator;
    Vector3 tiltDirection;
    float tiltAmount;
    bool tiltSmooth;
    Quaternion tilt = Quaternion.identity;

    public Animator Animator => locator && locator.modelTransform ? locator.modelTransform.GetComponent<Animator>() : null;
    public bool IsStraining { get; private set; }
    public float ExtraCameraZoom { get; private set; } = 1f;
    public float CameraRise { get; private set; }
    public float? HeldCameraHeight { get; private set; }

    void Awake()
    {
        locator = GetComponent<ModelLocator>();
    }

    // Leans the body toward `direction` by `amount` (1 = lying along it); `smooth` eases into it.
    public void SetBodyTilt(Vector3 direction, float amount, bool smooth)
    {
        tiltDirection = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.up;
        tiltAmount = Mathf.Clamp01(amount);
        tiltSmooth = smooth;
    }

    public void ClearBodyTilt() => tiltAmount = 0f;

    public void SetStraining(bool on)
    {
        IsStraining = on;
        var animator = Animator;
        if (animator) animator.SetBool("straining", on);
    }

    public void SetExtraCameraZoom(float zoom) => ExtraCameraZoom = zoom;
    public void SetCameraRise(float rise) => CameraRise = rise;
    public void HoldCameraHeight(float groundY) => HeldCameraHeight = groundY;
    public void ReleaseCameraHeight() => HeldCameraHeight = null;

    void LateUpdate()
    {
        if (!locator || !locator.modelBaseTransform) return;
        Quaternion target = tiltAmount > 0f
            ? Quaternion.FromToRotation(Vector3.up, Vector3.Slerp(Vector3.up, tiltDirection, tiltAmount))
            : Quaternion.identity;
        tilt = tiltSmooth ? Quaternion.Slerp(tilt, target, Mathf.Clamp01(10f * Time.deltaTime)) : target;
        locator.modelBaseTransform.rotation = tilt * transform.rotation;
    }
}

// Camera framing for a cinematic.
public class FighterCinematic
{
    public float distance = 5f, height = 0.6f;
    public bool keepInFrame, keepInFrameWhenBigger;
    public float raisePerSize, distanceMult = 1f, distancePerSize;
}

// A cinematic on the body's camera rig: the camera looks at the body from `forward`, framed by the cinematic.
public class FighterCinematicCamera : MonoBehaviour
{
    public static FighterCinematicCamera Active { get; private set; }
    public static bool FullCutscenesAllowed => FaintAnimeUtilitiesPlugin.FullCutscenes.Value;
    // Whether a cutscene already holds the camera.
    public static bool GameCutscenePlaying() => Active;

    public CharacterBody body;
    public FighterCinematic cinematic;
    public CameraRigController rig;
    public Vector3 forward;
    public Vector3 Position { get; private set; }
    public Quaternion Rotation { get; private set; } = Quaternion.identity;
    public bool Stopping { get; private set; }
    float blend = 1f, blendTime;

    public static FighterCinematicCamera Play(CharacterBody body, FighterCinematic cinematic, Vector3 forward)
    {
        if (!body || cinematic == null) return null;
        CameraRigController rig = null;
        foreach (var r in CameraRigController.readOnlyInstancesList)
            if (r && r.target == body.gameObject) { rig = r; break; }
        var host = rig ? rig.gameObject : new GameObject("FighterCinematicCamera");
        var cam = host.AddComponent<FighterCinematicCamera>();
        cam.body = body;
        cam.cinematic = cinematic;
        cam.rig = rig;
        cam.forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        if (Active) Active.Stop(0f);
        Active = cam;
        cam.Frame();
        return cam;
    }

    public void Stop(float blendTime)
    {
        if (Active == this) Active = null;
        Stopping = true;
        this.blendTime = blendTime;
        if (blendTime <= 0f) Destroy(this);
    }

    void Frame()
    {
        if (!body) return;
        var forms = body.GetComponent<FormController>();
        var form = forms ? forms.CurrentForm : null;
        float size = form != null ? form.bodySize * form.modelScale : 1f;
        var identity = body.GetComponent<FighterIdentity>();
        float height = identity && identity.Survivor != null ? identity.Survivor.ModelHeight : 2f;
        float grow = Mathf.Max(0f, size - 1f);
        float distance = (cinematic.distance + cinematic.distancePerSize * grow) * cinematic.distanceMult;
        float raise = cinematic.height + cinematic.raisePerSize * grow;
        if (cinematic.keepInFrame || (cinematic.keepInFrameWhenBigger && size > 1f)) distance = Mathf.Max(distance, height * size * 1.3f);
        Vector3 look = body.corePosition + Vector3.up * (raise * 0.5f);
        Position = body.corePosition + forward * distance + Vector3.up * raise;
        Rotation = Quaternion.LookRotation(look - Position);
    }

    void LateUpdate()
    {
        Frame();
        if (Stopping)
        {
            blend -= blendTime > 0f ? Time.deltaTime / blendTime : 1f;
            if (blend <= 0f) { Destroy(this); return; }
        }
        var cam = rig ? rig.sceneCam : null;
        if (!cam) return;
        cam.transform.position = Vector3.Lerp(cam.transform.position, Position, blend);
        cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation, Rotation, blend);
    }

    void OnDestroy()
    {
        if (Active == this) Active = null;
        if (!rig && gameObject.name == "FighterCinematicCamera") Destroy(gameObject);
    }
}

public static class FighterMaterials
{
    static Shader hopooStandard;

    // The game's standard shader.
    public static Shader HopooStandard
    {
        get
        {
            if (!hopooStandard) hopooStandard = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            return hopooStandard;
        }
    }
}

public static class PlaceholderArt
{
    const int Height = 128;

    // A humanoid silhouette (white on clear) and its outline, `aspect` = height / width.
    public static void HumanoidSilhouette(float aspect, out Sprite silhouette, out Sprite outline)
    {
        int h = Height, w = Mathf.Max(8, Mathf.RoundToInt(Height / Mathf.Max(0.2f, aspect)));
        var inside = new bool[w, h];
        float cx = 0.5f * w / h, spread = Mathf.Min(1f, (float)w / h / 0.75f);
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++)
                inside[x, y] = InFigure((x + 0.5f) / h - cx, (y + 0.5f) / h, spread);

        var fill = new Texture2D(w, h);
        var edge = new Texture2D(w, h);
        const int ring = 2;
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++)
            {
                fill.SetPixel(x, y, inside[x, y] ? Color.white : Color.clear);
                bool near = false;
                for (int dx = -ring; dx <= ring && !near && !inside[x, y]; dx++)
                    for (int dy = -ring; dy <= ring && !near; dy++)
                    {
                        int nx = x + dx, ny = y + dy;
                        near = nx >= 0 && ny >= 0 && nx < w && ny < h && inside[nx, ny] && dx * dx + dy * dy <= ring * ring;
                    }
                edge.SetPixel(x, y, near ? Color.white : Color.clear);
            }
        fill.Apply();
        edge.Apply();
        fill.name = "texPlaceholderSilhouette";
        edge.name = "texPlaceholderOutline";
        silhouette = Sprite.Create(fill, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        outline = Sprite.Create(edge, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
    }

    // x from the centre line, y up from the feet, both in units of the figure's height.
    static bool InFigure(float x, float y, float s)
    {
        float ax = Mathf.Abs(x);
        return Circle(ax, y, 0f, 0.86f, 0.085f)
            || Segment(ax, y, 0f, 0.76f, 0f, 0.8f, 0.045f)                      // neck
            || Segment(ax, y, 0f, 0.70f, 0.17f * s, 0.70f, 0.06f)               // shoulders
            || Segment(ax, y, 0f, 0.66f, 0f, 0.47f, 0.13f * s)                  // chest and belly
            || Segment(ax, y, 0f, 0.45f, 0.08f * s, 0.45f, 0.075f)              // hips
            || Segment(ax, y, 0.2f * s, 0.68f, 0.25f * s, 0.5f, 0.055f)         // upper arm
            || Segment(ax, y, 0.25f * s, 0.5f, 0.27f * s, 0.34f, 0.05f)         // forearm
            || Circle(ax, y, 0.27f * s, 0.31f, 0.058f)                          // fist
            || Segment(ax, y, 0.08f * s, 0.44f, 0.1f * s, 0.22f, 0.065f)        // thigh
            || Segment(ax, y, 0.1f * s, 0.22f, 0.11f * s, 0.04f, 0.055f);       // shin
    }

    static bool Circle(float x, float y, float cx, float cy, float r) => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;

    static bool Segment(float x, float y, float x0, float y0, float x1, float y1, float r)
    {
        float dx = x1 - x0, dy = y1 - y0;
        float t = Mathf.Clamp01(((x - x0) * dx + (y - y0) * dy) / Mathf.Max(1e-6f, dx * dx + dy * dy));
        return Circle(x, y, x0 + t * dx, y0 + t * dy, r);
    }
}

// Options pages (the options mod is a soft dependency: without it the pages are only kept here).
public static class FighterSettings
{
    public class Entry
    {
        public ConfigEntryBase config;
        public float min, max, step;

        public Entry(ConfigEntryBase config, float min, float max, float step)
        {
            this.config = config;
            this.min = min;
            this.max = max;
            this.step = step;
        }

        public string Section => config.Definition.Section;
        public string Key => config.Definition.Key;
        public object Value => config.BoxedValue;

        // Sets the value as the page's control would: clamped to min..max, snapped to step, converted to the entry's type.
        public void Set(string text)
        {
            object current = config.BoxedValue;
            if (current is bool)
            {
                bool on = bool.TryParse(text, out bool b) ? b : ParseNumber(text) >= 0.5f * (min + max);
                config.BoxedValue = on;
                return;
            }
            float v = Mathf.Clamp(ParseNumber(text), min, max);
            if (step > 0f) v = Mathf.Clamp(min + Mathf.Round((v - min) / step) * step, min, max);
            config.BoxedValue = Mathf.RoundToInt(v);
        }

        static float ParseNumber(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public class Page
    {
        public string guid, name, description;
        public Sprite icon;
        public List<Entry> entries = new List<Entry>();
    }

    public static readonly List<Page> Pages = new List<Page>();

    public static void AddModMenu(string guid, string name, string description, Sprite icon, params Entry[] entries)
    {
        Pages.RemoveAll(p => p.guid == guid);
        var page = new Page { guid = guid, name = name, description = description, icon = icon };
        if (entries != null) foreach (var e in entries) if (e != null && e.config != null) page.entries.Add(e);
        Pages.Add(page);
        bool optionsMod = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");
        FaintAnimeUtilitiesPlugin.Log.LogInfo("Options page \"" + name + "\" with " + page.entries.Count + " entries"
            + (optionsMod ? "." : " (options mod not installed: kept for the library only)."));
    }

    public static Entry Find(string section, string key)
    {
        foreach (var p in Pages)
            foreach (var e in p.entries)
                if (e.Section == section && e.Key == key) return e;
        return null;
    }
}

// A figure on the title screen: the display prefab where the settings put it, dropped onto ground within
// 15 m, re-applied whenever the settings give other values while the title scene lives.
public static class FighterTitleScreen
{
    const float DropReach = 15f;
    static GameObject prefab;
    static Func<bool> show;
    static Func<Vector3> position;
    static Func<float> scale;
    static float yaw;
    static bool hooked, lastShow;
    static Vector3 lastPosition;
    static float lastScale;

    public static GameObject Figure { get; private set; }

    public static void Add(GameObject displayPrefab, Func<bool> show, Func<Vector3> position, Func<float> scale, float yaw)
    {
        if (!displayPrefab) return;
        prefab = displayPrefab;
        FighterTitleScreen.show = show;
        FighterTitleScreen.position = position;
        FighterTitleScreen.scale = scale;
        FighterTitleScreen.yaw = yaw;
        if (!hooked) { hooked = true; GameHost.Host.BeforeUpdate += Poll; }
        Show();
    }

    // (Re)creates the figure for the title scene and places it.
    public static void Show()
    {
        if (!prefab) return;
        if (!Figure)
        {
            Figure = Object.Instantiate(prefab);
            Figure.name = prefab.name + "Title";
        }
        Apply();
    }

    static void Poll()
    {
        if (!Figure) return;
        if ((show == null || show() == lastShow) && (position == null || position() == lastPosition) && (scale == null || scale() == lastScale)) return;
        Apply();
    }

    public static void Apply()
    {
        if (!Figure) return;
        lastShow = show == null || show();
        lastPosition = position != null ? position() : Vector3.zero;
        lastScale = scale != null ? scale() : 1f;
        Vector3 at = lastPosition;
        if (Physics.Raycast(at + Vector3.up * DropReach, Vector3.down, out RaycastHit hit, DropReach * 2f, LayerIndex.world.mask))
            at = hit.point;
        Figure.transform.position = at;
        Figure.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        Figure.transform.localScale = prefab.transform.localScale * lastScale;
        Figure.SetActive(lastShow);
    }
}

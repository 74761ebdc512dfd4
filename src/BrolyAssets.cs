using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace BrolyMod
{
    // Loads the asset bundle and soundbank shipped with the mod: his model, icons and visual effects.
    // Missing sprites get a generated placeholder instead of rendering nothing.
    internal static class BrolyAssets
    {
        public const string BundleFileName = "brolyassets";

        // A loose soundbank file in the plugin folder, not part of the asset bundle.
        public const string SoundbankFileName = "BrolySoundbank.bnk";

        /// <summary>
        /// Stays null when the bundle file is absent; every loader checks for that and falls back
        /// or returns null.
        /// </summary>
        static UnityEngine.AssetBundle bundle;
        /// <summary>
        /// Caches lookups by name, including null results, so a missing asset is looked up and
        /// logged only once.
        /// </summary>
        static readonly Dictionary<string, UnityEngine.GameObject> prefabs = new Dictionary<string, UnityEngine.GameObject>();
        /// <summary>
        /// Keyed by the requested asset name, so each missing icon is generated once and the same
        /// sprite is reused.
        /// </summary>
        static readonly Dictionary<string, UnityEngine.Sprite> placeholders = new Dictionary<string, UnityEngine.Sprite>();
        /// <summary>
        /// Filled together on first call; rageSilhouette being null means the set has not been
        /// built yet.
        /// </summary>
        static UnityEngine.Sprite rageSilhouette, rageOutline, rageEyes;

        public static void Load(string pluginFolder)
        {
            string path = System.IO.Path.Combine(pluginFolder, BundleFileName);
            
            if (System.IO.File.Exists(path))
            {
                bundle = AssetBundle.LoadFromFile(path);
                BrolyPlugin.Log.LogInfo("Loaded Broly asset bundle.");
            }
            else
            {
                BrolyPlugin.Log.LogWarning("No asset bundle found at " + path + ". Broly needs it for his model.");
            }
            
            string sound = System.IO.Path.Combine(pluginFolder, SoundbankFileName);
            
            if (System.IO.File.Exists(sound))
            {
                // R2API takes the raw bytes of the bank, so the file is read whole here.
                R2API.SoundAPI.SoundBanks.Add(System.IO.File.ReadAllBytes(sound));
                BrolyPlugin.Log.LogInfo("Loaded Broly soundbank.");
            }
            else
            {
                BrolyPlugin.Log.LogWarning("No soundbank found at " + sound + ". Broly will be silent.");
            }
        }


        // Loads an asset from the bundle by name, logging when it's missing. Returns null if not found.
        public static T Get<T>(string assetName) where T : UnityEngine.Object
        {
            // Without a bundle this returns null silently; the missing file was already warned
            // about once in Load.
            if (bundle == null) return null;
            T loaded = bundle.LoadAsset<T>(assetName);
            
            if (loaded == null)
            {
                BrolyPlugin.Log.LogWarning("Asset '" + assetName + "' (" + typeof(T).Name + ") is missing from the bundle.");
            }
            
            return loaded;
        }


        // --- Prefabs ---------------------------------------------------------------------------------------
        public static UnityEngine.GameObject Prefab(string assetName)
        {
            if (!prefabs.TryGetValue(assetName, out UnityEngine.GameObject prefab))
            {
                prefab = Get<GameObject>(assetName);
                
                // Caches only when a bundle exists, so a null result from a missing bundle is
                // never stored under that name.
                if (bundle != null) prefabs[assetName] = prefab;
            }
            
            return prefab;
        }


        // --- Form art: silhouette / outline / eye image --------------------------------------------------
        public static void RageSilhouette(out UnityEngine.Sprite silhouette, out UnityEngine.Sprite outline, out UnityEngine.Sprite eyes)
        {
            if (rageSilhouette == null)
            {
                if (bundle != null)
                {
                    rageSilhouette = LoadSprite("texBrolyRageSilhouette");
                    rageOutline = LoadSprite("texBrolyRageOutline");
                    rageEyes = LoadSprite("texBrolyRageEyes");
                }
                
                // The placeholder fills only silhouette and outline, so rageEyes stays null (or
                // whatever the bundle gave) in that case.
                if (rageSilhouette == null) FaintAnimeUtilities.PlaceholderArt.HumanoidSilhouette(1.4f, out rageSilhouette, out rageOutline);
            }
            
            silhouette = rageSilhouette;
            outline = rageOutline;
            eyes = rageEyes;
        }


        // Finds a sprite by name. Unity sprite assets are usually stored as Texture2D, so this falls back
        // to wrapping a texture in a sprite when there's no actual Sprite asset to load.
        static UnityEngine.Sprite LoadSprite(string assetName)
        {
            // Checking Contains first avoids Unity's load attempt and keeps a missing sprite from
            // logging a warning.
            if (bundle == null || !bundle.Contains(assetName)) return null;
            Sprite sprite = bundle.LoadAsset<Sprite>(assetName);
            if (sprite != null) return sprite;

            Texture2D tex = bundle.LoadAsset<Texture2D>(assetName);
            // The sprite covers the whole texture with its pivot at the centre.
            return tex != null ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)) : null;
        }


        // --- Icons ---------------------------------------------------------------------------------------
        public static UnityEngine.Sprite Icon(string assetName)
        {
            if (bundle != null)
            {
                UnityEngine.Sprite s = bundle.LoadAsset<UnityEngine.Sprite>(assetName);
                if (s != null) return s;
                
                Texture2D tex = bundle.LoadAsset<Texture2D>(assetName);
                if (tex != null) return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, tex.width, tex.height), new UnityEngine.Vector2(0.5f, 0.5f));
            }
            
            // Any missing icon, with or without a bundle, falls back to a generated disc, so
            // callers never get null.
            return PlaceholderIcon(assetName);
        }


        // A disc generated at runtime for every missing sprite, tinted by a hash of its name and framed
        // by a green border. Cached per name.
        public static UnityEngine.Sprite PlaceholderIcon(string name)
        {
            if (placeholders.TryGetValue(name, out UnityEngine.Sprite cached)) return cached;

            // A simple string hash; it may overflow and go negative, which is unchecked in C# and
            // only shifts the hue.
            int hash = 0;
            foreach (char c in name) hash = hash * 31 + c;

            const int r = 128;
            const float pad = 5f, c2 = r / 2f;
            // Hue runs from 0.22 to 0.72 for non-negative hashes, e.g. hash % 1000 = 500 gives
            // 0.22 + 0.25 = 0.47; Repeat wraps negative remainders back into 0 to 1.
            var accent = UnityEngine.Color.HSVToRGB(Mathf.Repeat(0.22f + hash % 1000 / 1000f * 0.5f, 1f), 0.8f, 1f);
            var back = new UnityEngine.Color(0.06f, 0.12f, 0.07f, 1f);
            var bracket = new UnityEngine.Color(0.35f, 0.75f, 0.3f, 1f);

            var tex = new UnityEngine.Texture2D(r, r, UnityEngine.TextureFormat.RGBA32, false);

            var center = new UnityEngine.Vector2(c2, c2);

            for (int y = 0; y < r; y++)
                for (int x = 0; x < r; x++)
                {
                    // A 5-pixel frame along all four edges of the 128-pixel texture.
                    bool inBracket = x < pad || y < pad || x >= r - pad || y >= r - pad;

                    // d is distance from the centre in units of a 48.64-pixel radius, so d < 1 is
                    // the inner disc.
                    float d = UnityEngine.Vector2.Distance(new UnityEngine.Vector2(x, y), center) / 48.64f;
                    // Vertical gradient of the dark background, brightest at row 0 where y / r is
                    // 0.
                    var c = UnityEngine.Color.Lerp(back * 1.6f, back, y / (float)r);

                    // Disc fades from white at the centre to the accent colour at about 0.77 of
                    // the radius, then holds; a glow ring runs from 1 to 1.25 radii into the
                    // background.
                    if (d < 1f) c = UnityEngine.Color.Lerp(UnityEngine.Color.white, accent, UnityEngine.Mathf.Clamp01(d * 1.3f));
                    else if (d < 1.25f) c = UnityEngine.Color.Lerp(accent * 0.6f, c, (d - 1f) / 0.25f);
                    // The frame is drawn last so it overrides disc and glow at the edges.
                    if (inBracket) c = bracket;
                    // Multiplying colours scales alpha too, so it is reset to opaque.
                    c.a = 1f;

                    tex.SetPixel(x, y, c);
                }

            // SetPixel changes stay on the CPU until Apply uploads them.
            tex.Apply();
            var sprite = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, r, r), new UnityEngine.Vector2(0.5f, 0.5f));
            placeholders[name] = sprite;

            return sprite;
        }


        // --- The model + portrait ---------------------------------------------------------------------------------

        // Broly's character model, cached through Prefab().
        public static UnityEngine.GameObject LoadModel()
        {
            return Prefab(BrolyNames.Model);
        }


        // The loading-screen / menu portrait. Looks for a texture named "texBrolyPortrait" in the asset bundle;
        // if it's not there, falls back to the Commando's own portrait icon.
        public static UnityEngine.Texture LoadPortrait()
        {
            const string PortraitAssetName = BrolyNames.Portrait;
            
            // Get returns null when there is no bundle, so this falls through to the Commando
            // portrait.
            if (Get<Texture2D>(PortraitAssetName) is Texture bundledPortrait) return bundledPortrait;

            // Borrows the base game's Commando portrait; that body prefab is expected to be loaded
            // through the legacy resources path.
            return LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody").GetComponent<CharacterBody>().portraitIcon;
        }
    }
}

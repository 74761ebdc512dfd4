using System.Collections.Generic;
using FaintAnimeUtilities;
using R2API;
using RoR2;
using UnityEngine;

namespace BrolyMod
{
    // Broly's eyes, lit red. Shown while he's raging, and partway into the
    // eruption once its eyes-on time is reached. Drawn slightly lifted off the
    // head so the glow reads over his own eyes instead of fighting them at the
    // same depth.
    internal class RageEyes
    {
        // Deep red, bright glow.
        private static readonly Color EyeColor = new Color(0.85f, 0.02f, 0.01f);
        private static readonly Color GlowColor = new Color(1f, 0.05f, 0.02f);
        private const float GlowPower = 4f;
        private const float Lift = 0.02f;

        // the white ones for the Primal form
        // (prefab variants carry the _Primal suffix)
        private static readonly Color PrimalEyeColor = new Color(1f, 1f, 1f);
        private static readonly Color PrimalGlowColor = new Color(0.9f, 1f, 0.85f);
        private const string PrimalSuffix = "_Primal";

        // Shared eye materials -- built once, reused by every Broly.
        private static Material material;
        private static Material primalMaterial;
        private readonly ModelLocator locator;

        private GameObject glow;
        private GameObject flash;  // the rage-up flash -- its own object, so it can overlap the main one
        private bool built;
        private bool shown;
        private bool primal;
        private FormController forms;
        private readonly List<GameObject> covers = new List<GameObject>();
        private readonly List<Renderer> coverRenderers = new List<Renderer>();

        public RageEyes(ModelLocator locator) { this.locator = locator; }

        // The Primal form swaps the eyes to white.
        private bool InPrimal()
        {
            // The FormController is found lazily; before it exists the eyes count as not primal.
            if (!forms && locator) forms = locator.GetComponent<FormController>();
            return forms && forms.CurrentForm != null
                   && forms.CurrentForm.abbreviation == "PRIMAL";
        }

        public void Show(bool show)
        {
            // Entering or leaving Primal swaps the material and the glow prefab
            bool wantPrimal = InPrimal();
            // A change of form forces the rest of the method even if visibility hasn't changed, to
            // swap material and glow.
            if (wantPrimal != primal)
            {
                primal = wantPrimal;
                Material swap = primal ? PrimalMaterial() : GlowMaterial();
                foreach (Renderer renderer in coverRenderers)
                    if (renderer && swap) renderer.sharedMaterial = swap;
                if (glow) { Object.Destroy(glow); glow = null; }  // respawned below in the new form
            }
            else if (show == shown && (built || !show)) return;
            shown = show;
            if (show && !built) Build();
            foreach (GameObject panel in covers)
                if (panel) panel.SetActive(show);
            // With no eye meshes found there is nothing to float a glow over, so none is spawned.
            bool canLight = coverRenderers.Count > 0;
            if (show && canLight && !glow) glow = Spawn("RageEyeGlow");
            if (glow) glow.SetActive(show && canLight);
        }

        // The white flash on the turn-on, over the coloured eyes, for duration seconds.
        public void Flash(float duration)
        {
            if (!built) Build();
            if (coverRenderers.Count == 0) return;
            // A second flash replaces the first rather than stacking, and removes itself after
            // duration.
            if (flash) Object.Destroy(flash);
            flash = Spawn("RageEyeFlash");
            if (flash) Object.Destroy(flash, duration);
        }

        private GameObject Spawn(string prefabName)
        {
            GameObject prefab = BrolyAssets.Prefab(primal ? prefabName + PrimalSuffix : prefabName);
            return prefab ? Object.Instantiate(prefab) : null;
        }

        // The glow is its own object floating in front of the eyes, re-aimed at the
        // scene camera every LateUpdate, after the model has animated.
        public void Follow()
        {
            // Skip the camera search and bounds work when neither part is showing.
            if (!(glow && glow.activeSelf) && !flash) return;

            Camera sceneCam = null;
            foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
                if (rig && rig.sceneCam) { sceneCam = rig.sceneCam; break; }  // rig, not a raw Camera -- that also grabs the HUD/minimap cams
            bool any = false;
            Bounds bounds = new Bounds();
            foreach (Renderer renderer in coverRenderers)
            {
                // Hidden eye renderers are left out, so the glow sits over the visible eyes only.
                if (!renderer || !renderer.gameObject.activeInHierarchy) { continue; }
                if (!any) { bounds = renderer.bounds; any = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            if (!sceneCam || !any) return;

            Transform model = locator.modelBaseTransform ? locator.modelBaseTransform : locator.gameObject.transform;
            Vector3 outward = (sceneCam.transform.position - bounds.center).normalized;
            // The model's right axis, flattened to face the camera, sets the glow's width; if it
            // points at the camera the camera's right is used.
            Vector3 up = Vector3.ProjectOnPlane(model.right, outward);
            if (up.sqrMagnitude < 0.0001f) up = sceneCam.transform.right;
            up.Normalize();

            // Scale is the eye bounds' width along that axis, at least Lift, so a tiny or flat
            // bounds still gives a visible glow.
            float scale = Mathf.Max(Lift, Vector3.Dot(bounds.size, new Vector3(Mathf.Abs(up.x), Mathf.Abs(up.y), Mathf.Abs(up.z))));
            Quaternion rotation = Quaternion.LookRotation(outward, Vector3.Cross(outward, up));
            // Pushed out toward the camera so the glow sits in front of the head.
            Vector3 position = bounds.center + outward * scale * 0.6f;
            // Both parts share the plane: the flash over the main glow, not beside it
            foreach (GameObject part in new[]{ glow, flash })
            {
                if (!part) continue;
                part.transform.SetPositionAndRotation(position, rotation);
                part.transform.localScale = Vector3.one * scale;
            }
        }
        public void Destroy() { foreach (GameObject panel in covers) if (panel) Object.Destroy(panel); covers.Clear(); coverRenderers.Clear(); if (glow) Object.Destroy(glow); if (flash) Object.Destroy(flash); }

        // Lifted duplicates of the eye surfaces.
        private void Build()
        {
            // Primal is read here too, so a build during Flash uses the right material before Show
            // has run.
            Transform root = locator ? locator.modelTransform : null;
            primal = InPrimal();  // before the material is picked
            Material source = primal ? PrimalMaterial() : GlowMaterial();
            // If there's no model or no shader, built stays false and the next Show or Flash tries
            // again.
            if (!root || !source) return;

            built = true;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                Material material = renderer.sharedMaterial;
                // Only renderers whose material name starts with "eye_" get a cover.
                if (!material || !material.name.StartsWith("eye_")) continue;

                GameObject panel = new GameObject("RageEyes");
                panel.layer = renderer.gameObject.layer;
                panel.transform.SetParent(renderer.transform, false);
                // skinned copies follow the model's bones
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                if (skinned && skinned.sharedMesh)
                {
                    SkinnedMeshRenderer copy = panel.AddComponent<SkinnedMeshRenderer>();
                    copy.sharedMesh = Lifted(skinned.sharedMesh);
                    // Sharing the original's bones makes the copy animate with the face.
                    copy.bones = skinned.bones;
                    copy.rootBone = skinned.rootBone;
                    copy.localBounds = skinned.localBounds;
                    copy.updateWhenOffscreen = skinned.updateWhenOffscreen;
                    copy.quality = skinned.quality;
                    copy.sharedMaterial = source;
                    coverRenderers.Add(copy);
                }
                else
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter == null || !filter.sharedMesh) { Object.Destroy(panel); continue; }
                    panel.AddComponent<MeshFilter>().sharedMesh = Lifted(filter.sharedMesh);
                    MeshRenderer copy = panel.AddComponent<MeshRenderer>();
                    copy.sharedMaterial = source;
                    coverRenderers.Add(copy);
                }
                // Covers start hidden; Show turns them on.
                panel.SetActive(false);
                covers.Add(panel);
            }
        }

        // Lifted copies, one per source mesh, shared by every Broly.
        private static readonly Dictionary<Mesh, Mesh> liftedMeshes = new Dictionary<Mesh, Mesh>();

        private static Mesh Lifted(Mesh source)
        {
            Mesh lifted;
            // The cache entry is used only while its mesh still exists; otherwise it is rebuilt.
            if (liftedMeshes.TryGetValue(source, out lifted) && lifted) return lifted;
            if (!source.isReadable) return source; // can't read the verts -- lifting is cosmetic

            lifted = Object.Instantiate(source);
            Vector3[] vertices = lifted.vertices;
            Vector3[] normals = lifted.normals;
            if (normals.Length == vertices.Length)
            {
                // Each vertex moves out along its normal by 2% of the mesh's half-diagonal, so the
                // lift grows with the eye's size.
                float amount = source.bounds.extents.magnitude * Lift;
                for (int i = 0; i < vertices.Length; i++) vertices[i] += normals[i] * amount;
                lifted.vertices = vertices;
                lifted.RecalculateBounds();
            }
            // Unreadable meshes return before this line and so are never cached; they are checked
            // each time.
            liftedMeshes[source] = lifted;
            return lifted;
        }

        private static Material GlowMaterial()
        {
            if (!material)
            {
                material = MakeMaterial("matBrolyRageEyes", EyeColor, GlowColor);
            }
            return material;
        }

        // White eyes for the Primal form.
        private static Material PrimalMaterial()
        {
            if (!primalMaterial)
            {
                primalMaterial = MakeMaterial("matBrolyRageEyesPrimal", PrimalEyeColor, PrimalGlowColor);
            }
            return primalMaterial;
        }

        private static Material MakeMaterial(string name, Color colour, Color glowColour)
        {
            // Without the shader both materials come back null, and Build and the swap both skip.
            if (!FighterMaterials.HopooStandard) return null;
            Material template = new Material(FighterMaterials.HopooStandard) { name = name };
            template.SetTexture("_MainTex", Texture2D.whiteTexture);
            template.SetColor("_Color", colour);
            template.SetTexture("_EmTex", Texture2D.whiteTexture);
            template.SetColor("_EmColor", glowColour);
            template.SetFloat("_EmPower", GlowPower);
            template.SetFloat("_Cull", 0f);  // both sides
            return template;
        }
    }
}

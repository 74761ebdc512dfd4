// Stand-in for the game's content and run: catalogs (bodies, survivors, skills, entity states),
// SurvivorDef, Language, LegacyResourcesAPI, skins, CharacterMaster and BaseAI, CameraRigController, Run,
// and the namespaces some files import without using (RoR2.Orbs, RoR2.Achievements, MSObelisk states).
using System;
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static class BodyCatalog
    {
        internal static readonly List<GameObject> list = new List<GameObject>();

        // Registered bodies first, then the game's own ("Prefabs/CharacterBodies/<name>").
        public static GameObject FindBodyPrefab(string bodyName)
        {
            var found = list.Find(b => b && b.name == bodyName);
            if (found) return found;
            found = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/" + bodyName);
            if (found && found.GetComponent<CharacterBody>()) { list.Add(found); return found; }
            return null;
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> list = new List<SurvivorDef>();
    }

    public static class SkillCatalog
    {
        internal static readonly List<SkillDef> skills = new List<SkillDef>();
        internal static readonly List<SkillFamily> families = new List<SkillFamily>();
    }

    public static class EntityStateCatalog
    {
        internal static readonly List<Type> list = new List<Type>();
        public static IReadOnlyList<Type> stateTypes => list;
    }

    public static class Language
    {
        public static string GetString(string token) => token != null && R2API.LanguageAPI.Tokens.TryGetValue(token, out var text) ? text : token;
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            GameHost.GameAssets.EnsureRegistered();
            return GameHost.AssetRegistry.Load<T>(path);
        }
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];

        // Gives the renderers of modelObject named like this skin's renderers their materials; base skins first.
        public void Apply(GameObject modelObject)
        {
            if (!modelObject) return;
            foreach (var b in baseSkins) if (b) b.Apply(modelObject);
            var model = modelObject.GetComponent<CharacterModel>();
            // This stub only sets renderer materials, while the game's skins also replace meshes
            // and switch child objects on and off.
            foreach (var info in rendererInfos)
            {
                if (!info.renderer || !info.defaultMaterial) continue;
                foreach (var renderer in modelObject.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer.name != info.renderer.name) continue;
                    renderer.sharedMaterial = info.defaultMaterial;
                    if (!model) continue;
                    for (int i = 0; i < model.baseRendererInfos.Length; i++)
                        if (model.baseRendererInfos[i].renderer == renderer) model.baseRendererInfos[i].defaultMaterial = info.defaultMaterial;
                }
            }
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public CharacterModel characterModel;
        public int currentSkinIndex = -1;

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        public bool playerControlled;
        private CharacterBody body;

        public CharacterBody GetBody() => body;

        // Makes the body from bodyPrefab, on this master's team.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var go = Instantiate(bodyPrefab, position, rotation);
            body = go.GetComponent<CharacterBody>();
            var team = go.GetComponent<TeamComponent>();
            if (!team) team = go.AddComponent<TeamComponent>();
            team.teamIndex = teamIndex;
            if (body) { body.master = this; body.isPlayerControlled = playerControlled; }
            return body;
        }

        // Experience from kills raises the body's level: level n needs 10 x n x (n - 1) in all.
        public float experience;
        /// <summary>
        /// Experience and level are kept per master in this stub; the game pools experience per
        /// team and levels every member of the team together.
        /// </summary>
        public void GiveExperience(float amount)
        {
            experience += amount;
            if (body) body.level = Mathf.Floor((1f + Mathf.Sqrt(1f + 0.4f * experience)) / 2f);
        }

        // A kill rewards the killer's master: 20 experience a victim level, five times that for a champion.
        internal static void OnDeath(DamageReport report)
        {
            var killer = report.attackerBody;
            var victim = report.victimBody;
            if (!killer || !victim || !killer.master || killer.master.teamIndex == TeamComponent.GetObjectTeam(victim.gameObject)) return;
            killer.master.GiveExperience(20f * victim.level * (victim.isChampion ? 5f : 1f));
        }
    }
}

namespace RoR2.CharacterAI
{
    // Holds its current enemy (the enemies here stand still; nothing walks them).
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
            public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;
            public void Reset() => gameObject = null;
        }

        public class NavigationAgent
        {
            public int pathInvalidations;   // host-only: how often the path was thrown away
            public void InvalidatePath() => pathInvalidations++;
        }

        public Target currentEnemy = new Target();
        public NavigationAgent broadNavigationAgent = new NavigationAgent();
        public float enemySearchRange = 200f;

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;

        public void ForceAcquireNearestEnemyIfNoCurrentEnemy()
        {
            if (currentEnemy.gameObject) return;
            var me = body;
            if (!me) return;
            var team = TeamComponent.GetObjectTeam(me.gameObject);
            CharacterBody best = null;
            float bestDistance = enemySearchRange;
            foreach (var other in FindObjectsOfType<CharacterBody>())
            {
                if (other == me || !other.healthComponent || !other.healthComponent.alive) continue;
                var otherTeam = TeamComponent.GetObjectTeam(other.gameObject);
                if (otherTeam == team || otherTeam == TeamIndex.Neutral) continue;
                float d = Vector3.Distance(other.transform.position, me.transform.position);
                if (d < bestDistance) { bestDistance = d; best = other; }
            }
            currentEnemy.gameObject = best ? best.gameObject : null;
        }
    }
}

namespace RoR2
{
    // Follows its target from behind and above, looking along the target's aim.
    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => instances;

        public Camera sceneCam;
        public GameObject target;
        public float distance = 10f, height = 2.5f;
        public CharacterBody targetBody => target ? target.GetComponent<CharacterBody>() : null;

        private void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        private void OnDisable() => instances.Remove(this);

        private void LateUpdate()
        {
            if (!target || !sceneCam) return;
            var body = targetBody;
            Vector3 look = body && body.inputBank ? body.inputBank.aimDirection : target.transform.forward;
            Vector3 pivot = body ? body.corePosition : target.transform.position;
            Vector3 at = pivot - look * distance + Vector3.up * height;
            sceneCam.transform.position = at;
            sceneCam.transform.rotation = Util.QuaternionSafeLookRotation(pivot + look * 5f - at);
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        public float fixedTime { get; private set; }
        public int stageClearCount;

        private void OnEnable() => instance = this;
        private void FixedUpdate() => fixedTime += Time.fixedDeltaTime;
        private void OnDestroy()
        {
            if (instance == this) instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }
        internal void RaiseStart() => onRunStartGlobal?.Invoke(this);
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
    }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
    }
}

namespace EntityStates.Interactables.MSObelisk
{
    public class ReadyToEndGame : BaseState { }
}

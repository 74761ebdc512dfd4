// Stand-in for the modding API R2API (stat hook, sound banks, prefab cloning, content registration,
// language tokens, and its plug-in modules) and for the game's sound engine AkSoundEngine (records what
// is posted; there is no audio).
using System;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        public class StatHookEventArgs
        {
            public float baseHealthAdd, healthMultAdd, baseShieldAdd, shieldMultAdd, baseRegenAdd, regenMultAdd;
            public float baseMoveSpeedAdd, moveSpeedMultAdd, baseDamageAdd, damageMultAdd;
            public float baseAttackSpeedAdd, attackSpeedMultAdd, critAdd, armorAdd, baseJumpPowerAdd, jumpPowerMultAdd;
        }

        // Asks every subscriber for its additions to this body's stats.
        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }

    public static class SoundAPI
    {
        public static class SoundBanks
        {
            public static readonly List<byte[]> Loaded = new List<byte[]>();   // host-only: banks added
            /// <summary>
            /// The bank is only added to Loaded, and the returned value is its 1-based position in
            /// that list (1 for the first bank, 2 for the second). In R2API the bank is loaded into
            /// the Wwise sound engine and the engine's own bank id is returned.
            /// </summary>
            public static uint Add(byte[] bank)
            {
                if (bank == null) throw new ArgumentNullException(nameof(bank));
                Loaded.Add(bank);
                return (uint)Loaded.Count;
            }
        }
    }

    public static class PrefabAPI
    {
        // A copy kept with the prefabs (inactive, never updated), renamed.
        public static GameObject InstantiateClone(GameObject original, string name, bool registerNetwork = true)
        {
            // registerNetwork is ignored in this stub. In R2API, true also registers the copy as a
            // networked prefab.
            var copy = UnityEngine.Object.Instantiate(original, GameHost.Host.PrefabRoot, false);
            copy.name = name;
            return copy;
        }
    }

    public static class LanguageAPI
    {
        internal static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        public static void Add(string key, string value) { if (key != null) Tokens[key] = value; }
    }

    public static class ContentAddition
    {
        public static bool AddBuffDef(BuffDef buffDef) => BuffCatalog.Register(buffDef);

        public static bool AddEffect(GameObject effect)
        {
            if (!effect || !effect.GetComponent<EffectComponent>())
            {
                R2APIPlugin.Log.LogError($"AddEffect: {(effect ? effect.name : "null")} has no EffectComponent");
                return false;
            }
            return Add(EffectCatalog.list, effect);
        }

        public static bool AddProjectile(GameObject projectile)
        {
            if (!projectile || !projectile.GetComponent<RoR2.Projectile.ProjectileController>())
            {
                R2APIPlugin.Log.LogError($"AddProjectile: {(projectile ? projectile.name : "null")} has no ProjectileController");
                return false;
            }
            return Add(RoR2.Projectile.ProjectileCatalog.list, projectile);
        }

        public static bool AddBody(GameObject body) => body && body.GetComponent<CharacterBody>() && Add(BodyCatalog.list, body);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => survivorDef && Add(SurvivorCatalog.list, survivorDef);
        public static bool AddSkillDef(SkillDef skillDef) => skillDef && Add(SkillCatalog.skills, skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => skillFamily && Add(SkillCatalog.families, skillFamily);

        public static EntityStates.SerializableEntityStateType AddEntityState(Type entityStateType, out bool wasAdded)
        {
            wasAdded = entityStateType != null && typeof(EntityStates.EntityState).IsAssignableFrom(entityStateType) && !entityStateType.IsAbstract
                       && Add(EntityStateCatalog.list, entityStateType);
            return new EntityStates.SerializableEntityStateType(entityStateType);
        }
        public static EntityStates.SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityStates.EntityState
            => AddEntityState(typeof(T), out wasAdded);

        private static bool Add<T>(List<T> list, T item)
        {
            if (list.Contains(item)) return false;
            list.Add(item);
            return true;
        }
    }

    // The R2API modules, as the plug-ins the loader finds.
    [BepInPlugin("com.bepis.r2api", "R2API", "5.0.0")]
    public class R2APIPlugin : BaseUnityPlugin
    {
        internal static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("R2API");
    }
    [BepInDependency("com.bepis.r2api")][BepInPlugin("com.bepis.r2api.recalculatestats", "R2API.RecalculateStats", "1.0.0")]
    public class RecalculateStatsPlugin : BaseUnityPlugin { }
    [BepInDependency("com.bepis.r2api")][BepInPlugin("com.bepis.r2api.sound", "R2API.Sound", "1.0.0")]
    public class SoundPlugin : BaseUnityPlugin { }
    [BepInDependency("com.bepis.r2api")][BepInPlugin("com.bepis.r2api.prefab", "R2API.Prefab", "1.0.0")]
    public class PrefabPlugin : BaseUnityPlugin { }
    [BepInDependency("com.bepis.r2api")][BepInPlugin("com.bepis.r2api.content_management", "R2API.ContentManagement", "1.0.0")]
    public class ContentManagementPlugin : BaseUnityPlugin { }
    [BepInDependency("com.bepis.r2api")][BepInPlugin("com.bepis.r2api.language", "R2API.Language", "1.0.0")]
    public class LanguagePlugin : BaseUnityPlugin { }
}

// The sound engine: every posted event gets a playing id and is recorded.
public static class AkSoundEngine
{
    public static readonly List<(string name, GameObject gameObject, uint id)> Posted = new List<(string, GameObject, uint)>();
    public static readonly List<uint> Stopped = new List<uint>();
    private static uint nextId;

    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        // Any non-empty name gets a fresh id here, and nothing is played. Wwise returns 0
        // (AK_INVALID_PLAYING_ID) for an event it cannot find, but here only a null or empty name
        // gives 0.
        if (string.IsNullOrEmpty(eventName)) return 0;
        uint id = ++nextId;
        Posted.Add((eventName, gameObject, id));
        return id;
    }

    public static void StopPlayingID(uint playingId) { if (playingId != 0) Stopped.Add(playingId); }

    // host-only
    public static bool IsPlaying(uint playingId) => playingId != 0 && !Stopped.Contains(playingId) && Posted.Exists(p => p.id == playingId);
    public static bool WasPosted(string eventName) => Posted.Exists(p => p.name == eventName);
    public static void Clear() { Posted.Clear(); Stopped.Clear(); }
}

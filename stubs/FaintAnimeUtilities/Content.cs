// Small working replacement of the helper library FaintAnimeUtilities: content (buffs, effects, projectiles, states), craters, sound/spawn/shake/text utilities, the body's target tracker and shared interfaces.
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace FaintAnimeUtilities;

// A power-up the transform key activates when held (e.g. rage).
public interface IStackablePowerUp
{
    void AuthorityTryActivate();
}

// Scales the fighter's areas of effect (FighterUtil.AreaMult multiplies them all).
public interface IAreaBoost
{
    float AreaMultiplier { get; }
}

// Effect: plays on the object; Seated: stays where it was played.
public enum FighterSoundKind { Effect, Seated }

public enum HandPosition { Chest, Center }

public static class FighterContent
{
    static readonly HashSet<string> usedNames = new HashSet<string>();

    static string UniqueName(string name)
    {
        string n = name;
        for (int i = 2; !usedNames.Add(n); i++) n = name + i;
        return n;
    }

    public static BuffDef CreateBuff(string name, Color color, bool canStack, bool isHidden)
    {
        var buff = ScriptableObject.CreateInstance<BuffDef>();
        buff.name = name;
        buff.buffColor = color;
        buff.canStack = canStack;
        buff.isHidden = isHidden;
        ContentAddition.AddBuffDef(buff);
        return buff;
    }

    // A registered copy of `prefab` that plays `sound` (one of its '|' alternatives) when spawned and lives `lifetime` s.
    public static GameObject RegisterEffect(GameObject prefab, string sound, float lifetime)
    {
        if (!prefab) return null;
        var effect = PrefabAPI.InstantiateClone(prefab, UniqueName(prefab.name + "Effect"), false);
        var component = effect.GetComponent<EffectComponent>();
        if (!component) component = effect.AddComponent<EffectComponent>();
        component.applyScale = true;
        component.soundName = null;
        if (!string.IsNullOrEmpty(sound))
        {
            if (sound.Contains("|")) effect.AddComponent<EffectSoundPicker>().sound = sound;
            else component.soundName = sound;
        }
        if (lifetime > 0f)
        {
            var timer = effect.GetComponent<DestroyOnTimer>();
            if (!timer) timer = effect.AddComponent<DestroyOnTimer>();
            timer.duration = lifetime;
        }
        ContentAddition.AddEffect(effect);
        return effect;
    }

    public static void RegisterState(Type stateType)
    {
        if (stateType != null) ContentAddition.AddEntityState(stateType, out bool _);
    }

    // A projectile that flies straight and explodes (BlastAttack of blastRadius) on impact or at the end of its lifetime.
    public static GameObject CreateExplodingProjectile(string name, GameObject ghost, GameObject impact, float collisionRadius,
        float blastRadius, float lifetime, bool explodeOnWorld, bool explodeOnEnemy, string impactSound)
    {
        var go = new GameObject(name);
        go.transform.SetParent(GameHost.Host.PrefabRoot, false);
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<TeamFilter>();
        var body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        go.AddComponent<SphereCollider>().radius = collisionRadius;

        var controller = go.AddComponent<ProjectileController>();
        controller.ghostPrefab = ghost;
        controller.procCoefficient = 1f;

        var simple = go.AddComponent<ProjectileSimple>();
        simple.lifetime = lifetime + 1f;   // the explosion at `lifetime` comes first
        simple.desiredForwardSpeed = 60f;
        go.AddComponent<ProjectileDamage>();

        var explosion = go.AddComponent<ProjectileImpactExplosion>();
        explosion.impactEffect = RegisterEffect(impact, null, 3f);
        explosion.blastRadius = blastRadius;
        explosion.blastDamageCoefficient = 1f;
        explosion.blastProcCoefficient = 1f;
        explosion.falloffModel = BlastAttack.FalloffModel.None;   // full damage across the blast
        explosion.lifetime = lifetime;
        explosion.destroyOnWorld = explodeOnWorld;
        explosion.destroyOnEnemy = explodeOnEnemy;
        explosion.explosionSoundString = impactSound;

        ContentAddition.AddProjectile(go);
        return go;
    }
}

// Plays one of a '|' list of sounds when the effect starts.
public class EffectSoundPicker : MonoBehaviour
{
    public string sound;
    void Start() => FighterUtil.PlaySound(sound, gameObject);
}

public static class FighterCrater
{
    public class Style
    {
        public GameObject prefab;
        public float lifetime;
    }

    public static Style FromPrefab(GameObject prefab, float lifetime) => new Style { prefab = prefab, lifetime = lifetime };

    // The world ground straight below `from` (within 100 m).
    public static bool FindGround(Vector3 from, out Vector3 point, out Vector3 normal)
    {
        if (Physics.Raycast(from + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 100f, LayerIndex.world.mask))
        {
            point = hit.point;
            normal = hit.normal;
            return true;
        }
        point = from;
        normal = Vector3.up;
        return false;
    }

    public static void SpawnLocal(Vector3 position, Vector3 normal, float size, Style style)
    {
        if (style == null || !style.prefab || size <= 0f) return;
        if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
        var crater = Object.Instantiate(style.prefab, position, Quaternion.FromToRotation(Vector3.up, normal.normalized));
        crater.transform.localScale = style.prefab.transform.localScale * size;
        if (style.lifetime > 0f) Object.Destroy(crater, style.lifetime);
    }

    // One player hosting: the server's crater is the one everybody sees.
    public static void SpawnNetworked(Vector3 position, Vector3 normal, float size, Style style) => SpawnLocal(position, normal, size, style);
}

// Makes a crater on the ground under an effect when it spawns (size = effect scale x sizeMult).
public class CraterOnGround : MonoBehaviour
{
    public FighterCrater.Style style;
    public float sizeMult = 1f, offset;
    bool done;

    public static void AddTo(GameObject effect, FighterCrater.Style style, float sizeMult, float offset)
    {
        if (!effect) return;
        var c = effect.GetComponent<CraterOnGround>();
        if (!c) c = effect.AddComponent<CraterOnGround>();
        c.style = style;
        c.sizeMult = sizeMult;
        c.offset = offset;
    }

    // After every Start, so the effect has its scale.
    void Update()
    {
        if (done) return;
        done = true;
        var effect = GetComponent<EffectComponent>();
        float scale = effect && effect.effectData != null && effect.effectData.scale > 0f ? effect.effectData.scale : transform.localScale.x;
        Vector3 from = transform.position + Vector3.up * offset;
        if (FighterCrater.FindGround(from, out Vector3 point, out Vector3 normal) && from.y - point.y <= Mathf.Max(2f, scale))
            FighterCrater.SpawnLocal(point, normal, scale * sizeMult, style);
    }
}

// Stops its particle systems from emitting after `time` seconds.
public class StopEmittingAfter : MonoBehaviour
{
    public float time = 1f;
    float age;
    bool stopped;

    void Update()
    {
        if (stopped) return;
        age += Time.deltaTime;
        if (age < time) return;
        stopped = true;
        foreach (var ps in GetComponentsInChildren<ParticleSystem>()) ps.Stop();
    }
}

// Camera shakes recorded on a camera rig (there is no rendering).
public class FighterCameraShake : MonoBehaviour
{
    public class Shake
    {
        public Vector3 position;
        public float amplitude, duration, frequency, start;
    }

    public List<Shake> Shakes { get; private set; } = new List<Shake>();

    void Awake() => Shakes = new List<Shake>();

    public static void Record(CameraRigController rig, Vector3 position, float amplitude, float duration, float frequency)
    {
        if (!rig || amplitude <= 0f) return;
        var c = rig.GetComponent<FighterCameraShake>();
        if (!c) c = rig.gameObject.AddComponent<FighterCameraShake>();
        c.Shakes.RemoveAll(s => Time.time - s.start > s.duration);
        c.Shakes.Add(new Shake { position = position, amplitude = amplitude, duration = duration, frequency = frequency, start = Time.time });
    }
}

public static class FighterUtil
{
    static readonly Dictionary<GameObject, uint> voices = new Dictionary<GameObject, uint>();

    public static string Utility(string text) => "<style=cIsUtility>" + text + "</style>";
    public static string Damage(float coefficient) => "<style=cIsDamage>" + (coefficient * 100f).ToString("0") + "% damage</style>";
    public static string ColorText(string text, string hexColor) => "<color=" + hexColor + ">" + text + "</color>";

    static string Pick(string sounds)
    {
        if (string.IsNullOrEmpty(sounds)) return null;
        var options = sounds.Split('|');
        return options[UnityEngine.Random.Range(0, options.Length)].Trim();
    }

    // Plays one of the '|' alternatives; returns the playing id (0 when nothing played).
    public static uint PlaySound(string sound, GameObject source, FighterSoundKind kind = FighterSoundKind.Effect)
    {
        string name = Pick(sound);
        if (string.IsNullOrEmpty(name) || !source) return 0;
        if (kind == FighterSoundKind.Seated)
        {
            var seat = new GameObject("SeatedSound");
            seat.transform.position = source.transform.position;
            Object.Destroy(seat, 5f);
            source = seat;
        }
        return AkSoundEngine.PostEvent(name, source);
    }

    public static void StopSound(ref uint id)
    {
        if (id != 0) AkSoundEngine.StopPlayingID(id);
        id = 0;
    }

    // A voice line with `chance`, in the chosen skin's voice (its voiceSuffix); it cuts the fighter's previous line.
    public static void PlayVoice(string sound, GameObject source, float chance = 1f)
    {
        if (string.IsNullOrEmpty(sound) || !source || UnityEngine.Random.value > chance) return;
        var identity = source.GetComponent<FighterIdentity>();
        var skin = identity ? identity.Skin : null;
        string name = Pick(sound) + (skin != null ? skin.voiceSuffix : null);
        if (voices.TryGetValue(source, out uint previous)) AkSoundEngine.StopPlayingID(previous);
        voices[source] = AkSoundEngine.PostEvent(name, source);
    }

    // An instance of `prefab`, under `parent` when given, destroyed after `duration` when positive.
    public static GameObject SpawnLocal(GameObject prefab, Vector3 position, Quaternion rotation, float duration = -1f, Transform parent = null)
    {
        if (!prefab) return null;
        var go = parent ? Object.Instantiate(prefab, position, rotation, parent) : Object.Instantiate(prefab, position, rotation);
        if (duration > 0f) Object.Destroy(go, duration);
        return go;
    }

    public static void SpawnNetworkedEffect(GameObject prefab, Vector3 position, float scale)
    {
        if (!prefab) return;
        EffectManager.SpawnEffect(prefab, new EffectData { origin = position, rotation = Quaternion.identity, scale = scale }, true);
    }

    // Shakes every camera within `radius` of `position`, weaker with distance.
    public static void Shake(Vector3 position, float amplitude, float duration, float frequency, float radius)
    {
        foreach (var rig in CameraRigController.readOnlyInstancesList)
        {
            if (!rig) continue;
            Vector3 at = rig.target ? rig.target.transform.position : rig.transform.position;
            float d = Vector3.Distance(at, position);
            if (d <= radius) FighterCameraShake.Record(rig, position, amplitude * (1f - d / Mathf.Max(0.01f, radius)), duration, frequency);
        }
    }

    // Shakes only the camera following `body`, at full strength.
    public static void ShakeOwnCamera(CharacterBody body, float amplitude, float duration, float frequency, float radius)
    {
        if (!body) return;
        foreach (var rig in CameraRigController.readOnlyInstancesList)
            if (rig && rig.target == body.gameObject) FighterCameraShake.Record(rig, body.transform.position, amplitude, duration, frequency);
    }

    // Product of the object's IAreaBoost multipliers (1 without any).
    public static float AreaMult(GameObject fighter)
    {
        float mult = 1f;
        if (fighter)
            foreach (var c in fighter.GetComponents<Component>())
                if (c is IAreaBoost boost) mult *= boost.AreaMultiplier;
        return mult;
    }
}

// The enemy hurtbox nearest the aim ray (60 m, 20 degree cone), else the nearest within 8 m.
public class FighterTracker : MonoBehaviour
{
    public const float Range = 60f, ConeAngle = 20f, CloseRange = 8f;
    InputBankTest inputBank;

    public HurtBox Target { get; private set; }

    void Awake()
    {
        inputBank = GetComponent<InputBankTest>();
    }

    void FixedUpdate() => Target = Search();

    public HurtBox Search()
    {
        Ray aim = inputBank ? inputBank.GetAimRay() : new Ray(transform.position + Vector3.up, transform.forward);
        TeamIndex team = TeamComponent.GetObjectTeam(gameObject);
        HurtBox best = null, closest = null;
        float bestAngle = ConeAngle, closestDistance = CloseRange;
        foreach (var col in Physics.OverlapSphere(aim.origin, Range, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
        {
            var hurtBox = col ? col.GetComponent<HurtBox>() : null;
            var health = hurtBox ? hurtBox.healthComponent : null;
            if (!health || !health.alive || health.gameObject == gameObject) continue;
            if (team != TeamIndex.None && TeamComponent.GetObjectTeam(health.gameObject) == team) continue;
            Vector3 to = col.bounds.center - aim.origin;
            float distance = to.magnitude;
            float angle = Vector3.Angle(aim.direction, to);
            if (angle <= bestAngle) { bestAngle = angle; best = hurtBox; }
            if (distance <= closestDistance) { closestDistance = distance; closest = hurtBox; }
        }
        return best ? best : closest;
    }
}

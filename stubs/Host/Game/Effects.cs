// Stand-in for the game's effects: EffectManager spawning effect prefabs from EffectData, EffectComponent
// (scale, parenting, sound on start), DestroyOnTimer, and the effect catalog.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2;

public class EffectData
{
    public Vector3 origin;
    public Quaternion rotation = Quaternion.identity;
    public float scale = 1f;
    public GameObject rootObject;
    public EffectData Clone() => (EffectData)MemberwiseClone();
}

public class EffectComponent : MonoBehaviour
{
    public string soundName;
    public bool applyScale, parentToReferencedTransform, positionAtReferencedTransform;
    public EffectData effectData;

    private void Start() => Util.PlaySound(soundName, gameObject);
}

public class DestroyOnTimer : MonoBehaviour
{
    public float duration;
    public float age;

    private void FixedUpdate()
    {
        age += Time.fixedDeltaTime;
        if (age >= duration) Destroy(gameObject);
    }
}

public static class EffectCatalog
{
    internal static readonly List<GameObject> list = new List<GameObject>();
    public static IReadOnlyList<GameObject> effectPrefabs => list;
    public static int FindEffectIndexFromPrefab(GameObject prefab) => list.IndexOf(prefab);
}

public static class EffectManager
{
    public static readonly List<GameObject> Spawned = new List<GameObject>();   // host-only: every effect spawned
    private static readonly HashSet<GameObject> warned = new HashSet<GameObject>();

    // Instantiates the prefab at data.origin/rotation; its EffectComponent gets the data, the scale
    // (applyScale) and the parent (parentToReferencedTransform with rootObject).
    public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
    {
        // The transmit argument is ignored in this stub and the effect exists only locally; the
        // game uses it to send the effect to network clients.
        if (!effectPrefab || effectData == null) return;
        if (EffectCatalog.FindEffectIndexFromPrefab(effectPrefab) < 0 && warned.Add(effectPrefab))
            Debug.LogWarning($"EffectManager: {effectPrefab.name} is not a registered effect");
        var data = effectData.Clone();
        var component = effectPrefab.GetComponent<EffectComponent>();
        var root = data.rootObject ? data.rootObject.transform : null;
        Vector3 position = component && component.positionAtReferencedTransform && root ? root.position : data.origin;
        var go = Object.Instantiate(effectPrefab, position, data.rotation);
        component = go.GetComponent<EffectComponent>();
        if (component)
        {
            component.effectData = data;
            if (component.applyScale) go.transform.localScale = Vector3.one * data.scale;
            if (component.parentToReferencedTransform && root) go.transform.SetParent(root, true);
        }
        Spawned.Add(go);
    }

    public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
        => SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);

    public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit)
        => SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal == Vector3.zero ? Quaternion.identity : Util.QuaternionSafeLookRotation(normal) }, transmit);
}

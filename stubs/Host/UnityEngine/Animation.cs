// Stand-in for the Unity engine: Animator (remembers the state played on each layer and its parameters; finds bones by name).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum HumanBodyBones
{
    Chest = 8, RightShoulder = 12, LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, UpperChest = 54, LastBone = 55
}

public class Animator : Behaviour
{
    [NonSerialized] readonly List<string> layers = new List<string> { "Base Layer" };
    [NonSerialized] readonly Dictionary<int, string> states = new Dictionary<int, string>();
    [NonSerialized] readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

    // Layers are made on demand, so every layer name has a stable index.
    public int GetLayerIndex(string layerName)
    {
        if (!layers.Contains(layerName)) layers.Add(layerName);
        return layers.IndexOf(layerName);
    }
    public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => states[Math.Max(0, layer)] = stateName;
    public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateName, layer);
    // Host-side: the state last played on that layer (null when none).
    public string GetCurrentStateName(int layer) => states.TryGetValue(Math.Max(0, layer), out var s) ? s : null;

    T Get<T>(string name) => parameters.TryGetValue(name, out var v) && v is T t ? t : default;
    public void SetFloat(string name, float value) => parameters[name] = value;
    public float GetFloat(string name) => Get<float>(name);
    public void SetBool(string name, bool value) => parameters[name] = value;

    public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
        humanBoneId == HumanBodyBones.LastBone ? null : gameObject.Tree(true).Skip(1).FirstOrDefault(g => g.name == humanBoneId.ToString())?.transform;
}

// Stand-in for the Unity engine: the player loop (GameHost.Host), the game's asset registry, Addressables.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace GameHost
{
    // The game loop: Step(seconds) runs frames of Time.fixedDeltaTime, each a fixed tick then Update and LateUpdate.
    public static class Host
    {
        public static int Frame { get; private set; }
        public static event Action BeforeFixedUpdate, BeforeUpdate;
        // Script exceptions are logged and kept here (as Unity logs them); set ThrowExceptions to rethrow instead.
        public static readonly List<Exception> Errors = new List<Exception>();
        public static bool ThrowExceptions;
        static Transform prefabRoot;

        // Parent of every prefab: inactive and never destroyed, so what is under it never wakes or updates.
        public static Transform PrefabRoot
        {
            get
            {
                if (!prefabRoot)
                {
                    var g = new GameObject("PrefabRoot");
                    g.SetActive(false);
                    g.dontDestroy = true;
                    prefabRoot = g.transform;
                }
                return prefabRoot;
            }
        }
        internal static bool IsPrefabRoot(GameObject g) => prefabRoot != null && ReferenceEquals(prefabRoot.gameObject, g);

        public static void Step(float seconds)
        {
            int n = (int)Math.Ceiling(seconds / Time.fixedDeltaTime - 1e-4);
            for (int i = 0; i < n; i++) Tick();
        }

        public static void Tick()
        {
            float dt = Time.fixedDeltaTime;
            Frame++;
            Time.Advance(dt);
            Raise(BeforeFixedUpdate);
            foreach (var c in Component.all.ToArray())
                if (c is Rigidbody rb && rb.onEnabled && !rb.isKinematic) rb.transform.position += rb.velocity * dt;
            RunPhase("FixedUpdate");
            Raise(BeforeUpdate);
            RunPhase("Update");
            RunPhase("LateUpdate");
            foreach (var c in Component.all.ToArray())
                if (c is ParticleSystem ps && ps.onEnabled) ps.Simulate(dt);
            Engine.ProcessDestroys();
            Input.EndFrame();
        }

        static void Raise(Action a)
        {
            if (a == null) return;
            foreach (Action h in a.GetInvocationList())
                try { h(); } catch (Exception e) { Report(e); }
        }

        static void RunPhase(string phase)
        {
            Component.all.RemoveAll(c => c.destroyed);
            foreach (var c in Component.all.ToArray())
            {
                if (c.destroyed || !c.onEnabled) continue;
                if (!c.started)
                {
                    c.started = true;
                    Engine.Call(c, "Start");
                    if (c.destroyed || !c.onEnabled) continue;
                }
                Engine.Call(c, phase);
            }
        }

        // Destroys every scene object (DontDestroyOnLoad ones too when everything is set; never the prefabs),
        // and sets Time, Frame and Input back to the start.
        public static void Reset(bool everything = false)
        {
            foreach (var g in GameObject.all.ToArray())
                if (g && g.transform.parent == null && !IsPrefabRoot(g) && (everything || !g.dontDestroy)) Engine.DestroyNow(g);
            Engine.pending.Clear();
            Time.Reset();
            Frame = 0;
            Input.Clear();
            Errors.Clear();
        }

        internal static void Report(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Errors.Add(e);
            Debug.LogException(e);
            if (ThrowExceptions) ExceptionDispatchInfo.Capture(e).Throw();
        }
    }

    // The game's own assets by key (Addressables keys, legacy resource paths); G fills it. A made asset is kept.
    public static class AssetRegistry
    {
        public static readonly Dictionary<string, Func<UnityEngine.Object>> Factories = new Dictionary<string, Func<UnityEngine.Object>>();
        static readonly Dictionary<string, UnityEngine.Object> made = new Dictionary<string, UnityEngine.Object>();
        public static void Register(string key, Func<UnityEngine.Object> factory) { Factories[key] = factory; made.Remove(key); }
        public static T Load<T>(string key) where T : UnityEngine.Object => Load(key, typeof(T)) as T;
        public static UnityEngine.Object Load(string key, Type type)
        {
            if (key == null) return null;
            // The game (G) registers its assets lazily: GameHost.GameAssets.EnsureRegistered(), found by name.
            if (!Factories.ContainsKey(key)) typeof(AssetRegistry).Assembly.GetType("GameHost.GameAssets")?.GetMethod("EnsureRegistered")?.Invoke(null, null);
            if (!Factories.TryGetValue(key, out var factory)) return null;
            if (!made.TryGetValue(key, out var o) || !o) made[key] = o = factory();
            if (type.IsInstanceOfType(o)) return o;
            if (o is GameObject g && typeof(Component).IsAssignableFrom(type)) return g.GetComponent(type);
            return null;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;
    public static class Addressables
    {
        // Loads synchronously from the host's registry; an unknown key fails like a missing location.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            string k = key?.ToString();
            var asset = GameHost.AssetRegistry.Load(k, typeof(T));
            if (asset == null) Debug.LogError($"InvalidKeyException: No Location found for Key={k}, Type={typeof(T)}");
            return new AsyncOperationHandle<T>(asset is T t ? t : default);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        public AsyncOperationHandle(T result) { Result = result; }
        public T Result { get; }
        public T WaitForCompletion() => Result;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On = 1 }
}

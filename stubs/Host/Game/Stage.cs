// Stand-in for the game's run and its assets: GameHost.Stage sets up a run with one flat stage, the chosen
// survivor's body (with a player master and a camera rig), enemies on request and the player's input;
// GameHost.GameAssets puts the game's own assets that the add-on loads by key into GameHost.AssetRegistry.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;

namespace GameHost;

public static class Stage
{
    public static CharacterBody Player { get; private set; }
    public static CharacterMaster PlayerMaster { get; private set; }
    public static CameraRigController CameraRig { get; private set; }
    public static GameObject Ground { get; private set; }
    private static readonly List<CharacterBody> enemies = new List<CharacterBody>();
    public static IReadOnlyList<CharacterBody> Enemies { get { enemies.RemoveAll(e => !e); return enemies; } }

    // The buttons a player has; the last three are keys the add-on reads itself.
    public static readonly Dictionary<string, KeyCode> KeyButtons = new Dictionary<string, KeyCode>
    { ["transform"] = KeyCode.F, ["revert"] = KeyCode.X, ["ultimate"] = KeyCode.V };
    private static readonly string[] bankButtons = { "primary", "secondary", "utility", "special", "jump", "sprint" };
    private static readonly Dictionary<string, bool> held = new Dictionary<string, bool>();
    private static Vector3 aim = Vector3.forward, move;
    private static bool hooked;

    // Resets the world and starts a run with the named survivor body at the origin facing +z. Skill
    // choices (SkillDefs from the body's families) replace the defaults of the slots that hold them.
    public static CharacterBody Begin(string bodyName, int skinIndex = 0, IEnumerable<SkillDef> skills = null)
    {
        GameAssets.EnsureRegistered();
        Host.Reset();
        enemies.Clear(); held.Clear();
        EffectManager.Spawned.Clear(); RoR2.Projectile.ProjectileManager.Fired.Clear();
        aim = Vector3.forward; move = Vector3.zero;
        if (!hooked) { hooked = true; Host.BeforeFixedUpdate += PushInput; GlobalEventManager.onCharacterDeathGlobal += CharacterMaster.OnDeath; }

        Ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
        var box = Ground.AddComponent<BoxCollider>();
        box.size = new Vector3(1000f, 10f, 1000f);
        box.center = new Vector3(0f, -5f, 0f);

        var run = new GameObject("Run").AddComponent<Run>();
        run.RaiseStart();

        var prefab = BodyCatalog.FindBodyPrefab(bodyName);
        if (!prefab) throw new ArgumentException($"No body named {bodyName}");
        PlayerMaster = new GameObject(bodyName + "Master").AddComponent<CharacterMaster>();
        PlayerMaster.bodyPrefab = prefab;
        PlayerMaster.teamIndex = TeamIndex.Player;
        PlayerMaster.playerControlled = true;
        Player = PlayerMaster.SpawnBody(Vector3.zero, Quaternion.identity);
        if (skills != null) foreach (var s in skills) Choose(s);
        var skin = Player.GetComponentInChildren<ModelSkinController>(true);
        if (skin) skin.ApplySkin(skinIndex);

        var rig = new GameObject("CameraRig");
        var cam = new GameObject("SceneCamera");
        cam.transform.SetParent(rig.transform, false);
        CameraRig = rig.AddComponent<CameraRigController>();
        CameraRig.sceneCam = cam.AddComponent<Camera>();
        CameraRig.target = Player.gameObject;
        return Player;
    }

    // Puts a skill in the player's slot whose family offers it; false if no slot does.
    public static bool Choose(SkillDef skillDef)
    {
        if (!Player || !skillDef) return false;
        foreach (var slot in Player.GetComponents<GenericSkill>())
        {
            if (!slot.skillFamily) continue;
            foreach (var v in slot.skillFamily.variants)
                if (v.skillDef == skillDef) { slot.SetBaseSkill(skillDef); return true; }
        }
        return false;
    }

    // A plain enemy (team Monster, no armour) standing at position; a boss is a big champion.
    public static CharacterBody SpawnEnemy(Vector3 position, bool boss = false)
    {
        var master = new GameObject(boss ? "BossMaster" : "EnemyMaster").AddComponent<CharacterMaster>();
        master.gameObject.AddComponent<BaseAI>();
        master.bodyPrefab = GameAssets.EnemyPrefab(boss);
        master.teamIndex = TeamIndex.Monster;
        var body = master.SpawnBody(position, Quaternion.LookRotation(Vector3.back));
        enemies.Add(body);
        return body;
    }

    public static bool IsButton(string button) => Array.IndexOf(bankButtons, button) >= 0 || KeyButtons.ContainsKey(button);

    public static void SetButton(string button, bool down)
    {
        if (KeyButtons.TryGetValue(button, out var key)) Input.SetKey(key, down);
        else if (Array.IndexOf(bankButtons, button) >= 0) held[button] = down;
        else throw new ArgumentException($"Unknown button {button}");
    }

    public static void Aim(Vector3 direction) { if (direction.sqrMagnitude > 1e-8f) aim = direction.normalized; }
    public static void Move(Vector2 xz) => move = Vector3.ClampMagnitude(new Vector3(xz.x, 0f, xz.y), 1f);

    // Each tick, before anything runs: the held buttons, move and aim into the player's input bank.
    private static void PushInput()
    {
        var input = Player ? Player.inputBank : null;
        if (!input) return;
        bool H(string b) => held.TryGetValue(b, out bool d) && d;
        input.skill1.PushState(H("primary"));
        input.skill2.PushState(H("secondary"));
        input.skill3.PushState(H("utility"));
        input.skill4.PushState(H("special"));
        input.jump.PushState(H("jump"));
        input.sprint.PushState(H("sprint"));
        input.moveVector = move;
        input.aimDirection = aim;
    }
}

// The game's own assets, registered under the keys the add-on asks for.
public static class GameAssets
{
    private static bool registered;
    private static readonly Dictionary<bool, GameObject> enemyPrefabs = new Dictionary<bool, GameObject>();

    public static void EnsureRegistered()
    {
        if (registered) return;
        registered = true;
        // The game's Commando has its own model, animator and skills. This one is a plain body
        // whose SkillLocator has no skills in it.
        Func<UnityEngine.Object> commando = () => PlainBody("CommandoBody", false, "COMMANDO_BODY_NAME", Icon("texCommandoIcon"));
        AssetRegistry.Register("Prefabs/CharacterBodies/CommandoBody", commando);
        AssetRegistry.Register("RoR2/Base/Commando/CommandoBody.prefab", () => AssetRegistry.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"));
        AssetRegistry.Register("RoR2/Base/GreaterWisp/GreaterWispBody.prefab", GreaterWisp);
        AssetRegistry.Register("Prefabs/CharacterBodies/GreaterWispBody", () => AssetRegistry.Load<GameObject>("RoR2/Base/GreaterWisp/GreaterWispBody.prefab"));
        AssetRegistry.Register("RoR2/Base/GreaterWisp/matGreaterWispFire.mat", WispFireMaterial);
        AssetRegistry.Register("RoR2/Base/Shaders/HGStandard.shader", () => Shader.Find("Hopoo Games/Deferred/Standard"));
    }

    internal static GameObject EnemyPrefab(bool boss)
    {
        if (!enemyPrefabs.TryGetValue(boss, out var prefab) || !prefab)
            enemyPrefabs[boss] = prefab = boss ? PlainBody("BossBody", true, "BOSS_BODY_NAME", Icon("texBossIcon"))
                                               : PlainBody("EnemyBody", false, "ENEMY_BODY_NAME", Icon("texEnemyIcon"));
        return prefab;
    }

    private static Texture2D Icon(string name) => new Texture2D(128, 128) { name = name };

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Host.PrefabRoot, false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    // A plain walking body: stats, health, motor, input, a "Body" machine on GenericCharacterMain and one
    // capsule hurtbox on entityPrecise. Champions are bigger, tougher and heavier.
    private static GameObject PlainBody(string name, bool champion, string token, Texture icon)
    {
        var go = Prefab(name);
        var body = go.AddComponent<CharacterBody>();
        body.baseNameToken = token;
        body.portraitIcon = icon;
        body.isChampion = champion;
        body.radius = champion ? 1.5f : 0.5f;
        body.baseMaxHealth = champion ? 2500f : 400f;
        body.levelMaxHealth = champion ? 750f : 120f;
        body.baseArmor = 0f;
        body.baseRegen = body.levelRegen = 0f;
        go.AddComponent<HealthComponent>();
        go.AddComponent<TeamComponent>();
        go.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
        go.AddComponent<CharacterMotor>().mass = champion ? 1000f : 100f;
        go.AddComponent<CharacterDirection>();
        go.AddComponent<InputBankTest>();
        go.AddComponent<Rigidbody>().isKinematic = true;
        go.AddComponent<SkillLocator>();
        var machine = go.AddComponent<EntityStateMachine>();
        machine.customName = "Body";
        machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
        var hurt = go.AddComponent<SetStateOnHurt>();
        hurt.targetStateMachine = machine;
        hurt.canBeStunned = true;

        float height = champion ? 6f : 2f;
        var core = Child(go, "Core");
        core.transform.localPosition = Vector3.up * height * 0.5f;
        body.coreTransform = core.transform;
        var model = Child(go, "mdl" + name);
        var locator = go.AddComponent<ModelLocator>();
        locator.modelTransform = locator.modelBaseTransform = model.transform;
        model.AddComponent<CharacterModel>().body = body;
        var group = model.AddComponent<HurtBoxGroup>();
        var boxObject = Child(model, "HurtBox", LayerIndex.entityPrecise.intVal);
        var capsule = boxObject.AddComponent<CapsuleCollider>();
        capsule.radius = body.radius;
        capsule.height = height;
        capsule.center = Vector3.up * height * 0.5f;
        var box = boxObject.AddComponent<HurtBox>();
        box.healthComponent = go.GetComponent<HealthComponent>();
        box.hurtBoxGroup = group;
        box.isBullseye = true;
        group.hurtBoxes = new[] { box };
        group.mainHurtBox = box;
        group.bullseyeCount = 1;
        return go;
    }

    // The Greater Wisp: a model whose looping "Fire" particles use matGreaterWispFire, listed in its
    // CharacterModel's renderer infos, plus a one-shot spark burst.
    private static UnityEngine.Object GreaterWisp()
    {
        var go = Prefab("GreaterWispBody");
        var body = go.AddComponent<CharacterBody>();
        body.baseNameToken = "GREATERWISP_BODY_NAME";
        body.baseMaxHealth = 750f;
        go.AddComponent<HealthComponent>();
        var model = Child(go, "mdlGreaterWisp");
        var locator = go.AddComponent<ModelLocator>();
        locator.modelTransform = locator.modelBaseTransform = model.transform;
        var characterModel = model.AddComponent<CharacterModel>();
        characterModel.body = body;

        var fireMaterial = AssetRegistry.Load<Material>("RoR2/Base/GreaterWisp/matGreaterWispFire.mat");
        var fire = Child(model, "Fire");
        var fireSystem = fire.AddComponent<ParticleSystem>();
        var main = fireSystem.main;
        main.loop = true;
        main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
        main.startSpeed = 3f;
        var emission = fireSystem.emission;
        emission.rateOverTime = 40f;
        var fireRenderer = Renderer<ParticleSystemRenderer>(fire);
        fireRenderer.sharedMaterial = fireMaterial;

        var sparks = Child(model, "Sparks");
        var sparkSystem = sparks.AddComponent<ParticleSystem>();
        var sparkMain = sparkSystem.main;
        sparkMain.loop = false;
        sparkMain.startSize = 0.3f;
        Renderer<ParticleSystemRenderer>(sparks).sharedMaterial = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = "matWispSparks" };

        characterModel.baseRendererInfos = new[]
        {
            new CharacterModel.RendererInfo { renderer = fireRenderer, defaultMaterial = fireMaterial }
        };
        return go;
    }

    private static T Renderer<T>(GameObject go) where T : Component
    {
        var r = go.GetComponent<T>();
        return r ? r : go.AddComponent<T>();
    }

    private static UnityEngine.Object WispFireMaterial()
    {
        var material = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = "matGreaterWispFire" };
        material.SetTexture("_RemapTex", new Texture2D(256, 8) { name = "texRampGreaterWispFire" });
        material.SetColor("_TintColor", new Color(0.6f, 0.9f, 1f, 1f));
        return material;
    }
}

// Stand-in for the host game (not the real game): game mode, the level builder, SemiFunc helpers and small managers.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

public enum GameMode { Singleplayer, Host, Client }

public enum InputKey { Look }

// Host-side: builds a level: a closed room, the game's managers, the players; then enemies and props on demand.
public static class Level
{
    private static GameMode _mode;
    private static readonly List<GameObject> Built = new();
    private static readonly float[] EnemyHeights = { 0.5f, 0.8f, 1.2f, 1.6f, 2f };

    public static GameMode Mode
    {
        get => _mode;
        // In PUN IsMasterClient is read-only; this stub lets the mode set it.
        set { _mode = value; PhotonNetwork.IsMasterClient = value != GameMode.Client; }
    }

    public static bool InMenu;
    public static PlayerAvatar LocalPlayer { get; private set; }
    public static PlayerAvatar RemotePlayer { get; private set; }

    // A 24 x 24 m room (floor top y = 0, walls at x/z = ±12, ceiling at y = 8), the managers and the players.
    public static void Build()
    {
        foreach (var g in Built) if (g != null) Object.DestroyImmediate(g);
        Built.Clear();
        var room = Make("Room", null, Vector3.zero);
        Solid(room, "Floor", new Vector3(0f, -0.5f, 0f), new Vector3(24f, 1f, 24f));
        Solid(room, "Ceiling", new Vector3(0f, 8.5f, 0f), new Vector3(26f, 1f, 26f));
        Solid(room, "Wall East", new Vector3(12.5f, 4f, 0f), new Vector3(1f, 10f, 26f));
        Solid(room, "Wall West", new Vector3(-12.5f, 4f, 0f), new Vector3(1f, 10f, 26f));
        Solid(room, "Wall North", new Vector3(0f, 4f, 12.5f), new Vector3(26f, 10f, 1f));
        Solid(room, "Wall South", new Vector3(0f, 4f, -12.5f), new Vector3(26f, 10f, 1f));
        Root(room);

        Manager<StatsManager>();
        Manager<EnemyDirector>();
        Manager<LevelGenerator>();
        Manager<ChatManager>();
        Manager<InputManager>();
        var audio = Make("AudioManager", null, Vector3.zero);
        var manager = audio.AddComponent<AudioManager>();
        manager.AudioDefault = Make("AudioDefault", audio.transform, Vector3.zero);
        manager.AudioDefault.AddComponent<AudioSource>();
        Root(audio);

        LocalPlayer = Player("Local", Vector3.zero, true);
        RemotePlayer = _mode == GameMode.Singleplayer ? null : Player("Remote", new Vector3(3f, 0f, 4f), false);
    }

    // An enemy whose body box is centred on position.
    public static EnemyParent AddEnemy(string name, Enemy.EnemyType type, Vector3 position)
    {
        float h = EnemyHeights[(int)type];
        var size = new Vector3(0.6f * h, h, 0.6f * h);
        position += Vector3.up * (h * 0.5f); // the body's centre stands over the given floor point
        int layer = LayerMask.NameToLayer("Enemy");
        var root = Make("Enemy - " + name, null, position);
        var parent = root.AddComponent<EnemyParent>();
        parent.photonView = root.AddComponent<PhotonView>();
        parent.enemyName = name;
        parent.spawnPosition = position;
        var enable = Make("Enable", root.transform, Vector3.zero);
        parent.EnableObject = enable;

        var brain = Make("Enemy", enable.transform, Vector3.zero);
        var enemy = brain.AddComponent<Enemy>();
        enemy.Type = type;
        enemy.EnemyParent = parent;
        parent.Enemy = enemy;
        enemy.Health = brain.AddComponent<EnemyHealth>();
        enemy.StateStunned = brain.AddComponent<EnemyStateStunned>();
        enemy.Vision = brain.AddComponent<EnemyVision>();
        enemy.HasHealth = enemy.HasStateStunned = enemy.HasVision = enemy.HasRigidbody = true;

        var bodyObject = Make("Rigidbody", enable.transform, Vector3.zero, layer);
        bodyObject.AddComponent<Rigidbody>().mass = 1 << (int)type;
        bodyObject.AddComponent<BoxCollider>().size = size;
        var grab = bodyObject.AddComponent<PhysGrabObject>();
        grab.isEnemy = true;
        bodyObject.AddComponent<PhotonView>();
        bodyObject.AddComponent<PhysGrabObjectImpactDetector>();
        var body = bodyObject.AddComponent<EnemyRigidbody>();
        body.enemy = enemy;
        body.physGrabObject = grab;
        body.followTarget = Make("Follow", brain.transform, Vector3.zero).transform;
        body.grabForceNeeded = ScriptableObject.CreateInstance<GrabForce>();
        body.grabForceNeeded.amount = 1f;
        enemy.Rigidbody = body;
        enemy.CenterTransform = Make("Center", bodyObject.transform, Vector3.zero).transform;
        var hurtObject = Make("Hurt", bodyObject.transform, Vector3.zero, layer);
        hurtObject.AddComponent<HurtCollider>().enemyHost = enemy;
        var trigger = hurtObject.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = size + Vector3.one * 0.2f;

        var look = Make("Mesh", enable.transform, Vector3.zero);
        Cube(look, size, Blank("Enemy"));
        body.visual = look.transform;
        Root(root);
        if (EnemyDirector.instance != null) EnemyDirector.instance.enemiesSpawned.Add(parent);
        return parent;
    }

    // A 0.6 m grabbable box centred on position.
    public static PhysGrabObject AddProp(string name, Vector3 position)
    {
        var go = Make("Prop " + name, null, position, LayerMask.NameToLayer("PhysGrabObject"));
        go.AddComponent<Rigidbody>().mass = 2f;
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.6f;
        var grab = go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhotonView>();
        Cube(go, Vector3.one * 0.6f, Blank("Prop"));
        Root(go);
        return grab;
    }

    private static PlayerAvatar Player(string name, Vector3 position, bool local)
    {
        int layer = LayerMask.NameToLayer("Player");
        var root = Make("Player " + name, null, position, layer);
        var avatar = root.AddComponent<PlayerAvatar>();
        avatar.isLocal = local;
        avatar.photonView = root.AddComponent<PhotonView>();
        Capsule(root, new Vector3(0f, 0.9f, 0f));
        // Moved by the player, not by physics: rays hit it, but what the player carries does not stop at it.
        root.AddComponent<Rigidbody>().isKinematic = true;
        avatar.playerHealth = root.AddComponent<PlayerHealth>();
        avatar.voiceChat = root.AddComponent<PlayerVoiceChat>();
        var visuals = Make("Visuals", root.transform, Vector3.zero, layer);
        avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        Cube(Make("Mesh", visuals.transform, new Vector3(0f, 0.9f, 0f), layer), new Vector3(0.7f, 1.8f, 0.7f), Blank("Player"));
        if (local)
        {
            root.AddComponent<PlayerController>();
            root.AddComponent<PhysGrabber>().playerAvatar = avatar;
            var cam = Make("Camera", root.transform, new Vector3(0f, 1.6f, 0f), layer);
            cam.AddComponent<Camera>();
            cam.AddComponent<CameraPosition>();
        }

        var tumbleObject = Make("Tumble " + name, null, position + new Vector3(0f, 0.9f, 0f), layer);
        tumbleObject.AddComponent<Rigidbody>().isKinematic = true;
        Capsule(tumbleObject, Vector3.zero).enabled = false;
        var tumble = tumbleObject.AddComponent<PlayerTumble>();
        tumble.physGrabObject = tumbleObject.AddComponent<PhysGrabObject>();
        tumbleObject.AddComponent<PhotonView>();
        tumble.playerAvatar = avatar;
        avatar.tumble = tumble;
        Root(root);
        Root(tumbleObject);
        return avatar;
    }

    private static CapsuleCollider Capsule(GameObject go, Vector3 center)
    {
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.height = 1.8f;
        capsule.radius = 0.35f;
        capsule.center = center;
        return capsule;
    }

    private static void Manager<T>() where T : Component
    {
        var go = Make(typeof(T).Name, null, Vector3.zero);
        go.AddComponent<T>();
        Root(go);
    }

    private static void Solid(GameObject room, string name, Vector3 center, Vector3 size) =>
        Make(name, room.transform, center).AddComponent<BoxCollider>().size = size;

    private static void Root(GameObject go)
    {
        Built.Add(go);
        go.SetActive(true);
    }

    private static Material Blank(string name) => new(name, "_Color", "_EmissionColor", "_MainTex");

    // A new object: a scene root starts inactive (wakes when Root activates it, all parts in place); a child joins its parent.
    internal static GameObject Make(string name, Transform parent, Vector3 localPosition, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        if (parent == null) go.SetActive(false);
        else go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    internal static void Cube(GameObject go, Vector3 size, Material material)
    {
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.CreateCube(size);
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => Level.Mode != GameMode.Singleplayer;
    public static bool IsMasterClientOrSingleplayer() => Level.Mode != GameMode.Client;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.SentByMasterClient;
    public static bool MenuLevel() => Level.InMenu;
    public static LayerMask LayerMaskGetVisionObstruct() => new() { value = LayerMask.GetMask("Default", "PhysGrabObject", "Player") };

    public static List<PlayerAvatar> PlayerGetAll() => new(Object.FindObjectsOfType<PlayerAvatar>());

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID)
    {
        foreach (var player in PlayerGetAll())
            if (player.photonView != null && player.photonView.ViewID == photonID) return player;
        return null;
    }

    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck = false, LayerMask layerMask = default)
    {
        var found = new List<PlayerAvatar>();
        foreach (var player in PlayerGetAll())
        {
            var at = player.transform.position;
            if (Vector3.Distance(at, position) <= range && (!doRaycastCheck || Clear(position, at + Vector3.up * 0.9f, layerMask, player.transform)))
                found.Add(player);
        }
        return found;
    }

    public static List<PhysGrabObject> PhysGrabObjectGetAllWithinRange(float range, Vector3 position, bool doRaycastCheck, LayerMask layerMask, PhysGrabObject _thisPhysGrabObject)
    {
        var found = new List<PhysGrabObject>();
        foreach (var obj in Object.FindObjectsOfType<PhysGrabObject>())
        {
            if (obj == _thisPhysGrabObject || Vector3.Distance(obj.centerPoint, position) > range) continue;
            if (!doRaycastCheck || Clear(position, obj.centerPoint, layerMask, obj.transform)) found.Add(obj);
        }
        return found;
    }

    // Nothing on the mask between the two points but the target itself.
    private static bool Clear(Vector3 from, Vector3 to, int mask, Transform target)
    {
        var d = to - from;
        foreach (var hit in Physics.RaycastAll(from, d, d.magnitude, mask, QueryTriggerInteraction.Ignore))
            if (!hit.collider.transform.IsChildOf(target)) return false;
        return true;
    }
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public bool chatActive;

    private void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    private void Awake() => Instance = this;
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public Dictionary<InputKey, InputAction> inputActions = new() { [InputKey.Look] = new InputAction() };
    public float mouseSensitivity = 0.5f;

    // Host-side: how long the player's aiming stays off.
    public float aimingDisabledTimer;

    private void Awake() => instance = this;

    public void DisableAiming(float _time) => aimingDisabledTimer = Mathf.Max(aimingDisabledTimer, _time);

    private void Update() => aimingDisabledTimer = Mathf.Max(0f, aimingDisabledTimer - Time.deltaTime);
}

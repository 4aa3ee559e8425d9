// Stand-in for the host game (not the real game): items, the game's own guns, batteries, hurt colliders and sounds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new();

    private void Awake() => instance = this;

    // Loads the game's own guns; an item already listed stays as it is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadItemsFromFolder()
    {
        foreach (var item in GamePrefabs.Guns())
            itemDictionary.TryAdd(item.name, item);
    }
}

public class Item : ScriptableObject
{
    public string itemName;
    public string description;
    public object itemNameLocalized;
    public PrefabRef prefab;
    public Quaternion spawnRotationOffset = Quaternion.identity;
}

[System.Serializable]
public class PrefabRef
{
    // Host-side: a reference to a loaded prefab.
    public PrefabRef(GameObject prefab) => Prefab = prefab;
    public GameObject Prefab { get; }
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
}

public class ItemBattery : MonoBehaviour
{
    public int batteryBars = 5;
    public int batteryLifeInt = 5;
}

public class ItemGunTranq : MonoBehaviour { }

public class ItemGunLaser : MonoBehaviour { }

public class ItemGun : MonoBehaviour
{
    public enum State { Idle, OutOfAmmo, Buildup, Shooting, Reloading }

    public Transform gunMuzzle;
    public Sound soundShoot;
    public Sound soundShootGlobal;
    public bool hasBuildUp;
    public int numberOfBullets = 1;
    public float gunRandomSpread;
    public float gunRange = 50f;
    public GameObject bulletPrefab;
    public float investigateRadius = 10f;
    public float buildUpTime = 0.3f;
    public float shootCooldown = 1f;
    public State stateCurrent;

    [System.NonSerialized] private bool _requested;
    [System.NonSerialized] private float _timer;
    [System.NonSerialized] private ItemBattery _battery;
    [System.NonSerialized] private PhysGrabObject _grab;
    [System.NonSerialized] private PhotonView _view;

    private void Awake()
    {
        _battery = GetComponent<ItemBattery>();
        _grab = GetComponent<PhysGrabObject>();
        _view = GetComponent<PhotonView>();
    }

    // Host-side: the holder pulls the trigger; the next Update takes it (only when Idle).
    public void RequestShot() => _requested = true;

    private void Update()
    {
        bool request = _requested;
        _requested = false;
        switch (stateCurrent)
        {
            case State.Idle:
                if (!request) break;
                if (_battery != null && _battery.batteryLifeInt <= 0) stateCurrent = State.OutOfAmmo;
                else if (hasBuildUp) { stateCurrent = State.Buildup; _timer = buildUpTime; }
                else Shoot();
                break;
            case State.Buildup:
                _timer -= Time.deltaTime;
                if (_timer <= 0f) Shoot();
                break;
            case State.Shooting:
                stateCurrent = State.Reloading;
                _timer = shootCooldown;
                break;
            case State.Reloading:
                _timer -= Time.deltaTime;
                if (_timer <= 0f) stateCurrent = State.Idle;
                break;
            case State.OutOfAmmo:
                if (_battery == null || _battery.batteryLifeInt > 0) stateCurrent = State.Idle;
                break;
        }
    }

    private void Shoot()
    {
        stateCurrent = State.Shooting;
        if (_battery != null) _battery.batteryLifeInt = System.Math.Max(0, _battery.batteryLifeInt - 1);
        PlayerAvatar shooter = null;
        if (_grab != null)
            foreach (var grabber in _grab.playerGrabbing)
                if (grabber != null) { shooter = grabber.playerAvatar; break; }
        int shooterID = shooter != null && shooter.photonView != null ? shooter.photonView.ViewID : -1;
        var muzzle = gunMuzzle != null ? gunMuzzle : transform;
        for (int i = 0; i < System.Math.Max(1, numberOfBullets); i++)
        {
            var origin = muzzle.position;
            var dir = Spread(muzzle.forward, gunRandomSpread);
            var end = origin + dir * gunRange;
            bool hit = false;
            float best = float.MaxValue;
            foreach (var h in Physics.RaycastAll(origin, dir, gunRange, ~0, QueryTriggerInteraction.Ignore))
            {
                var t = h.collider.transform;
                if (h.distance >= best || t.IsChildOf(transform)) continue;
                if (shooter != null && (t.IsChildOf(shooter.transform) || (shooter.tumble != null && t.IsChildOf(shooter.tumble.transform)))) continue;
                best = h.distance;
                end = h.point;
                hit = true;
            }
            if (SemiFunc.IsMultiplayer() && _view != null) _view.RPC("ShootBulletRPC", RpcTarget.All, end, hit, shooterID);
            else ShootBulletRPC(end, hit, shooterID);
        }
    }

    // A direction within `degrees` of d, uniformly around it.
    private static Vector3 Spread(Vector3 d, float degrees)
    {
        if (degrees <= 0f) return d;
        var a = Mathf.Abs(d.y) < 0.99f ? Vector3.up : new Vector3(1f, 0f, 0f);
        var r = Vector3.Cross(a, d).normalized;
        var u = Vector3.Cross(d, r);
        float t = Random.Range(0f, degrees) * Mathf.Deg2Rad, p = Random.Range(0f, 2f * Mathf.PI);
        return (d * Mathf.Cos(t) + (r * Mathf.Cos(p) + u * Mathf.Sin(p)) * Mathf.Sin(t)).normalized;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit, int _shooterID)
    {
        if (bulletPrefab != null) Destroy(Instantiate(bulletPrefab, _endPosition, Quaternion.identity), 0.5f);
        var at = gunMuzzle != null ? gunMuzzle : transform;
        soundShoot?.Play(at);
        soundShootGlobal?.Play(at);
    }
}

public class HurtCollider : MonoBehaviour
{
    public bool playerLogic = true;
    public bool physLogic = true;
    public bool enemyLogic = true;
    public UnityEvent onImpactAny = new();
    public UnityEvent onImpactPlayer = new();
    public UnityEvent onImpactPhysObject = new();
    public UnityEvent onImpactEnemy = new();
    public Enemy enemyHost;
    public int playerDamage = 10;

    [System.NonSerialized] private readonly Dictionary<PlayerAvatar, float> _lastHurt = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player)
    {
        if (_player != null && _player.playerHealth != null) _player.playerHealth.Hurt(playerDamage);
    }

    // A live player touching this collider is hurt, at most once a second.
    private void FixedUpdate()
    {
        var own = GetComponent<Collider>();
        if (!playerLogic || own == null || !own.enabled) return;
        var b = own.bounds;
        foreach (var player in SemiFunc.PlayerGetAll())
        {
            if (player.isDisabled || player.playerHealth == null || player.playerHealth.health <= 0) continue;
            var body = player.Body;
            if (body == null || !body.enabled || !b.Intersects(body.bounds)) continue;
            if (_lastHurt.TryGetValue(player, out var at) && Time.time - at < 1f) continue;
            _lastHurt[player] = Time.time;
            PlayerHurt(player);
        }
    }
}

[System.Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public AudioManager.AudioType Type;
    public float Volume = 0.5f;
    public float VolumeRandom;
    public float Pitch = 1f;
    public float PitchRandom;
    public float SpatialBlend = 1f;

    // Host-side: what has been played (nothing is heard). A sound without clips plays nothing.
    public int PlayCount;
    public Vector3 LastPosition;

    public void Play(Transform at) => Play(at.position);
    public void Play(Transform at, float volumeMultiplier, float falloffMultiplier, float offscreenVolume, float offscreenFalloff) => Play(at.position);

    public void Play(Vector3 position)
    {
        if (Sounds == null || Sounds.Length == 0) return;
        PlayCount++;
        LastPosition = position;
    }
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { Normal }

    public static AudioManager instance;
    public GameObject AudioDefault;

    private void Awake() => instance = this;
}

// The game's own gun prefabs, built once under a dormant holder.
internal static class GamePrefabs
{
    private static GameObject _holder;
    private static List<Item> _guns;

    internal static List<Item> Guns()
    {
        if (_guns != null && _holder != null) return _guns;
        _holder = new GameObject("GamePrefabs");
        _holder.SetActive(false);
        Object.DontDestroyOnLoad(_holder);
        _guns = new() { Gun("Handgun", 1, 0f, 0.45f), Gun("Shotgun", 6, 10f, 0.8f), Gun("Tranq", 1, 0f, 0.6f), Gun("Laser", 1, 0f, 0.55f) };
        return _guns;
    }

    private static Item Gun(string kind, int bullets, float spread, float length)
    {
        string name = "Item Gun " + kind;
        var go = Level.Make(name, _holder.transform, Vector3.zero, LayerMask.NameToLayer("PhysGrabObject"));
        var attributes = go.AddComponent<ItemAttributes>();
        var gun = go.AddComponent<ItemGun>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.12f, 0.2f, length);
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhotonView>();
        go.AddComponent<ItemBattery>();
        if (kind == "Tranq") go.AddComponent<ItemGunTranq>();
        if (kind == "Laser") go.AddComponent<ItemGunLaser>();
        gun.gunMuzzle = Level.Make("Muzzle", go.transform, new Vector3(0f, 0.05f, length * 0.5f + 0.03f)).transform;
        var material = new Material("Gun", "_Color", "_EmissionColor", "_MainTex") { color = new Color(0.5f, 0.5f, 0.5f) };
        Level.Cube(Level.Make("Mesh", go.transform, Vector3.zero), new Vector3(0.1f, 0.15f, length - 0.05f), material);
        gun.numberOfBullets = bullets;
        gun.gunRandomSpread = spread;
        gun.hasBuildUp = kind == "Tranq";
        gun.bulletPrefab = Bullet(kind);
        gun.soundShoot = new Sound { Sounds = new[] { new AudioClip { name = kind + " Shot" } } };
        gun.soundShootGlobal = new Sound { Sounds = new[] { new AudioClip { name = kind + " Shot Global" } } };

        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.description = "One of the game's own guns.";
        item.prefab = new PrefabRef(go);
        attributes.item = item;
        return item;
    }

    private static GameObject Bullet(string kind)
    {
        var go = Level.Make("Bullet " + kind, _holder.transform, Vector3.zero);
        go.AddComponent<HurtCollider>();
        go.AddComponent<LineRenderer>().sharedMaterial = new Material("Bullet", "_Color", "_EmissionColor");
        go.AddComponent<Light>().range = 2f;
        go.AddComponent<ParticleSystem>();
        return go;
    }
}

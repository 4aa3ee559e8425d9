/*
 * Builds the Void Gun item by cloning the game's shotgun and its item data and retuning it into a
 * single, spreadless, charge-up shot. It gets a teal bullet with its hurt logic switched off, its
 * own sounds, a swapped or tinted model, and an unlit muzzle light, and is then registered.
 * Register also loads the sound and effect assets into static fields that other Void Gun code
 * reads, and returns null when the gun is disabled in config or no shotgun base is found.
 */
using REPOLib;
using REPOLib.Modules;
using UnityEngine;

namespace MoreGuns.Weapons.VoidGun;

internal static class VoidGunWeapon
{
    internal static readonly Color Teal = new Color(0.2f, 1f, 0.8f);
    internal const string ItemAssetName = "Item Gun Void";
    internal const string GlowName = "VoidGlow";

    internal static AudioClip ChargeClip;
    internal static AudioClip ShotClip;
    internal static AudioClip CaptureClip;
    internal static AudioClip VanishClip;
    internal static GameObject CaptureFx;
    internal static GameObject VanishFx;
    internal static GameObject VortexFx;
    internal static GameObject NebulaFx;
    internal static AudioClip ReadyClip;
    internal static AudioClip ClickClip;

    internal static Item Register(StatsManager stats)
    {
        if (!VoidGunConfig.Enabled.Value)
        {
            return null;
        }
        // The base is the first prefab that TryFindBase accepts through IsShotgun.
        if (!ItemCloner.TryFindBase(stats, IsShotgun,out Item baseItem, out GameObject baseGun))
        {
            Plugin.Log.LogError("Shotgun not found, Void Gun not registered.");
            return null;
        }

        // Load effect and sound assets from this plugin's bundle.
        ChargeClip = ModAssets.Load<AudioClip>("VoidGun_Charge");
        ShotClip = ModAssets.Load<AudioClip>("VoidGun_Shot");
        CaptureClip = ModAssets.Load<AudioClip>("VoidGun_Capture");
        VanishClip = ModAssets.Load<AudioClip>("VoidGun_Vanish");
        CaptureFx = ModAssets.Load<GameObject>("VoidGunCaptureFX");
        VanishFx = ModAssets.Load<GameObject>("VoidGunVanishFX");
        VortexFx = ModAssets.Load<GameObject>("VoidGunVortexFX");
        NebulaFx = ModAssets.Load<GameObject>("VoidGunNebulaFX");
        ReadyClip = ModAssets.Load<AudioClip>("VoidGun_Ready");
        ClickClip = ModAssets.Load<AudioClip>("VoidGun_Click");

        // Prefab and item are cloned under the same asset name; the attributes then point at the
        // new item so the two are linked.
        GameObject gunObject = ItemCloner.ClonePrefab(baseGun, ItemAssetName);
        Item item = ItemCloner.CloneItem(baseItem, ItemAssetName, "Void Gun",
            "Sends a monster somewhere else for a while. Only works on monsters.");

        ItemAttributes attributes = gunObject.GetComponent<ItemAttributes>();
        attributes.item = item;

        ItemGun gun = gunObject.GetComponent<ItemGun>();
        // One bullet, no spread and 35 range make the shot a single precise line.
        gun.hasBuildUp = true;
        gun.numberOfBullets = 1;
        gun.gunRandomSpread = 0f;
        gun.gunRange = 35f;
        gun.bulletPrefab = CreateBullet(gun.bulletPrefab);

        // The model swap returns false when it cannot apply, and only then is the base model
        // tinted teal instead.
        ApplySounds(gun);
        if (!ModelSwap.Apply(gunObject, "VoidGunModel", gun.gunMuzzle, VoidGunConfig.ModelScale.Value, VoidGunConfig.ModelYawOffset.Value))
        {
            TintPlaceholder(gunObject);
        }
        AddGlow(gunObject, gun);
        gunObject.AddComponent<VoidGunBehaviour>();
        gunObject.AddComponent<VoidGunAnimator>();

        // Registration comes last, after every component and setting is in place on the cloned
        // prefab.
        Items.RegisterItem(attributes);
        Plugin.Log.LogInfo("Void Gun registered.");
        return item;
    }

    private static bool IsShotgun(GameObject prefab)
    {
        ItemGun gun = prefab.GetComponent<ItemGun>();
        // More than one bullet marks the shotgun; tranquilizer and laser guns are ruled out even
        // if they also fire several.
        return gun != null
            && gun.numberOfBullets > 1
            && prefab.GetComponent<ItemGunTranq>() == null
            && prefab.GetComponent<ItemGunLaser>() == null;
    }

    private static void ApplySounds(ItemGun gun)
    {
        if (ShotClip == null)
        {
            return;
        }

        // The local shot sound becomes the single Void clip at the configured volume, and the
        // global shot sound is emptied.
        if (gun.soundShoot != null)
        {
            gun.soundShoot.Sounds = new[] { ShotClip };
            gun.soundShoot.Volume = VoidGunConfig.SoundVolume.Value;
        }
        if (gun.soundShootGlobal != null)
        {
            gun.soundShootGlobal.Sounds = new AudioClip[0];
        }
    }

    private static GameObject CreateBullet(GameObject baseBullet)
    {
        GameObject bullet = ItemCloner.ClonePrefab(baseBullet, "Void Gun Bullet");
        foreach (HurtCollider collider in bullet.GetComponentsInChildren<HurtCollider>(true))
        {
            // With player, physics and enemy logic cleared, and the impact events swapped for
            // fresh empty events, nothing copied from the base bullet is triggered on impact.
            collider.playerLogic = false;
            collider.physLogic = false;
            collider.enemyLogic = false;
            collider.onImpactAny = new UnityEngine.Events.UnityEvent();
            collider.onImpactPlayer = new UnityEngine.Events.UnityEvent();
            collider.onImpactPhysObject = new UnityEngine.Events.UnityEvent();
            collider.onImpactEnemy = new UnityEngine.Events.UnityEvent();
        }
        foreach (LineRenderer line in bullet.GetComponentsInChildren<LineRenderer>(true))
        {
            line.startColor = Teal;
            line.endColor = Teal;
            // Reading line.material gives each renderer its own material instance, so the teal
            // does not change the base bullet's shared material.
            Material m = line.material;
            if (m != null && m.HasProperty("_Color"))
            {
                m.color = Teal;
            }
            if (m != null && m.HasProperty("_EmissionColor"))
            {
                // Doubling the teal makes the emission brighter than the base colour.
                m.SetColor("_EmissionColor", Teal * 2f);
            }
        }
        foreach (Light light in bullet.GetComponentsInChildren<Light>(true))
        {
            light.color = Teal;
        }
        foreach (ParticleSystem particles in bullet.GetComponentsInChildren<ParticleSystem>(true))
        {
            // MainModule is a struct handle, so setting startColor on the local copy still updates
            // the particle system.
            ParticleSystem.MainModule main = particles.main;
            main.startColor = Teal;
        }
        return bullet;
    }

    private static void TintPlaceholder(GameObject gunObject)
    {
        foreach (Renderer renderer in gunObject.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
            {
                // The renderer's material array is tinted halfway to teal and then assigned back.
                Material[] materials = renderer.materials;
                foreach (Material material in materials)
                {
                    if (material != null && material.HasProperty("_Color"))
                    {
                        material.color = Color.Lerp(material.color, Teal, 0.5f);
                    }
                }
                renderer.materials = materials;
            }
        }
    }

    private static void AddGlow(GameObject gunObject, ItemGun gun)
    {
        GameObject glow = new GameObject(GlowName);
        glow.transform.SetParent(gunObject.transform, false);
        if (gun != null && gun.gunMuzzle != null)
        {
            glow.transform.position = gun.gunMuzzle.position;
        }

        Light light = glow.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = Teal;
        light.range = 2f;
        // Starts at zero, so the glow stays dark until its intensity is raised.
        light.intensity = 0f;
        light.shadows = LightShadows.None;
    }
}

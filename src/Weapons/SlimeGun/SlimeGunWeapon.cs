/*
 * Builds the Slime Gun item at startup. It clones an existing single-bullet handgun's item and
 * prefab, then replaces the bullet, shot sound, model and glow and attaches the slime behaviour
 * and animator. Finally it registers the result with REPOLib. All slime audio, effects and
 * materials are loaded once into static fields, which other code reads instead of loading assets.
 * Register returns null when the gun is disabled or no suitable base gun exists. It must run after
 * SlimeGunConfig.Bind, since it reads config values.
 */
using UnityEngine;

namespace MoreGuns.Weapons.SlimeGun;

internal static class SlimeGunWeapon
{
    /// <summary>
    /// Used as the name of both the cloned prefab and the cloned item.
    /// </summary>
    internal const string ItemAssetName = "Item Gun Slime";
    /// <summary>
    /// Shared with SlimeGunBehaviour, which finds the glow child under this name.
    /// </summary>
    internal const string GlowName = "SlimeGlow";

    internal static readonly Color Green = new Color(0.45f, 1f, 0.15f);

    internal static AudioClip ShotClip;
    internal static AudioClip SplatClip;
    internal static AudioClip BubbleLoopClip;
    internal static AudioClip ReleaseClip;
    internal static GameObject ProjectileFx;
    internal static GameObject SplatFx;
    internal static GameObject StuckFx;

    internal static GameObject DecalPrefab;
    internal static GameObject JarBubblesFx;
    internal static GameObject DripFx;

    internal static Material LiquidMaterial;
    internal static Material GlassMaterial;
    internal static Material ProjectorMaterial;
    internal static Material SurfaceMaterial;
    internal static Material BubbleMaterial;

    internal static Item Register(StatsManager stats)
    {
        if (!SlimeGunConfig.Enabled.Value)
        {
            return null;
        }

        // The base is whatever prefab ItemCloner picks that passes IsHandgun.
        if (!ItemCloner.TryFindBase(stats, IsHandgun,
                out Item baseItem, out GameObject baseGun))
        {
            Plugin.Log.LogError("Handgun not found, Slime Gun not registered.");
            return null;
        }

        // Cached once here so the gun itself never touches ModAssets at fire time.
        ShotClip = ModAssets.Load<AudioClip>("SlimeGun_Shot");
        SplatClip = ModAssets.Load<AudioClip>("SlimeGun_Splat");
        BubbleLoopClip = ModAssets.Load<AudioClip>("SlimeGun_BubbleLoop");
        ReleaseClip = ModAssets.Load<AudioClip>("SlimeGun_Release");
        ProjectileFx = ModAssets.Load<GameObject>("SlimeGunProjectileFX");
        SplatFx = ModAssets.Load<GameObject>("SlimeGunSplatFX");
        StuckFx = ModAssets.Load<GameObject>("SlimeGunStuckFX");
        DecalPrefab = ModAssets.Load<GameObject>("SlimeGunDecal");
        JarBubblesFx = ModAssets.Load<GameObject>("SlimeGunJarBubblesFX");
        DripFx = ModAssets.Load<GameObject>("SlimeGunDripFX");
        LiquidMaterial = ModAssets.Load<Material>("SlimeLiquidMaterial");
        GlassMaterial = ModAssets.Load<Material>("SlimeGlassMaterial");
        ProjectorMaterial = ModAssets.Load<Material>("SlimeProjectorMaterial");
        SurfaceMaterial = ModAssets.Load<Material>("SlimeSurfaceMaterial");
        BubbleMaterial = ModAssets.Load<Material>("SlimeBubbleMaterial");

        // Prefab and item are cloned separately, then linked through ItemAttributes.
        GameObject gunPrefab = ItemCloner.ClonePrefab(baseGun, ItemAssetName);
        Item item = ItemCloner.CloneItem(
            baseItem,
            ItemAssetName,
            "Slime Gun",
            "Lobs a ball of disgusting green slime. Monsters get stuck in it.");

        ItemAttributes attributes = gunPrefab.GetComponent<ItemAttributes>();
        attributes.item = item;

        ItemGun gun = gunPrefab.GetComponent<ItemGun>();
        // Set only here, so moving BuildUpTime between zero and non-zero needs re-registration;
        // Start only updates the time itself.
        gun.hasBuildUp = SlimeGunConfig.BuildUpTime.Value > 0f;
        gun.numberOfBullets = 1;
        gun.gunRandomSpread = 0f;
        gun.gunRange = 3f;
        gun.investigateRadius = 6f;

        // Hitscan does nothing here; the ball is flown as a script projectile.
        gun.bulletPrefab = WeaponParts.CreateHarmlessBullet(
            gun.bulletPrefab, "Slime Gun Bullet", Green, true);

        WeaponParts.ReplaceShotSound(gun, ShotClip, SlimeGunConfig.SoundVolume.Value);
        // If the custom model cannot be applied, the inherited handgun mesh is tinted green
        // instead.
        if (!ModelSwap.Apply(
                gunPrefab,
                "SlimeGunModel",
                gun.gunMuzzle,
                SlimeGunConfig.ModelScale.Value,
                SlimeGunConfig.ModelYawOffset.Value))
        {
            WeaponParts.TintPlaceholder(gunPrefab, Green, 0.5f);
        }
        WeaponParts.AddGlow(gunPrefab, gun, GlowName, Green);

        // Both components are added to the prefab, so every spawned copy of the gun carries them.
        gunPrefab.AddComponent<SlimeGunBehaviour>();
        gunPrefab.AddComponent<SlimeGunAnimator>();
        // Registration happens last, after the prefab is fully configured.
        REPOLib.Modules.Items.RegisterItem(attributes);
        Plugin.Log.LogInfo("Slime Gun registered.");
        return item;
    }

    /// <summary>
    /// Accepts a gun with at most one bullet that is neither a tranquilizer nor a laser gun. This
    /// rules out multi-bullet guns as the base.
    /// </summary>
    private static bool IsHandgun(GameObject prefab)
    {
        ItemGun gun = prefab.GetComponent<ItemGun>();
        return gun != null
               && gun.numberOfBullets <= 1
               && prefab.GetComponent<ItemGunTranq>() == null
               && prefab.GetComponent<ItemGunLaser>() == null;
    }
}

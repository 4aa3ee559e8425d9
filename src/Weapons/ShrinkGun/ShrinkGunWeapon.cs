/*
 * Builds and registers the shrink gun item. Register clones a single-shot handgun found among the
 * game's items and loads the sounds, effects and materials into static fields read elsewhere. It
 * then reconfigures the clone's ItemGun and adds the shrink components before handing the item to
 * REPOLib. It returns null when the gun is disabled or no base handgun matches.
 */
using HarmonyLib;
using UnityEngine;

namespace MoreGuns.Weapons.ShrinkGun;

// Electric cyan/pink ray gun.
internal static class ShrinkGunWeapon
{
    internal const string ItemAssetName = "Item Gun Shrink";
    internal const string GlowName = "ShrinkGlow";

    /// <summary>
    /// Shared tints for the bullet, glow, placeholder and the behaviour's colour swing.
    /// </summary>
    internal static readonly Color Cyan = new(0.25f, 1f, 1f);
    internal static readonly Color Pink = new(1f, 0.35f, 0.85f);

    /// <summary>
    /// Filled by Register; ShrinkGunBehaviour checks HitFx for null before spawning it.
    /// </summary>
    internal static AudioClip ShotClip;
    internal static AudioClip ShrinkClip;
    internal static AudioClip GrowClip;
    internal static GameObject CapsuleFx;
    internal static GameObject HitFx;
    internal static GameObject ShrinkFx;
    internal static GameObject GrowFx;
    internal static GameObject AuraFx;
    internal static Material GlassMaterial;
    internal static Material CoreMaterial;

    internal static Item Register(StatsManager stats)
    {
        if (!ShrinkGunConfig.Enabled.Value)
        {
            return null;
        }

        if (!ItemCloner.TryFindBase(stats, IsHandgun, out var baseItem, out var basePrefab))
        {
            Plugin.Log.LogError("Handgun not found, Shrink Gun not registered.");
            return null;
        }

        // Assets load only after a base handgun is found.
        ShotClip = ModAssets.Load<AudioClip>("ShrinkGun_Shot");
        ShrinkClip = ModAssets.Load<AudioClip>("ShrinkGun_Shrink");
        GrowClip = ModAssets.Load<AudioClip>("ShrinkGun_Grow");
        CapsuleFx = ModAssets.Load<GameObject>("ShrinkGunCapsuleFX");
        HitFx = ModAssets.Load<GameObject>("ShrinkGunHitFX");
        ShrinkFx = ModAssets.Load<GameObject>("ShrinkGunShrinkFX");
        GrowFx = ModAssets.Load<GameObject>("ShrinkGunGrowFX");
        AuraFx = ModAssets.Load<GameObject>("ShrinkGunAuraFX");
        GlassMaterial = ModAssets.Load<Material>("ShrinkGlassMaterial");
        CoreMaterial = ModAssets.Load<Material>("ShrinkCoreMaterial");

        var prefab = ItemCloner.ClonePrefab(basePrefab, ItemAssetName);
        var item = ItemCloner.CloneItem(baseItem, ItemAssetName, "Shrink Gun",
            "Makes anything it hits tiny for a while. Tiny monsters are harmless and easy to throw.");

        var attributes = prefab.GetComponent<ItemAttributes>();
        // Links the cloned prefab to the cloned item rather than the base one.
        attributes.item = item;

        var gun = prefab.GetComponent<ItemGun>();
        // No buildup, one bullet, no spread and a 30 m range, so each shot is a single straight
        // ray.
        gun.hasBuildUp = false;
        gun.numberOfBullets = 1;
        gun.gunRandomSpread = 0f;
        gun.gunRange = 30f;
        gun.bulletPrefab = WeaponParts.CreateHarmlessBullet(gun.bulletPrefab, "Shrink Gun Bullet",
            Cyan, false);
        WeaponParts.ReplaceShotSound(gun, ShotClip, ShrinkGunConfig.SoundVolume.Value);

        // When the custom model cannot be applied, the cloned base model is tinted cyan instead.
        if (!ModelSwap.Apply(prefab, "ShrinkGunModel", gun.gunMuzzle, ShrinkGunConfig.ModelScale.Value,
            ShrinkGunConfig.ModelYawOffset.Value))
        {
            WeaponParts.TintPlaceholder(prefab, Cyan, 0.5f);
        }

        // Named GlowName, the name ShrinkGunBehaviour.Awake looks up.
        WeaponParts.AddGlow(prefab, gun, GlowName, Cyan);
        prefab.AddComponent<ShrinkGunBehaviour>();
        prefab.AddComponent<ShrinkGunAnimator>();

        REPOLib.Modules.Items.RegisterItem(attributes);
        Plugin.Log.LogInfo("Shrink Gun registered.");
        return item;
    }

    /// <summary>
    /// A single-bullet gun that is neither a tranq gun nor a laser counts as a handgun.
    /// </summary>
    private static bool IsHandgun(GameObject prefab)
    {
        var gun = prefab.GetComponent<ItemGun>();
        return gun != null
               && gun.numberOfBullets <= 1
               && prefab.GetComponent<ItemGunTranq>() == null
               && prefab.GetComponent<ItemGunLaser>() == null;
    }
}

/*
 * Builds and registers the gravity gun item by cloning the tranq gun's prefab and item, removing
 * its tranq behaviour and tuning the ItemGun for one straight charged shot. Register loads sound
 * clips and effect prefabs into static fields, which GravityGunBehaviour reads for the charge
 * sound and hit effect. It then swaps in a harmless purple bullet, applies the custom model or
 * else tints the tube, and adds the glow light and runtime components before handing the
 * attributes to REPOLib. It returns the new Item, or null when disabled or when no tranq base is
 * found.
 */
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MoreGuns.Weapons.GravityGun;

// Registers the Gravity Gun on top of the vanilla tranq tube (REPOLib style):
// cloned gun shape + purple glow while charging, and instead of darting the
// target it starts a lift effect.
internal static class GravityGunWeapon {
    /// <summary>
    /// Used as the name of both the cloned prefab and the cloned item.
    /// </summary>
    internal const string ItemAssetName = "Item Gun Gravity";
    /// <summary>
    /// Must match the child name GravityGunBehaviour.Awake looks up to find the light.
    /// </summary>
    internal const string GlowName = "GravityGlow";
    /// <summary>
    /// Shared tint for the bullet lines, lights, particles, the glow and the placeholder meshes.
    /// </summary>
    internal static readonly Color Purple = new(0.62f, 0.28f, 1f);

    // Custom sounds loaded from the mod's assets.
    internal static AudioClip ChargeClip;
    internal static AudioClip ShotClip;
    internal static AudioClip LevitateLoopClip;
    internal static AudioClip ReadyClip;
    internal static AudioClip TickClip;

    internal static Item Register(StatsManager stats) {
        if (!GravityGunConfig.Enabled.Value) {
            return null;
        }

        // The base is the prefab that carries an ItemGunTranq; that component is removed from the
        // clone further down.
        if (!ItemCloner.TryFindBase(stats, p => p.GetComponent<ItemGunTranq>() != null, out Item baseItem, out GameObject basePrefab)) {
            Plugin.Log.LogError("Tranq gun not found, Gravity Gun not registered.");
            return null;
        }

        // OnBulletFired checks HitFx for null, and ApplySounds checks ShotClip, before using them.
        ChargeClip = ModAssets.Load<AudioClip>("GravityGun_Charge");
        ShotClip = ModAssets.Load<AudioClip>("GravityGun_Shot");
        LevitateLoopClip = ModAssets.Load<AudioClip>("GravityGun_LevitateLoop");
        ReadyClip = ModAssets.Load<AudioClip>("GravityGun_Ready");
        TickClip = ModAssets.Load<AudioClip>("GravityGun_Tick");
        LevitationFx = ModAssets.Load<GameObject>("GravityGunLevitationFX");
        HitFx = ModAssets.Load<GameObject>("GravityGunHitFX");

        GameObject prefab = ItemCloner.ClonePrefab(basePrefab, ItemAssetName);
        Item item = ItemCloner.CloneItem(
            baseItem,
            ItemAssetName,
            "Gravity Gun",
            "Lifts anything it hits into the air, then lets gravity do the rest."
        );
        ItemAttributes attributes = prefab.GetComponent<ItemAttributes>();
        // Points the cloned prefab's attributes at the cloned Item so they no longer refer to the
        // tranq item.
        attributes.item = item;

        // Remove the tranq: the cloned tube stays as the gun's shape.
        ItemGunTranq tranq = prefab.GetComponent<ItemGunTranq>();
        if (tranq != null) {
            // DestroyImmediate removes the component at once, before the gun is reconfigured
            // below.
            Object.DestroyImmediate(tranq);
        }

        ItemGun gun = prefab.GetComponent<ItemGun>();
        // Build-up gives the gun the Buildup state that GravityGunBehaviour uses for its charge
        // sound and pulsing glow.
        gun.hasBuildUp = true;
        // One bullet with no spread and a 40 m range makes a single straight shot.
        gun.numberOfBullets = 1;
        gun.gunRandomSpread = 0f;
        gun.gunRange = 40f;

        // The stock bullet is replaced with a purple clone that does no damage, so a hit only
        // triggers the levitation.
        gun.bulletPrefab = CreateBullet(gun.bulletPrefab);
		ApplySounds(gun);

		// ModelSwap.Apply reports whether the custom model was applied; when it returns false, the
		// tube meshes are tinted instead.
		if (!ModelSwap.Apply(prefab, "GravityGunModel", gun.gunMuzzle,
				GravityGunConfig.ModelScale.Value, GravityGunConfig.ModelYawOffset.Value)) {
            TintPlaceholder(prefab);
        }

        // The light is added to the prefab, so every spawned gun carries it.
        AddGlow(prefab, gun);
        prefab.AddComponent<GravityGunBehaviour>();
        prefab.AddComponent<GravityGunAnimator>();

        Items.RegisterItem(attributes);
        Plugin.Log.LogInfo("Gravity Gun registered.");
        return item;
    }

    /// <summary>
    /// Without a shot clip, the tranq sounds are left as they are. Otherwise the local shot plays
    /// the new clip at the configured volume, and the global shot sound is emptied.
    /// </summary>
    private static void ApplySounds(ItemGun gun) {
        if (ShotClip == null) {
            return;
        }
        float volume = GravityGunConfig.SoundVolume.Value;
        if (gun.soundShoot != null) {
            gun.soundShoot.Sounds = new[] { ShotClip };
            gun.soundShoot.Volume = volume;
        }
        if (gun.soundShootGlobal != null) {
            gun.soundShootGlobal.Sounds = new AudioClip[0];
        }
    }

    // Clone of the tranq bullet recolored purple, with all of its
    // HurtColliders neutralized: this is a pure physics gun.
    private static GameObject CreateBullet(GameObject baseBullet) {
        GameObject bullet = ItemCloner.ClonePrefab(baseBullet, "Gravity Gun Bullet");
        // Includes inactive children. Turning off player, physics and enemy logic and replacing
        // the impact events with empty ones drops every hurt effect and any listeners the tranq
        // bullet had.
        foreach (HurtCollider hurtCollider in bullet.GetComponentsInChildren<HurtCollider>(true)) {
            hurtCollider.playerLogic = false;
            hurtCollider.physLogic = false;
            hurtCollider.enemyLogic = false;
            hurtCollider.onImpactAny = new UnityEngine.Events.UnityEvent();
            hurtCollider.onImpactPlayer = new UnityEngine.Events.UnityEvent();
            hurtCollider.onImpactPhysObject = new UnityEngine.Events.UnityEvent();
            hurtCollider.onImpactEnemy = new UnityEngine.Events.UnityEvent();
        }
        foreach (LineRenderer line in bullet.GetComponentsInChildren<LineRenderer>(true)) {
            line.startColor = Purple;
            line.endColor = Purple;
            // Renderer.material gives this renderer its own material instance, so the tranq
            // bullet's shared material is not recolored.
            Material lineMaterial = line.material;
            if (lineMaterial != null && lineMaterial.HasProperty("_Color")) {
                lineMaterial.color = Purple;
            }
            if (lineMaterial != null && lineMaterial.HasProperty("_EmissionColor")) {
                // Emission is doubled so the beam reads brighter than its base color.
                lineMaterial.SetColor("_EmissionColor", Purple * 2f);
            }
        }
        foreach (Light light in bullet.GetComponentsInChildren<Light>(true)) {
            light.color = Purple;
        }
        foreach (ParticleSystem particles in bullet.GetComponentsInChildren<ParticleSystem>(true)) {
            // MainModule is a handle; assigning through it writes to the particle system.
            ParticleSystem.MainModule main = particles.main;
            main.startColor = new ParticleSystem.MinMaxGradient(Purple);
        }
        return bullet;
    }

    // Fallback while there is no custom model: recolor the tube meshes so the
    // gun is already clearly purple in-game.
    private static void TintPlaceholder(GameObject gunObject) {
        foreach (Renderer renderer in gunObject.GetComponentsInChildren<Renderer>(true)) {
            // Only mesh and skinned mesh renderers are tinted; line and particle renderers are
            // skipped.
            if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) {
                continue;
            }
            // Unity returns copies of the materials here, so the array is assigned back after
            // tinting.
            Material[] materials = renderer.materials;
            foreach (Material material in materials) {
                if (material != null && material.HasProperty("_Color")) {
                    // Moves each color 55% of the way from its original toward purple.
                    material.color = Color.Lerp(material.color, Purple, 0.55f);
                }
            }
            renderer.materials = materials;
        }
    }

    /// <summary>
    /// The light starts at zero intensity, and only GravityGunBehaviour.Update raises it. It sits
    /// at the muzzle when the gun has one, and at the gun's origin otherwise.
    /// </summary>
    private static void AddGlow(GameObject gunObject, ItemGun gun) {
        GameObject glowObject = new(GlowName);
        glowObject.transform.SetParent(gunObject.transform, false);
        if (gun != null && gun.gunMuzzle != null) {
            glowObject.transform.position = gun.gunMuzzle.position;
        }
        Light light = glowObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = Purple;
        light.range = 2f;
        light.intensity = 0f;
        light.shadows = LightShadows.None;
    }

	internal static GameObject LevitationFx;
	/// <summary>
	/// Spawned at each hit point by GravityGunBehaviour.OnBulletFired.
	/// </summary>
	internal static GameObject HitFx;
}

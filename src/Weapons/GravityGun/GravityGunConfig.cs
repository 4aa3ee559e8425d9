/*
 * Declares the BepInEx config entries for the gravity gun, grouped into GravityGun,
 * GravityGun.Levitation, GravityGun.Damage and GravityGun.Visual sections. Bind must run before
 * anything reads these static fields, which stay null until then. Every entry gives a default, and
 * all but Enabled declare an accepted range.
 */
using BepInEx.Configuration;

namespace MoreGuns.Weapons.GravityGun;

internal static class GravityGunConfig {
    /// <summary>
    /// Checked only in GravityGunWeapon.Register; when it is false, no item is created.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    /// <summary>
    /// The hold time in LevitationController. A lifted player's tumble is held for this plus 1 s,
    /// and an enemy's stun lasts this plus 2.5 s.
    /// </summary>
    internal static ConfigEntry<float> Duration;
    internal static ConfigEntry<float> Height;
    /// <summary>
    /// Applies to enemies of type VeryHeavy or above. With the defaults, 5 × 0.6 gives 3 m before
    /// the ceiling clamp.
    /// </summary>
    internal static ConfigEntry<float> HeavyHeightMultiplier;
    /// <summary>
    /// Written as the downward y velocity at the moment of the drop; 0 only stops the vertical
    /// motion.
    /// </summary>
    internal static ConfigEntry<float> SlamSpeed;
    /// <summary>
    /// Sets the radius of the grabbable search around the impact and also widens the player search
    /// along the shot.
    /// </summary>
    internal static ConfigEntry<float> HitRadius;
    /// <summary>
    /// 0 skips setting up landing damage for players entirely.
    /// </summary>
    internal static ConfigEntry<int> PlayerImpactDamage;
    /// <summary>
    /// Dealt only on landing, and only to enemies whose health has no impact damage of its own.
    /// </summary>
    internal static ConfigEntry<int> EnemyFallDamage;
    /// <summary>
    /// This and ShootCooldown are copied onto the ItemGun in GravityGunBehaviour.Start.
    /// </summary>
    internal static ConfigEntry<float> BuildUpTime;
    internal static ConfigEntry<float> ShootCooldown;
    /// <summary>
    /// This and ModelYawOffset are passed to ModelSwap.Apply during registration.
    /// </summary>
    internal static ConfigEntry<float> ModelScale;
    internal static ConfigEntry<float> ModelYawOffset;
    /// <summary>
    /// The shot sound uses this value directly; the charge sound uses 80% of it.
    /// </summary>
    internal static ConfigEntry<float> SoundVolume;

    internal static void Bind(ConfigFile config) {
        Enabled = config.Bind(
            "GravityGun",
            "Enabled",
            true,
            "Adds the Gravity Gun to the game (restart required)."
        );
        BuildUpTime = config.Bind(
            "GravityGun",
            "BuildUpTime",
            0.5f,
            new ConfigDescription("Charge time before firing.", new AcceptableValueRange<float>(0f, 3f))
        );
        ShootCooldown = config.Bind(
            "GravityGun",
            "ShootCooldown",
            2f,
            new ConfigDescription("Seconds between shots.", new AcceptableValueRange<float>(0.2f, 10f))
        );
        Duration = config.Bind(
            "GravityGun.Levitation",
            "Duration",
            8f,
            new ConfigDescription("Seconds the target stays floating.", new AcceptableValueRange<float>(1f, 15f))
        );
        HeavyHeightMultiplier = config.Bind(
            "GravityGun.Levitation",
            "HeavyHeightMultiplier",
            0.6f,
            new ConfigDescription("Height multiplier for very heavy enemies.", new AcceptableValueRange<float>(0.1f, 1f))
        );
        Height = config.Bind(
            "GravityGun.Levitation",
            "Height",
            5f,
            new ConfigDescription("Max lift height in meters (clamped by ceiling).", new AcceptableValueRange<float>(1f, 10f))
        );
        SlamSpeed = config.Bind(
            "GravityGun.Levitation",
            "SlamSpeed",
            10f,
            new ConfigDescription("Downward speed applied when the effect ends.", new AcceptableValueRange<float>(0f, 30f))
        );
        HitRadius = config.Bind(
            "GravityGun.Levitation",
            "HitRadius",
            1.5f,
            new ConfigDescription("Radius around the hit point that gets lifted.", new AcceptableValueRange<float>(0.5f, 5f))
        );
        PlayerImpactDamage = config.Bind(
            "GravityGun.Damage",
            "PlayerImpactDamage",
            15,
            new ConfigDescription("Damage a player takes when hitting the ground.", new AcceptableValueRange<int>(0, 100))
        );
        EnemyFallDamage = config.Bind(
            "GravityGun.Damage",
            "EnemyFallDamage",
            40,
            new ConfigDescription("Fall damage for enemies without native impact damage.", new AcceptableValueRange<int>(0, 500))
        );
        ModelScale = config.Bind(
            "GravityGun.Visual",
            "ModelScale",
            1f,
            new ConfigDescription("Extra scale applied to the custom model after auto-fit.", new AcceptableValueRange<float>(0.3f, 3f))
        );
        ModelYawOffset = config.Bind(
            "GravityGun.Visual",
            "ModelYawOffset",
            0f,
            new ConfigDescription("Extra yaw rotation in degrees if the model points the wrong way.", new AcceptableValueRange<float>(-180f, 180f))
        );
        SoundVolume = config.Bind(
            "GravityGun.Visual",
            "SoundVolume",
            0.7f,
            new ConfigDescription("Volume of the Gravity Gun sounds.", new AcceptableValueRange<float>(0f, 1f))
        );
    }
}

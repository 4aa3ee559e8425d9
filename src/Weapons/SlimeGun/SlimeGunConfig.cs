/*
 * Declares the Slime Gun's BepInEx config entries and binds them into the SlimeGun,
 * SlimeGun.Effect and SlimeGun.Visual sections. The static fields stay null until Bind runs, so
 * Bind must come before Register or any gun reads them. Some values are read once at registration
 * (Enabled, model scale, yaw, volume). The others are read when a gun starts or on every shot or
 * impact, so they take effect without re-registering.
 */
using BepInEx.Configuration;

namespace MoreGuns.Weapons.SlimeGun;

internal static class SlimeGunConfig
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> BuildUpTime;
    internal static ConfigEntry<float> ShootCooldown;
    internal static ConfigEntry<float> ProjectileSpeed;
    internal static ConfigEntry<float> ProjectileGravity;
    internal static ConfigEntry<float> HitRadius;
    internal static ConfigEntry<float> StickDuration;
    internal static ConfigEntry<float> ModelScale;
    internal static ConfigEntry<float> ModelYawOffset;
    internal static ConfigEntry<float> SoundVolume;

    internal static void Bind(ConfigFile config)
    {
        // Read only in Register, so toggling it has no effect until the item is registered again.
        Enabled = config.Bind(
            "SlimeGun",
            "Enabled",
            true,
            "Adds the Slime Gun to the game (restart required).");

        // Zero by default. Register turns build-up on only when this is above zero at
        // registration, and each gun's Start copies the value itself.
        BuildUpTime = config.Bind(
            "SlimeGun",
            "BuildUpTime",
            0f,
            new ConfigDescription(
                "Charge time before firing.",
                new AcceptableValueRange<float>(0f, 3f)));

        // Copied into the gun in Start, so a gun that already exists keeps its old cooldown.
        // BepInEx clamps out-of-range values into 0.1 to 20.
        ShootCooldown = config.Bind(
            "SlimeGun",
            "ShootCooldown",
            0.3f,
            new ConfigDescription(
                "Seconds between shots.",
                new AcceptableValueRange<float>(0.1f, 20f)));

        // Read on every shot, so changes apply to the next ball fired.
        ProjectileSpeed = config.Bind(
            "SlimeGun",
            "ProjectileSpeed",
            16f,
            new ConfigDescription(
                "Launch speed of the slime ball.",
                new AcceptableValueRange<float>(4f, 40f)));

        ProjectileGravity = config.Bind(
            "SlimeGun",
            "ProjectileGravity",
            12f,
            new ConfigDescription(
                "How fast the slime ball drops.",
                new AcceptableValueRange<float>(0f, 30f)));

        // Used only when the collider hit is not part of an enemy: the nearest spawned enemy
        // centre within this distance of the impact is caught.
        HitRadius = config.Bind(
            "SlimeGun.Effect",
            "HitRadius",
            1.6f,
            new ConfigDescription(
                "Splash radius that can catch an enemy.",
                new AcceptableValueRange<float>(0.5f, 5f)));

        // Read on every impact and passed to both the stuck visual and SlimeController.
        StickDuration = config.Bind(
            "SlimeGun.Effect",
            "StickDuration",
            6f,
            new ConfigDescription(
                "Seconds an enemy stays stuck in the slime.",
                new AcceptableValueRange<float>(1f, 20f)));

        // Applied once when the model is swapped during Register.
        ModelScale = config.Bind(
            "SlimeGun.Visual",
            "ModelScale",
            1f,
            new ConfigDescription(
                "Extra scale applied to the custom model after auto-fit.",
                new AcceptableValueRange<float>(0.3f, 3f)));

        ModelYawOffset = config.Bind(
            "SlimeGun.Visual",
            "ModelYawOffset",
            0f,
            new ConfigDescription(
                "Extra yaw rotation in degrees if the model points the wrong way.",
                new AcceptableValueRange<float>(-180f, 180f)));

        SoundVolume = config.Bind(
            "SlimeGun.Visual",
            "SoundVolume",
            0.7f,
            new ConfigDescription(
                "Volume of the Slime Gun sounds.",
                new AcceptableValueRange<float>(0f, 1f)));
    }
}

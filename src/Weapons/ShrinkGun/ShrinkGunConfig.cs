/*
 * Holds the shrink gun's BepInEx settings as static entries that Bind creates from a ConfigFile;
 * every field stays null until Bind runs, so it must come before any read. The entries fall into
 * three sections: a toggle and fire rate, tuning for the shrink effect, and model and sound
 * settings. Each numeric entry carries an AcceptableValueRange, which BepInEx applies when values
 * are loaded or set.
 */
using BepInEx.Configuration;

namespace MoreGuns.Weapons.ShrinkGun;

internal static class ShrinkGunConfig
{
    /// <summary>
    /// Read by ShrinkGunWeapon.Register; when false, no item is registered.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;

    /// <summary>
    /// Applied to each gun instance in ShrinkGunBehaviour.Start.
    /// </summary>
    internal static ConfigEntry<float> ShootCooldown;
    internal static ConfigEntry<float> Duration;
    /// <summary>
    /// Upper bound on the target score in FindEnemy and FindPlayer, so it counts distance to the
    /// shot's end in full but side distance divided by 0.6.
    /// </summary>
    internal static ConfigEntry<float> HitRadius;
    /// <summary>
    /// Picked by enemy type in OnBulletFired: EnemyType.Heavy and above use HeavyEnemyScale.
    /// </summary>
    internal static ConfigEntry<float> EnemyScale;
    internal static ConfigEntry<float> HeavyEnemyScale;
    internal static ConfigEntry<float> PlayerScale;
    /// <summary>
    /// Sent with PlayerScale to ShrinkEffect.ApplyPlayer for a shrunk player.
    /// </summary>
    internal static ConfigEntry<float> PlayerVoicePitch;
    internal static ConfigEntry<float> PlayerCameraDrop;
    /// <summary>
    /// Reapplied to the rigidbody of each object in ShrinkEffect.LightObjects after every
    /// PhysGrabObject Update.
    /// </summary>
    internal static ConfigEntry<float> EnemyMass;
    internal static ConfigEntry<int> ThrowDamage;
    internal static ConfigEntry<float> ThrowMinSpeed;

    /// <summary>
    /// Both visual values are passed to ModelSwap.Apply when the item is built.
    /// </summary>
    internal static ConfigEntry<float> ModelScale;
    internal static ConfigEntry<float> ModelYawOffset;
    /// <summary>
    /// Scales the replaced shot sound at registration.
    /// </summary>
    internal static ConfigEntry<float> SoundVolume;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("ShrinkGun", "Enabled", true, "Adds the Shrink Gun to the game (restart required).");

        ShootCooldown = config.Bind("ShrinkGun", "ShootCooldown", 0.3f,
            new ConfigDescription("Seconds between shots.", new AcceptableValueRange<float>(0.1f, 20f)));

        // Sent through the RPC as the effect's duration, for players and enemies alike.
        Duration = config.Bind("ShrinkGun.Effect", "Duration", 15f,
            new ConfigDescription("Seconds the target stays small.", new AcceptableValueRange<float>(2f, 120f)));
        HitRadius = config.Bind("ShrinkGun.Effect", "HitRadius", 1.4f,
            new ConfigDescription("How close to the beam a target must be.", new AcceptableValueRange<float>(0.3f, 5f)));
        EnemyScale = config.Bind("ShrinkGun.Effect", "EnemyScale", 0.3f,
            new ConfigDescription("Size of shrunk enemies.", new AcceptableValueRange<float>(0.1f, 0.9f)));
        // Used for Heavy and VeryHeavy enemies.
        HeavyEnemyScale = config.Bind("ShrinkGun.Effect", "HeavyEnemyScale", 0.55f,
            new ConfigDescription("Size of shrunk heavy enemies.", new AcceptableValueRange<float>(0.1f, 0.9f)));
        PlayerScale = config.Bind("ShrinkGun.Effect", "PlayerScale", 0.45f,
            new ConfigDescription("Size of shrunk players.", new AcceptableValueRange<float>(0.2f, 0.9f)));
        PlayerVoicePitch = config.Bind("ShrinkGun.Effect", "PlayerVoicePitch", 1.6f,
            new ConfigDescription("Voice pitch of shrunk players.", new AcceptableValueRange<float>(1f, 2.5f)));
        PlayerCameraDrop = config.Bind("ShrinkGun.Effect", "PlayerCameraDrop", 0.75f,
            new ConfigDescription("How much lower the camera of a shrunk player sits, in meters.",
                new AcceptableValueRange<float>(0f, 1.5f)));
        EnemyMass = config.Bind("ShrinkGun.Effect", "EnemyMass", 0.4f,
            new ConfigDescription("Fixed mass of every shrunk enemy, low enough to throw without strength upgrades.",
                new AcceptableValueRange<float>(0.05f, 5f)));
        ThrowDamage = config.Bind("ShrinkGun.Effect", "ThrowDamage", 30,
            new ConfigDescription("Damage a shrunk enemy takes when slammed hard.", new AcceptableValueRange<int>(0, 500)));
        ThrowMinSpeed = config.Bind("ShrinkGun.Effect", "ThrowMinSpeed", 5f,
            new ConfigDescription("Impact speed needed for throw damage.", new AcceptableValueRange<float>(1f, 20f)));

        ModelScale = config.Bind("ShrinkGun.Visual", "ModelScale", 1f,
            new ConfigDescription("Extra scale applied to the custom model after auto-fit.", new AcceptableValueRange<float>(0.3f, 3f)));
        ModelYawOffset = config.Bind("ShrinkGun.Visual", "ModelYawOffset", 0f,
            new ConfigDescription("Extra yaw rotation in degrees if the model points the wrong way.",
                new AcceptableValueRange<float>(-180f, 180f)));
        SoundVolume = config.Bind("ShrinkGun.Visual", "SoundVolume", 0.7f,
            new ConfigDescription("Volume of the Shrink Gun sounds.", new AcceptableValueRange<float>(0f, 1f)));
    }
}

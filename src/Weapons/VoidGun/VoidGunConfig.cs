/*
 * Declares the Void Gun's BepInEx settings and binds them to the config file under three sections:
 * timing, effect and visuals. Bind has to run before any entry's Value is read, because every
 * field stays null until then.
 */
using BepInEx.Configuration;

namespace MoreGuns.Weapons.VoidGun
{
    internal static class VoidGunConfig
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> BuildUpTime;
        internal static ConfigEntry<float> ShootCooldown;

        internal static ConfigEntry<float> HitRadius;
        internal static ConfigEntry<float> CaptureTime;
        internal static ConfigEntry<float> ReturnTime;

        internal static ConfigEntry<float> ModelScale;
        internal static ConfigEntry<float> ModelYawOffset;
        internal static ConfigEntry<float> SoundVolume;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("VoidGun", "Enabled", true,
                "Adds the Void Gun to the game (restart required).");

            // BuildUpTime and ShootCooldown are copied onto the gun in VoidGunBehaviour.Start, so
            // only guns that start afterwards pick up a change.
            BuildUpTime = config.Bind("VoidGun", "BuildUpTime", 0.8f,
                new ConfigDescription("Charge time before firing.", new AcceptableValueRange<float>(0f, 3f)));
            ShootCooldown = config.Bind("VoidGun", "ShootCooldown", 5f,
                new ConfigDescription("Seconds between shots.", new AcceptableValueRange<float>(0.5f, 30f)));

            // An enemy is hit when its center is within this radius of the shot's end, or within
            // 0.6 of it from the shot line; at the default 1.5, that second limit is 0.9.
            HitRadius = config.Bind("VoidGun.Effect", "HitRadius", 1.5f,
                new ConfigDescription("How close to the shot an enemy must be to get banished.", new AcceptableValueRange<float>(0.5f, 5f)));
            // Also sets the stun, which is held at the remaining capture time plus one second.
            CaptureTime = config.Bind("VoidGun.Effect", "CaptureTime", 1.4f,
                new ConfigDescription("Seconds the enemy is held in the void before vanishing.", new AcceptableValueRange<float>(0.2f, 5f)));
            // Applied with Mathf.Max, so an enemy whose own despawn timer is already longer keeps
            // it.
            ReturnTime = config.Bind("VoidGun.Effect", "ReturnTime", 180f,
                new ConfigDescription("Minimum seconds before a banished enemy can respawn.", new AcceptableValueRange<float>(10f, 1200f)));

            ModelScale = config.Bind("VoidGun.Visual", "ModelScale", 0.75f,
                new ConfigDescription("Extra scale applied to the custom model after auto-fit.", new AcceptableValueRange<float>(0.3f, 3f)));
            ModelYawOffset = config.Bind("VoidGun.Visual", "ModelYawOffset", 0f,
                new ConfigDescription("Extra yaw rotation in degrees if the model points the wrong way.", new AcceptableValueRange<float>(-180f, 180f)));
            // Each sound scales this value again: charge by 0.8, ready by 0.35 and click by 0.9.
            SoundVolume = config.Bind("VoidGun.Visual", "SoundVolume", 0.7f,
                new ConfigDescription("Volume of the Void Gun sounds.", new AcceptableValueRange<float>(0f, 1f)));
        }
    }
}

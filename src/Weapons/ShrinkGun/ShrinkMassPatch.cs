using HarmonyLib;

namespace MoreGuns.Weapons.ShrinkGun;

// Shrunk enemies keep their fixed light mass: it is reapplied after every PhysGrabObject Update.
[HarmonyPatch(typeof(PhysGrabObject), "Update")]
internal static class ShrinkMassPatch
{
    private static void Postfix(PhysGrabObject __instance)
    {
        // The empty check skips the set lookup on the common path, since this runs for every
        // grabbable object each frame.
        if (ShrinkEffect.LightObjects.Count == 0 || __instance.rb == null) return;
        if (ShrinkEffect.LightObjects.Contains(__instance))
            __instance.rb.mass = ShrinkGunConfig.EnemyMass.Value;
    }
}

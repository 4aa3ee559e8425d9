/*
 * Harmony prefix on HurtCollider.PlayerHurt: it finds the attacking enemy's EnemyParent and
 * returns false, skipping the hit, while ShrinkEffect reports that enemy shrunk.
 */
using HarmonyLib;

namespace MoreGuns.Weapons.ShrinkGun;

// Shrunk enemies deal no melee damage to players.
[HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
internal static class ShrinkHarmlessPatch
{
    private static bool Prefix(HurtCollider __instance)
    {
        var parent = __instance.enemyHost != null
            ? __instance.enemyHost.EnemyParent
            : __instance.GetComponentInParent<EnemyParent>();
        return !ShrinkEffect.IsShrunk(parent);
    }
}

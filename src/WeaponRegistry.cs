/*
 * Collects the custom gun items in one shared list and registers the four weapons at most once.
 */
using MoreGuns.Weapons.GravityGun;
using MoreGuns.Weapons.ShrinkGun;
using MoreGuns.Weapons.SlimeGun;
using MoreGuns.Weapons.VoidGun;
using System.Collections.Generic;
using UnityEngine;

namespace MoreGuns
{
    /// <summary>
    /// Registers the custom guns once and keeps the resulting items.
    /// </summary>
    internal static class WeaponRegistry
    {
        internal static readonly List<Item> Items = new List<Item>();

        private static bool _registered;

        internal static void RegisterAll(StatsManager stats)
        {
            // A null stats returns without setting the flag, so a later call with a valid manager
            // can still register; once the flag is set, further calls do nothing.
            if (_registered || stats == null) return;
            _registered = true;

            Add(GravityGunWeapon.Register(stats));
            Add(VoidGunWeapon.Register(stats));
            Add(SlimeGunWeapon.Register(stats));
            Add(ShrinkGunWeapon.Register(stats));
        }

        private static void Add(Item item)
        {
            // A weapon whose Register returns null is left out of Items.
            if (item != null) Items.Add(item);
        }
    }
}

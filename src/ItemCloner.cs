/*
 * Supplies copies of existing game items and prefabs as starting points for new weapons.
 * TryFindBase picks a base item whose prefab passes a caller's test, ClonePrefab copies that
 * prefab under a hidden holder object, and CloneItem copies the Item asset under new names.
 */
using BepInEx;
using UnityEngine;

namespace MoreGuns
{
    internal static class ItemCloner
    {
        private static GameObject _holder;

        /// <summary>
        /// The holder is created lazily, inactive and kept across scene loads. Clones placed under
        /// it are therefore inactive in the hierarchy, so their components stay dormant. It is
        /// recreated if it was ever destroyed.
        /// </summary>
        internal static Transform Holder
        {
            get
            {
                if (_holder == null)
                {
                    _holder = new GameObject("MoreGunsPrefabs");
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }
                return _holder.transform;
            }
        }

        /// <summary>
        /// Returns the first match in the dictionary's enumeration order; both outputs stay null
        /// when nothing matches. Entries whose prefab cannot be resolved are skipped, not thrown.
        /// </summary>
        internal static bool TryFindBase(StatsManager stats, System.Func<GameObject, bool> match, out Item item, out GameObject prefab)
        {
            item = null;
            prefab = null;
            foreach (var candidate in stats.itemDictionary.Values)
            {
                if (candidate == null || candidate.prefab == null)
                {
                    continue;
                }
                GameObject candidatePrefab = null;
                try
                {
                    candidatePrefab = candidate.prefab.Prefab;
                }
                catch
                {
                    // Not loaded yet (addressable / resource path); skipped to the next candidate.
                }
                if (candidatePrefab == null || !match(candidatePrefab))
                {
                    continue;
                }
                item = candidate;
                prefab = candidatePrefab;
                return true;
            }
            return false;
        }

        internal static GameObject ClonePrefab(GameObject prefab, string name)
        {
            var clone = UnityEngine.Object.Instantiate(prefab, Holder);
            clone.name = name;
            return clone;
        }

        internal static global::Item CloneItem(global::Item baseItem, string assetName, string displayName, string description)
        {
            // Instantiate copies the Item asset, so the renamed copy leaves the base item
            // untouched.
            global::Item item = UnityEngine.Object.Instantiate(baseItem);
            item.name = assetName;
            item.itemName = displayName;
            item.description = description;
            item.itemNameLocalized = null;
            return item;
        }
    }
}

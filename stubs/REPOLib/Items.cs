// Stand-in for REPOLib, a modding library not served here (not the real one): item registration and spawning.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules;

public static class Items
{
    // Host-side: the items registered so far, in order.
    public static readonly List<Item> Registered = new();

    // The registered prefab is the attributes' own object; the item is listed with the game's items.
    public static Item RegisterItem(ItemAttributes itemAttributes)
    {
        var item = itemAttributes.item;
        item.prefab = new PrefabRef(itemAttributes.gameObject);
        StatsManager.instance.itemDictionary[item.name] = item;
        Registered.Add(item);
        return item;
    }

    public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return null;
        }
        return Object.Instantiate(item.prefab.Prefab, position, rotation);
    }
}

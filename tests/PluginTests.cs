/*
 * Checks plugin start-up and gun registration against the running game. It covers the start-up log
 * lines, the written config file and the Harmony patches owned by the plugin's GUID. It also
 * checks the four registered guns, their bodies copied from base guns, and that a second item load
 * adds nothing. A last test checks that a missing base gun is logged and blocks registration.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using MoreGuns.Weapons.GravityGun;
using MoreGuns.Weapons.ShrinkGun;
using MoreGuns.Weapons.SlimeGun;
using MoreGuns.Weapons.VoidGun;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

public class PluginTests : GameTest
{
    public PluginTests(GameFixture game) : base(game) { }

    [Fact]
    public void PluginStartsWithItsSettingsPatchesAndBundle()
    {
        Assert.Contains("[Info   : MoreGuns] MoreGuns 1.0.0 loaded.", Game.Log);
        Assert.Contains("Asset bundle loaded: GravityGun_Charge", Game.Log);
        var cfg = File.ReadAllText(GameFixture.ConfigPath);
        Assert.Contains("[Debug]", cfg);
        Assert.Contains("SpawnKeyEnabled = false", cfg);
        Assert.Contains("[ShrinkGun.Effect]", cfg);
        Assert.Contains("ThrowDamage = 30", cfg);
        // Each pair names one game method. The test fails unless the plugin's GUID is among the
        // owners of that method's patches.
        foreach (var (type, method) in new[] { (typeof(StatsManager), "LoadItemsFromFolder"), (typeof(ItemGun), "ShootBulletRPC"), (typeof(PlayerController), "Update"), (typeof(PhysGrabObject), "Update"), (typeof(HurtCollider), "PlayerHurt") })
        {
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(type, method)).Owners);
        }
    }

    [Fact]
    public void FourGunsRegisterOnceFromTheirOwnBases()
    {
        // The sequences are compared in order, so the registration order is fixed. The index-based
        // checks below depend on that order.
        Assert.Equal(new[] { "Gravity Gun", "Void Gun", "Slime Gun", "Shrink Gun" }, WeaponRegistry.Items.Select(i => i.itemName));
        var prefabs = WeaponRegistry.Items.Select(i => i.prefab.Prefab).ToArray();
        Assert.NotNull(prefabs[0].GetComponent<GravityGunBehaviour>());
        Assert.NotNull(prefabs[1].GetComponent<VoidGunBehaviour>());
        Assert.NotNull(prefabs[2].GetComponent<SlimeGunBehaviour>());
        Assert.NotNull(prefabs[3].GetComponent<ShrinkGunBehaviour>());
        // Each clone keeps its base gun's body: tranq, shotgun, handgun, handgun.
        var bases = new[] { "Item Gun Tranq", "Item Gun Shotgun", "Item Gun Handgun", "Item Gun Handgun" };
        for (int i = 0; i < 4; i++)
        {
            // Each clone's box collider must match the size on the prefab of the base gun named in
            // the same position of the array.
            var baseBody = StatsManager.instance.itemDictionary[bases[i]].prefab.Prefab.GetComponent<BoxCollider>();
            Assert.Equal(baseBody.size, prefabs[i].GetComponent<BoxCollider>().size);
        }
        // The gravity gun clone drops the tranq component but keeps build-up. The void gun, cloned
        // from the shotgun, fires one bullet per shot.
        Assert.Null(prefabs[0].GetComponent<ItemGunTranq>());
        Assert.True(prefabs[0].GetComponent<ItemGun>().hasBuildUp);
        Assert.Equal(1, prefabs[1].GetComponent<ItemGun>().numberOfBullets);

        // Calling the patched LoadItemsFromFolder a second time must change neither the library's
        // count nor the registry's count of four, so registration runs once.
        int registered = REPOLib.Modules.Items.Registered.Count;
        StatsManager.instance.LoadItemsFromFolder();
        Assert.Equal(registered, REPOLib.Modules.Items.Registered.Count);
        Assert.Equal(4, WeaponRegistry.Items.Count);
    }

    [Fact]
    public void AMissingBaseGunIsReportedAndNothingIsRegistered()
    {
        var game = StatsManager.instance;
        var stats = new GameObject("Stats without a tranq gun").AddComponent<StatsManager>();
        // The static instance is set back to the game's manager, so only the new `stats` object is
        // missing guns.
        StatsManager.instance = game;
        // Only the handgun is copied in, so the tranq lookup fails and Register must return null
        // and log the error.
        stats.itemDictionary["Item Gun Handgun"] = game.itemDictionary["Item Gun Handgun"];
        Assert.Null(GravityGunWeapon.Register(stats));
        Assert.Contains("Tranq gun not found, Gravity Gun not registered.", Game.Log);
        Object.Destroy(stats.gameObject);
    }
}

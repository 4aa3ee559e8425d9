/*
 * Checks how the gravity gun is dressed and animated. With the asset bundle present, a custom
 * model replaces the gun's original mesh, which is hidden, and is fitted to the gun's box collider
 * along the muzzle. Without the bundle, the model swap reports failure and a handgun is tinted
 * instead. The claw turns much faster during buildup than when idle. Each test spawns or holds a
 * gun through the GameTest helpers and moves time forward with Engine.
 */
using MoreGuns.Weapons.GravityGun;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

public class BundleTests : GameTest
{
    public BundleTests(GameFixture game) : base(game) { }

    [Fact]
    public void TheModelIsFittedIntoTheBoxOfTheGunsCollidersAlongTheMuzzle()
    {
        var gun = Spawn<ItemGun>("Gravity Gun");
        var model = WeaponParts.FindDeep(gun.transform, "GravityGunModel");
        var box = gun.GetComponent<BoxCollider>();
        var fitted = model.GetComponent<MeshRenderer>().bounds;
        var target = box.bounds;

        Assert.Contains("Custom model applied: GravityGunModel", Game.Log);
        Assert.False(gun.transform.Find("Mesh").GetComponent<MeshRenderer>().enabled);
        Assert.Equal(target.center, fitted.center);
        // Only the longest side of each box is compared, to three decimal places, so the other
        // sides may differ.
        Assert.Equal(Mathf.Max(target.size.x, Mathf.Max(target.size.y, target.size.z)), Mathf.Max(fitted.size.x, Mathf.Max(fitted.size.y, fitted.size.z)), 3);
        Assert.Equal(gun.gunMuzzle.forward, model.forward);
    }

    [Fact]
    public void WithoutTheBundleTheGunIsTintedInstead()
    {
        var bundle = Plugin.Bundle;
        // With no bundle, ModelSwap has nothing to load. The finally block puts the bundle back
        // for the other tests that share the fixture.
        Plugin.Bundle = null;
        try
        {
            var handgun = Object.Instantiate(StatsManager.instance.itemDictionary["Item Gun Handgun"].prefab.Prefab);
            Assert.False(ModelSwap.Apply(handgun, "GravityGunModel", null, 1f, 0f));
            var mesh = handgun.GetComponentInChildren<MeshRenderer>();
            var before = mesh.sharedMaterial.color;
            WeaponParts.TintPlaceholder(handgun, GravityGunWeapon.Purple, 0.5f);
            Assert.True(mesh.enabled);
            // The colour is read through material, the renderer's own copy, and compared as text,
            // so values that print the same count as equal.
            Assert.Equal(Color.Lerp(before, GravityGunWeapon.Purple, 0.5f).ToString(), mesh.material.color.ToString());
            Object.Destroy(handgun);
        }
        finally
        {
            Plugin.Bundle = bundle;
        }
    }

    [Fact]
    public void TheGravityGunsClawSpinsFasterWhileCharging()
    {
        var gun = Hold("Gravity Gun", Camera.position + Vector3.forward * 5f);
        var claw = WeaponParts.FindDeep(gun.transform, "Claw");
        // Gives the angle the claw turns in one Engine.Step, folded to the shorter way round: a
        // 350° turn counts as 10°.
        float Spin()
        {
            var before = claw.localRotation;
            Engine.Step();
            (Quaternion.Inverse(before) * claw.localRotation).ToAngleAxis(out float angle, out _);
            return angle > 180f ? 360f - angle : angle;
        }
        Engine.Run(2f);
        float idle = Spin();
        gun.RequestShot();
        Engine.Run(0.4f);
        Assert.Equal(ItemGun.State.Buildup, gun.stateCurrent);
        // The idle rate is sampled after two seconds, and the charging rate 0.4 s into the shot;
        // the charging rate must be more than five times the idle rate.
        Assert.True(Spin() > idle * 5f);
    }
}

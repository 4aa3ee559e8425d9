/*
 * Exercises the shrink gun on enemies. A shot shrinks the target, lowers its grab mass, stops it
 * from hurting players and makes it throwable for damage. Once the effect ends, all of this is
 * undone. The other tests check three things: an aim point between an enemy and the player picks
 * the enemy, heavy enemies shrink less, and a shrunk enemy takes no throw damage while held or
 * right after shrinking and is kept from despawning.
 */
using MoreGuns.Weapons.ShrinkGun;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

public class ShrinkGunTests : GameTest
{
    public ShrinkGunTests(GameFixture game) : base(game) { }

    /// <summary>
    /// Scale is read on the enemy's rigidbody transform, because the shrink is checked there rather
    /// than on the parent.
    /// </summary>
    private static Transform Body(EnemyParent enemy) => enemy.Enemy.Rigidbody.transform;

    private static HurtCollider Hurt(EnemyParent enemy) => enemy.GetComponentInChildren<HurtCollider>();

    [Fact]
    public void AShrunkEnemyIsSmallHarmlessLightThrowableAndGrowsBack()
    {
        var enemy = AddEnemy(Enemy.EnemyType.Medium, new Vector3(0f, 0f, 6f));
        var grab = enemy.Enemy.Rigidbody.physGrabObject;
        var gun = Hold("Shrink Gun", Center(enemy));

        gun.RequestShot();
        Engine.Run(1.5f);
        // A medium enemy ends near 0.3 of its scale with a grab mass of 0.4.
        Assert.InRange(Body(enemy).localScale.x, 0.27f, 0.33f);
        Assert.Equal(0.4f, grab.rb.mass, 3);
        var player = Level.LocalPlayer;
        int health = player.playerHealth.health;
        // While shrunk, a direct PlayerHurt call must leave the player's health unchanged.
        Hurt(enemy).PlayerHurt(player);
        Assert.Equal(health, player.playerHealth.health);
        Assert.False(Hurt(enemy).playerLogic);

        // Thrown at 8 m/s into a wall 2.5 m to the side: 30 x about 8.5 / 5.
        PhysGrabber.instance.Release();
        // Release and a fresh grab pick the shrunk body up. The 0.5 s run lets it settle in hand
        // before the wall is placed relative to where it now is.
        PhysGrabber.instance.Grab(grab);
        Engine.Run(0.5f);
        AddWall(grab.rb.position + Vector3.right * 2.5f, new Vector3(0.2f, 3f, 3f));
        PhysGrabber.instance.Release();
        grab.rb.velocity = new Vector3(8f, 0f, 0f);
        Engine.Run(2f);
        // The accepted damage of 48 to 56 matches 30 × v / 5 for impact speeds of 8 to about 9.3
        // m/s.
        Assert.InRange(enemy.Enemy.Health.healthCurrent, 100 - 56, 100 - 48);

        // About 18 s after the shot, scale, mass, hurt logic, grab force and impact hurt must all
        // be back. A fresh PlayerHurt must then cost health.
        Engine.Run(14f);
        Assert.Equal(1f, Body(enemy).localScale.x, 2);
        Assert.Equal(grab.massOriginal, grab.rb.mass);
        Assert.True(Hurt(enemy).playerLogic);
        Assert.Equal(1f, enemy.Enemy.Rigidbody.grabForceNeeded.amount);
        Assert.False(enemy.Enemy.Rigidbody.GetComponent<PhysGrabObjectImpactDetector>().playerHurtDisable);
        Hurt(enemy).PlayerHurt(player);
        Assert.True(player.playerHealth.health < health);
    }

    [Fact]
    public void AnEnemyTiedWithAPlayerIsChosenAndHeavyEnemiesShrinkLess()
    {
        var enemy = AddEnemy(Enemy.EnemyType.Heavy, new Vector3(1.5f, 0f, 0f));
        var player = Level.LocalPlayer.transform.position + Vector3.up * 0.8f;
        // The aim point is the midpoint between the player's chest, 0.8 m above the feet, and the
        // enemy's centre. Both are equally near, and the enemy must be the one shrunk while the
        // player's scale stays 1.
        var end = (player + Center(enemy)) * 0.5f;
        var gun = Spawn<ShrinkGunBehaviour>("Shrink Gun");

        gun.OnBulletFired(end + Vector3.forward * 5f, end, -1);
        Engine.Run(1.5f);

        Assert.True(ShrinkEffect.IsShrunk(enemy));
        Assert.Equal(1f, Level.LocalPlayer.playerAvatarVisuals.transform.localScale.x);
        // A heavy enemy settles near 0.55 scale, against about 0.3 for the medium enemy in the
        // first test.
        Assert.InRange(Body(enemy).localScale.x, 0.52f, 0.58f);
    }

    [Fact]
    public void AShrunkEnemyIsNotLetDespawnAndTakesNoThrowDamageWhileHeldOrAtFirst()
    {
        var enemy = AddEnemy(Enemy.EnemyType.Light, new Vector3(0f, 0f, 8f));
        var grab = enemy.Enemy.Rigidbody.physGrabObject;
        // The effect is applied directly, without a shot, so the tests below start from a known
        // shrunk state.
        ShrinkEffect.ApplyEnemy(enemy.Enemy, 15f, 0.3f);
        Engine.Step();

        // Thrown hard at once: too early for damage.
        PhysGrabber.instance.Grab(grab);
        // The enemy is held for a single step, then thrown at 12 m/s. Half a second later its
        // health must still be 100.
        Engine.Step();
        PhysGrabber.instance.Release();
        grab.rb.velocity = new Vector3(0f, 0f, 12f);
        Engine.Run(0.5f);
        Assert.Equal(100, enemy.Enemy.Health.healthCurrent);
        Engine.Run(1f);
        // Pulled hard into a wall while still held.
        AddWall(new Vector3(0f, 1f, 3f), new Vector3(4f, 4f, 0.4f));
        // Grabbing the enemy again while the wall stands between it and the grab point drags it
        // against the wall. No damage is allowed while it is held.
        PhysGrabber.instance.Grab(grab);
        Engine.Run(1f);
        Assert.Equal(100, enemy.Enemy.Health.healthCurrent);
        PhysGrabber.instance.Release();

        // Forcing Despawn must be undone within one step. The enemy returns to Roaming, stays
        // spawned and the block is logged.
        enemy.Enemy.CurrentState = EnemyState.Despawn;
        Engine.Step();
        Assert.Equal(EnemyState.Roaming, enemy.Enemy.CurrentState);
        Assert.True(enemy.Spawned);
        Assert.Contains("[ShrinkGun] Blocked despawn of shrunk Target.", Game.Log);
    }
}

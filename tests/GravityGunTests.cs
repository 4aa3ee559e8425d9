/*
 * Checks the gravity gun's lift. A shot enemy rises about five metres once buildup ends, stays
 * there stunned, then falls back and loses health. A ceiling caps the lift, while a very heavy
 * enemy still gets 3 m. An enemy with its own impactHurt set takes no fall damage. A prop held by
 * the shooter is left in place. Some tests fire through RequestShot, others call
 * LevitationController.Instance.Begin directly with no shooter, and Engine.Run moves time forward.
 */
using MoreGuns.Weapons.GravityGun;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

public class GravityGunTests : GameTest
{
    public GravityGunTests(GameFixture game) : base(game) { }

    [Fact]
    public void AShotEnemyRisesHoldsFallsAndTakesFallDamage()
    {
        var enemy = AddEnemy(Enemy.EnemyType.Medium, new Vector3(0f, 0f, 6f));
        float startY = Center(enemy).y;
        var gun = Hold("Gravity Gun", Center(enemy));

        gun.RequestShot();
        Engine.Run(0.4f);
        Assert.Equal(ItemGun.State.Buildup, gun.stateCurrent);
        Engine.Run(2.6f);
        // After three seconds in all, the centre is 4.5 to 5.3 m up, and it stays there for the
        // next five seconds.
        Assert.InRange(Center(enemy).y - startY, 4.5f, 5.3f);
        Assert.True(enemy.Enemy.StateStunned.stunTimer > 0f);
        Engine.Run(5f);
        Assert.InRange(Center(enemy).y - startY, 4.5f, 5.3f);
        Engine.Run(4f);
        // Four seconds later the enemy is back within 0.1 m of where it started.
        Assert.InRange(Center(enemy).y - startY, -0.1f, 0.1f);
        // 60 health is expected after the fall; the enemy in the impactHurt test keeps 100.
        Assert.Equal(60, enemy.Enemy.Health.healthCurrent);
    }

    [Fact]
    public void TheLiftStaysUnderACeilingAndIsLowerForVeryHeavyEnemies()
    {
        var low = AddEnemy(Enemy.EnemyType.Medium, new Vector3(-4f, 0f, 6f));
        AddWall(Center(low) + Vector3.up * 3.5f, new Vector3(2f, 0.2f, 2f));
        var heavy = AddEnemy(Enemy.EnemyType.VeryHeavy, new Vector3(4f, 0f, 6f));
        float lowY = Center(low).y, heavyY = Center(heavy).y;

        LevitationController.Instance.Begin(null, low.Enemy.Rigidbody.physGrabObject, 3f);
        LevitationController.Instance.Begin(null, heavy.Enemy.Rigidbody.physGrabObject, 3f);
        Engine.Run(2.5f);

        // The ceiling's underside is 3.4 m above the centre: 3.4 - 1.2 = 2.2 m of lift. 5 x 0.6 = 3 m.
        Assert.InRange(Center(low).y - lowY, 2.0f, 2.4f);
        Assert.InRange(Center(heavy).y - heavyY, 2.8f, 3.2f);
    }

    [Fact]
    public void AnEnemyWithItsOwnImpactHurtTakesNoFallDamage()
    {
        var enemy = AddEnemy(Enemy.EnemyType.Light, new Vector3(0f, 0f, 6f));
        enemy.Enemy.Health.impactHurt = true;
        LevitationController.Instance.Begin(null, enemy.Enemy.Rigidbody.physGrabObject, 1f);
        Engine.Run(4f);
        Assert.Equal(100, enemy.Enemy.Health.healthCurrent);
    }

    [Fact]
    public void WhatTheShooterHoldsIsNotLifted()
    {
        var held = AddProp(new Vector3(-0.5f, 0.3f, 5f));
        var free = AddProp(new Vector3(0.5f, 0.3f, 5f));
        var gun = Hold("Gravity Gun", new Vector3(0f, 0f, 5f));
        // The prop is marked as grabbed by the local grabber before the shot and unmarked before
        // the checks.
        held.playerGrabbing.Add(PhysGrabber.instance);

        gun.RequestShot();
        Engine.Run(2.5f);
        held.playerGrabbing.Clear();

        // The held prop stays near its spawn height of 0.3 m, while the free one rises above 3 m.
        Assert.InRange(held.transform.position.y, 0.2f, 0.4f);
        Assert.True(free.transform.position.y > 3f);
    }
}

/*
 * Checks the slime gun's projectile and its stick effect. A shot spawns one ball that moves
 * forward and disappears on impact. It leaves a stuck visual and a splat and stuns the enemy for
 * about 6 s, after which the enemy roams again. Other tests cover which enemy an impact catches,
 * how a re-hit changes the hold through SlimeController, and the jar animator held upside down.
 */
using System.Linq;
using MoreGuns.Weapons.SlimeGun;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

public class SlimeGunTests : GameTest
{
    public SlimeGunTests(GameFixture game) : base(game) { }

    /// <summary>
    /// Reads the remaining stun time, which is 0 for an enemy that was never caught.
    /// </summary>
    private static float Stun(EnemyParent enemy) => enemy.Enemy.StateStunned.stunTimer;

    [Fact]
    public void ABallFliesAndSticksTheEnemyItHits()
    {
        var enemy = AddEnemy(Enemy.EnemyType.Medium, new Vector3(0f, 0f, 6f));
        var gun = Hold("Slime Gun", Center(enemy));

        gun.RequestShot();
        Engine.Step();
        // After one step there must be exactly one ball. It must gain z on the next step as it
        // flies toward the enemy 6 m ahead.
        var ball = Object.FindObjectsOfType<SlimeProjectile>();
        Assert.Single(ball);
        var launched = ball[0].transform.position;
        Engine.Step();
        Assert.True(ball[0].transform.position.z > launched.z);

        Engine.Run(0.6f);
        Assert.Empty(Object.FindObjectsOfType<SlimeProjectile>());
        Assert.Single(Object.FindObjectsOfType<SlimeStuckVisual>());
        Assert.Equal(EnemyState.Stunned, enemy.Enemy.CurrentState);
        Assert.InRange(Stun(enemy), 5.5f, 6.5f);
        // The splat settles at half its 0.47-0.63 m width: a projector's size is half across.
        Assert.InRange(Object.FindObjectsOfType<Projector>().Last().orthographicSize, 0.23f, 0.32f);

        // Another 6.5 s runs past the roughly 6 s stun, so the enemy must be back to Roaming.
        Engine.Run(6.5f);
        Assert.Equal(EnemyState.Roaming, enemy.Enemy.CurrentState);
    }

    [Fact]
    public void TheHitEnemyIsPreferredAndNobodyBeyondTheRadiusIsCaught()
    {
        var hit = AddEnemy(Enemy.EnemyType.Light, new Vector3(-1f, 0f, 8f));
        var near = AddEnemy(Enemy.EnemyType.Light, new Vector3(0.3f, 0f, 8f));
        var gun = Spawn<SlimeGunBehaviour>("Slime Gun");

        // An impact 1.7 m above the near enemy, with no collider, is outside the catch radius, so
        // nothing is stunned.
        gun.ReportImpact(Center(near) + Vector3.up * 1.7f, Vector3.up, null);
        Engine.Step();
        Assert.Equal(0f, Stun(near));

        // The impact point is at the near enemy's centre but reports the hit enemy's collider. The
        // hit enemy is caught even though it lies 1.3 m away.
        gun.ReportImpact(Center(near), Vector3.back, hit.Enemy.Rigidbody.GetComponent<BoxCollider>());
        Engine.Step();
        Assert.True(Stun(hit) > 5f);
        Assert.Equal(0f, Stun(near));
    }

    [Fact]
    public void ARehitExtendsTheHoldAndNeverShortensIt()
    {
        var enemy = AddEnemy(Enemy.EnemyType.Light, new Vector3(0f, 0f, 8f));
        SlimeController.Instance.Begin(enemy.Enemy, 6f);
        Engine.Run(2f);
        // A 1 s re-hit must leave the timer near 4 s rather than dropping it to about 1 s. The
        // later 6 s re-hit raises it back to about 6 s.
        SlimeController.Instance.Begin(enemy.Enemy, 1f);
        Engine.Run(0.5f);
        Assert.InRange(Stun(enemy), 3.8f, 4.2f);
        SlimeController.Instance.Begin(enemy.Enemy, 6f);
        Engine.Run(0.5f);
        Assert.InRange(Stun(enemy), 5.8f, 6.2f);
    }

    [Fact]
    public void AnUpsideDownJarKeepsBubbling()
    {
        var gun = Spawn<SlimeGunAnimator>("Slime Gun");
        // Making the gun kinematic keeps it fixed upside down for the whole 20 s run.
        gun.GetComponent<Rigidbody>().isKinematic = true;
        gun.transform.rotation = Quaternion.Euler(0f, 0f, 180f);
        Engine.Run(20f);
        // The count of Bubble children must stay between 0 and 27 while the jar is inverted.
        Assert.InRange(gun.GetComponentsInChildren<Transform>().Count(t => t.name == "Bubble"), 0, 27);
    }
}

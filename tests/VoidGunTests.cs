/*
 * Checks the void gun's capture and banish. A shot enemy is first held, stunned and lifted above
 * its starting height. About a second later it is despawned with a 180 s timer and a log line. A
 * second test fires along a line past three enemies to check that only an enemy near the shot is
 * taken and the closest one wins.
 */
using MoreGuns.Weapons.VoidGun;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

public class VoidGunTests : GameTest
{
    public VoidGunTests(GameFixture game) : base(game) { }

    [Fact]
    public void AShotEnemyIsCapturedThenBanished()
    {
        var enemy = AddEnemy(Enemy.EnemyType.Medium, new Vector3(0f, 0f, 6f));
        float startY = Center(enemy).y;
        var gun = Hold("Void Gun", Center(enemy));

        gun.RequestShot();
        Engine.Run(1.5f);
        Assert.True(VoidController.Instance.IsCapturing(enemy.Enemy));
        Assert.Equal(EnemyState.Stunned, enemy.Enemy.CurrentState);
        // The capture must lift the enemy's centre more than 0.1 m within the first 1.5 s.
        Assert.True(Center(enemy).y > startY + 0.1f);
        Engine.Run(1f);

        Assert.False(enemy.Spawned);
        // The range of 179 to 180 s allows for the time already counted since the banish.
        Assert.InRange(enemy.DespawnedTimer, 179f, 180f);
        Assert.Contains("Void Gun banished Target for 180s.", Game.Log);
    }

    [Fact]
    public void OnlyAnEnemyNearTheShotIsTakenAndTheClosestWins()
    {
        var far = AddEnemy(Enemy.EnemyType.Light, new Vector3(3f, 0f, 6f));
        var near = AddEnemy(Enemy.EnemyType.Light, new Vector3(-0.6f, 0f, 10f));
        var nearer = AddEnemy(Enemy.EnemyType.Light, new Vector3(0.3f, 0f, 10f));
        var gun = Spawn<VoidGunBehaviour>("Void Gun");
        // The shots start at x = 0 at the near enemies' centre height, so distances are measured
        // sideways only.
        var origin = new Vector3(0f, Center(near).y, 0f);

        // The far enemy is 3 m off the line and 5 m from the impact: a miss.
        gun.OnBulletFired(origin, origin + Vector3.forward * 4f);
        Assert.False(VoidController.Instance.IsCapturing(far.Enemy));

        // The 10 m shot ends between the two enemies at z = 10. The enemy 0.3 m off the line must
        // win over the one 0.6 m off.
        gun.OnBulletFired(origin, origin + Vector3.forward * 10f);
        Assert.True(VoidController.Instance.IsCapturing(nearer.Enemy));
        Assert.False(VoidController.Instance.IsCapturing(near.Enemy));
    }
}

/*
 * Runs the gravity gun with the level in host mode and checks its networked path. A fired shot
 * must lift a box that carries a photon view. An RPC built as not coming from the master, or a box
 * stripped of its view, must leave the box at its spawn height. Each test puts the box 5 m ahead
 * at 0.3 m, drives the gun directly and reads the height after 1.5 s.
 */
using MoreGuns.Weapons.GravityGun;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

public class MultiplayerTests : GameTest
{
    /// <summary>
    /// Host mode is set in the constructor, so it is in place before every test body runs.
    /// </summary>
    public MultiplayerTests(GameFixture game) : base(game) => Level.Mode = GameMode.Host;

    [Fact]
    public void AsHostTheShotReachesItsTargetThroughTheRpc()
    {
        var box = AddProp(new Vector3(0f, 0.3f, 5f));
        var gun = Spawn<GravityGunBehaviour>("Gravity Gun");
        // The shot starts 2 m above the box and ends at the box's own position, so the box is the
        // only target on the line.
        gun.OnBulletFired(box.transform.position + Vector3.up * 2f, box.transform.position, true, -1);
        Engine.Run(1.5f);
        Assert.True(box.transform.position.y > 3f);
    }

    [Fact]
    public void AnRpcNotSentByTheMasterChangesNothing()
    {
        var box = AddProp(new Vector3(0f, 0.3f, 5f));
        var gun = Spawn<GravityGunBehaviour>("Gravity Gun");
        // The box's view ID is passed in directly. The info is built with false, which the test's
        // name describes as a sender that is not the master.
        gun.GravityLevitateRPC(box.GetComponent<PhotonView>().ViewID, false, 8f, new PhotonMessageInfo(false));
        Engine.Run(1.5f);
        // The 0.2 to 0.4 m range brackets the 0.3 m spawn height, so any lift makes the test fail.
        Assert.InRange(box.transform.position.y, 0.2f, 0.4f);
    }

    [Fact]
    public void ATargetWithoutAPhotonViewIsNotSent()
    {
        var box = AddProp(new Vector3(0f, 0.3f, 5f));
        // With the view removed, the box has no view ID for the shot to carry, so the same shot as
        // in the first test must leave it in place.
        Object.DestroyImmediate(box.GetComponent<PhotonView>());
        var gun = Spawn<GravityGunBehaviour>("Gravity Gun");
        gun.OnBulletFired(box.transform.position + Vector3.up * 2f, box.transform.position, true, -1);
        Engine.Run(1.5f);
        Assert.InRange(box.transform.position.y, 0.2f, 0.4f);
    }
}

/*
 * Drives the gravity gun at runtime. Start copies the charge and cooldown settings onto the
 * ItemGun. Update plays the charge sound when the gun enters build-up and animates the muzzle
 * light. OnBulletFired flashes the light and spawns the hit effect on whichever peer calls it.
 * Only on the master client or in singleplayer does it then collect the players and grabbable
 * objects near the shot and pass each one to Send. In multiplayer Send broadcasts
 * GravityLevitateRPC to all clients, each client runs Apply for the visuals, and only the master
 * also starts the LevitationController effect.
 */
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace MoreGuns.Weapons.GravityGun;

// Attached to the gravity gun prefab. Shows the purple glow during the
// charge-up, and applies the floating effect wherever the shot landed.
public class GravityGunBehaviour : MonoBehaviour {
    private ItemGun _gun;
    private PhotonView _photonView;
    private PhysGrabObject _physGrabObject;
    private Light _glow;
    /// <summary>
    /// Extra light intensity added by a shot. OnBulletFired sets it to 6 and Update lowers it by 6
    /// per second, so the flash fades in one second.
    /// </summary>
    private float _flash;
    /// <summary>
    /// Smoothed base intensity that Update eases toward 0, or toward a pulsing value while the gun
    /// charges.
    /// </summary>
    private float _glowBase;
    /// <summary>
    /// Gun state from the previous frame. Update compares against it so the charge sound plays only
    /// on the change into Buildup, not on every frame of it.
    /// </summary>
    private ItemGun.State _lastState;
    private Sound _chargeSound;

    private void Awake() {
        _gun = GetComponent<ItemGun>();
        _photonView = GetComponent<PhotonView>();
        _physGrabObject = GetComponent<PhysGrabObject>();

        // The light is found by name as a direct child, which GravityGunWeapon.AddGlow creates. If
        // it is absent, Update skips all light work.
        Transform glowObject = transform.Find(GravityGunWeapon.GlowName);
        if (glowObject != null) {
            _glow = glowObject.GetComponent<Light>();
        }
    }

    private void Start() {
        if (_gun == null) {
            return;
        }
        // These values are copied once per gun instance, so a gun already spawned keeps the
        // settings it started with.
        _gun.buildUpTime = GravityGunConfig.BuildUpTime.Value;
        _gun.shootCooldown = GravityGunConfig.ShootCooldown.Value;

        // The charge sound plays at 80% of the configured volume; with the default 0.7 that is
        // 0.56.
        _chargeSound = GameAudio.MakeSound(GravityGunWeapon.ChargeClip, GravityGunConfig.SoundVolume.Value * 0.8f, 0.05f);
    }

    private void Update() {
        if (_gun == null) {
            return;
        }
        // Play the charge sound once per charge cycle (enter build-up state).
        if (_gun.stateCurrent != _lastState) {
            if (_gun.stateCurrent == ItemGun.State.Buildup && _chargeSound != null) {
                // Falls back to the gun's own transform when there is no muzzle.
                _chargeSound.Play(_gun.gunMuzzle != null ? _gun.gunMuzzle : transform);
            }
            _lastState = _gun.stateCurrent;
        }

        if (_glow == null) {
            return;
        }

        float target = 0f;
        if (_gun.stateCurrent == ItemGun.State.Buildup) {
            // Pulse while charging.
            target = 2.5f + Mathf.Sin(Time.time * 30f) * 0.8f;
        }
        // The flash decays linearly and never goes below zero. The charging target swings between
        // 1.7 and 3.3 (2.5 ± 0.8) at 30 radians per second.
        _flash = Mathf.Max(0f, _flash - Time.deltaTime * 6f);
        // Lerping by 12 × deltaTime each frame makes the base follow the target, and fall back to
        // 0 after charging, within a fraction of a second.
        _glowBase = Mathf.Lerp(_glowBase, target, Time.deltaTime * 12f);
        _glow.intensity = _glowBase + _flash;
    }

    /// <summary>
    /// The visual part runs on every peer that calls this; the levitation part runs only on the
    /// master. A negative shooterId means no known shooter, and the player last grabbing this gun
    /// is used instead.
    /// </summary>
    internal void OnBulletFired(Vector3 origin, Vector3 end, bool hit, int shooterId) {
        _flash = 6f;

        if (hit && GravityGunWeapon.HitFx != null) {
            // The burst faces back toward the shot origin and is destroyed after 3 seconds.
            GameObject burst = Object.Instantiate(GravityGunWeapon.HitFx, end, Quaternion.LookRotation(origin - end));
            Object.Destroy(burst, 3f);
        }

        if (!SemiFunc.IsMasterClientOrSingleplayer()) {
            return;
        }

        // The shooter is used only for exclusion: IsValidPlayer skips them, and objects they are
        // holding are skipped too.
        PlayerAvatar shooter = shooterId >= 0
            ? SemiFunc.PlayerAvatarGetFromPhotonID(shooterId)
            : _physGrabObject?.lastPlayerGrabbing;

        float radius = GravityGunConfig.HitRadius.Value;
        List<PlayerAvatar> players = new();
        List<PhysGrabObject> objects = new();

        // Players: anyone close to the shot's path or within the radius
        // around the impact point.
        float range = Vector3.Distance(origin, end) + radius + 2f;
        // The coarse search around the origin covers the whole path plus the hit radius and a 2 m
        // margin; a 20 m shot with radius 1.5 searches 23.5 m. Each candidate is then tested
        // exactly below.
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(range, origin)) {
            if (!IsValidPlayer(player, shooter)) {
                continue;
            }
            // A tumbling player is measured at their ragdoll's center; any other player is
            // measured at a point 0.9 m above their position.
            Vector3 point = player.tumble != null && player.tumble.isTumbling && player.tumble.physGrabObject != null
                ? player.tumble.physGrabObject.centerPoint
                : player.transform.position + Vector3.up * 0.9f;
            // Either test alone is enough: within 0.7 m of the shot line, or within the hit radius
            // of the impact point.
            if (DistanceToSegment(point, origin, end) <= 0.7f || Vector3.Distance(point, end) <= radius) {
                players.Add(player);
            }
        }

        // Grabbables near the impact point.
        foreach (PhysGrabObject other in SemiFunc.PhysGrabObjectGetAllWithinRange(radius, end, false, default, _physGrabObject)) {
            if (other == null || other == _physGrabObject) {
                continue;
            }
            // An object with a PlayerTumble is a player ragdoll. It is added to the player list,
            // only once thanks to the Contains check, so it takes the player path in Apply instead
            // of the object path.
            PlayerTumble tumble = other.GetComponent<PlayerTumble>();
            if (tumble != null) {
                if (IsValidPlayer(tumble.playerAvatar, shooter) && !players.Contains(tumble.playerAvatar)) {
                    players.Add(tumble.playerAvatar);
                }
                continue;
            }
            // Never affect objects the shooter is holding.
            if (shooter != null && other.playerGrabbing.Exists(grab => grab != null && grab.playerAvatar == shooter)) {
                continue;
            }
            objects.Add(other);
        }

        float duration = GravityGunConfig.Duration.Value;
        // Players and objects are sent separately so the isPlayer flag tells Apply which component
        // to look up.
        foreach (PlayerAvatar player in players) {
            Send(player.gameObject, player.photonView, true, duration);
        }
        foreach (PhysGrabObject obj in objects) {
            Send(obj.gameObject, obj.GetComponent<PhotonView>(), false, duration);
        }
    }

    /// <summary>
    /// Rejects null, the shooter, disabled avatars, avatars without health and anyone at zero
    /// health or below. A null shooter excludes nobody extra.
    /// </summary>
    private static bool IsValidPlayer(PlayerAvatar player, PlayerAvatar shooter) {
        return player != null
            && player != shooter
            && !player.isDisabled
            && player.playerHealth != null
            && player.playerHealth.health > 0;
    }

    /// <summary>
    /// In multiplayer the target is identified by its PhotonView ID and broadcast to all clients,
    /// the sender included. If either view is missing, that target is skipped. In singleplayer
    /// Apply runs directly.
    /// </summary>
    private void Send(GameObject target, PhotonView view, bool isPlayer, float duration) {
        if (SemiFunc.IsMultiplayer()) {
            if (view == null || _photonView == null) {
                return;
            }
            _photonView.RPC(nameof(GravityLevitateRPC), RpcTarget.All, view.ViewID, isPlayer, duration);
        } else {
            Apply(target, isPlayer, duration);
        }
    }

    [PunRPC]
    public void GravityLevitateRPC(int viewId, bool isPlayer, float duration, PhotonMessageInfo info = default) {
        if (!SemiFunc.MasterOnlyRPC(info)) {
            return;
        }
        PhotonView view = PhotonView.Find(viewId);
        if (view == null) {
            return;
        }
        Apply(view.gameObject, isPlayer, duration);
    }

    // Runs on every client: plays the floating visuals on the target, and
    // on the master client (or singleplayer) also starts the effect.
    private static void Apply(GameObject target, bool isPlayer, float duration) {
        PlayerAvatar player = null;
        PhysGrabObject obj = null;
        if (isPlayer) {
            // Also searches parents, so a view on a child object still finds the avatar.
            player = target.GetComponent<PlayerAvatar>() ?? target.GetComponentInParent<PlayerAvatar>();
        } else {
            obj = target.GetComponent<PhysGrabObject>();
        }
        if (player == null && obj == null) {
            return;
        }

        LevitationVisual.Spawn(player, obj, duration);
        if (SemiFunc.IsMasterClientOrSingleplayer()) {
            LevitationController.Instance.Begin(player, obj, duration);
        }
    }

    /// <summary>
    /// Projects the point onto segment a–b and clamps the parameter to 0..1, so points past either
    /// end measure to that end. Example: a=(0,0,0), b=(10,0,0), point=(12,1,0) gives t=1.2, clamped
    /// to 1, and a distance of √5 ≈ 2.24.
    /// </summary>
    private static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b) {
        Vector3 ab = b - a;
        float lengthSquared = ab.sqrMagnitude;
        // When origin and end nearly coincide, the division would blow up, so the distance to a is
        // used instead.
        if (lengthSquared < 0.0001f) {
            return Vector3.Distance(point, a);
        }
        float t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSquared);
        return Vector3.Distance(point, a + ab * t);
    }
}

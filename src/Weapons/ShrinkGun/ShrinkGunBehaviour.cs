/*
 * Handles every shrink gun shot. OnBulletFired flashes the glow, spawns the hit effect and
 * notifies the animator. Then, on the master client or in singleplayer only, it picks a target
 * near the shot and shrinks it. Each living player other than the shooter and each spawned enemy
 * is scored by its distance to the shot's end or to the shot segment, and the lowest score within
 * the hit radius wins. Send either broadcasts ShrinkRPC, which looks up the target by PhotonView
 * id, or applies the effect locally; both paths end in Apply, which hands off to ShrinkEffect.
 */
using Photon.Pun;
using UnityEngine;

namespace MoreGuns.Weapons.ShrinkGun;

// Cyan/pink electric glow flash on each shot, hit resolution on every shot, and the RPC that
// shrinks the resolved target.
public class ShrinkGunBehaviour : MonoBehaviour
{
    private ItemGun _gun;
    private PhotonView _photonView;
    private PhysGrabObject _physGrabObject;
    private Light _glow;
    /// <summary>
    /// Glow intensity, set to 4 per shot and decaying at 6 per second, so each flash lasts two
    /// thirds of a second.
    /// </summary>
    private float _flash;

    private void Awake()
    {
        _gun = GetComponent<ItemGun>();
        _photonView = GetComponent<PhotonView>();
        _physGrabObject = GetComponent<PhysGrabObject>();
        var glowTransform = transform.Find(ShrinkGunWeapon.GlowName);
        if (glowTransform != null) _glow = glowTransform.GetComponent<Light>();
    }

    private void Start()
    {
        if (_gun == null) return;
        // Overrides the instance's ItemGun so it fires without buildup and at the configured rate.
        _gun.buildUpTime = 0f;
        _gun.shootCooldown = ShrinkGunConfig.ShootCooldown.Value;
    }

    private void Update()
    {
        if (_glow == null) return;
        _flash = Mathf.Max(0f, _flash - Time.deltaTime * 6f);
        // Swings between cyan and pink at 20 rad/s; the light is dark except while _flash is above
        // zero.
        _glow.color = Color.Lerp(ShrinkGunWeapon.Cyan, ShrinkGunWeapon.Pink,
            0.5f + 0.5f * Mathf.Sin(Time.time * 20f));
        _glow.intensity = _flash;
    }

    // Called on every shot, regardless of who is holding the gun.
    internal void OnBulletFired(Vector3 origin, Vector3 end, int shooterId)
    {
        _flash = 4f;
        if (ShrinkGunWeapon.HitFx != null)
        {
            var fx = Object.Instantiate(ShrinkGunWeapon.HitFx, end, Quaternion.identity);
            Object.Destroy(fx, 2f);
        }

        GetComponent<ShrinkGunAnimator>()?.OnShot();

        // Other clients stop here after the visuals and receive the result only through ShrinkRPC.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        // A negative id falls back to the player last grabbing the gun, so that player can still
        // be excluded from FindPlayer.
        var shooter = shooterId >= 0
            ? SemiFunc.PlayerAvatarGetFromPhotonID(shooterId)
            : _physGrabObject?.lastPlayerGrabbing;

        var radius = ShrinkGunConfig.HitRadius.Value;
        var duration = ShrinkGunConfig.Duration.Value;
        var enemy = FindEnemy(origin, end, radius, out var enemyScore);
        var player = FindPlayer(origin, end, radius, shooter, out var playerScore);
        var pitch = ShrinkGunConfig.PlayerVoicePitch.Value;

        // The player is chosen only when strictly closer; on equal scores the enemy wins.
        if (player != null && (enemy == null || playerScore < enemyScore))
        {
            Send(player.photonView, true, duration, ShrinkGunConfig.PlayerScale.Value, pitch,
                player.gameObject);
            return;
        }

        if (enemy != null && enemy.EnemyParent != null)
        {
            // Heavy and very heavy enemies get the larger heavy scale.
            var baseScale = enemy.Type >= Enemy.EnemyType.Heavy
                ? ShrinkGunConfig.HeavyEnemyScale.Value
                : ShrinkGunConfig.EnemyScale.Value;
            Send(enemy.EnemyParent.photonView, false, duration, baseScale, pitch,
                enemy.EnemyParent.gameObject);
        }
    }

    // Multiplayer goes through the RPC to every client, singleplayer applies directly.
    private void Send(PhotonView view, bool isPlayer, float duration, float scale, float pitch,
        GameObject target)
    {
        if (SemiFunc.IsMultiplayer())
        {
            // Without both views, the shot shrinks nothing in multiplayer.
            if (view == null || _photonView == null) return;
            // RpcTarget.All includes the sender, so the master applies the effect through this
            // same RPC.
            _photonView.RPC(nameof(ShrinkRPC), RpcTarget.All, view.ViewID, isPlayer,
                duration, scale, pitch);
            return;
        }

        Apply(target, isPlayer, duration, scale, pitch);
    }

    [PunRPC]
    public void ShrinkRPC(int viewId, bool isPlayer, float duration, float scale, float pitch,
        PhotonMessageInfo info = default)
    {
        // Apply runs only when SemiFunc.MasterOnlyRPC accepts the message info.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        var view = PhotonView.Find(viewId);
        // The target may have been destroyed since the shot.
        if (view == null) return;
        Apply(view.gameObject, isPlayer, duration, scale, pitch);
    }

    private static void Apply(GameObject target, bool isPlayer, float duration, float scale,
        float pitch)
    {
        if (isPlayer)
        {
            // Searches the target and then its parents for the avatar.
            var player = target.GetComponent<PlayerAvatar>() ?? target.GetComponentInParent<PlayerAvatar>();
            if (player != null) ShrinkEffect.ApplyPlayer(player, duration, scale, pitch);
        }
        else
        {
            // Expects EnemyParent on the view's own object, which is what Send passes.
            var enemy = target.GetComponent<EnemyParent>();
            if (enemy != null && enemy.Enemy != null)
                ShrinkEffect.ApplyEnemy(enemy.Enemy, duration, scale);
        }
    }

    private static Enemy FindEnemy(Vector3 origin, Vector3 end, float radius, out float bestScore)
    {
        bestScore = float.MaxValue;
        if (EnemyDirector.instance == null) return null;

        Enemy best = null;
        foreach (var spawn in EnemyDirector.instance.enemiesSpawned)
        {
            if (spawn == null || !spawn.Spawned || spawn.Enemy == null) continue;
            var center = ShrinkEffect.EnemyCenter(spawn.Enemy);
            // Example: an enemy 0.6 m off the beam but far from its end scores 1.0, inside the
            // default radius of 1.4; one at the end point scores 0. Dividing by 0.6 makes side
            // distance count more.
            var score = Mathf.Min(Vector3.Distance(center, end),
                DistanceToSegment(center, origin, end) / 0.6f);
            // Because the comparison is strict, the first candidate found keeps a tie.
            if (score > radius || score >= bestScore) continue;
            bestScore = score;
            best = spawn.Enemy;
        }

        return best;
    }

    private static PlayerAvatar FindPlayer(Vector3 origin, Vector3 end, float radius,
        PlayerAvatar shooter, out float bestScore)
    {
        bestScore = float.MaxValue;
        PlayerAvatar best = null;
        foreach (var candidate in SemiFunc.PlayerGetAll())
        {
            if (candidate == null || candidate == shooter || candidate.isDisabled) continue;
            if (candidate.playerHealth == null || candidate.playerHealth.health <= 0) continue;

            // Aims 0.8 m above the avatar's feet, or at the ragdoll's centre while tumbling.
            var center = candidate.transform.position + Vector3.up * 0.8f;
            if (candidate.tumble != null && candidate.tumble.isTumbling
                && candidate.tumble.physGrabObject != null)
                center = candidate.tumble.physGrabObject.centerPoint;

            var score = Mathf.Min(Vector3.Distance(center, end),
                DistanceToSegment(center, origin, end) / 0.6f);
            if (score > radius || score >= bestScore) continue;
            bestScore = score;
            best = candidate;
        }

        return best;
    }

    private static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
    {
        var segment = b - a;
        var lengthSquared = segment.sqrMagnitude;
        // A near-zero segment is treated as a single point.
        if (lengthSquared < 0.0001f) return Vector3.Distance(point, a);
        // Clamping t to 0..1 picks the nearest point on the segment, not on the infinite line.
        // Example: a=(0,0,0), b=(10,0,0) and point (12,1,0) give t=1 and a distance of about 2.24.
        var t = Mathf.Clamp01(Vector3.Dot(point - a, segment) / lengthSquared);
        return Vector3.Distance(point, a + segment * t);
    }
}

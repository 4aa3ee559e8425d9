/*
 * Runs the slime gun at runtime. It copies the configured build-up time and cooldown onto the
 * ItemGun, drives the glow light, and launches a script-flown slime ball for each shot.
 * ReportImpact receives the landing point and works only on the host or in singleplayer. There it
 * resolves which enemy was caught, then applies the impact directly or sends it through an RPC so
 * every client spawns the splat and stuck visuals. Only the host starts the actual sticking
 * through SlimeController.
 */
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace MoreGuns.Weapons.SlimeGun;

public class SlimeGunBehaviour : MonoBehaviour
{
    private ItemGun _gun;
    private PhotonView _photonView;
    private Light _glow;
    /// <summary>
    /// Extra glow added on a shot, decaying at 6 per second, so the 4 set on firing fades to zero
    /// in about 0.67 s.
    /// </summary>
    private float _flash;
    /// <summary>
    /// Eases toward 1.5 while the gun is building up and toward 0 otherwise.
    /// </summary>
    private float _glowBase;

    private void Awake()
    {
        _gun = GetComponent<ItemGun>();
        _photonView = GetComponent<PhotonView>();
        // Looked up by the same name Register passes to AddGlow; if no such child exists, _glow
        // stays null and Update skips all glow work.
        Transform glow = transform.Find(SlimeGunWeapon.GlowName);
        if (glow != null)
        {
            _glow = glow.GetComponent<Light>();
        }
    }

    private void Start()
    {
        if (_gun == null)
        {
            return;
        }
        // Start runs after Awake and overwrites whatever values the cloned handgun carried with
        // the current config.
        _gun.buildUpTime = SlimeGunConfig.BuildUpTime.Value;
        _gun.shootCooldown = SlimeGunConfig.ShootCooldown.Value;
    }

    private void Update()
    {
        if (_glow == null || _gun == null)
        {
            return;
        }
        float target = _gun.stateCurrent == ItemGun.State.Buildup ? 1.5f : 0f;
        _flash = Mathf.Max(0f, _flash - Time.deltaTime * 6f);
        // A lerp factor of dt*10 gives frame-rate-dependent smoothing; at 60 fps each frame closes
        // about a sixth of the remaining gap.
        _glowBase = Mathf.Lerp(_glowBase, target, Time.deltaTime * 10f);
        _glow.intensity = _glowBase + _flash;
    }

    internal void OnBulletFired(Transform muzzle)
    {
        _flash = 4f;
        // The fixed upward 1.5 lobs the ball; with the default speed of 16 the launch velocity is
        // 16 along the muzzle plus 1.5 straight up.
        Vector3 velocity = muzzle.forward * SlimeGunConfig.ProjectileSpeed.Value
                         + Vector3.up * 1.5f;
        SlimeProjectile.Launch(
            this,
            muzzle.position + muzzle.forward * 0.15f,
            velocity,
            transform);
    }

    internal void ReportImpact(Vector3 point, Vector3 normal, Collider hit)
    {
        // Hits are decided only on the host, so clients never resolve or broadcast an impact
        // themselves.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        Enemy enemy = FindEnemy(point, hit);
        float duration = SlimeGunConfig.StickDuration.Value;

        if (SemiFunc.IsMultiplayer())
        {
            if (_photonView == null)
            {
                return;
            }
            // The enemy is sent as its PhotonView ID, with -1 meaning no enemy.
            int enemyViewId = enemy != null
                           && enemy.EnemyParent != null
                           && enemy.EnemyParent.photonView != null
                ? enemy.EnemyParent.photonView.ViewID : -1;
            // RpcTarget.All includes the sender, so in multiplayer the host also applies the
            // impact through SlimeImpactRPC.
            _photonView.RPC(nameof(SlimeImpactRPC), RpcTarget.All,
                point, normal, enemyViewId, duration);
        }
        else
        {
            ApplyImpact(point, normal, enemy, duration);
        }
    }

    [PunRPC]
    public void SlimeImpactRPC(
        Vector3 point,
        Vector3 normal,
        int enemyViewId,
        float duration,
        PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }

        Enemy enemy = null;
        // If the ID is -1, or the view or its EnemyParent cannot be found, enemy stays null and
        // only the splat is shown.
        if (enemyViewId >= 0)
        {
            PhotonView view = PhotonView.Find(enemyViewId);
            EnemyParent parent = view != null ? view.GetComponent<EnemyParent>() : null;
            if (parent != null)
            {
                enemy = parent.Enemy;
            }
        }
        ApplyImpact(point, normal, enemy, duration);
    }

    private static void ApplyImpact(
        Vector3 point, Vector3 normal, Enemy enemy, float duration)
    {
        SlimeSplat.Spawn(point, normal);

        if (enemy == null)
        {
            return;
        }

        SlimeStuckVisual.Spawn(enemy, duration);
        // Every client shows the stuck visual, but only the host begins the controller's stick
        // effect.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            SlimeController.Instance.Begin(enemy, duration);
        }
    }

    private static Enemy FindEnemy(Vector3 point, Collider hit)
    {
        if (hit != null)
        {
            // Checks the enemy's rigidbody first, then any Enemy up the hierarchy, before falling
            // back to the radius search.
            EnemyRigidbody rigidbody = hit.GetComponentInParent<EnemyRigidbody>();
            if (rigidbody != null && rigidbody.enemy != null)
            {
                return rigidbody.enemy;
            }
            Enemy enemy = hit.GetComponentInParent<Enemy>();
            if (enemy != null)
            {
                return enemy;
            }
        }

        if (EnemyDirector.instance == null)
        {
            return null;
        }

        // Nothing on the bullet path (or a wall); check for a nearby enemy.
        float radius = SlimeGunConfig.HitRadius.Value;
        Enemy best = null;
        // Seeding with the radius means only enemies strictly closer than HitRadius count. For
        // example, with radius 1.6 and enemies at 1.2 and 0.9, the one at 0.9 wins.
        float bestDistance = radius;

        foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
        {
            if (parent == null || !parent.Spawned || parent.Enemy == null)
            {
                continue;
            }
            Transform center = parent.Enemy.CenterTransform != null
                ? parent.Enemy.CenterTransform : parent.Enemy.transform;
            float distance = Vector3.Distance(center.position, point);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = parent.Enemy;
            }
        }

        return best;
    }
}

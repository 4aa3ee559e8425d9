using Photon.Pun;
using UnityEngine;

namespace MoreGuns.Weapons.VoidGun
{
    /// <summary>
    /// Handles the Void Gun's charge effect and, when it actually hits something,
    /// swallows the enemy and eventually removes it from the level for a while.
    /// </summary>
    public class VoidGunBehaviour : MonoBehaviour
    {
        private ItemGun _gun;
        private PhotonView _photonView;
        private Light _glow;
        private float _flash;
        private float _glowBase;
        /// <summary>
        /// Starts as the enum default, so a first state equal to it plays no charge sound.
        /// </summary>
        private ItemGun.State _lastState;
        private Sound _chargeSound;

        private void Awake()
        {
            _gun = GetComponent<ItemGun>();
            _photonView = GetComponent<PhotonView>();

            Transform glow = transform.Find(VoidGunWeapon.GlowName);
            if (glow != null) _glow = glow.GetComponent<Light>();
        }

        private void Start()
        {
            if (_gun == null) return;

            // Apply the configured timings.
            _gun.buildUpTime = VoidGunConfig.BuildUpTime.Value;
            _gun.shootCooldown = VoidGunConfig.ShootCooldown.Value;

            // Charging sound of the gun's own.
            _chargeSound = GameAudio.MakeSound(VoidGunWeapon.ChargeClip, VoidGunConfig.SoundVolume.Value * 0.8f, 0.05f);
        }

        private void Update()
        {
            if (_gun == null) return;

            if (_gun.stateCurrent != _lastState)
            {
                if (_gun.stateCurrent == ItemGun.State.Buildup)
                    _chargeSound?.Play(_gun.gunMuzzle != null ? _gun.gunMuzzle : transform);

                _lastState = _gun.stateCurrent;
            }

            if (_glow == null) return;

            float wanted = _gun.stateCurrent == ItemGun.State.Buildup
                ? 2f + Mathf.Sin(Time.time * 18f) * 0.8f
                : 0f;

            _flash = Mathf.Max(0f, _flash - Time.deltaTime * 5f);
            // The flash is added after the lerp, so it jumps instantly and then decays at 5 per
            // second.
            _glowBase = Mathf.Lerp(_glowBase, wanted, Time.deltaTime * 10f);
            _glow.intensity = _glowBase + _flash;
        }

        /// <summary>Called when one of the gun's bullets is fired.</summary>
        internal void OnBulletFired(Vector3 origin, Vector3 end)
        {
            // The flash runs on every client, even those that go on to return without resolving
            // the hit.
            _flash = 5f;

            // All gun logic is host-driven.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Host picks the target, clients just see the VFX and the sound.
            Enemy target = FindTarget(origin, end, VoidGunConfig.HitRadius.Value);
            if (target == null || target.EnemyParent == null) return;
            // An enemy already being captured isn't targeted again; the same shot does nothing.
            if (VoidController.Instance.IsCapturing(target)) return;

            float captureTime = VoidGunConfig.CaptureTime.Value;

            // Everything below is authoritative: the host applies it and the RPC
            // pushes the same result to the other clients over the network.
            if (SemiFunc.IsMultiplayer())
            {
                PhotonView enemyView = target.EnemyParent.photonView;
                // Without a network view on either side the capture can't be synced, so it is
                // dropped rather than applied only locally.
                if (enemyView == null || _photonView == null) return;
                // RpcTarget.All includes the host, which then runs Apply through the RPC like
                // every other client.
                _photonView.RPC(nameof(VoidCaptureRPC), RpcTarget.All, enemyView.ViewID, captureTime);
            }
            else
            {
                Apply(target, captureTime);
            }
        }

        [PunRPC]
        public void VoidCaptureRPC(int viewId, float captureTime, PhotonMessageInfo info = default)
        {
            // This RPC flips the enemy's AI into "captured" mode, so only the host
            // may send it - anything else is spoofed.
            if (!SemiFunc.MasterOnlyRPC(info)) return;

            PhotonView view = PhotonView.Find(viewId);
            if (view == null) return;

            EnemyParent parent = view.GetComponent<EnemyParent>();
            if (parent == null || parent.Enemy == null) return;

            Apply(parent.Enemy, captureTime);
        }

        private static void Apply(Enemy enemy, float captureTime)
        {
            // Purely cosmetic - every client plays its own copy.
            VoidVisual.Spawn(enemy, captureTime);

            // Only the host actually moves and removes enemies.
            if (SemiFunc.IsMasterClientOrSingleplayer())
                VoidController.Instance.Begin(enemy, captureTime);
        }

        /// <summary>Finds the spawned enemy that got hit by the shot, if any.</summary>
        private static Enemy FindTarget(Vector3 origin, Vector3 end, float radius)
        {
            if (EnemyDirector.instance == null) return null;

            Enemy best = null;
            float bestDistance = float.MaxValue;

            foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
            {
                if (parent == null || !parent.Spawned || parent.Enemy == null) continue;

                Vector3 center = EnemyCenter(parent.Enemy);
                float distance = Vector3.Distance(center, end);
                float alongRay = DistanceToSegment(center, origin, end);

                // A hit counts if the enemy is within radius of the impact point or within 60% of
                // radius of the shot line.
                if (distance > radius && alongRay > radius * 0.6f) continue;

                // The closest enemy by either measure wins, so an enemy right on the line beats
                // one near the impact.
                float score = Mathf.Min(distance, alongRay);
                if (score < bestDistance)
                {
                    bestDistance = score;
                    best = parent.Enemy;
                }
            }

            return best;
        }

        internal static Vector3 EnemyCenter(Enemy enemy)
        {
            return enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
        }

        private static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float lengthSquared = ab.sqrMagnitude;
            // A near-zero-length shot is treated as a point.
            if (lengthSquared < 0.0001f) return Vector3.Distance(point, a);

            // The projection is clamped to the segment, so points beyond either end measure to
            // that endpoint.
            float t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSquared);
            return Vector3.Distance(point, a + ab * t);
        }
    }
}

/*
 * Fires a glowing slime ball and moves it by hand each frame instead of by physics. Launch builds
 * the object, stores the firing gun, the hierarchy to ignore, the start velocity and the collision
 * mask, and adds optional effects and a green point light. Update adds gravity, sweeps a sphere
 * along the frame's step and either moves the ball or ends it at the nearest valid hit. Finish
 * reports the impact to the owner, lets the trail effect fade out on its own and destroys the
 * ball. A ball that flies too long ends in place.
 */
using UnityEngine;

#pragma warning disable CS0618

namespace MoreGuns.Weapons.SlimeGun
{
    /// <summary>
    /// The glowing projectile of the Slime Gun. Flies under gravity and, on hitting a surface or an
    /// enemy, reports its impact back to the gun that fired it.
    /// </summary>
    internal class SlimeProjectile : MonoBehaviour
    {
        /// <summary>
        /// The sweep uses this radius, so a hit counts when the ball's surface touches, not its
        /// centre.
        /// </summary>
        private const float Radius = 0.12f;
        private const float MaxLife = 5f;

        private SlimeGunBehaviour _owner;
        private Transform _ignoreRoot;
        private Vector3 _velocity;
        /// <summary>
        /// Seconds since launch, checked against MaxLife and against the 0.15 s grace period for
        /// players.
        /// </summary>
        private float _life;
        private int _mask;
        private GameObject _fx;

        internal static void Launch(SlimeGunBehaviour owner, Vector3 position, Vector3 velocity, Transform ignoreRoot)
        {
            GameObject ball = new GameObject("SlimeProjectile");
            ball.transform.position = position;
            SlimeProjectile projectile = ball.AddComponent<SlimeProjectile>();
            projectile._owner = owner;
            projectile._ignoreRoot = ignoreRoot;
            projectile._velocity = velocity;
            // World geometry and enemies.
            projectile._mask = SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Enemy");

            if (SlimeGunWeapon.ProjectileFx != null)
            {
                // The effect is parented with worldPositionStays false, so it sits at the ball's
                // origin and moves with it.
                projectile._fx = Instantiate(SlimeGunWeapon.ProjectileFx, ball.transform, false);
            }

            Light glow = ball.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = SlimeGunWeapon.Green;
            glow.range = 2.5f;
            glow.intensity = 1.5f;
            glow.shadows = LightShadows.None;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _life += dt;
            if (_life > MaxLife)
            {
                // A timeout still reports an impact at the current spot, with an upward normal and
                // no collider.
                Finish(transform.position, Vector3.up, null);
                return;
            }

            // Gravity is scaled by dt: with 9.81 and dt 0.02, vertical speed drops by about 0.196
            // this frame.
            _velocity += Vector3.down * SlimeGunConfig.ProjectileGravity.Value * dt;
            Vector3 step = _velocity * dt;
            float length = step.magnitude;
            // This also stops step / length below from dividing by zero.
            if (length < 0.0001f)
            {
                return;
            }

            // With the ball barely outside our own collider: give it a moment to be clear.
            RaycastHit[] hits = Physics.SphereCastAll(transform.position, Radius, step / length, length, _mask,
                QueryTriggerInteraction.Ignore);
            // SphereCastAll returns hits in no set order, so the nearest valid one is tracked by
            // hand.
            RaycastHit? first = null;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null)
                {
                    continue;
                }
                if (_ignoreRoot != null && hit.collider.transform.IsChildOf(_ignoreRoot))
                {
                    continue;
                }
                // Players are ignored only for the first 0.15 s.
                if (_life < 0.15f && hit.collider.GetComponentInParent<PlayerAvatar>() != null)
                {
                    continue;
                }
                if (first == null || hit.distance < first.Value.distance)
                {
                    first = hit;
                }
            }

            if (first != null)
            {
                RaycastHit hit = first.Value;
                // A sweep that starts already overlapping reports a zero point, so the end of the
                // step is used instead.
                Vector3 point = hit.point == Vector3.zero ? transform.position + step : hit.point;
                Finish(point, hit.normal, hit.collider);
            }
            else
            {
                transform.position += step;
                if (_fx != null)
                {
                    // The trail effect turns to face the direction of travel.
                    _fx.transform.rotation = Quaternion.LookRotation(_velocity);
                }
            }
        }

        private void Finish(Vector3 point, Vector3 normal, Collider hit)
        {
            if (_owner != null)
            {
                _owner.ReportImpact(point, normal, hit);
            }

            if (_fx != null)
            {
                // The effect is detached so it outlives the ball; its emission stops and it is
                // destroyed 2 s later.
                _fx.transform.SetParent(null, true);
                foreach (ParticleSystem particle in _fx.GetComponentsInChildren<ParticleSystem>())
                {
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                Destroy(_fx, 2f);
            }
            Destroy(gameObject);
        }
    }
}

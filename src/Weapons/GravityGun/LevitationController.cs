/*
 * Keeps a list of levitation effects, at most one per PhysGrabObject, on a lazily created
 * singleton that survives scene loads. Begin maps a player to their tumble ragdoll's object, works
 * out the lift height from config, enemy weight and ceiling, and adds the effect. FixedUpdate
 * walks the list backwards: it holds each effect until its Duration has passed, drops it, and
 * watches the fall until it lands or three seconds pass. Landing calls OnLanded, which deals fall
 * damage only to enemies that lack impact damage of their own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoreGuns.Weapons.GravityGun;

// Master/singleplayer only. Runs on FixedUpdate: holds the object floating
// and after the duration drops it (with an optional slam).
// Gravity is overridden while floating; enemies get an AI stun so
// they don't fight the lift.
internal class LevitationController : MonoBehaviour {
    private static LevitationController _instance;

    /// <summary>
    /// Created on first access and kept across scene loads, so callers need no setup before Begin.
    /// </summary>
    internal static LevitationController Instance {
        get {
            if (_instance == null) {
                GameObject controller = new("GravityGunLevitationController");
                DontDestroyOnLoad(controller);
                _instance = controller.AddComponent<LevitationController>();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Per-target state. StartY is the base of the lift and Timer counts the hold. Once Dropped is
    /// set, FallTimer and MinVelocityY track the fall for the landing test.
    /// </summary>
    private class Effect {
        public PlayerAvatar Player;
        public PhysGrabObject Object;
        public Enemy Enemy;
        public float Duration;
        public float Timer;
        public float StartY;
        public float Height;
        public bool Dropped;
        public float FallTimer;
        public float MinVelocityY;
    }

    private readonly List<Effect> _effects = new();

    internal void Begin(PlayerAvatar player, PhysGrabObject obj, float duration) {
        if (player != null) {
            if (player.tumble == null) {
                return;
            }
            obj = player.tumble.physGrabObject;
        }
        if (obj == null || obj.rb == null) {
            return;
        }

        // Restart if the same object is already floating.
        _effects.RemoveAll(e => e.Object == obj);

        // StartY defaults to the rigidbody's height; for players it is replaced by the avatar
        // position plus 0.5 m.
        Effect effect = new() {
            Player = player,
            Object = obj,
            Duration = duration,
            StartY = obj.rb.position.y
        };

        if (player != null) {
            // Forces the player into tumble and holds it one second longer than the lift, so the
            // ragdoll is still active when the drop starts.
            player.tumble.TumbleRequest(true, false);
            player.tumble.TumbleOverrideTime(duration + 1f);
            effect.StartY = player.transform.position.y + 0.5f;
        } else if (obj.isEnemy) {
            EnemyRigidbody enemyRigidbody = obj.GetComponent<EnemyRigidbody>();
            if (enemyRigidbody != null) {
                effect.Enemy = enemyRigidbody.enemy;
            }
        }

        // Example: a Height of 5 for a VeryHeavy enemy with the 0.6 multiplier becomes 3, and
        // ClampToCeiling may then lower it further.
        float height = GravityGunConfig.Height.Value;
        // Very heavy enemies lift lower.
        if (effect.Enemy != null && effect.Enemy.Type >= Enemy.EnemyType.VeryHeavy) {
            height *= GravityGunConfig.HeavyHeightMultiplier.Value;
        }
        effect.Height = ClampToCeiling(obj, height);

        // The stun lasts 2.5 s past the lift; Hold renews it every step to match the time
        // remaining.
        StunEnemy(effect, duration + 2.5f);
        _effects.Add(effect);
    }

    private static void StunEnemy(Effect effect, float time) {
        if (effect.Enemy != null
            && effect.Enemy.HasStateStunned
            && effect.Enemy.StateStunned != null) {
            effect.Enemy.StateStunned.Set(time);
        }
    }

    // Casts upwards against vision-obstructing layers so the lift stays
    // below the ceiling.
    private static float ClampToCeiling(PhysGrabObject obj, float height) {
        // The ray reaches 1.5 m beyond the wanted height. Hits on the target's own rigidbody or
        // its own colliders are skipped.
        RaycastHit[] hits = Physics.RaycastAll(
            obj.rb.worldCenterOfMass,
            Vector3.up,
            height + 1.5f,
            SemiFunc.LayerMaskGetVisionObstruct(),
            QueryTriggerInteraction.Ignore
        );
        float clamp = height + 1.5f;
        foreach (RaycastHit hit in hits) {
            if (hit.rigidbody == obj.rb) {
                continue;
            }
            if (hit.collider.GetComponentInParent<PhysGrabObject>() == obj) {
                continue;
            }
            if (hit.distance < clamp) {
                clamp = hit.distance;
            }
        }
        // Keeps 1.2 m of headroom below the nearest hit and limits the result to 0.5 m..height.
        // With height 5, a ceiling at 4 m gives 2.8, a ceiling at 1 m gives 0.5, and no hit gives
        // min(6.5 − 1.2, 5) = 5.
        return Mathf.Clamp(clamp - 1.2f, 0.5f, height);
    }

    private void FixedUpdate() {
        if (_effects.Count == 0) {
            return;
        }
        // When this peer is neither master nor singleplayer, pending effects are discarded without
        // being dropped.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) {
            _effects.Clear();
            return;
        }

        float dt = Time.fixedDeltaTime;
        // Iterates backwards so RemoveAt skips no entries. Targets destroyed mid-effect are
        // removed here.
        for (int i = _effects.Count - 1; i >= 0; i--) {
            Effect effect = _effects[i];
            if (effect.Object == null || effect.Object.rb == null) {
                _effects.RemoveAt(i);
                continue;
            }

            Rigidbody rb = effect.Object.rb;
            effect.Timer += dt;

            if (!effect.Dropped) {
                Hold(effect, rb, dt);
                // The drop happens in the same step the timer passes Duration, right after one
                // last Hold.
                if (effect.Timer >= effect.Duration) {
                    Drop(effect, rb);
                }
                continue;
            }

            effect.FallTimer += dt;
            float velocity = rb.velocity.y;
            if (velocity < effect.MinVelocityY) {
                effect.MinVelocityY = velocity;
            }

            // Counts as landed when the fall was faster than 4 m/s downward at some point,
            // vertical speed has since risen above −0.5 m/s, and more than 0.1 s has passed since
            // the drop. A fall that never reaches 4 m/s is removed by the 3 s timeout without
            // calling OnLanded.
            bool landed = effect.MinVelocityY < -4f && velocity > -0.5f && effect.FallTimer > 0.1f;
            if (landed) {
                OnLanded(effect);
            }
            if (landed || effect.FallTimer > 3f) {
                _effects.RemoveAt(i);
            }
        }
    }

    private static void Hold(Effect effect, Rigidbody rb, float dt) {
        // These overrides last 0.2 s and are renewed every physics step, so they run out shortly
        // after Hold stops being called.
        effect.Object.OverrideZeroGravity(0.2f);
        if (effect.Player != null) {
            effect.Player.tumble.DisableCustomGravity(0.2f);
        }
        StunEnemy(effect, effect.Duration - effect.Timer + 2.5f);
        // A kinematic body keeps its gravity override and stun but is not moved.
        if (rb.isKinematic) {
            return;
        }

        // The target rises along a smoothstep over the first 0.8 s and then stays at StartY +
        // Height. The correction is 4 m/s per meter of error, limited to 3 m/s down and 7 m/s up;
        // 2 m below the target gives 8, clamped to 7.
        float ease = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(effect.Timer / 0.8f));
        float targetY = effect.StartY + effect.Height * ease;
        float correctionVelocity = Mathf.Clamp((targetY - rb.position.y) * 4f, -3f, 7f);

        Vector3 velocity = rb.velocity;
        // Horizontal drift is damped toward zero, vertical velocity eases toward the correction,
        // and angular velocity eases toward a fixed slow spin.
        velocity.x = Mathf.Lerp(velocity.x, 0f, dt * 3f);
        velocity.z = Mathf.Lerp(velocity.z, 0f, dt * 3f);
        velocity.y = Mathf.Lerp(velocity.y, correctionVelocity, dt * 8f);
        rb.velocity = velocity;
        rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, new Vector3(0.4f, 1.3f, 0.2f), dt * 2f);
    }

    private static void Drop(Effect effect, Rigidbody rb) {
        effect.Dropped = true;
        // Starting at 0 means only velocities after the drop count toward the landing test.
        effect.MinVelocityY = 0f;

        if (effect.Player != null) {
            // Keeps the player tumbling for another 2.5 s to cover the fall.
            effect.Player.tumble.TumbleOverrideTime(2.5f);
            if (GravityGunConfig.PlayerImpactDamage.Value > 0) {
                // Hurt the player when they hit the ground.
                effect.Player.tumble.ImpactHurtSet(2.5f, GravityGunConfig.PlayerImpactDamage.Value);
            }
        }

        if (!rb.isKinematic) {
            Vector3 velocity = rb.velocity;
            // Only the vertical component is replaced; horizontal velocity is kept.
            velocity.y = -GravityGunConfig.SlamSpeed.Value;
            rb.velocity = velocity;
        }
    }

    /// <summary>
    /// Player landing damage is set up in Drop through ImpactHurtSet, so this only ever hurts
    /// enemies, with damage directed downward.
    /// </summary>
    private static void OnLanded(Effect effect) {
        if (effect.Enemy == null || effect.Enemy.Health == null) {
            return;
        }
        // Enemies with native impact damage take that instead.
        if (effect.Enemy.Health.impactHurt) {
            return;
        }

        int damage = GravityGunConfig.EnemyFallDamage.Value;
        if (damage > 0) {
            effect.Enemy.Health.Hurt(damage, Vector3.down);
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace MoreGuns.Weapons.VoidGun
{
    /// <summary>
    /// Holds the captured enemies for the duration of the capture, then banishes
    /// them through the game's own despawn system, which keeps them away from
    /// the player until they respawn.
    /// </summary>
    internal class VoidController : MonoBehaviour
    {
        /// <summary>
        /// Lazily created singleton that survives scene loads so captures persist across level
        /// changes.
        /// </summary>
        private static VoidController _instance;

        internal static VoidController Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject holder = new GameObject("MoreGunsVoidController");
                    DontDestroyOnLoad(holder);
                    _instance = holder.AddComponent<VoidController>();
                }
                return _instance;
            }
        }

        private class Capture
        {
            public Enemy Enemy;
            public float Duration;
            public float Timer;
            /// <summary>
            /// Height at capture start; the float target is measured from here. It stays 0 when the
            /// enemy has no grab rigidbody.
            /// </summary>
            public float StartY;
        }

        private readonly List<Capture> _captures = new List<Capture>();

        internal bool IsCapturing(Enemy enemy)
        {
            return _captures.Exists(c => c.Enemy == enemy);
        }

        internal void Begin(Enemy enemy, float duration)
        {
            // A second capture of the same enemy is ignored, so timers never stack.
            if (enemy == null || IsCapturing(enemy)) return;

            Capture capture = new Capture { Enemy = enemy, Duration = duration };
            if (enemy.HasRigidbody && enemy.Rigidbody != null && enemy.Rigidbody.physGrabObject != null)
                capture.StartY = enemy.Rigidbody.physGrabObject.rb.position.y;

            // Keep the enemy's AI out of the way while it's swallowed.
            Stun(enemy, duration + 1f);

            _captures.Add(capture);
        }

        private static void Stun(Enemy enemy, float time)
        {
            if (enemy.HasStateStunned && enemy.StateStunned != null)
                enemy.StateStunned.Set(time);
        }

        // Physics lives on FixedUpdate: only the host drives the enemies, the
        // other clients just see the synced result.
        private void FixedUpdate()
        {
            if (_captures.Count == 0) return;

            // On a client the list is dropped, since only the host moves and banishes enemies.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                _captures.Clear();
                return;
            }

            float dt = Time.fixedDeltaTime;

            // Iterates backward so RemoveAt doesn't skip entries.
            for (int i = _captures.Count - 1; i >= 0; i--)
            {
                Capture capture = _captures[i];
                // Enemies that died or despawned elsewhere are dropped without being banished.
                if (capture.Enemy == null || capture.Enemy.EnemyParent == null || !capture.Enemy.EnemyParent.Spawned)
                {
                    _captures.RemoveAt(i);
                    continue;
                }

                capture.Timer += dt;
                // The stun is refreshed every tick so its remaining time always tracks the
                // capture, plus one second.
                Stun(capture.Enemy, capture.Duration - capture.Timer + 1f);
                Hold(capture, dt);

                if (capture.Timer >= capture.Duration)
                {
                    Banish(capture.Enemy);
                    _captures.RemoveAt(i);
                }
            }
        }

        private static void Hold(Capture capture, float dt)
        {
            if (!capture.Enemy.HasRigidbody || capture.Enemy.Rigidbody == null) return;

            PhysGrabObject pgo = capture.Enemy.Rigidbody.physGrabObject;
            if (pgo == null || pgo.rb == null || pgo.rb.isKinematic) return;

            // Gravity is turned off for a short window that each tick renews, so it returns about
            // 0.2s after the hold stops.
            pgo.OverrideZeroGravity(0.2f);

            // Drift up slightly, settle, and spin faster as it closes in on the
            // end - drawn into the orb.
            float t = Mathf.Clamp01(capture.Timer / capture.Duration);
            // Rises up to 0.6 units over the capture; with Duration 1.4 and Timer 0.7, t is 0.5
            // and the target is StartY plus 0.3.
            float targetY = capture.StartY + 0.6f * t;

            Rigidbody body = pgo.rb;
            Vector3 velocity = body.velocity;
            velocity.x = Mathf.Lerp(velocity.x, 0f, dt * 6f);
            velocity.z = Mathf.Lerp(velocity.z, 0f, dt * 6f);
            // Vertical speed is proportional to the height error, capped at ±2 so the enemy never
            // shoots up.
            velocity.y = Mathf.Lerp(velocity.y, Mathf.Clamp((targetY - body.position.y) * 4f, -2f, 2f), dt * 8f);
            body.velocity = velocity;
            // The spin climbs from 2 to 12 rad/s on Y as t goes from 0 to 1.
            body.angularVelocity = Vector3.Lerp(body.angularVelocity, new Vector3(0f, 2f + t * 10f, 0f), dt * 3f);
        }

        private static void Banish(Enemy enemy)
        {
            EnemyParent parent = enemy.EnemyParent;
            if (parent == null || !parent.Spawned) return;

            // The despawn happens before the timer is raised, in case Despawn resets it.
            parent.Despawn();

            // Make sure it doesn't creep back in right after.
            parent.DespawnedTimer = Mathf.Max(parent.DespawnedTimer, VoidGunConfig.ReturnTime.Value);

            Plugin.Log.LogInfo($"Void Gun banished {parent.enemyName} for {parent.DespawnedTimer:0}s.");
        }
    }
}

/*
 * Keeps slimed enemies stunned and held near the spot where they were first struck until their
 * hold time runs out. One component, created when first needed and kept across scene loads, holds
 * a list of stuck records. Begin adds a record or refreshes an existing one. FixedUpdate re-stuns
 * each enemy, springs its rigidbody back toward the saved anchor, and drops the record when time
 * is up or the enemy is gone. Holding runs only on the master client or in singleplayer; anywhere
 * else the list is cleared.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoreGuns.Weapons.SlimeGun;

/// Holds stuck enemies in place.
internal class SlimeController : MonoBehaviour
{
    private static SlimeController _instance;

    internal static SlimeController Instance
    {
        // The holder object is made on first access only, so every later call shares the same
        // list.
        get
        {
            if (_instance == null)
            {
                GameObject holder = new GameObject("MoreGunsSlimeController");
                DontDestroyOnLoad(holder);
                _instance = holder.AddComponent<SlimeController>();
            }
            return _instance;
        }
    }

    internal void Begin(Enemy enemy, float duration)
    {
        if (enemy == null)
        {
            return;
        }

        // An enemy can have at most one record, so a second hit refreshes the old one instead of
        // stacking.
        Stuck existing = _stuck.Find(s => s.Enemy == enemy);
        if (existing != null)
        {
            // Keeps whichever is longer, the time left or the new duration; with Duration 3 and
            // Timer 1, a new hit of 1.5 gives Duration 2 and Timer 0.
            existing.Duration = Mathf.Max(existing.Duration - existing.Timer, duration);
            existing.Timer = 0f;
            return;
        }

        Stuck stuck = new Stuck { Enemy = enemy, Duration = duration };
        Rigidbody body = GetRigidbody(enemy);
        // Without a reachable rigidbody the enemy is still stunned but never pulled back.
        if (body != null)
        {
            stuck.Anchor = body.position;
            stuck.HasAnchor = true;
        }
        Stun(enemy, duration + 0.5f);
        _stuck.Add(stuck);
    }

    private static Rigidbody GetRigidbody(Enemy enemy)
    {
        if (!enemy.HasRigidbody || enemy.Rigidbody == null || enemy.Rigidbody.physGrabObject == null)
        {
            return null;
        }
        return enemy.Rigidbody.physGrabObject.rb;
    }

    private static void Stun(Enemy enemy, float time)
    {
        if (enemy.HasStateStunned && enemy.StateStunned != null)
        {
            enemy.StateStunned.Set(time);
        }
    }

    private class Stuck
    {
        public Enemy Enemy;
        public float Duration;
        public float Timer;
        public Vector3 Anchor;
        public bool HasAnchor;
    }

    private readonly List<Stuck> _stuck = new List<Stuck>();

    private void FixedUpdate()
    {
        if (_stuck.Count == 0)
        {
            return;
        }

        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            // Dropping the records here means a client never writes rigidbody velocities itself.
            _stuck.Clear();
            return;
        }

        float dt = Time.fixedDeltaTime;
        // Walks backwards so RemoveAt does not skip the record that follows.
        for (int i = _stuck.Count - 1; i >= 0; i--)
        {
            Stuck stuck = _stuck[i];
            if (stuck.Enemy == null || stuck.Enemy.EnemyParent == null || !stuck.Enemy.EnemyParent.Spawned)
            {
                _stuck.RemoveAt(i);
                continue;
            }

            stuck.Timer += dt;
            // The stun is renewed every step for the time left plus half a second, so it always
            // outlasts the hold.
            Stun(stuck.Enemy, stuck.Duration - stuck.Timer + 0.5f);

            Rigidbody body = GetRigidbody(stuck.Enemy);
            if (body != null && !body.isKinematic && stuck.HasAnchor)
            {
                // The pull is 6 times the offset, capped at 3: an offset of 0.25 gives 1.5, an
                // offset of 1 gives the cap. Blending by dt times 12 (0.24 at a 0.02 s step) eases
                // toward that velocity rather than snapping to it.
                Vector3 pull = (stuck.Anchor - body.position) * 6f;
                body.velocity = Vector3.Lerp(body.velocity, Vector3.ClampMagnitude(pull, 3f), dt * 12f);
                body.angularVelocity = Vector3.Lerp(body.angularVelocity, Vector3.zero, dt * 8f);
            }

            if (stuck.Timer >= stuck.Duration)
            {
                _stuck.RemoveAt(i);
            }
        }
    }
}

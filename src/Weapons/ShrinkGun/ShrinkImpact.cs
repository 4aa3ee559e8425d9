/*
 * Deals damage when a shrunk enemy's body, thrown by a player, hits something hard enough. Update
 * tracks when the grab object is released and how fast it was moving then, and OnCollisionEnter
 * checks these against the config before hurting the enemy. ShrinkEffect adds this component and
 * fills in its fields.
 */
using UnityEngine;

namespace MoreGuns.Weapons.ShrinkGun;

public class ShrinkImpact : MonoBehaviour
{
    private float _cooldown;
    private float _start;
    private bool _held;
    private float _releaseSpeed;
    private float _lastGrabbed = -10f;

    internal ShrinkEffect Effect;
    internal Enemy Enemy;
    internal PhysGrabObject Grab;

    private void Start()
    {
        _start = Time.time;
    }

    private void Update()
    {
        _cooldown -= Time.deltaTime;
        bool heldNow = Grab != null && Grab.playerGrabbing.Count > 0;

        if (_held && !heldNow)
        {
            _lastGrabbed = Time.time;
            // The release time and speed are what mark a later collision as part of a throw.
            _releaseSpeed = Grab.rb != null ? Grab.rb.velocity.magnitude : 0f;
        }
        _held = heldNow;
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (Effect == null || !Effect.Active || Enemy == null || _cooldown > 0f) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // There are no hits while held or within 1 s of the component being added. A hit also
        // needs a release in the last 2 s at no less than 60% of the minimum speed, and contact
        // with players never counts.
        if (_held || Time.time - _start < 1f) return;
        if (Time.time - _lastGrabbed > 2f) return;
        if (_releaseSpeed < ShrinkGunConfig.ThrowMinSpeed.Value * 0.6f) return;
        if (collision.collider != null && collision.collider.GetComponentInParent<PlayerAvatar>() != null) return;

        float relativeSpeed = collision.relativeVelocity.magnitude;
        float minSpeed = ShrinkGunConfig.ThrowMinSpeed.Value;
        if (relativeSpeed < minSpeed) return;
        if (!Enemy.HasHealth || Enemy.Health == null) return;

        // Example: damage 10, minimum speed 5 and an impact speed of 12 give 10 × 2.4 = 24, and
        // the factor is capped at 3.
        int damage = Mathf.RoundToInt(ShrinkGunConfig.ThrowDamage.Value * Mathf.Clamp(relativeSpeed / minSpeed, 1f, 3f));
        if (damage <= 0) return;

        _cooldown = 0.6f;
        // Clearing the release time lets one throw land at most one hit, and the cooldown blocks a
        // burst of contacts.
        _lastGrabbed = -10f;
        Enemy.Health.Hurt(damage, -collision.relativeVelocity.normalized);
    }
}

/*
 * Shrinks an enemy or a player for a set time and then grows it back, with one ShrinkEffect object
 * per target kept in static maps so that a second hit only restarts the timer. Scale follows a
 * damped spring toward the target size and, once the time runs out, back toward 1. For enemies,
 * LateUpdate scales the rigidbody and pulls each visual branch toward the body pivot, while
 * ShrinkEarly runs first each frame and each physics step and puts those branches back at their
 * raw positions, so other scripts and physics see the unscaled placement. While shrunk, an enemy
 * is easy to grab and its hurt colliders and impact detector are set not to hurt players; Finish
 * puts the saved settings and scales back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoreGuns.Weapons.ShrinkGun;

/// <summary>
/// The late execution order lets LateUpdate apply the scaled pose after other scripts have moved
/// the target; ShrinkEarly uses the opposite order to undo it first.
/// </summary>
[DefaultExecutionOrder(10000)]
public class ShrinkEffect : MonoBehaviour
{
    private float _pitch = 1.6f;
    private float _scale = 1f;
    
    /// <summary>
    /// At most one live effect per enemy parent and per player; entries are removed in Finish.
    /// </summary>
    private static readonly Dictionary<EnemyParent, ShrinkEffect> Enemies = new();
    private static readonly Dictionary<PlayerAvatar, ShrinkEffect> Players = new();

    /// <summary>
    /// Grab objects of shrunk enemies are added in SetupEnemy and removed in Finish; the set is
    /// exposed to the rest of the assembly.
    /// </summary>
    internal static readonly HashSet<PhysGrabObject> LightObjects = new();

    /// <summary>
    /// False only from timer expiry until Finish, and true again if a hit during the grow-back
    /// calls Refresh.
    /// </summary>
    internal bool Active => !_ending;

    /// <summary>
    /// True only while the scale is below 0.95, so an enemy that has nearly grown back counts as
    /// normal before its effect ends.
    /// </summary>
    internal static bool IsShrunk(EnemyParent parent) =>
        parent != null && Enemies.TryGetValue(parent, out var effect) && effect != null && effect._scale < 0.95f;

    internal static Vector3 EnemyCenter(Enemy enemy) =>
        enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;

    /// <summary>
    /// A hit on an enemy that is already shrunk only restarts its timer and kick, and the new scale
    /// is ignored. The scale is clamped to 0.05..1, so a value above 1 never enlarges.
    /// </summary>
    internal static void ApplyEnemy(Enemy enemy, float duration, float scale)
    {
        var parent = enemy.EnemyParent;
        if (parent == null) return;

        if (Enemies.TryGetValue(parent, out var existing) && existing != null)
        {
            existing.Refresh(duration);
            return;
        }

        var effect = Create("ShrinkEffect_" + parent.enemyName);
        effect._enemy = enemy;
        effect._parent = parent;
        effect._targetScale = Mathf.Clamp(scale, 0.05f, 1f);
        effect.SetupEnemy();
        // Registered before Begin so that any later hit finds this effect and refreshes it instead
        // of stacking a second one.
        Enemies[parent] = effect;
        effect.Begin(duration);
    }

    /// <summary>
    /// As with enemies, the scale and pitch of the first hit stay in force and later hits only
    /// refresh the timer.
    /// </summary>
    internal static void ApplyPlayer(PlayerAvatar player, float duration, float scale, float pitch)
    {
        if (Players.TryGetValue(player, out var existing) && existing != null)
        {
            existing.Refresh(duration);
            return;
        }

        var effect = Create("ShrinkEffect_Player");
        effect._player = player;
        effect._targetScale = Mathf.Clamp(scale, 0.05f, 1f);
        effect._pitch = pitch;
        if (player.playerAvatarVisuals != null)
        {
            effect._visuals = player.playerAvatarVisuals.transform;
            // Base scale of the avatar visuals, multiplied by the current scale in every
            // LateUpdate.
            effect._visualsBase = effect._visuals.localScale;
        }
        Players[player] = effect;
        effect.Begin(duration);
    }

    /// <summary>
    /// Each effect lives on a new GameObject of its own with a ShrinkEarly companion, so destroying
    /// that object in Finish removes both.
    /// </summary>
    private static ShrinkEffect Create(string name)
    {
        var go = new GameObject(name);
        var effect = go.AddComponent<ShrinkEffect>();
        go.AddComponent<ShrinkEarly>().Effect = effect;
        return effect;
    }

    private Enemy _enemy;
    private EnemyParent _parent;
    private PlayerAvatar _player;
    private float _targetScale;
    private float _duration;
    private float _timer;
    private float _velocity;
    private bool _ending;

    private Transform _rb;
    private Vector3 _rbBase;
    private float _massBase;
    private Transform _visuals;
    private Vector3 _visualsBase;
    private Vector3 _cameraBase;
    private bool _cameraSet;
    private GameObject _aura;
    private ShrinkImpact _impact;
    private readonly List<VisualRoot> _roots = new();
    /// <summary>
    /// Starts far in the past so that the post-release window in MasterEnemyLogic stays closed
    /// until the enemy is first grabbed.
    /// </summary>
    private float _lastHeld = -10f;

    private EnemyRigidbody _enemyRb;
    private Transform _follow;
    private Vector3 _followRaw;
    private bool _followLowered;
    /// <summary>
    /// Vertical distance from the rigidbody pivot down to its lowest solid collider; used by
    /// LowerFollow.
    /// </summary>
    private float _footHeight;

    private GrabForce _grabForceBase;
    private float _grabTimeNeededBase;
    private float _grabTimeMaxBase;
    private bool _shakeReleaseBase;
    /// <summary>
    /// Zero-strength grab requirement, created once and shared by all shrunk enemies.
    /// </summary>
    private static GrabForce _zeroForce;

    private PhysGrabObject _lightGrab;

    private readonly List<HurtCollider> _hurtColliders = new();
    /// <summary>
    /// Original playerLogic flags, index-matched to _hurtColliders so that Finish can restore each
    /// one.
    /// </summary>
    private readonly List<bool> _hurtPlayerLogic = new();

    private PhysGrabObjectImpactDetector _impactDetector;
    private bool _impactPlayerHurtBase;

    private Sound _shrinkSound;
    private Sound _growSound;

    /// <summary>
    /// A visual branch outside the rigidbody. It holds the branch's unscaled local scale, its world
    /// position before the pull toward the pivot, and whether that pull is in effect right now.
    /// </summary>
    private class VisualRoot
    {
        internal Transform T;
        internal Vector3 BaseScale;
        internal Vector3 Raw;
        internal bool Applied;
    }

    /// <summary>
    /// Only enemies with a rigidbody get body scaling, throw damage and the grab changes, but the
    /// hurt colliders and visual roots are handled for every enemy.
    /// </summary>
    private void SetupEnemy()
    {
        if (_enemy.HasRigidbody && _enemy.Rigidbody != null)
        {
            _rb = _enemy.Rigidbody.transform;
            _rbBase = _rb.localScale;
            var body = _enemy.Rigidbody.GetComponent<Rigidbody>();
            var grab = _enemy.Rigidbody.GetComponent<PhysGrabObject>();
            _massBase = grab != null && grab.massOriginal > 0f ? grab.massOriginal :
                        body != null ? body.mass : 1f;
            _impact = _rb.gameObject.AddComponent<ShrinkImpact>();
            _impact.Effect = this;
            _impact.Enemy = _enemy;
            _impact.Grab = grab;
            _lightGrab = grab;
            if (grab != null) LightObjects.Add(grab);

            _enemyRb = _enemy.Rigidbody;
            _follow = _enemyRb.followTarget;
            // Example: a pivot at y 2.0 and a lowest collider bottom at y 1.2 give a foot height
            // of 0.8. With no enabled solid collider the height stays 0 and LowerFollow does
            // nothing.
            float minFoot = float.MaxValue;
            foreach (var c in _rb.GetComponentsInChildren<Collider>())
            {
                if (c.enabled && !c.isTrigger) minFoot = Mathf.Min(minFoot, c.bounds.min.y);
            }
            _footHeight = minFoot < float.MaxValue ? Mathf.Max(0f, _rb.position.y - minFoot) : 0f;
            if (_zeroForce == null)
            {
                _zeroForce = ScriptableObject.CreateInstance<GrabForce>();
                _zeroForce.amount = 0f;
            }
            _grabForceBase = _enemyRb.grabForceNeeded;
            _grabTimeNeededBase = _enemyRb.grabTimeNeeded;
            _grabTimeMaxBase = _enemyRb.grabTimeMax;
            _shakeReleaseBase = _enemyRb.hasShakeRelease;
            // Makes the enemy grabbable with no force, after 0.05 s, with no time limit and
            // without shake release; Finish writes back the values saved just above.
            _enemyRb.grabForceNeeded = _zeroForce;
            _enemyRb.grabTimeNeeded = 0.05f;
            _enemyRb.grabTimeMax = 9999f;
            _enemyRb.hasShakeRelease = false;
        }

        // Inactive colliders are included too, and each one stops hurting players until Finish.
        foreach (var hurt in _parent.GetComponentsInChildren<HurtCollider>(true))
        {
            _hurtColliders.Add(hurt);
            _hurtPlayerLogic.Add(hurt.playerLogic);
            hurt.playerLogic = false;
        }

        if (_enemy.Rigidbody != null)
        {
            _impactDetector = _enemy.Rigidbody.GetComponent<PhysGrabObjectImpactDetector>();
            if (_impactDetector != null)
            {
                _impactPlayerHurtBase = _impactDetector.playerHurtDisable;
                _impactDetector.playerHurtDisable = true;
            }
        }

        // The scan starts at the enable object when there is one; only its children are collected,
        // never the root itself.
        var root = _parent.EnableObject != null ? _parent.EnableObject.transform : _parent.transform;
        foreach (Transform child in root) Collect(child);
    }

    /// <summary>
    /// The rigidbody subtree is skipped because its localScale is set directly. An ancestor of the
    /// rigidbody is not scaled itself but searched, so that its other branches are still collected.
    /// A branch with no mesh renderer anywhere below it is dropped.
    /// </summary>
    private void Collect(Transform t)
    {
        if (_rb != null && (t == _rb || t.IsChildOf(_rb))) return;
        if (_rb != null && _rb.IsChildOf(t))
        {
            foreach (Transform child in t) Collect(child);
            return;
        }
        if (t.GetComponentInChildren<MeshRenderer>(true) == null &&
            t.GetComponentInChildren<SkinnedMeshRenderer>(true) == null) return;

        _roots.Add(new VisualRoot { T = t, BaseScale = t.localScale });
    }

    /// <summary>
    /// Sounds and the aura are made once per effect, while later hits go straight to Refresh.
    /// </summary>
    private void Begin(float duration)
    {
        float volume = ShrinkGunConfig.SoundVolume.Value;
        _shrinkSound = GameAudio.MakeSound(ShrinkGunWeapon.ShrinkClip, volume, 0.04f);
        _growSound = GameAudio.MakeSound(ShrinkGunWeapon.GrowClip, volume, 0.04f);

        if (ShrinkGunWeapon.AuraFx != null)
        {
            _aura = Instantiate(ShrinkGunWeapon.AuraFx, Center(), Quaternion.identity, transform);
        }

        Refresh(duration);
    }

    private void Refresh(float duration)
    {
        _timer = 0f;
        _duration = duration;
        _ending = false;
        // Subtracting from the spring velocity gives each hit an instant downward kick before the
        // spring takes over.
        _velocity -= 1.5f;

        var center = Center();
        SpawnFx(ShrinkGunWeapon.ShrinkFx, center, 2f);
        _shrinkSound?.Play(center);
    }

    private Vector3 Center()
    {
        if (_enemy != null) return EnemyCenter(_enemy);
        if (_player != null)
        {
            if (_player.tumble != null && _player.tumble.isTumbling && _player.tumble.physGrabObject != null)
                return _player.tumble.physGrabObject.centerPoint;
            // The height grows with scale: at scale 0.5 the center sits 0.55 above the player's
            // position.
            return _player.transform.position + Vector3.up * Mathf.Lerp(0.3f, 0.8f, _scale);
        }
        return transform.position;
    }

    /// <summary>
    /// Uses the rigidbody position when there is one, so the body and its visual branches shrink
    /// around the same point.
    /// </summary>
    private Vector3 Pivot()
    {
        if (_rb != null) return _rb.position;
        return _enemy != null ? EnemyCenter(_enemy) : transform.position;
    }

    private bool TargetValid()
    {
        if (_enemy != null)
            return _parent != null && _parent.Spawned && _enemy.gameObject.activeInHierarchy;
        return _player != null && !_player.isDisabled;
    }

    private void Update()
    {
        // If the target is gone, despawned or disabled, everything is restored at once, without
        // the grow animation.
        if ((_enemy == null && _player == null) || !TargetValid())
        {
            if (_enemy != null)
            {
                Plugin.Log.LogInfo(
                    $"[ShrinkGun] {(_parent != null ? _parent.enemyName : "enemy")} left while shrunk (spawned={_parent != null && _parent.Spawned}, state={_enemy.CurrentState}, stuck={_enemy.StuckCount}, health={(_enemy.HasHealth && _enemy.Health != null ? _enemy.Health.healthCurrent : -1)}).");
            }
            Finish();
            return;
        }

        float dt = Time.deltaTime;
        _timer += dt;

        if (!_ending && _timer >= _duration)
        {
            _ending = true;
            var center = Center();
            SpawnFx(ShrinkGunWeapon.GrowFx, center, 3f);
            _growSound?.Play(center);
            _velocity += 2f;
        }

        float target = _ending ? 1f : _targetScale;
        // A damped spring with stiffness 140 and damping 11. Example: right after the first hit,
        // with scale 1, target 0.4 and velocity -1.5, accel is -67.5, so a 0.02 s frame gives
        // velocity -2.85 and scale 0.943.
        float accel = (target - _scale) * 140f - _velocity * 11f;
        _velocity += accel * dt;
        _scale = Mathf.Clamp(_scale + _velocity * dt, 0.05f, 1.5f);

        // The effect ends only once the grow-back has settled within 0.01 of full size and has
        // nearly stopped moving.
        if (_ending && Mathf.Abs(_scale - 1f) < 0.01f && Mathf.Abs(_velocity) < 0.08f)
        {
            Finish();
            return;
        }

        if (_enemy != null) MasterEnemyLogic(dt);
        if (_player != null) PlayerLogic();
    }

    /// <summary>
    /// Runs only on the host or in single player, and only while shrinking, not during the
    /// grow-back.
    /// </summary>
    private void MasterEnemyLogic(float dt)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _ending) return;

        // These short timers are renewed every frame, so chasing, vision and the spawn timer stay
        // off only while this keeps running.
        _enemy.DisableChase(0.3f);
        _enemy.StuckCount = 0;
        _parent.SpawnedTimerPause(0.5f);

        if (_enemy.CurrentState == EnemyState.Despawn)
        {
            // A despawn is turned back to roaming unless the enemy has health and it has reached
            // 0.
            if (!_enemy.HasHealth || _enemy.Health == null || _enemy.Health.healthCurrent > 0)
            {
                Plugin.Log.LogInfo($"[ShrinkGun] Blocked despawn of shrunk {_parent.enemyName}.");
                _enemy.CurrentState = EnemyState.Roaming;
            }
        }

        if (_enemy.HasVision && _enemy.Vision != null)
            _enemy.Vision.DisableVision(0.3f);

        var grab = _enemy.Rigidbody != null ? _enemy.Rigidbody.physGrabObject : null;
        if (grab != null && _enemyRb != null)
        {
            // Follow position and rotation stay off while the enemy is held and for 1.2 s after
            // release, so the body does not pull itself back while it is carried or thrown.
            if (grab.playerGrabbing.Count > 0) _lastHeld = Time.time;
            if (Time.time - _lastHeld < 1.2f)
            {
                _enemyRb.disableFollowPositionTimer = 0.15f;
                _enemyRb.disableFollowRotationTimer = 0.15f;
            }
        }
    }

    private void PlayerLogic()
    {
        // Share of the planned shrink reached so far, in 0..1. Example: target 0.4 and scale 0.7
        // give 0.3 / 0.6 = 0.5, so with pitch 1.6 the voice is set to 1.3.
        float shrink = Mathf.Clamp01((1f - _scale) / Mathf.Max(0.01f, 1f - _targetScale));

        if (_player.voiceChat != null && shrink > 0.02f)
            _player.voiceChat.OverridePitch(Mathf.Lerp(1f, _pitch, shrink), 0.15f, 0.3f, 0.2f, 0f, 0f);

        if (_player.isLocal && CameraPosition.instance != null)
        {
            // The offset is saved on the first frame only, so later frames measure from the
            // original offset and do not compound.
            if (!_cameraSet)
            {
                _cameraBase = CameraPosition.instance.playerOffset;
                _cameraSet = true;
            }
            CameraPosition.instance.playerOffset =
                _cameraBase + Vector3.down * (ShrinkGunConfig.PlayerCameraDrop.Value * Mathf.Clamp(shrink, 0f, 1.2f));
        }
    }

    /// <summary>
    /// The follow target goes back to its raw place first, and then the body, visual roots and
    /// avatar visuals are scaled for rendering. Raw positions are recorded again each frame before
    /// the pull, because other scripts may have moved the roots since ShrinkEarly restored them.
    /// </summary>
    private void LateUpdate()
    {
        RestoreFollow();

        if (_rb != null) _rb.localScale = _rbBase * _scale;

        if (_roots.Count > 0)
        {
            var pivot = Pivot();
            foreach (var root in _roots)
            {
                if (root.T == null) continue;
                root.Raw = root.T.position;
                // Pulls the branch toward the pivot by the same factor as its scale: at scale 0.5,
                // a branch 2 m from the pivot ends up 1 m away.
                root.T.position = pivot + (root.Raw - pivot) * _scale;
                root.T.localScale = root.BaseScale * _scale;
                root.Applied = true;
            }
        }

        if (_visuals != null) _visuals.localScale = _visualsBase * _scale;
        if (_aura != null) _aura.transform.position = Center();
    }

    /// <summary>
    /// Called by ShrinkEarly before each physics step. It lowers the follow target because the body
    /// shrinks about its pivot, which raises its feet; for example, a foot height of 0.8 at scale
    /// 0.5 lowers it by 0.4. The flag stops the lowering from stacking over several steps in one
    /// frame, and LateUpdate undoes it.
    /// </summary>
    internal void LowerFollow()
    {
        if (_follow == null || _followLowered || _footHeight <= 0f) return;
        _followRaw = _follow.localPosition;
        _follow.position -= Vector3.up * (_footHeight * (1f - Mathf.Min(1f, _scale)));
        _followLowered = true;
    }

    private void RestoreFollow()
    {
        if (_follow == null || !_followLowered) return;
        _follow.localPosition = _followRaw;
        _followLowered = false;
    }

    /// <summary>
    /// Puts each pulled branch back at its raw world position; ShrinkEarly calls it before other
    /// scripts run, and Finish calls it as well.
    /// </summary>
    internal void RestoreRaw()
    {
        foreach (var root in _roots)
        {
            if (!root.Applied || root.T == null) continue;
            root.T.position = root.Raw;
            root.Applied = false;
        }
    }

    /// <summary>
    /// Clearing _enemy and _player before Destroy makes the OnDestroy that follows skip a second
    /// run.
    /// </summary>
    private void Finish()
    {
        RestoreRaw();
        RestoreFollow();

        if (_enemyRb != null)
        {
            _enemyRb.grabForceNeeded = _grabForceBase;
            _enemyRb.grabTimeNeeded = _grabTimeNeededBase;
            _enemyRb.grabTimeMax = _grabTimeMaxBase;
            _enemyRb.hasShakeRelease = _shakeReleaseBase;
            _enemyRb = null;
        }
        _follow = null;
        if (_lightGrab != null)
        {
            LightObjects.Remove(_lightGrab);
            _lightGrab.ResetMass();
            _lightGrab = null;
        }

        for (int i = 0; i < _hurtColliders.Count; i++)
        {
            if (_hurtColliders[i] != null) _hurtColliders[i].playerLogic = _hurtPlayerLogic[i];
        }
        _hurtColliders.Clear();
        _hurtPlayerLogic.Clear();

        if (_impactDetector != null) _impactDetector.playerHurtDisable = _impactPlayerHurtBase;
        _impactDetector = null;

        foreach (var root in _roots)
        {
            if (root.T != null) root.T.localScale = root.BaseScale;
        }
        if (_rb != null) _rb.localScale = _rbBase;
        if (_visuals != null) _visuals.localScale = _visualsBase;

        if (_cameraSet && CameraPosition.instance != null) CameraPosition.instance.playerOffset = _cameraBase;

        if (_impact != null) Destroy(_impact);
        if (_parent != null) Enemies.Remove(_parent);
        if (_player != null) Players.Remove(_player);

        _roots.Clear();
        _rb = null;
        _visuals = null;
        _cameraSet = false;
        _enemy = null;
        _player = null;

        Destroy(gameObject);
    }

    /// <summary>
    /// Covers the object being destroyed before Finish has run, so the saved settings are still
    /// restored.
    /// </summary>
    private void OnDestroy()
    {
        if (_enemy != null || _player != null) Finish();
    }

    /// <summary>
    /// A missing prefab is skipped, and each spawned instance removes itself after life seconds.
    /// </summary>
    private static void SpawnFx(GameObject prefab, Vector3 position, float life)
    {
        if (prefab == null) return;
        var fx = Instantiate(prefab, position, Quaternion.identity);
        Destroy(fx, life);
    }
}

/// <summary>
/// Runs before ordinary scripts in every frame and physics step, so they read the visual branches
/// at their unscaled positions.
/// </summary>
[DefaultExecutionOrder(-10000)]
public class ShrinkEarly : MonoBehaviour
{
    internal ShrinkEffect Effect;

    private void FixedUpdate()
    {
        if (Effect == null) return;
        Effect.RestoreRaw();
        // Lowering happens only before physics steps, while Update only restores positions.
        Effect.LowerFollow();
    }

    private void Update()
    {
        if (Effect != null) Effect.RestoreRaw();
    }
}

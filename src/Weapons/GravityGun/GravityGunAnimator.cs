/*
 * Animates the gun model from its ItemGun state. Each frame, Update compares the gun's state with
 * the cached one, calls OnStateChanged when it differs and resets the time spent in the state,
 * then runs UpdateClaw and UpdateOrb. UpdateClaw eases a spin speed toward a target for each
 * state. While reloading, it lets UpdateRatchet queue fixed-angle steps that play out at up to 360
 * degrees per second. UpdateOrb sets the colour and intensity of a point light that Awake creates
 * under the model's orb anchor. If Awake cannot find the model by name, Update does nothing.
 */
using UnityEngine;

namespace MoreGuns.Weapons.GravityGun;

// Drives the claw from the gun states: a slow idle drift, a fast spin while charging and shooting,
// and a stepping ratchet while reloading. The orb light shows the state as well: flickering while
// charging, bright on the shot, red fading back to purple while reloading, dim red when out of
// ammo, with a flash and a sound when the gun is ready again.
public class GravityGunAnimator : MonoBehaviour
{
    /// <summary>
    /// Red used at the start of a reload and for the whole out-of-ammo state.
    /// </summary>
    private static readonly Color CooldownColor = new(1f, 0.25f, 0.2f);

    /// <summary>
    /// Spin targets in degrees per second that _speed eases toward in UpdateClaw.
    /// </summary>
    private const float IdleSpeed = 45f;
    private const float ChargeSpeed = 1080f;
    private const float ShootSpeed = 1500f;

    /// <summary>
    /// Seconds between ratchet steps; Start also scales the tick sound volume by it, so a volume of
    /// 0.7 plays ticks at 0.245.
    /// </summary>
    private const float TickInterval = 0.35f;
    /// <summary>
    /// Degrees queued per ratchet step, so twelve steps make a full turn.
    /// </summary>
    private const float TickAngle = 30f;

    private ItemGun _gun;
    private Transform _model;
    private Transform _claw;
    private Light _orbLight;
    private Sound _readySound;
    private Sound _tickSound;

    /// <summary>
    /// Last state seen by Update; it starts at the enum's default value, so the first frame with
    /// any other gun state triggers OnStateChanged.
    /// </summary>
    private ItemGun.State _state;
    private float _stateTime;
    /// <summary>
    /// Current claw spin in degrees per second, eased each frame rather than set directly.
    /// </summary>
    private float _speed;
    private float _tickTimer;
    /// <summary>
    /// Ratchet degrees queued but not yet turned.
    /// </summary>
    private float _tickRemaining;
    /// <summary>
    /// Ready-flash strength; it goes from 1 to 0 at 3 per second in UpdateOrb, so it lasts about a
    /// third of a second.
    /// </summary>
    private float _readyFlash;

    private void Awake()
    {
        _gun = GetComponent<ItemGun>();

        // Without the model, Awake stops here and leaves _model null, which disables Update
        // entirely.
        var model = FindDeep(transform, "GravityGunModel");
        if (model == null) return;
        _model = model;
        _claw = FindDeep(model, "Claw");

        var anchor = FindDeep(model, "OrbAnchor");
        if (anchor != null)
        {
            var lightObject = new GameObject("OrbLight");
            // worldPositionStays false places the light at the anchor's local origin.
            lightObject.transform.SetParent(anchor, false);
            _orbLight = lightObject.AddComponent<Light>();
            _orbLight.type = LightType.Point;
            _orbLight.color = GravityGunWeapon.Purple;
            _orbLight.range = 0.6f;
            _orbLight.intensity = 1.5f;
            _orbLight.shadows = LightShadows.None;
        }
    }

    private void Start()
    {
        var volume = GravityGunConfig.SoundVolume.Value;
        _readySound = GameAudio.MakeSound(GravityGunWeapon.ReadyClip, volume * 0.5f, 0.02f);
        _tickSound = GameAudio.MakeSound(GravityGunWeapon.TickClip, volume * TickInterval, 0.1f);
    }

    private void Update()
    {
        if (_gun == null || _model == null) return;

        if (_gun.stateCurrent != _state)
        {
            OnStateChanged(_state, _gun.stateCurrent);
            _state = _gun.stateCurrent;
            _stateTime = 0f;
        }
        // The reset comes before this addition, so the first frame in a new state already counts
        // that frame's time.
        _stateTime += Time.deltaTime;

        UpdateClaw();
        UpdateOrb();
    }

    private void OnStateChanged(ItemGun.State from, ItemGun.State to)
    {
        if (to == ItemGun.State.Reloading)
        {
            // The first ratchet tick comes 0.4 s into the reload, counted only while the claw is
            // slow; any queued step is dropped.
            _tickTimer = 0.4f;
            _tickRemaining = 0f;
        }

        // back to ready after reloading
        if (from == ItemGun.State.Reloading && to == ItemGun.State.Idle)
        {
            _readyFlash = 1f;
            _readySound?.Play(transform, 1f, 1f, 1f, 1f);
        }
    }

    private void UpdateClaw()
    {
        if (_claw == null) return;
        var dt = Time.deltaTime;

        float targetSpeed;
        float responsiveness;
        switch (_state)
        {
            case ItemGun.State.Buildup:
                targetSpeed = ChargeSpeed;
                responsiveness = 4f;
                break;
            case ItemGun.State.Shooting:
                targetSpeed = ShootSpeed;
                responsiveness = 10f;
                break;
            case ItemGun.State.Reloading:
                targetSpeed = 0f;
                responsiveness = 8f;
                UpdateRatchet(dt);
                break;
            case ItemGun.State.OutOfAmmo:
                targetSpeed = 0f;
                responsiveness = 3f;
                break;
            default:
                targetSpeed = IdleSpeed;
                responsiveness = 2f;
                break;
        }

        // The fraction 1 - e^(-r*dt) makes the easing depend on elapsed time rather than frame
        // rate. Example: going from idle at 45 into Buildup with r = 4 and dt = 0.02 gives about
        // 0.077, so the speed rises to about 125 in one frame.
        _speed = Mathf.Lerp(_speed, targetSpeed, 1f - Mathf.Exp(-responsiveness * dt));
        var angle = _speed * dt;

        if (_tickRemaining > 0f)
        {
            // A 30 degree step therefore takes at least 1/12 s to play out.
            var step = Mathf.Min(_tickRemaining, 360f * dt);
            angle += step;
            _tickRemaining -= step;
        }

        // The rotation is around the model's forward axis in world space, so it follows the model
        // however it is held.
        if (angle != 0f) _claw.Rotate(_model.forward, angle, Space.World);
    }

    // Steps the claw once per tick interval with a tick sound, as long as it turns slowly enough.
    private void UpdateRatchet(float dt)
    {
        // Coming from Shooting, the speed decays from up to 1500 at rate 8, so ratchet ticks start
        // only once it drops below 120.
        if (_speed > 120f) return; // still spinning too fast to ratchet
        _tickTimer -= dt;
        if (_tickTimer > 0f) return;

        _tickTimer = TickInterval;
        _tickRemaining += TickAngle;
        _tickSound?.Play(transform, 1f, 1f, 1f, 1f);
    }

    private void UpdateOrb()
    {
        if (_orbLight == null) return;
        _readyFlash = Mathf.Max(0f, _readyFlash - Time.deltaTime * 3f);

        var color = GravityGunWeapon.Purple;
        float intensity;
        switch (_state)
        {
            case ItemGun.State.Buildup:
                // Grows by 6 per second with a ±0.6 flicker at 40 rad/s, so half a second into
                // buildup it sits around 5.
                intensity = 2f + _stateTime * 6f + Mathf.Sin(Time.time * 40f) * 0.6f;
                break;
            case ItemGun.State.Shooting:
                intensity = 6f;
                break;
            case ItemGun.State.Reloading:
                // recharging: red fades back to purple and the pulse speeds up
                var cooldown = Mathf.Max(0.01f, _gun.shootCooldown);
                // charge runs from 0 to 1 over shootCooldown seconds; the 0.01 floor avoids
                // division by zero. Example: with a 2 s cooldown, 1 s in gives charge 0.5, a
                // colour halfway to purple and a base intensity of about 0.68.
                var charge = Mathf.Clamp01(_stateTime / cooldown);
                color = Color.Lerp(CooldownColor, GravityGunWeapon.Purple, charge);
                var pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.Lerp(6f, 22f, charge));
                intensity = Mathf.Lerp(0.15f, 1.2f, charge) * Mathf.Lerp(0.5f, 1f, pulse);
                break;
            case ItemGun.State.OutOfAmmo:
                color = CooldownColor;
                intensity = 0.1f;
                break;
            default:
                intensity = 1.5f + Mathf.Sin(Time.time * 2f) * 0.3f;
                break;
        }

        // brief flash when the gun is ready again
        _orbLight.color = color;
        // The flash adds up to 5 on top of whichever state's intensity applies.
        _orbLight.intensity = intensity + _readyFlash * 5f;
    }

    /// <summary>
    /// Depth-first search that checks the parent itself first and returns the first match, or null
    /// when none is found.
    /// </summary>
    private static Transform FindDeep(Transform parent, string name)
    {
        if (parent.name == name) return parent;
        foreach (Transform child in parent)
        {
            var found = FindDeep(child, name);
            if (found != null) return found;
        }

        return null;
    }
}

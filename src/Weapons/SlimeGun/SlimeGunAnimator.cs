/*
 * Drives the slime gun's visuals each frame from its battery charge and its motion. These are a
 * jar liquid whose height follows the charge, sloshes when the gun moves or fires, and glows; a
 * jar light; bubbles; and a nozzle goo blob that stretches and drips. Awake finds the model parts
 * by name, gives them private copies of the shared materials, and adds the light and drip
 * particles; OnDestroy frees those copies. LateUpdate smooths fill and wobble, feeds them to the
 * liquid material and the bubbles, detects shots by watching the gun state, then runs the goo
 * spring.
 */
using UnityEngine;

namespace MoreGuns.Weapons.SlimeGun;

/// Animates the jar liquid fill and wobble, the jar light and the dripping nozzle goo.
public class SlimeGunAnimator : MonoBehaviour
{
    private const float MaxWobble = 0.9f;
    private const float WobbleSpeed = 1.6f;
    private const float Recovery = 1.4f;

    private ItemGun _gun;
    private ItemBattery _battery;
    private Transform _model;
    private Renderer _liquid;
    private Material _liquidMaterial;
    private Material _jarMaterial;
    private Material _gooMaterial;
    private SlimeJarBubbles _jarBubbles;
    private ParticleSystem _drip;
    private Light _jarLight;
    private Transform _goo;
    private Transform _dropAnchor;
    private Vector3 _gooBaseScale;
    private Vector3 _gooTipLocal;
    private Vector3 _gooTopLocal;
    private float _gooStretch;
    private float _gooVelocity;
    private float _gooTarget;
    private float _dripTimer;
    /// <summary>
    /// Seconds of hanging before the first drip; afterwards each drip picks a new randomized
    /// interval.
    /// </summary>
    private float _nextDrip = 1.2f;
    /// <summary>
    /// Starts full, so a gun with a low battery visibly drains to its level on spawn.
    /// </summary>
    private float _fill = 1f;
    private int _pendingDrops;
    private float _burstTimer;
    private float _wobbleAddX;
    private float _wobbleAddZ;
    private float _pulse;
    private Vector3 _lastPos;
    private Quaternion _lastRot;
    private bool _hasLast;
    private ItemGun.State _state;

    private void Awake()
    {
        _gun = GetComponent<ItemGun>();
        _battery = GetComponent<ItemBattery>();
        _model = WeaponParts.FindDeep(transform, "SlimeGunModel");
        // Without the model nothing else is set up, and LateUpdate then does nothing because
        // _model stays null.
        if (_model == null)
        {
            return;
        }

        Transform liquidTransform = WeaponParts.FindDeep(_model, "Liquid");
        if (liquidTransform != null)
        {
            _liquid = liquidTransform.GetComponent<Renderer>();
            if (_liquid != null && SlimeGunWeapon.LiquidMaterial != null)
            {
                // Each gun gets its own material copy so its per-frame fill and wobble values do
                // not spread to every gun sharing the asset.
                _liquidMaterial = new Material(SlimeGunWeapon.LiquidMaterial);
                _liquid.sharedMaterial = _liquidMaterial;
                _liquid.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _jarBubbles = new SlimeJarBubbles(_liquid, _liquidMaterial, SlimeGunWeapon.BubbleMaterial);
            }
        }

        Transform jarTransform = WeaponParts.FindDeep(_model, "Jar");
        Renderer jarRenderer = jarTransform != null ? jarTransform.GetComponent<Renderer>() : null;
        if (jarRenderer != null && SlimeGunWeapon.GlassMaterial != null)
        {
            jarRenderer.sharedMaterial = _jarMaterial = new Material(SlimeGunWeapon.GlassMaterial);
            jarRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        Transform anchor = WeaponParts.FindDeep(_model, "JarAnchor");
        if (anchor != null)
        {
            GameObject lightHolder = new GameObject("JarLight");
            lightHolder.transform.SetParent(anchor, false);
            _jarLight = lightHolder.AddComponent<Light>();
            _jarLight.type = LightType.Point;
            _jarLight.color = SlimeGunWeapon.Green;
            _jarLight.range = 0.8f;
            _jarLight.intensity = 1f;
            _jarLight.shadows = LightShadows.None;
        }

        _goo = WeaponParts.FindDeep(_model, "NozzleGoo");
        _dropAnchor = WeaponParts.FindDeep(_model, "DropAnchor");
        if (_goo != null)
        {
            _gooBaseScale = _goo.localScale;
            MeshFilter filter = _goo.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                Bounds bounds = filter.sharedMesh.bounds;
                // Tip and top are the bottom and top centres of the mesh bounds in local space,
                // read once; HangFactor and EmitDrop turn them into world points each frame.
                _gooTipLocal = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
                _gooTopLocal = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
            }

            Renderer gooRenderer = _goo.GetComponent<Renderer>();
            if (gooRenderer != null && SlimeGunWeapon.SurfaceMaterial != null)
            {
                gooRenderer.sharedMaterial = _gooMaterial = new Material(SlimeGunWeapon.SurfaceMaterial);
                gooRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        if (SlimeGunWeapon.DripFx != null)
        {
            GameObject drip = Object.Instantiate(SlimeGunWeapon.DripFx);
            drip.transform.SetParent(transform, false);
            _drip = drip.GetComponentInChildren<ParticleSystem>();
        }
    }

    private void OnDestroy()
    {
        // The material copies made in Awake go with the gun, the bubbles' own copy included.
        foreach (Material material in new[] { _liquidMaterial, _jarMaterial, _gooMaterial, _jarBubbles?.Material })
        {
            if (material != null)
            {
                Destroy(material);
            }
        }
    }

    internal void OnShot()
    {
        // Adds up to 0.72 of random slosh on each axis; LateUpdate clamps the total to MaxWobble.
        _wobbleAddX += Random.Range(-1f, 1f) * MaxWobble * 0.8f;
        _wobbleAddZ += Random.Range(-1f, 1f) * MaxWobble * 0.8f;
        _jarBubbles?.Boil(1f);
        _gooVelocity += 6f;
        // Three extra drops are queued and released one by one by UpdateGoo.
        _pendingDrops += 3;
    }

    private void LateUpdate()
    {
        if (_model == null || _liquid == null || _liquidMaterial == null)
        {
            return;
        }

        // The floor keeps the velocity divisions below finite on a zero-length frame.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);

        float target = 1f;
        if (_battery != null && _battery.batteryBars > 0)
        {
            target = Mathf.Clamp01(_battery.batteryLifeInt / (float)_battery.batteryBars);
        }
        // Moves 0.8 of full per second, so a complete drain takes 1.25 s.
        _fill = Mathf.MoveTowards(_fill, target, dt * 0.8f);

        Bounds bounds = _liquid.bounds;
        // Keeps the surface off the very bottom and top of the jar: empty sits at 4 % and full at
        // 96 % of the liquid bounds' height.
        float fillFrac = Mathf.Lerp(0.04f, 0.96f, _fill);
        float fillY = bounds.min.y + bounds.size.y * fillFrac;
        Vector3 center = bounds.center;
        Quaternion modelRot = _model.rotation;

        if (_hasLast)
        {
            // This is last minus current, so it points opposite to the jar's movement, making the
            // liquid lag behind.
            Vector3 vel = (_lastPos - center) / dt;
            Quaternion delta = modelRot * Quaternion.Inverse(_lastRot);
            delta.ToAngleAxis(out float angle, out Vector3 axis);
            // Rotation deltas over half a turn are read as the shorter turn the other way.
            if (angle > 180f)
            {
                angle -= 360f;
            }
            Vector3 angularVel = axis * (angle * Mathf.Deg2Rad / dt);
            // A near-zero rotation can give an undefined axis; NaN would otherwise reach the
            // material.
            if (float.IsNaN(angularVel.x))
            {
                angularVel = Vector3.zero;
            }

            // Slosh decays toward zero at the Recovery rate, then gains a clamped kick from linear
            // and angular motion.
            _wobbleAddX = Mathf.Lerp(_wobbleAddX, 0f, dt * Recovery);
            _wobbleAddZ = Mathf.Lerp(_wobbleAddZ, 0f, dt * Recovery);
            _wobbleAddX += Mathf.Clamp(
                (vel.x + angularVel.z * 0.2f) * MaxWobble * dt * 6f, -MaxWobble, MaxWobble);
            _wobbleAddZ += Mathf.Clamp(
                (vel.z + angularVel.x * 0.2f) * MaxWobble * dt * 6f, -MaxWobble, MaxWobble);
            _wobbleAddX = Mathf.Clamp(_wobbleAddX, -MaxWobble, MaxWobble);
            _wobbleAddZ = Mathf.Clamp(_wobbleAddZ, -MaxWobble, MaxWobble);
        }

        _lastPos = center;
        _lastRot = modelRot;
        _hasLast = true;

        // Advances the phase at WobbleSpeed cycles per second; both axes swing in step, scaled by
        // their own amount.
        _pulse += dt * WobbleSpeed * Mathf.PI * 2f;
        float wobbleX = _wobbleAddX * Mathf.Sin(_pulse);
        float wobbleZ = _wobbleAddZ * Mathf.Sin(_pulse);

        _liquidMaterial.SetFloat("_FillY", fillY);
        _liquidMaterial.SetFloat("_WobbleX", wobbleX);
        _liquidMaterial.SetFloat("_WobbleZ", wobbleZ);
        _liquidMaterial.SetVector("_Center", center);
        _liquidMaterial.SetFloat("_DepthRange", Mathf.Max(0.01f, bounds.size.y));
        // The glow base reuses MaxWobble's 0.9, breathes by ±0.08, and below 20 % fill adds a fast
        // ±0.1 flicker.
        _liquidMaterial.SetFloat("_Glow",
            MaxWobble + Mathf.Sin(Time.time * 2f) * 0.08f + (_fill < 0.2f ? Mathf.Sin(Time.time * 10f) * 0.1f : 0f));

        // Only the change of state counts, so OnShot fires once each time the gun enters Shooting,
        // not every frame it stays there.
        if (_gun != null && _gun.stateCurrent != _state)
        {
            _state = _gun.stateCurrent;
            if (_state == ItemGun.State.Shooting)
            {
                OnShot();
            }
        }

        if (_jarBubbles != null)
        {
            // Combined slosh scaled so that half the maximum total already gives full shake; with
            // both axes at 0.36, 0.72 / 1.8 × 2.5 = 1.
            float shake = Mathf.Clamp01((Mathf.Abs(_wobbleAddX) + Mathf.Abs(_wobbleAddZ)) / (MaxWobble * 2f) * 2.5f);
            _jarBubbles.Tick(dt, _fill, fillY, wobbleX, wobbleZ, center, shake);
        }
        UpdateGoo(dt);
        if (_jarLight != null)
        {
            _jarLight.intensity = Mathf.Lerp(0.2f, 1.2f, _fill);
        }
    }

    private void UpdateGoo(float dt)
    {
        if (_goo == null)
        {
            return;
        }

        // Drips come faster when fuller: every 3.5 s when empty, every 1.3 s when full.
        float dripInterval = Mathf.Lerp(3.5f, 1.3f, _fill);
        float hang = HangFactor();
        // Hang above 0.5 means the goo points within 60 degrees of straight down.
        bool growing = hang > 0.5f && _fill > 0.03f;

        if (growing)
        {
            _dripTimer += dt;
        }
        else
        {
            // When not hanging, the built-up drip time drains at twice the rate it grew.
            _dripTimer = Mathf.Max(0f, _dripTimer - dt * 2f);
        }

        float progress = Mathf.Clamp01(_dripTimer / Mathf.Max(0.1f, _nextDrip));
        // The goo stretches up to 0.55 as the drip nears, scaled down when it hangs at an angle.
        _gooTarget = Mathf.SmoothStep(0f, 0.55f, progress) * Mathf.Clamp01(hang);

        float stiffness = 60f;
        float damping = 7f;
        // A damped spring: a stiffness of 60 pulls the stretch toward its target while a damping
        // of 7 bleeds off speed, so shot kicks overshoot and settle.
        float accel = (_gooTarget - _gooStretch) * stiffness - _gooVelocity * damping;
        _gooVelocity += accel * dt;
        _gooStretch += _gooVelocity * dt;

        if (growing && _dripTimer >= _nextDrip)
        {
            EmitDrop();
            _dripTimer = 0f;
            _nextDrip = dripInterval * Random.Range(0.8f, 1.25f);
            // After a drop the blob springs back up, shown by pulling the stretch down and giving
            // it an upward velocity.
            _gooStretch -= 0.35f;
            _gooVelocity = -2.5f;
        }

        if (_pendingDrops > 0)
        {
            _burstTimer -= dt;
            if (_burstTimer <= 0f)
            {
                // Queued drops are spaced 0.07 s apart. A drop not emitted because the nozzle
                // points up is still used up.
                if (hang > 0.2f)
                {
                    EmitDrop();
                }
                _pendingDrops--;
                _burstTimer = 0.07f;
            }
        }

        float wobble = Mathf.Sin(Time.time * 2.3f) * 0.04f;
        float stretch = Mathf.Max(-0.3f, _gooStretch);
        // Width shrinks with the square root so the volume stays roughly even: a stretch of 0.44
        // gives a height of 1.44 and a width of 0.833, and 1.44 × 0.833² ≈ 1.
        float scaleSquash = 1f / Mathf.Sqrt(1f + Mathf.Max(0f, stretch));
        // The small wobble widens x while narrowing z, giving a slight breathing shape.
        _goo.localScale = new Vector3(
            _gooBaseScale.x * scaleSquash * (1f + wobble),
            _gooBaseScale.y * (1f + stretch),
            _gooBaseScale.z * scaleSquash * (1f - wobble));
    }

    private float HangFactor()
    {
        if (_goo == null)
        {
            return 0f;
        }
        // The result is the cosine between the tip direction and world down: 1 when hanging
        // straight down, -1 when upside down.
        Vector3 axis = _goo.TransformPoint(_gooTipLocal) - _goo.TransformPoint(_gooTopLocal);
        // A collapsed axis, such as a zero scale, has no direction and counts as not hanging.
        if (axis.sqrMagnitude < 1e-8f)
        {
            return 0f;
        }
        return Vector3.Dot(axis.normalized, Vector3.down);
    }

    private void EmitDrop()
    {
        if (_drip == null || _goo == null)
        {
            return;
        }
        // Spawns 1 cm below the tip, falling at 0.15; with applyShapeToPosition off, the particle
        // system's emitter shape does not move it.
        Vector3 at = _goo.TransformPoint(_gooTipLocal) + Vector3.down * 0.01f;
        ParticleSystem.EmitParams emitParams = new ParticleSystem.EmitParams
        {
            position = at,
            velocity = Vector3.down * 0.15f,
            applyShapeToPosition = false
        };
        _drip.Emit(emitParams, 1);
    }
}

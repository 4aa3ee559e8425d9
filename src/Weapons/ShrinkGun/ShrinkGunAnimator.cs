/*
 * Animates the shrink gun's model each frame from battery charge and from the time since the last
 * shot. Awake finds the named model parts, gives the capsule and the core their own material
 * copies, and adds a capsule particle effect and a point light at the anchor. OnShot stamps the
 * shot time and a spin boost, and LateUpdate turns these and a slow colour cycle into core motion,
 * material values, ring pulses and light, all dimmed by the charge.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MoreGuns.Weapons.ShrinkGun;

public class ShrinkGunAnimator : MonoBehaviour
{
    private ItemBattery _battery;
    private Transform _model;
    private Transform _core;
    private Vector3 _coreBase;
    private Material _coreMaterial;
    private Material _glassMaterial;
    /// <summary>
    /// Ring1 to Ring3 with their base scales; a ring that is not found stays null and is skipped.
    /// </summary>
    private readonly Transform[] _rings = new Transform[3];
    private readonly Vector3[] _ringBase = new Vector3[3];
    private Light _light;
    private ParticleSystem[] _capsuleFx;

    /// <summary>
    /// Starts far in the past so that no shot flash or ring pulse plays when the gun spawns.
    /// </summary>
    private float _shotTime = -10f;
    private float _spin;
    private float _spinBoost;
    /// <summary>
    /// Displayed charge, eased toward the battery fraction; it starts full.
    /// </summary>
    private float _charge = 1f;

    private void Awake()
    {
        _battery = GetComponent<ItemBattery>();
        _model = WeaponParts.FindDeep(transform, "ShrinkGunModel");
        // Without the model nothing else is set up, and LateUpdate returns at once.
        if (_model == null) return;

        var capsule = WeaponParts.FindDeep(_model, "Capsule");
        var capsuleRenderer = capsule != null ? capsule.GetComponent<Renderer>() : null;
        if (capsuleRenderer != null && ShrinkGunWeapon.GlassMaterial != null)
        {
            // A copy for this gun alone, so changes made here do not reach the shared material.
            capsuleRenderer.sharedMaterial = _glassMaterial = new Material(ShrinkGunWeapon.GlassMaterial);
            capsuleRenderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        _core = WeaponParts.FindDeep(_model, "Core");
        if (_core != null)
        {
            _coreBase = _core.localPosition;
            var r = _core.GetComponent<Renderer>();
            if (r != null && ShrinkGunWeapon.CoreMaterial != null)
            {
                _coreMaterial = new Material(ShrinkGunWeapon.CoreMaterial);
                r.sharedMaterial = _coreMaterial;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        for (int i = 0; i < 3; i++)
        {
            _rings[i] = WeaponParts.FindDeep(_model, "Ring" + (i + 1));
            if (_rings[i] != null) _ringBase[i] = _rings[i].localScale;
        }

        var anchor = WeaponParts.FindDeep(_model, "CapsuleAnchor");
        if (anchor != null)
        {
            if (ShrinkGunWeapon.CapsuleFx != null)
            {
                var fx = Instantiate(ShrinkGunWeapon.CapsuleFx, anchor, false);
                // Aligns the effect with the model's forward and up axes rather than the anchor's.
                fx.transform.rotation = Quaternion.LookRotation(_model.forward, _model.up);
                _capsuleFx = fx.GetComponentsInChildren<ParticleSystem>();
            }

            var lightGo = new GameObject("CapsuleLight");
            lightGo.transform.SetParent(anchor, false);
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = 0.7f;
            _light.intensity = 1f;
            _light.shadows = LightShadows.None;
        }
    }

    private void OnDestroy()
    {
        // The material copies made in Awake go with the gun.
        if (_glassMaterial != null) Destroy(_glassMaterial);
        if (_coreMaterial != null) Destroy(_coreMaterial);
    }

    internal void OnShot()
    {
        _shotTime = Time.time;
        _spinBoost = 1f;
        if (_capsuleFx == null) return;
        // Emits six particles from each capsule system per shot.
        foreach (var p in _capsuleFx) p.Emit(6);
    }

    private void LateUpdate()
    {
        if (_model == null) return;

        float dt = Time.deltaTime;
        float target = 1f;
        // Example: 2 of 4 bars give a target of 0.5; with no battery or zero bars the target stays
        // 1.
        if (_battery != null && _battery.batteryBars > 0)
            target = Mathf.Clamp01((float)_battery.batteryLifeInt / _battery.batteryBars);

        // Moves at most 1 per second, so dim, the 0.15..1 brightness factor, changes smoothly; at
        // a charge of 0.5, dim is 0.575.
        _charge = Mathf.MoveTowards(_charge, target, dt);
        float dim = Mathf.Lerp(0.15f, 1f, _charge);

        // The spin boost falls from 1 to 0 in about 0.67 s, and shotBlend falls from 1 to 0 in
        // 0.35 s.
        _spinBoost = Mathf.Max(0f, _spinBoost - dt * 1.5f);
        float sinceShot = Time.time - _shotTime;
        float shotBlend = Mathf.Clamp01(1f - sinceShot / 0.35f);

        float mixBase = 0.5f + 0.5f * Mathf.Sin(Time.time * 1.3f);
        // The colour mix cycles between 0 and 1 and is pushed to 1 just after a shot.
        float mix = Mathf.Lerp(mixBase, 1f, shotBlend);

        if (_core != null)
        {
            // Degrees accumulate at 60 per second at rest and up to 960 right after a shot, both
            // times dim.
            _spin += dt * (60f + _spinBoost * 900f) * dim;
            float bob = Mathf.Sin(Time.time * 1.4f) * 0.05f;
            float wobble = Mathf.Sin(Time.time * 2.3f) * 0.008f;
            // The random jitter, up to 0.006, appears only while shotBlend is above 0.
            float kick = shotBlend * 0.006f;
            _core.localPosition = _coreBase + new Vector3(
                Random.Range(-kick, kick),
                wobble + Random.Range(-kick, kick),
                bob);
            _core.localRotation = Quaternion.Euler(_spin * 0.7f, _spin, _spin * 0.4f);
            float s = 1f + shotBlend * 0.35f + Mathf.Sin(Time.time * 3f) * 0.04f;
            _core.localScale = Vector3.one * s;
        }

        if (_coreMaterial != null)
        {
            _coreMaterial.SetFloat("_Mix", mix);
            _coreMaterial.SetFloat("_Intensity", (1.2f + shotBlend * 2.5f) * dim);
        }

        for (int i = 0; i < 3; i++)
        {
            if (_rings[i] == null) continue;
            // Rings fire in turn: Ring3 at the shot, Ring2 0.05 s later and Ring1 0.1 s later,
            // each swelling by up to 30% and back over 0.22 s.
            float t = sinceShot - (2 - i) * 0.05f;
            float pulse = (t >= 0f && t < 0.22f) ? Mathf.Sin(Mathf.PI * t / 0.22f) * 0.3f : 0f;
            _rings[i].localScale = _ringBase[i] * (1f + pulse);
        }

        if (_light != null)
        {
            _light.color = Color.Lerp(ShrinkGunWeapon.Cyan, ShrinkGunWeapon.Pink, mix);
            _light.intensity = (0.9f + Mathf.Sin(Time.time * 2.1f) * 0.15f + shotBlend * 4f) * dim;
        }
    }
}

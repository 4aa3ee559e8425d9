/*
 * Drives the Void Gun's vortex and canister effects each frame from the ItemGun's current state.
 * Awake finds the model, instantiates the vortex and nebula effect prefabs at named anchors,
 * records each effect material's starting tint and adds a canister point light. Update then spots
 * state changes, tracks time in the current state and a fading ready flash, and feeds a cooldown
 * progress value to the vortex and nebula updates. A Reloading to Idle change plays the click and
 * ready sounds and sets the flash. OnDestroy frees the material instances that Awake created.
 */
using System;
using UnityEngine;

namespace MoreGuns.Weapons.VoidGun
{
    /// <summary>
    /// Animates the Void Gun's own effects: the vortex ring on the muzzle and
    /// the nebula in the canister, driven off the gun state.
    /// </summary>
    public class VoidGunAnimator : MonoBehaviour
    {
        /// <summary>
        /// Red accent that the nebula, rim and light fade from toward teal as the cooldown
        /// progresses.
        /// </summary>
        private static readonly Color CooldownColor = new Color(1f, 0.08f, 0.05f);

        private ItemGun _gun;
        private Transform _model;
        private Transform _vortex;
        private Transform _vortexRim;
        private ParticleSystem[] _nebula;
        private Light _canisterLight;
        private Sound _readySound;
        private Sound _clickSound;

        // materials + base colours
        private Material _rimMaterial;
        /// <summary>
        /// Starting tints, restored whenever the gun is not recovering; Color.white stands in when
        /// a material has no _TintColor.
        /// </summary>
        private Color _rimBase;
        private Material[] _nebulaMaterials;
        private Color[] _nebulaBase;

        /// <summary>
        /// Last state seen by Update; it starts at default(ItemGun.State), and the first frame
        /// compares against that.
        /// </summary>
        private ItemGun.State _state;
        private float _stateTime;

        // animation state
        private float _spin;
        private float _vortexScale = 1f;
        /// <summary>
        /// Set to 1 when the gun becomes ready, then falls by 2.5 per second, so it lasts 0.4 s and
        /// boosts the scale, tint and light while it does.
        /// </summary>
        private float _readyFlash;

        private void Awake()
        {
            _gun = GetComponent<ItemGun>();
            _model = FindDeep(transform, "VoidGunModel");
            // Without the model nothing is built, and Update returns early every frame.
            if (_model == null) return;

            Transform vortexAnchor = FindDeep(_model, "VortexAnchor");
            if (vortexAnchor != null && VoidGunWeapon.VortexFx != null)
            {
                // Instantiated with worldPositionStays false, so the effect sits at the anchor's
                // local origin.
                GameObject vortex = Instantiate(VoidGunWeapon.VortexFx, vortexAnchor, false);

                // Align the effect to the model so it points the same way
                // whatever the model orientation is.
                vortex.transform.rotation = Quaternion.LookRotation(_model.forward, _model.up);

                // Either lookup may return null; UpdateVortex checks each one before use.
                _vortex = FindDeep(vortex.transform, "Vortex");
                _vortexRim = FindDeep(vortex.transform, "VortexRim");

                MeshRenderer rimRenderer = _vortexRim != null
                    ? _vortexRim.GetComponentInChildren<MeshRenderer>() : null;
                if (rimRenderer != null)
                {
                    // .material makes a copy for this renderer, which OnDestroy destroys.
                    _rimMaterial = rimRenderer.material;
                    _rimBase = _rimMaterial.HasProperty("_TintColor")
                        ? _rimMaterial.GetColor("_TintColor") : Color.white;
                }
            }

            Transform canister = FindDeep(_model, "CanisterAnchor");
            if (canister != null)
            {
                if (VoidGunWeapon.NebulaFx != null)
                {
                    GameObject nebula = Instantiate(
                        VoidGunWeapon.NebulaFx, canister, false);

                    nebula.transform.rotation = Quaternion.LookRotation(_model.forward, _model.up);

                    // Kept so UpdateNebula can change each system's simulation speed.
                    _nebula = nebula.GetComponentsInChildren<ParticleSystem>();

                    ParticleSystemRenderer[] renderers = nebula.GetComponentsInChildren<ParticleSystemRenderer>();
                    _nebulaMaterials = new Material[renderers.Length];
                    _nebulaBase = new Color[renderers.Length];
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        // Each renderer gets its own material copy, stored with its starting tint
                        // at the same index.
                        _nebulaMaterials[i] = renderers[i].material;
                        _nebulaBase[i] = _nebulaMaterials[i].HasProperty("_TintColor")
                            ? _nebulaMaterials[i].GetColor("_TintColor") : Color.white;
                    }
                }

                // Torch-like light at the canister - turquoise at rest,
                // shifting colour while it recovers.
                GameObject lightObject = new GameObject("CanisterLight");
                // Parented with false, so the light sits at the canister anchor's origin.
                lightObject.transform.SetParent(canister, false);

                _canisterLight = lightObject.AddComponent<Light>();
                _canisterLight.type = LightType.Point;
                _canisterLight.color = VoidGunWeapon.Teal;
                _canisterLight.range = 0.7f;
                _canisterLight.intensity = 1.2f;
                _canisterLight.shadows = LightShadows.None;
            }
        }

        private void Start()
        {
            // Played when the gun is ready again.
            _readySound = GameAudio.MakeSound(VoidGunWeapon.ReadyClip, VoidGunConfig.SoundVolume.Value * 0.35f, 0.02f);

            // Both volumes follow the config, so at the default 0.7 the ready sound plays at 0.245
            // and the click at 0.63.
            _clickSound = GameAudio.MakeSound(VoidGunWeapon.ClickClip, VoidGunConfig.SoundVolume.Value * 0.9f, 0.03f);
        }

        private void OnDestroy()
        {
            // The material copies made in Awake go with the gun.
            if (_rimMaterial != null) Destroy(_rimMaterial);
            if (_nebulaMaterials == null) return;
            foreach (Material material in _nebulaMaterials) Destroy(material);
        }

        private void Update()
        {
            if (_gun == null || _model == null) return;

            // Only a change of state resets the timer, so _stateTime measures how long the gun has
            // stayed in its current state.
            if (_gun.stateCurrent != _state)
            {
                // Cooldown over - little flare so it's obvious it can fire again.
                if (_state == ItemGun.State.Reloading && _gun.stateCurrent == ItemGun.State.Idle)
                {
                    _readyFlash = 1f;
                    _clickSound?.Play(transform);
                    _readySound?.Play(transform);
                }

                _state = _gun.stateCurrent;
                _stateTime = 0f;
            }
            _stateTime += Time.deltaTime;

            _readyFlash = Mathf.Max(0f, _readyFlash - Time.deltaTime * 2.5f);

            float progress = CooldownProgress();
            UpdateVortex(progress);
            UpdateNebula(progress);
        }

        /// <summary>
        /// Returns 1 outside Reloading. While reloading, it is elapsed time divided by
        /// shootCooldown, clamped to 0..1, so 2 s into a 5 s cooldown gives 0.4. The 0.01 floor
        /// avoids dividing by zero.
        /// </summary>
        private float CooldownProgress()
        {
            if (_state != ItemGun.State.Reloading) return 1f;
            return Mathf.Clamp01(_stateTime / Mathf.Max(0.01f, _gun.shootCooldown));
        }

        private void UpdateVortex(float progress)
        {
            float targetSpeed;
            float targetScale;

            switch (_state)
            {
                case ItemGun.State.Buildup:
                    targetSpeed = 900f;
                    targetScale = 1.15f + Mathf.Sin(Time.time * 25f) * 0.05f;
                    break;
                case ItemGun.State.Shooting:
                    targetSpeed = 1400f;
                    targetScale = 1.3f;
                    break;
                case ItemGun.State.Reloading:
                    // At progress 0.4 the target speed is -60 + 180 × 0.4 = 12 degrees per second,
                    // and the scale is 0.15 + 0.85 × 0.16 ≈ 0.29, so the ring grows back slowly at
                    // first.
                    targetSpeed = Mathf.Lerp(-60f, 120f, progress); // spins back up during recovery
                    targetScale = Mathf.Lerp(0.15f, 1f, progress * progress);
                    break;
                case ItemGun.State.OutOfAmmo:
                    targetSpeed = 20f;     // winds down
                    targetScale = 0.25f;
                    break;
                default:
                    targetSpeed = 120f;    // rests in place
                    targetScale = 1f + Mathf.Sin(Time.time * 2f) * 0.03f;
                    break;
            }

            float t = Time.deltaTime;
            // The factor 1 − e^(−k·dt) makes the easing independent of frame rate; at 60 fps it
            // closes about 8% of the gap each frame for spin and 12% for scale.
            _spin = Mathf.Lerp(_spin, targetSpeed, 1f - Mathf.Exp(-5f * t));
            _vortexScale = Mathf.Lerp(_vortexScale, targetScale + _readyFlash * 0.3f, 1f - Mathf.Exp(-8f * t));

            if (_vortex != null)
            {
                // _spin is in degrees per second around the local z axis.
                _vortex.Rotate(0f, 0f, _spin * t, Space.Self);
                _vortex.localScale = Vector3.one * _vortexScale;
            }
            if (_vortexRim != null)
            {
                // The rim turns the opposite way at 60% of the speed and is 5% larger than the
                // vortex.
                _vortexRim.Rotate(0f, 0f, -_spin * 0.6f * t, Space.Self);
                _vortexRim.localScale = Vector3.one * (_vortexScale * 1.05f);
            }
        }

        private void UpdateNebula(float progress)
        {
            // OutOfAmmo counts as recovering, but CooldownProgress returns 1 there, so recovery is
            // 1: the accent is plain teal and the nebula runs at full speed.
            bool recovering = _state == ItemGun.State.Reloading || _state == ItemGun.State.OutOfAmmo;
            float recovery = recovering ? Mathf.SmoothStep(0f, 1f, progress) : 1f;

            Color accent = Color.Lerp(CooldownColor, VoidGunWeapon.Teal, recovery);

            // Nebula runs fast while charging and slow while recovering.
            if (_nebula != null)
            {
                // Buildup runs the nebula at 3×; recovery ramps it from 0.3× to 1× with progress.
                float speed = _state == ItemGun.State.Buildup ? 3f
                    : recovering ? Mathf.Lerp(0.3f, 1f, progress) : 1f;
                foreach (ParticleSystem nebula in _nebula)
                {
                    ParticleSystem.MainModule main = nebula.main;
                    main.simulationSpeed = speed;
                }
            }

            if (_nebulaMaterials != null)
            {
                for (int i = 0; i < _nebulaMaterials.Length; i++)
                {
                    if (_nebulaMaterials[i] == null || !_nebulaMaterials[i].HasProperty("_TintColor")) continue;

                    // Multiplying a Color also scales its alpha, so alpha is set back to 1 after
                    // blending toward white by the flash.
                    Color tint = recovering ? accent * 1.4f : _nebulaBase[i];
                    tint = Color.Lerp(tint, Color.white, _readyFlash * 0.6f);
                    tint.a = 1f;
                    _nebulaMaterials[i].SetColor("_TintColor", tint);
                }
            }

            if (_rimMaterial != null && _rimMaterial.HasProperty("_TintColor"))
            {
                Color tint = recovering ? accent * 0.9f : _rimBase;
                tint = Color.Lerp(tint, Color.white, _readyFlash * 0.7f);
                tint.a = 1f;
                _rimMaterial.SetColor("_TintColor", tint);
            }

            if (_canisterLight == null) return;

            // Ramp up while charging, flare on the shot, pulse while recovering.
            float lightIntensity;
            if (_state == ItemGun.State.Buildup)
            {
                // Grows with time in Buildup, so with the default 0.8 s charge it reaches about
                // 4.7 by the shot.
                lightIntensity = 1.5f + _stateTime * 4f;
            }
            else if (_state == ItemGun.State.Shooting)
            {
                lightIntensity = 5f;
            }
            else if (recovering)
            {
                // Pulse that speeds up toward ready.
                lightIntensity = 2.2f * (0.75f + 0.25f * Mathf.Sin(Time.time * Mathf.Lerp(3f, 14f, progress)));
            }
            else
            {
                // Idle glow sways between 0.95 and 1.45.
                lightIntensity = 1.2f + Mathf.Sin(Time.time * 1.5f) * 0.25f;
            }

            _canisterLight.color = recovering ? accent : VoidGunWeapon.Teal;
            _canisterLight.range = recovering ? 1.1f : 0.7f;
            // A full ready flash adds 5 on top, fading with _readyFlash.
            _canisterLight.intensity = lightIntensity + _readyFlash * 5f;
        }

        /// <summary>
        /// Same depth-first name search as WeaponParts.FindDeep, returning the first match or null.
        /// </summary>
        private static Transform FindDeep(Transform parent, string name)
        {
            if (parent.name == name) return parent;
            foreach (Transform child in parent)
            {
                Transform found = FindDeep(child, name);
                if (found != null) return found;
            }
            return null;
        }
    }
}

/*
 * Shows a capture effect on an enemy for a set time, then a vanish flash. Spawn builds a
 * self-contained object with a light, an optional particle effect and the capture sound.
 * LateUpdate keeps the object on the enemy while the light brightens and turns purple, calls
 * Vanish once when the time runs out, then fades the light and destroys the object four seconds
 * after the vanish.
 */
using UnityEngine;

namespace MoreGuns.Weapons.VoidGun;

/// Capture effect that follows the enemy and flashes when it vanishes.
internal class VoidVisual : MonoBehaviour
{
    private Enemy _enemy;
    private Light _light;
    private GameObject _fx;
    private float _duration;
    private float _timer;
    private bool _vanished;

    internal static void Spawn(Enemy enemy, float duration)
    {
        GameObject holder = new GameObject("VoidCaptureVisual");
        holder.transform.position = VoidGunBehaviour.EnemyCenter(enemy);

        VoidVisual visual = holder.AddComponent<VoidVisual>();
        visual._enemy = enemy;
        visual._duration = duration;

        visual._light = holder.AddComponent<Light>();
        visual._light.type = LightType.Point;
        visual._light.color = VoidGunWeapon.Teal;
        visual._light.range = 4f;
        visual._light.intensity = 0f;
        visual._light.shadows = LightShadows.None;

        if (VoidGunWeapon.CaptureFx != null)
        {
            visual._fx = Object.Instantiate(VoidGunWeapon.CaptureFx, holder.transform, false);
        }

        GameAudio.MakeSound(VoidGunWeapon.CaptureClip, VoidGunConfig.SoundVolume.Value, 0.03f)
            ?.Play(holder.transform);
    }

    private void LateUpdate()
    {
        _timer += Time.deltaTime;

        if (!_vanished)
        {
            // If the enemy is destroyed first, the effect stays where it last was.
            if (_enemy != null)
            {
                transform.position = VoidGunBehaviour.EnemyCenter(_enemy);
            }

            float progress = Mathf.Clamp01(_timer / _duration);
            // Brightens from 0.5 to 4 over the duration while flickering between 60 % and 100 %.
            _light.intensity = Mathf.Lerp(0.5f, 4f, progress) * (0.8f + Mathf.Sin(_timer * 30f) * 0.2f);
            _light.color = Color.Lerp(VoidGunWeapon.Teal, new Color(0.35f, 0.1f, 0.6f), progress);

            // _vanished flips inside Vanish, so it runs only once.
            if (_timer >= _duration)
            {
                Vanish();
            }
            return;
        }

        // The flash fades over 0.6 s from an intensity of 10, falling off with the square: 0.3 s
        // in, fade is 0.5 and the intensity is 2.5.
        float fade = Mathf.Clamp01(1f - (_timer - _duration) / 0.6f);
        _light.intensity = 10f * fade * fade;

        // The four seconds let the stopped particles finish before the object goes.
        if (_timer >= _duration + 4f)
        {
            Destroy(gameObject);
        }
    }

    private void Vanish()
    {
        _vanished = true;
        if (_fx != null)
        {
            foreach (ParticleSystem particles in _fx.GetComponentsInChildren<ParticleSystem>())
            {
                // StopEmitting lets particles already alive finish instead of clearing them.
                particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        // Collapse flash at the position where the enemy disappears.
        if (VoidGunWeapon.VanishFx != null)
        {
            GameObject flash = Object.Instantiate(VoidGunWeapon.VanishFx, transform.position, Quaternion.identity);
            // The flash is not parented to this object, so it gets its own five-second lifetime.
            Object.Destroy(flash, 5f);
        }

        GameAudio.MakeSound(VoidGunWeapon.VanishClip, VoidGunConfig.SoundVolume.Value, 0.04f)
            ?.Play(transform.position);
    }
}

/*
 * Keeps one glowing, bubbling effect on each slimed enemy. Spawn extends an active effect on the
 * same enemy, or builds a new object with a light, optional particles and a silent looping sound.
 * LateUpdate moves the effect to the enemy's centre, fades the loop in and pulses the light. It
 * calls Release when the time runs out, the enemy is gone or its parent is no longer spawned.
 * After release, sound and light fade for 2.5 s before the object is destroyed.
 */
using UnityEngine;

namespace MoreGuns.Weapons.SlimeGun
{
    /// <summary>
    /// A green glow and bubbling loop that follows an enemy held by the slime, and bursts when it lets go.
    /// </summary>
    internal class SlimeStuckVisual : MonoBehaviour
    {
        private Enemy _enemy;
        private float _duration;
        private float _timer;
        private Light _light;
        private AudioSource _loop;
        private GameObject _fx;
        private bool _released;

        internal static void Spawn(Enemy enemy, float duration)
        {
            // One already playing on this enemy is extended, rather than doubled up.
            foreach (SlimeStuckVisual existing in FindObjectsOfType<SlimeStuckVisual>())
            {
                if (existing._enemy == enemy && !existing._released)
                {
                    // The new duration counts from now: with the timer at 1.5 and a duration of 3,
                    // it becomes 4.5 and ends 3 s later.
                    existing._duration = existing._timer + duration;
                    return;
                }
            }

            GameObject go = new GameObject("SlimeStuckVisual");
            SlimeStuckVisual visual = go.AddComponent<SlimeStuckVisual>();
            visual._enemy = enemy;
            visual._duration = duration;
            // The effect is placed at once, so it doesn't show at the world origin for one frame.
            visual.Follow();

            visual._light = go.AddComponent<Light>();
            visual._light.type = LightType.Point;
            visual._light.color = SlimeGunWeapon.Green;
            visual._light.range = 2.5f;
            visual._light.intensity = 0.8f;
            visual._light.shadows = LightShadows.None;

            if (SlimeGunWeapon.StuckFx != null)
            {
                visual._fx = Instantiate(SlimeGunWeapon.StuckFx, go.transform, false);
            }

            // The loop starts at volume 0 and LateUpdate fades it in.
            visual._loop = GameAudio.CreateLoopSource(go, SlimeGunWeapon.BubbleLoopClip, 0f);
        }

        private void Follow()
        {
            if (_enemy == null)
            {
                return;
            }
            // If there is no centre transform, the enemy's root is used.
            Transform center = _enemy.CenterTransform != null ? _enemy.CenterTransform : _enemy.transform;
            transform.position = center.position;
        }

        private void LateUpdate()
        {
            _timer += Time.deltaTime;
            if (!_released)
            {
                Follow();
                if (_loop != null)
                {
                    // The volume rises by 2 per second toward half the configured volume; with a
                    // setting of 1 it reaches 0.5 in 0.25 s.
                    _loop.volume = Mathf.MoveTowards(_loop.volume, SlimeGunConfig.SoundVolume.Value * 0.5f,
                        Time.deltaTime * 2f);
                }
                // The light pulses between 0.6 and 1.0, with a period of about 2.1 s.
                _light.intensity = 0.8f + Mathf.Sin(_timer * 3f) * 0.2f;

                if (_timer >= _duration || _enemy == null ||
                    (_enemy.EnemyParent != null && !_enemy.EnemyParent.Spawned))
                {
                    Release();
                }
                return;
            }

            // Released: sound and light fade out before the object goes.
            if (_loop != null)
            {
                _loop.volume = Mathf.MoveTowards(_loop.volume, 0f, Time.deltaTime * 3f);
            }
            _light.intensity = Mathf.MoveTowards(_light.intensity, 0f, Time.deltaTime * 3f);
            if (_timer >= _duration + 2.5f)
            {
                Destroy(gameObject);
            }
        }

        private void Release()
        {
            _released = true;
            // The duration is set to the release time, so the 2.5 s fade counts from release, even
            // when release comes early.
            _duration = _timer;
            if (_fx != null)
            {
                foreach (ParticleSystem particle in _fx.GetComponentsInChildren<ParticleSystem>())
                {
                    // StopEmitting lets the particles already alive finish instead of vanishing.
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
            if (SlimeGunWeapon.SplatFx != null)
            {
                // The burst points upward and is destroyed after 4 s.
                GameObject burst = Instantiate(SlimeGunWeapon.SplatFx, transform.position, Quaternion.LookRotation(Vector3.up));
                Destroy(burst, 4f);
            }
            GameAudio.MakeSound(SlimeGunWeapon.ReleaseClip, SlimeGunConfig.SoundVolume.Value, 0.08f)?.Play(transform.position);
        }
    }
}

/*
 * Shows a purple point light, an optional particle effect and a looping sound that follow a
 * levitating player or object for a set duration. Spawn builds the GameObject and its parts and
 * places it once with Follow. LateUpdate then advances the timer each frame, keeps following until
 * the ending starts, and sets the volume, pitch and light intensity from that timer. Ending stops
 * particle emission and destroys the object 1.5 seconds after the duration.
 */
using UnityEngine;

namespace MoreGuns.Weapons.GravityGun;

class LevitationVisual : MonoBehaviour
{
    PlayerAvatar   _player;
    PhysGrabObject _object;
    Light          _light;
    float          _duration;
    float          _timer;
    AudioSource    _loop;
    GameObject     _fx;
    bool           _ending;

    internal static void Spawn(PlayerAvatar player, PhysGrabObject obj, float duration)
    {
        var go = new GameObject("GravityLevitationVisual");
        var vis = go.AddComponent<LevitationVisual>();
        vis._player   = player;
        vis._object   = obj;
        vis._duration = duration;

        vis._light = go.AddComponent<Light>();
        vis._light.type      = LightType.Point;
        vis._light.color     = GravityGunWeapon.Purple;
        vis._light.range     = 3f;
        vis._light.intensity = 0f;
        vis._light.shadows   = LightShadows.None;

        if (GravityGunWeapon.LevitationFx != null)
            vis._fx = Object.Instantiate(GravityGunWeapon.LevitationFx, go.transform, false);

        vis._loop = GameAudio.CreateLoopSource(go, GravityGunWeapon.LevitateLoopClip, 0f);

        vis.Follow();
    }

    void LateUpdate()
    {
        _timer += Time.deltaTime;

        // Ending early needs both targets gone, so the effect keeps following whichever one is
        // left.
        if (!_ending && (_timer >= _duration || (_player == null && _object == null)))
        {
            _ending = true;
            // An early end moves the fade-out and the destroy up to now.
            _duration = Mathf.Min(_duration, _timer);
            if (_fx != null)
                foreach (var ps in _fx.GetComponentsInChildren<ParticleSystem>())
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        // The 1.5 s tail lets emitted particles finish and the sound fade at 1.5 per second.
        if (_timer >= _duration + 1.5f)
        {
            Destroy(gameObject);
            return;
        }

        if (!_ending) Follow();

        if (_loop != null)
        {
            float targetVol = _ending ? 0f : GravityGunConfig.SoundVolume.Value * 0.6f;
            _loop.volume = Mathf.MoveTowards(_loop.volume, targetVol, Time.deltaTime * (_ending ? 1.5f : 3f));
            _loop.pitch  = 1f + Mathf.Sin(_timer * 2f) * 0.05f;
        }

        float fadeIn  = Mathf.Clamp01(_timer / 0.3f);
        // This stays 1 until the duration, then falls to 0 over 0.4 s; a duration of 5 with the
        // timer at 5.2 gives 0.5.
        float fadeOut = Mathf.Clamp01((_duration + 0.4f - _timer) / 0.4f);
        float pulse   = 1f + Mathf.Sin(_timer * 8f) * 0.25f;
        _light.intensity = 3f * fadeIn * fadeOut * pulse;
    }

    void Follow()
    {
        if (_player != null)
        {
            var tumble = _player.tumble;
            // A tumbling player is tracked by the center of mass of the tumble body rather than
            // the avatar's transform.
            if (tumble != null && tumble.isTumbling &&
                tumble.physGrabObject != null && tumble.physGrabObject.rb != null)
            {
                transform.position = tumble.physGrabObject.rb.worldCenterOfMass;
                return;
            }
            transform.position = _player.transform.position + Vector3.up * 0.9f;
            return;
        }

        // The object is followed only when no player is set.
        if (_object != null)
            transform.position = _object.rb != null ? _object.rb.worldCenterOfMass : _object.transform.position;
    }
}

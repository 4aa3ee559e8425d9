// Stand-in for the Unity engine (not the real engine): audio clips and sources, mixer groups, UnityEvent, InputAction.
using System;

namespace UnityEngine
{
    public class AudioClip : Object { }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Host-side: true once played with a clip.
        [field: NonSerialized] public bool isPlaying { get; private set; }
        public void Play() => isPlaying = clip is not null;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent { }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        object _value;
        public TValue ReadValue<TValue>() where TValue : struct => _value is TValue v ? v : default;
        // Host-side: the value ReadValue returns.
        public void SetValue(object value) => _value = value;
    }
}

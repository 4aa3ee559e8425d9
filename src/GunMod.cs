/*
 * Binds the plugin's config, loads an optional asset bundle and applies every Harmony patch in the
 * assembly. The patches hand the StatsManager to WeaponRegistry once its item folder load
 * finishes, forward each fired bullet to the weapon behaviour on the gun, and run two debug key
 * handlers after each PlayerController Update. Shared helpers build game Sound objects and looping
 * 3D audio sources, and load bundle assets, returning null when there is no bundle. Config is
 * bound before PatchAll, so the patches never read an unbound static entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MoreGuns.Weapons.GravityGun;
using MoreGuns.Weapons.ShrinkGun;
using MoreGuns.Weapons.SlimeGun;
using MoreGuns.Weapons.VoidGun;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.InputSystem;

// Publicises the game assembly so patches can call its non-public members.
[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The runtime recognises this attribute by its full name, so declaring it in this namespace is
    /// enough; AllowMultiple lets the assembly list more than one target.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) => AssemblyName = assemblyName;
        public string AssemblyName { get; }
    }
}

namespace MoreGuns
{
    /// <summary>
    /// The BepInDependency makes REPOLib a hard dependency that loads before this plugin.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("REPOLib")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "SyraNo.MoreGuns";
        public const string Name = "MoreGuns";
        public const string Version = "1.0.0";

        /// <summary>
        /// These statics are set in Awake and read by the patches and helpers below. Bundle stays
        /// null when the file is missing or fails to load, and ModAssets.Load treats that as no
        /// asset at all.
        /// </summary>
        internal static ManualLogSource Log;
        internal static AssetBundle Bundle;
        internal static ConfigEntry<bool> DebugSpawnEnabled;
        internal static ConfigEntry<KeyCode> DebugSpawnKey;
        internal static ConfigEntry<bool> InspectEnabled;
        internal static ConfigEntry<KeyCode> InspectKey;

        private void Awake()
        {
            Log = Logger;

            // Both debug switches default to false, so the inspect and spawn patches return at
            // once unless a user turns them on.
            DebugSpawnEnabled = Config.Bind("Debug", "SpawnKeyEnabled", false,
                "Host only: spawns a MoreGuns weapon in front of you when pressing the key in a level. Each press cycles to the next weapon.");
            DebugSpawnKey = Config.Bind("Debug", "SpawnKey", KeyCode.F8,
                "Key used to spawn weapons.");
            InspectEnabled = Config.Bind("Debug", "InspectKeyEnabled", false,
                "Hold the key while holding a MoreGuns weapon to inspect it up close (mouse rotates, scroll zooms).");
            InspectKey = Config.Bind("Debug", "InspectKey", KeyCode.F9,
                "Key held to inspect the held weapon.");
            GravityGunConfig.Bind(Config);
            VoidGunConfig.Bind(Config);
            SlimeGunConfig.Bind(Config);
            ShrinkGunConfig.Bind(Config);

            // LoadBundle only warns on failure, so patching and registration still go ahead with
            // Bundle left null.
            LoadBundle();
            new Harmony(Guid).PatchAll();
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        private void LoadBundle()
        {
            // Info.Location is the plugin DLL's path, so the bundle file named moreguns is
            // expected next to it; if the directory comes back null, the path is just the bare
            // file name.
            var location = System.IO.Path.GetDirectoryName(Info.Location) ?? string.Empty;
            var path = System.IO.Path.Combine(location, "moreguns");
            if (!File.Exists(path))
            {
                Log.LogWarning("No asset bundle found at " + path + ", using placeholder visuals.");
                return;
            }

            Bundle = AssetBundle.LoadFromFile(path);
            if (Bundle == null)
            {
                Log.LogWarning("Failed to load asset bundle.");
                return;
            }
            // Every asset name in the bundle is logged, which shows the exact names that
            // ModAssets.Load must be given.
            Log.LogInfo("Asset bundle loaded: " + string.Join(", ", Bundle.GetAllAssetNames()));
        }
    }

    internal static class GameAudio
    {
        /// <summary>
        /// Returns null for a null clip, so callers must handle a missing sound. The Sound holds
        /// the one clip, fully 3D, with a fixed 0.05 volume variation and a pitch variation that
        /// defaults to 0.05.
        /// </summary>
        internal static Sound MakeSound(AudioClip clip, float volume, float pitchRandom = 0.05f)
        {
            if (clip == null)
            {
                return null;
            }
            var sound = new Sound();
            sound.Sounds = new[] { clip };
            sound.Type = AudioManager.AudioType.Normal;
            sound.Volume = volume;
            sound.VolumeRandom = 0.05f;
            sound.Pitch = 1f;
            sound.PitchRandom = pitchRandom;
            sound.SpatialBlend = 1f;
            return sound;
        }

        /// <summary>
        /// Borrows the output mixer group of the AudioManager's default source, so added sources go
        /// through the same group as the game's default audio; it is null when that manager or its
        /// source is absent.
        /// </summary>
        internal static AudioMixerGroup DefaultMixerGroup
        {
            get
            {
                if (AudioManager.instance == null || AudioManager.instance.AudioDefault == null)
                {
                    return null;
                }
                var source = AudioManager.instance.AudioDefault.GetComponent<AudioSource>();
                return source != null ? source.outputAudioMixerGroup : null;
            }
        }

        /// <summary>
        /// Adds a new AudioSource to host on each call and starts it playing at volume 0, so the
        /// caller raises the volume to make it heard. The volume argument is not applied here.
        /// Linear rolloff between 2 and 25 units makes it silent beyond 25.
        /// </summary>
        internal static AudioSource CreateLoopSource(GameObject host, AudioClip clip, float volume)
        {
            if (clip == null)
            {
                return null;
            }
            var source = host.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.volume = 0f;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2f;
            source.maxDistance = 25f;
            source.dopplerLevel = 0f;
            source.outputAudioMixerGroup = DefaultMixerGroup;
            source.Play();
            return source;
        }
    }

    internal static class ModAssets
    {
        /// <summary>
        /// Returns null when no bundle is loaded or the name is absent; the absent case is logged
        /// only at debug level.
        /// </summary>
        internal static T Load<T>(string name) where T : UnityEngine.Object
        {
            if (Plugin.Bundle == null)
            {
                return null;
            }
            T asset = Plugin.Bundle.LoadAsset<T>(name);
            if (asset == null)
            {
                Plugin.Log.LogDebug("Asset not in bundle: " + name);
            }
            return asset;
        }
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.LoadItemsFromFolder))]
    internal static class StatsManagerLoadItemsPatch
    {
        /// <summary>
        /// Runs after each LoadItemsFromFolder call and passes that same StatsManager to the
        /// registry.
        /// </summary>
        private static void Postfix(StatsManager __instance)
        {
            WeaponRegistry.RegisterAll(__instance);
        }
    }

    // Hands each fired bullet to whichever MoreGuns behaviour sits on the gun.
    [HarmonyPatch(typeof(ItemGun), "ShootBulletRPC")]
    internal static class ItemGunShootBulletPatch
    {
        /// <summary>
        /// A null muzzle stops every behaviour from being notified. Each of the four components is
        /// checked on its own, so a gun carrying several would call each one with the muzzle
        /// position taken after the shot.
        /// </summary>
        private static void Postfix(ItemGun __instance, Vector3 _endPosition, bool _hit, int _shooterID)
        {
            if (__instance.gunMuzzle == null)
            {
                return;
            }
            var gravity = __instance.GetComponent<GravityGunBehaviour>();
            if (gravity != null)
            {
                gravity.OnBulletFired(__instance.gunMuzzle.position, _endPosition, _hit, _shooterID);
            }
            var voidGun = __instance.GetComponent<VoidGunBehaviour>();
            if (voidGun != null)
            {
                voidGun.OnBulletFired(__instance.gunMuzzle.position, _endPosition);
            }
            var slime = __instance.GetComponent<SlimeGunBehaviour>();
            if (slime != null)
            {
                slime.OnBulletFired(__instance.gunMuzzle);
            }
            var shrink = __instance.GetComponent<ShrinkGunBehaviour>();
            if (shrink != null)
            {
                shrink.OnBulletFired(__instance.gunMuzzle.position, _endPosition, _shooterID);
            }
        }
    }

    // Shows a held weapon up close while a key is held: mouse rotates, scroll zooms. A bare rotation would
    // just be the camera — the gun does not follow it — so the model is moved onto a pivot at the view's centre.
    [HarmonyPatch(typeof(PlayerController), "Update")]
    internal static class GunInspector
    {
        /// <summary>
        /// Static state shared across frames, so only one weapon is inspected at a time; the
        /// _original fields record the model's local pose so Stop can restore it.
        /// </summary>
        private static Transform _model;
        private static Transform _gunRoot;
        private static Transform _originalParent;
        private static Vector3 _originalLocalPos;
        private static Quaternion _originalLocalRot;
        private static Vector3 _originalLocalScale;
        private static GameObject _anchor;
        private static Transform _pivot;
        private static Light _light;
        /// <summary>
        /// _distance is the zoom target; the anchor's local z eases toward it in Tick, while the
        /// min and max bounds come from the model's size.
        /// </summary>
        private static float _distance;
        private static float _minDistance;
        private static float _maxDistance;
        private static float _yaw;
        private static float _pitch;

        private static void Postfix()
        {
            // The gun was destroyed while its model sat on the pivot, so the orphaned model goes too.
            if (_model != null && _gunRoot == null)
            {
                UnityEngine.Object.Destroy(_model.gameObject);
                Cleanup();
                return;
            }

            // Because of short-circuiting, CanInspect runs only while the feature is on and the
            // key is held.
            bool wanted = Plugin.InspectEnabled.Value && Input.GetKey(Plugin.InspectKey.Value) && CanInspect();
            if (!wanted)
            {
                // Either leftover counts as an active session, so releasing the key or losing the
                // view restores the model and tears everything down.
                if (_model != null || _anchor != null)
                {
                    Stop();
                }
                return;
            }

            // TryStart runs only when no model is on the pivot; if it fails, the next frame tries
            // again while the key stays held.
            if (_model == null && !TryStart())
            {
                return;
            }
            Tick();
        }

        /// <summary>
        /// Inspection is refused in menu levels, while chat is open, or when there is no main
        /// camera, which both TryStart and Tick rely on.
        /// </summary>
        private static bool CanInspect()
        {
            if (SemiFunc.MenuLevel())
            {
                return false;
            }
            if (ChatManager.instance != null && ChatManager.instance.chatActive)
            {
                return false;
            }
            return Camera.main != null;
        }

        /// <summary>
        /// Nothing is changed until a gun is grabbed and a model child is found, so a failed
        /// attempt leaves no state behind.
        /// </summary>
        private static bool TryStart()
        {
            var grabber = PhysGrabber.instance;
            if (grabber == null || !grabber.grabbed || grabber.grabbedPhysGrabObject == null)
            {
                return false;
            }

            var gunObject = grabber.grabbedPhysGrabObject.transform;
            var model = FindModel(gunObject);
            if (model == null)
            {
                return false;
            }

            var cam = Camera.main;
            _gunRoot = gunObject;
            _model = model;
            _originalParent = model.parent;
            _originalLocalPos = model.localPosition;
            _originalLocalRot = model.localRotation;
            _originalLocalScale = model.localScale;

            var bounds = WorldBounds(model);
            // The radius is the largest side of the renderer bounds, at least 0.05. For a model
            // 0.8 long, the start distance is 1.2, the minimum 0.48 and the maximum 3.2.
            float radius = Mathf.Max(0.05f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
            _distance = radius * 1.5f;
            _minDistance = radius * 0.6f;
            _maxDistance = radius * 4f;

            // Anchor is a child of the camera so it follows head movement; the pivot carries only rotation,
            // and the model is re-parented onto it, so the gun turns about the middle of the screen.
            _anchor = new GameObject("MoreGunsInspectAnchor");
            // With worldPositionStays false, the anchor sits _distance straight ahead along the
            // camera's local z.
            _anchor.transform.SetParent(cam.transform, false);
            _anchor.transform.localPosition = new Vector3(0f, 0f, _distance);

            _pivot = new GameObject("Pivot").transform;
            _pivot.SetParent(_anchor.transform, false);

            // The world pose is kept at the moment of reparenting, but rotation and position are
            // overwritten just after.
            model.SetParent(_pivot, true);
            // Some models ship with a baked local rotation, so it is reset rather than offset.
            model.localRotation = Quaternion.Euler(0f, 90f, 0f);
            model.localPosition = Vector3.zero;
            // Bounds are measured after the rotation, because the box changes with it. The shift
            // puts the visual centre on the pivot rather than the transform origin.
            model.position += _pivot.position - WorldBounds(model).center;
            _yaw = 0f;
            _pitch = 0f;

            // A pinpoint light travelling with the weapon — otherwise it only shows whatever the level lights.
            var lightObject = new GameObject("InspectLight");
            // The light is placed 0.3 right and 0.4 up from the camera, then moved under the
            // anchor in world space, so it keeps following the anchor as zoom changes. Its range
            // scales with the model's size.
            lightObject.transform.SetParent(cam.transform, false);
            lightObject.transform.localPosition = new Vector3(0.3f, 0.4f, 0f);
            lightObject.transform.SetParent(_anchor.transform, true);
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = radius * 6f;
            _light.intensity = 2.5f;
            _light.shadows = LightShadows.None;
            return true;
        }

        private const float RotateSpeed = 1f;

        private static void Tick()
        {
            if (InputManager.instance != null)
            {
                // Keeps the picked-up gun from swinging around with the player's own aim.
                InputManager.instance.DisableAiming(0.15f);
            }

            Vector2 mouse = MouseDelta();
            _yaw -= mouse.x * RotateSpeed;
            // Pitch is clamped to ±89 so the model never flips over the top. The yaw applies in
            // the pivot's own frame, and the pitch then tilts about the camera's horizontal axis.
            _pitch = Mathf.Clamp(_pitch + mouse.y * RotateSpeed, -89f, 89f);
            _pivot.localRotation = Quaternion.Euler(_pitch, 0f, 0f) * Quaternion.Euler(0f, _yaw, 0f);

            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                // Each scroll notch scales the distance by 10 percent: at 1.2, +1 gives 1.08 and
                // -1 gives 1.32, clamped to the size-based limits.
                _distance = Mathf.Clamp(_distance * (1f - scroll * 0.1f), _minDistance, _maxDistance);
            }
            var pos = _anchor.transform.localPosition;
            // This is frame-rate independent smoothing; at 60 fps each frame closes about 18
            // percent of the gap, since 1 - e^-0.2 ≈ 0.18.
            pos.z = Mathf.Lerp(pos.z, _distance, 1f - Mathf.Exp(-12f * Time.deltaTime));
            _anchor.transform.localPosition = pos;
        }

        // Raw delta, so rotation is not throttled by the frame rate, scaled by the mouse sensitivity setting.
        private static Vector2 MouseDelta()
        {
            var input = InputManager.instance;
            InputAction action;
            if (input != null && input.inputActions != null && input.inputActions.TryGetValue(InputKey.Look, out action))
            {
                // The sensitivity is floored at 0.02 and the delta doubled. With no input manager
                // or Look action the delta is zero, so the model simply stops turning.
                return action.ReadValue<Vector2>() * Mathf.Max(0.02f, input.mouseSensitivity) * 2f;
            }
            return Vector2.zero;
        }

        private static void Stop()
        {
            // If the original parent is gone, the model stays on the pivot and is destroyed along
            // with the anchor in Cleanup.
            if (_model != null && _originalParent != null)
            {
                _model.SetParent(_originalParent, false);
                _model.localPosition = _originalLocalPos;
                _model.localRotation = _originalLocalRot;
                _model.localScale = _originalLocalScale;
            }
            Cleanup();
        }

        /// <summary>
        /// Destroying the anchor also removes the pivot, the light and any model still attached.
        /// Nulling the references returns Postfix to its idle state; the saved pose values are
        /// overwritten by the next TryStart.
        /// </summary>
        private static void Cleanup()
        {
            if (_anchor != null)
            {
                UnityEngine.Object.Destroy(_anchor);
            }
            _anchor = null;
            _pivot = null;
            _light = null;
            _model = null;
            _gunRoot = null;
            _originalParent = null;
        }

        /// <summary>
        /// Returns the first descendant in GetComponentsInChildren order, inactive ones included,
        /// whose name ends in "Model", contains "Gun" and has a Renderer beneath it; the root
        /// itself is skipped.
        /// </summary>
        private static Transform FindModel(Transform root)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == root)
                {
                    continue;
                }
                string name = t.name;
                if (name.EndsWith("Model") && name.Contains("Gun") && t.GetComponentInChildren<Renderer>() != null)
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the union of enabled, non-particle renderer bounds on active objects. With none,
        /// it returns a zero-size box at t's position, so TryStart falls back to the 0.05 minimum
        /// radius.
        /// </summary>
        private static Bounds WorldBounds(Transform t)
        {
            bool any = false;
            var bounds = new Bounds(t.position, Vector3.zero);
            foreach (var r in t.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || !r.enabled)
                {
                    continue;
                }
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            return bounds;
        }
    }

    // Press the spawn key in a level as host to spawn a MoreGuns weapon in front of you. Each press cycles to the
    // next weapon, using the stats-registered Item.
    [HarmonyPatch(typeof(PlayerController), "Update")]
    internal static class DebugSpawner
    {
        /// <summary>
        /// The counter is never reset, so cycling carries over between levels; the modulo keeps it
        /// in range even if the registered item count changes.
        /// </summary>
        private static int _next;

        private static void Postfix()
        {
            if (!Plugin.DebugSpawnEnabled.Value)
            {
                return;
            }
            if (!Input.GetKeyDown(Plugin.DebugSpawnKey.Value))
            {
                return;
            }
            Spawn();
        }

        /// <summary>
        /// Spawning needs the host (or singleplayer), a generated non-menu level, closed chat, at
        /// least one registered item and a main camera. Each failed check returns quietly, except
        /// the host check, which logs a warning.
        /// </summary>
        private static void Spawn()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                Plugin.Log.LogWarning("Debug spawn is host only.");
                return;
            }
            if (SemiFunc.MenuLevel() || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                return;
            }
            if (ChatManager.instance != null && ChatManager.instance.chatActive)
            {
                return;
            }
            if (WeaponRegistry.Items.Count == 0)
            {
                return;
            }
            var cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            // Only a spawn that passes every check advances the cycle; for example, with 4 items,
            // presses give indexes 0, 1, 2, 3, 0.
            var item = WeaponRegistry.Items[_next % WeaponRegistry.Items.Count];
            _next++;
            var position = cam.transform.position + cam.transform.forward * 1.5f;
            // The item's own spawn offset is applied after turning to face the camera's forward
            // direction.
            var rotation = Quaternion.LookRotation(cam.transform.forward) * item.spawnRotationOffset;
            var spawned = Items.SpawnItem(item, position, rotation);
            // A null return from REPOLib's SpawnItem is logged as a failure.
            Plugin.Log.LogInfo(spawned != null ? "Debug spawned " + item.itemName + "." : "Debug spawn failed: " + item.itemName + ".");
        }
    }
}

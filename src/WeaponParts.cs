/*
 * Static helpers that shape cloned or existing gun objects. One clones a bullet prefab through
 * ItemCloner, removes its hit logic and impact listeners, and recolors or hides its trail, lights
 * and particles. The others blend mesh material colors toward a tint, add a dark point light at
 * the muzzle, swap the local shot sound, and search a transform hierarchy by name. The methods
 * share no state, so they can be called in any order on the objects passed in.
 */
using MoreGuns.Weapons.GravityGun;
using MoreGuns.Weapons.ShrinkGun;
using MoreGuns.Weapons.SlimeGun;
using MoreGuns.Weapons.VoidGun;
using UnityEngine;

namespace MoreGuns
{
    /// <summary>
    /// Shared helpers used while building gun prefabs: cloning other items,
    /// tinting placeholder models, recoloring bullets and adding light.
    /// </summary>
    internal static class WeaponParts
    {
        /// <summary>
        /// Clones a bullet but turns off every part of it that could actually
        /// hurt or grab. What's left is just the glowing trail we're after.
        /// </summary>
        internal static GameObject CreateHarmlessBullet(GameObject baseBullet, string name, Color color, bool hideLine = false)
        {
            GameObject bullet = ItemCloner.ClonePrefab(baseBullet, name);

            // Passing true includes inactive children, so parts that are switched on later are
            // covered too.
            foreach (HurtCollider hurt in bullet.GetComponentsInChildren<HurtCollider>(true))
            {
                // Turning off the player, physics and enemy flags and giving each impact event a
                // new empty UnityEvent drops any listeners that were wired on the prefab.
                hurt.playerLogic = false;
                hurt.physLogic = false;
                hurt.enemyLogic = false;
                hurt.onImpactAny = new UnityEngine.Events.UnityEvent();
                hurt.onImpactPlayer = new UnityEngine.Events.UnityEvent();
                hurt.onImpactPhysObject = new UnityEngine.Events.UnityEvent();
                hurt.onImpactEnemy = new UnityEngine.Events.UnityEvent();
            }

            foreach (LineRenderer line in bullet.GetComponentsInChildren<LineRenderer>(true))
            {
                line.startColor = color;
                line.endColor = color;
                // hideLine zeroes both widths and the multiplier, so the line draws nothing while
                // its components stay in place; the same flag also zeroes light intensity and
                // maximum particles below.
                if (hideLine)
                {
                    line.startWidth = 0f;
                    line.endWidth = 0f;
                    line.widthMultiplier = 0f;
                }

                // In Unity, reading line.material gives the renderer its own material instance.
                // Emission is the color with every channel doubled, so (0.2, 0.8, 0.7) becomes
                // (0.4, 1.6, 1.4) for a brighter glow.
                Material material = line.material;
                if (material != null && material.HasProperty("_Color")) material.color = color;
                if (material != null && material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color * 2f);
            }

            foreach (Light l in bullet.GetComponentsInChildren<Light>(true))
            {
                l.color = color;
                if (hideLine) l.intensity = 0f;
            }

            foreach (ParticleSystem particles in bullet.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                main.startColor = color;
                if (hideLine) main.maxParticles = 0;
            }

            return bullet;
        }

        /// <summary>
        /// Recolors the placeholder models so guns can be told apart.
        /// </summary>
        internal static void TintPlaceholder(GameObject gunObject, Color color, float amount)
        {
            foreach (Renderer renderer in gunObject.GetComponentsInChildren<Renderer>(true))
            {
                // Only the plain shape meshes.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                    continue;

                // Each entry is edited and the array is assigned back after the loop. With amount
                // 0.5, a white material tinted red becomes (1, 0.5, 0.5); amount 0 leaves it
                // unchanged and 1 replaces the color.
                Material[] materials = renderer.materials;
                foreach (Material material in materials)
                {
                    if (material != null && material.HasProperty("_Color"))
                        material.color = Color.Lerp(material.color, color, amount);
                }
                renderer.materials = materials;
            }
        }

        /// <summary>Adds a soft torch-like glow at the muzzle.</summary>
        internal static Light AddGlow(GameObject gunObject, ItemGun gun, string name, Color color)
        {
            GameObject lightObject = new GameObject(name);
            lightObject.transform.SetParent(gunObject.transform, false);
            // SetParent with false leaves the light at the gun's local origin; it moves to the
            // muzzle's world position only when a muzzle exists.
            if (gun != null && gun.gunMuzzle != null) lightObject.transform.position = gun.gunMuzzle.position;

            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 2f;
            // Starts dark, so the light shows nothing until other code raises its intensity.
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>
        /// Swaps the shot sound (only the local one - the global sample
        /// is muted).
        /// </summary>
        internal static void ReplaceShotSound(ItemGun gun, AudioClip clip, float volume)
        {
            // A null clip leaves both sounds as they were instead of emptying the local one.
            if (clip == null) return;

            if (gun.soundShoot != null)
            {
                gun.soundShoot.Sounds = new[] { clip };
                gun.soundShoot.Volume = volume;
            }

            if (gun.soundShootGlobal != null) gun.soundShootGlobal.Sounds = new AudioClip[0];
        }

        /// <summary>
        /// Depth-first search that checks parent itself first and returns the first match in child
        /// order, or null if none is found.
        /// </summary>
        internal static Transform FindDeep(Transform parent, string name)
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

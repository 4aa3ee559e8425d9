using UnityEngine;

namespace MoreGuns.Weapons.SlimeGun
{
    /// <summary>
    /// A green, fading splat projected onto whatever a slime shot landed on.
    /// </summary>
    internal class SlimeSplat : MonoBehaviour
    {
        private const float DecalLife = 12f;
        private const float Size = 0.55f;

        private Material _material;
        private Color _color;
        private float _timer;
        private Projector _projector;
        private float _size;

        /// <summary>Leave a splat on a point, given the surface normal there.</summary>
        internal static void Spawn(Vector3 point, Vector3 normal)
        {
            // A missing or degenerate normal would break LookRotation, so it falls back to
            // straight up.
            if (normal.sqrMagnitude < 0.01f)
            {
                normal = Vector3.up;
            }
            normal.Normalize();

            // A burst of green where it landed, on top of the stain.
            if (SlimeGunWeapon.SplatFx != null)
            {
                GameObject burst = Instantiate(SlimeGunWeapon.SplatFx, point, Quaternion.LookRotation(normal));
                Destroy(burst, 4f);
            }
            // The conditional call skips the sound when MakeSound gives back null.
            GameAudio.MakeSound(SlimeGunWeapon.SplatClip, SlimeGunConfig.SoundVolume.Value, 0.08f)?.Play(point);

            // The decal sits a touch off the wall, pointing back at it.
            if (SlimeGunWeapon.ProjectorMaterial == null)
            {
                return;
            }
            GameObject decal = new GameObject("SlimeDecal");
            // Projector starts 0.35 m off the surface and clips 0.05 to 0.75 m, so the surface
            // lands inside that depth.
            decal.transform.position = point + normal * 0.35f;
            // A random roll about the normal keeps repeated splats from looking identical.
            decal.transform.rotation = Quaternion.LookRotation(-normal) *
                                       Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));

            // On whatever it landed on, so a splat on a prop goes when the prop does.
            Transform surface = FindSurface(point, normal);
            if (surface != null)
            {
                decal.transform.SetParent(surface, true);
            }

            SlimeSplat splat = decal.AddComponent<SlimeSplat>();
            // Each splat gets its own material copy so fading one leaves the others untouched;
            // OnDestroy frees it.
            splat._material = new Material(SlimeGunWeapon.ProjectorMaterial);
            splat._color = splat._material.GetColor("_Color");

            Projector projector = decal.AddComponent<Projector>();
            projector.orthographic = true;
            // Size varies ±15%, for example 0.55 gives 0.47 to 0.63 across.
            splat._size = Size * Random.Range(0.85f, 1.15f);
            // orthographicSize is half the width, as Unity measures it.
            projector.orthographicSize = splat._size * 0.5f;
            projector.aspectRatio = 1f;
            projector.nearClipPlane = 0.05f;
            projector.farClipPlane = 0.75f;
            projector.material = splat._material;
            projector.ignoreLayers = IgnoreMask();
            splat._projector = projector;
        }

        /// <summary>The object the projector should sit on: the item a ray along the normal struck,
        /// or nothing when it struck plain level geometry.</summary>
        private static Transform FindSurface(Vector3 point, Vector3 normal)
        {
            int mask = SemiFunc.LayerMaskGetVisionObstruct();
            // Casts from 0.2 m in front back through the point, reaching 0.3 m behind it.
            if (!Physics.Raycast(point + normal * 0.2f, -normal, out RaycastHit hit, 0.5f, mask,
                QueryTriggerInteraction.Ignore))
            {
                return null;
            }
            // The item's root: the collider is one child of it.
            PhysGrabObject item = hit.collider.GetComponentInParent<PhysGrabObject>();
            // Only a PhysGrabObject becomes a parent; other geometry leaves the decal unparented
            // in world space.
            return item != null ? item.transform : null;
        }

        /// <summary>Layers the projector leaves unpainted: players, their visuals and UI.</summary>
        private static int IgnoreMask()
        {
            int mask = 0;
            foreach (string layerName in new[] { "Player", "PlayerOnlyCollision", "PlayerVisuals", "Ignore Raycast", "UI", "TransparentFX" })
            {
                // NameToLayer gives -1 for a missing layer name, which would shift wrongly, so
                // those are skipped.
                int layer = LayerMask.NameToLayer(layerName);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }

        private void Update()
        {
            _timer += Time.deltaTime;
            if (_material != null)
            {
                // A quick pop outward as it lands.
                if (_projector != null && _timer < 0.25f)
                {
                    // Grows from half to full size over 0.15 s; the 0.25 s gate lets it settle
                    // exactly on 1.
                    _projector.orthographicSize = _size * 0.5f * Mathf.SmoothStep(0.5f, 1f, Mathf.Clamp01(_timer / 0.15f));
                }
                // Full alpha until the last 3 s, then linear to zero; at 10.5 s with life 12 the
                // factor is 0.5.
                float fade = Mathf.Clamp01((DecalLife - _timer) / 3f);
                Color fading = _color;
                fading.a *= fade;
                _material.SetColor("_Color", fading);
            }
            if (_timer >= DecalLife)
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            if (_material != null)
            {
                Destroy(_material);
            }
        }
    }
}

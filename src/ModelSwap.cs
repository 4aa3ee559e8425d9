using BepInEx;
using UnityEngine;

namespace MoreGuns
{
    // Swaps a cloned gun's visuals for a model from the asset bundle. The clone keeps its own
    // components (rigidbody, view, colliders), so the new mesh sits under the clone rather than replacing it.
    internal static class ModelSwap
    {
        internal static bool Apply(GameObject gunObject, string modelAssetName, Transform muzzle,
                                   float scaleMultiplier, float yawOffset)
        {
            var asset = ModAssets.Load<GameObject>(modelAssetName);
            if (asset == null)
            {
                return false;
            }

            var gunTransform = gunObject.transform;
            Material template = null;

            foreach (var renderer in gunObject.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    continue;
                }
                if (template == null)
                {
                    template = renderer.sharedMaterial;
                }
                // Original renderers are hidden, not removed, and the first mesh material found
                // becomes the template for the new model's shader.
                renderer.enabled = false;
            }

            // The clone's colliders are what the PhysGrabObject rests and floats on, so they stay and are
            // left exactly as they are — physics is never resized. Only their collective bounds are read,
            // in order to fit whatever mesh was swapped in to the space they take up.
            bool hasTarget = false;
            Bounds target = default;
            foreach (var collider in gunObject.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger)
                {
                    continue;
                }
                var local = LocalColliderBounds(collider);
                if (local == null)
                {
                    continue;
                }
                // All solid collider boxes are merged in the gun root's space, giving one target
                // box for the new model to fill.
                Encapsulate(ref target, ref hasTarget, local.Value, collider.transform, gunTransform);
            }

            var model = Object.Instantiate(asset, gunTransform, false);
            model.name = modelAssetName;

            // Colliders brought along by the imported model would add solids of their own, so they are removed.
            foreach (var collider in model.GetComponentsInChildren<Collider>(true))
            {
                // DestroyImmediate so the colliders are gone before the bounds are measured and
                // the clone is used.
                Object.DestroyImmediate(collider);
            }

            Fit(model.transform, gunTransform, muzzle, hasTarget ? target : (Bounds?)null, scaleMultiplier, yawOffset);

            if (template != null)
            {
                ApplyGameShader(model, template);
            }

            Plugin.Log.LogInfo("Custom model applied: " + modelAssetName);
            return true;
        }

        private static Bounds? LocalColliderBounds(Collider col)
        {
            switch (col)
            {
                case BoxCollider box:
                    return new Bounds(box.center, box.size);
                case SphereCollider sphere:
                    return new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
                case CapsuleCollider capsule:
                {
                    var size = Vector3.one * capsule.radius * 2f;
                    // The capsule's long axis is at least its diameter, since a height below 2r
                    // still yields a sphere.
                    size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
                    return new Bounds(capsule.center, size);
                }
                case MeshCollider mesh:
                    return mesh.sharedMesh != null ? mesh.sharedMesh.bounds : (Bounds?)null;
                default:
                    return null;
            }
        }

        private static Mesh GetMesh(Renderer renderer)
        {
            if (renderer is SkinnedMeshRenderer skinned)
            {
                return skinned.sharedMesh;
            }
            var filter = renderer.GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        // Grows the box over all eight corners in the target's space, not just the centre point, so boxes
        // rotated against the target are fully covered.
        private static void Encapsulate(ref Bounds total, ref bool has, Bounds local, Transform from, Transform to)
        {
            var c = local.center;
            var e = local.extents;
            for (int i = 0; i < 8; i++)
            {
                var corner = c + Vector3.Scale(e, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var inTarget = to.InverseTransformPoint(from.TransformPoint(corner));
                if (!has)
                {
                    total = new Bounds(inTarget, Vector3.zero);
                    has = true;
                }
                else
                {
                    total.Encapsulate(inTarget);
                }
            }
        }

        // Aligns the model with the gun: +Z points along the muzzle and +Y stays up, with the yaw offset
        // applied on top. The model is then scaled and centred to fit the target bounds.
        private static void Fit(Transform model, Transform root, Transform muzzle, Bounds? target, float scaleMultiplier, float yawOffset)
        {
            Vector3 forward = muzzle != null ? root.InverseTransformDirection(muzzle.forward) : Vector3.forward;
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, forward);

            // If the muzzle points straight up or down, projecting world up onto its plane
            // collapses to zero, so world forward is used instead as the up hint.
            if (up.sqrMagnitude < 0.001f)
            {
                up = Vector3.ProjectOnPlane(Vector3.forward, forward);
            }

            model.localRotation = Quaternion.LookRotation(forward.normalized, up.normalized) * Quaternion.Euler(0f, yawOffset, 0f);
            // Scale and position are reset first so the measurement below reflects the rotated but
            // unscaled model.
            model.localScale = Vector3.one;
            model.localPosition = Vector3.zero;

            if (target == null)
            {
                return;
            }

            // Measured in the root's space to match the target bounds.
            var total = default(Bounds);
            bool has = false;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                var mesh = GetMesh(renderer);
                if (mesh == null)
                {
                    continue;
                }
                Encapsulate(ref total, ref has, mesh.bounds, renderer.transform, root);
            }
            if (!has)
            {
                return;
            }

            var t = target.Value;
            float targetLongest = Mathf.Max(t.size.x, Mathf.Max(t.size.y, t.size.z));
            float meshLongest = Mathf.Max(total.size.x, Mathf.Max(total.size.y, total.size.z));
            // A model with near-zero size is left unscaled, avoiding a division blow-up.
            if (meshLongest < 0.0001f)
            {
                return;
            }
            // Uniform scale matching the longest sides, e.g. a 0.8 target and 2.0 mesh with
            // multiplier 1 gives 0.4, keeping the model's proportions.
            float scale = targetLongest / meshLongest * scaleMultiplier;
            model.localScale = Vector3.one * scale;
            // The mesh centre, scaled, is subtracted so the model's visible centre lands on the
            // collider box centre rather than its pivot.
            model.localPosition = t.center - total.center * scale;
        }

        // Each material slot gets a copy of the gun's original material, taking only the imported colour map,
        // with a white tint and emission cleared.
        private static void ApplyGameShader(GameObject model, Material template)
        {
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var imported = materials[i];
                    var material = new Material(template);
                    // Slots with no imported material are named by index instead.
                    material.name = "MoreGuns_" + (imported != null ? imported.name : i.ToString());

                    var source = imported != null ? imported.mainTexture : null;
                    try
                    {
                        material.color = Color.white;
                    }
                    catch
                    {
                        // Tint property absent on this shader.
                    }
                    try
                    {
                        material.mainTexture = source;
                        material.mainTextureScale = Vector2.one;
                        material.mainTextureOffset = Vector2.zero;
                    }
                    catch
                    {
                        // Shader uses another property for its colour map.
                    }
                    // Emission is cleared only where the template shader has those properties, so
                    // the gun does not glow with the template's emission.
                    if (material.HasProperty("_EmissionMap"))
                    {
                        material.SetTexture("_EmissionMap", null);
                    }
                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.SetColor("_EmissionColor", Color.black);
                    }
                    materials[i] = material;
                }
                renderer.sharedMaterials = materials;
            }
        }
    }
}

// Stand-in for the Unity engine (not the real engine): colliders, rigidbodies, ray/sphere casts, a simple physics step, layers.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct LayerMask
{
    static readonly string[] Names =
    {
        "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
        "Player", "PlayerOnlyCollision", "PlayerVisuals", "Enemy", "PhysGrabObject",
    };

    public int value { get; set; }
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int intVal) => new() { value = intVal };
    public static int NameToLayer(string layerName) => layerName is null ? -1 : Array.IndexOf(Names, layerName);

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (var n in layerNames)
        {
            int l = NameToLayer(n);
            if (l >= 0) mask |= 1 << l;
        }
        return mask;
    }
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Bounds bounds => transform.ToWorld(Local);
    internal virtual Bounds Local => default;
    internal bool Live => !destroyed && enabled && go.activeInHierarchy;

    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override Bounds Local => new(center, size);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    internal override Bounds Local => new(center, Vector3.one * (radius * 2f));
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;

    internal override Bounds Local
    {
        get
        {
            var s = Vector3.one * (radius * 2f);
            s[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, s);
        }
    }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    internal override Bounds Local => sharedMesh is not null ? sharedMesh.bounds : default;
}

public class Rigidbody : Component
{
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public float mass { get; set; } = 1f;
    public Vector3 position { get => transform.position; set => transform.position = value; }
    /// <summary>
    /// This property is read-only here; in Unity a Rigidbody's rotation can also be set.
    /// </summary>
    public Quaternion rotation => transform.rotation;
    [NonSerialized] internal HashSet<Collider> contacts = new();

    /// <summary>
    /// Here this is the centre of the union of the body's own collider boxes, or its position when
    /// it has none; Unity derives it from the body's mass distribution instead.
    /// </summary>
    public Vector3 worldCenterOfMass
    {
        get
        {
            var b = Physics.Union(Physics.Own(this), out bool any);
            return any ? b.center : position;
        }
    }
}

/// <summary>
/// This class carries only the other collider and one velocity; Unity's Collision also gives
/// contacts, impulse and the objects involved.
/// </summary>
public class Collision
{
    internal Collision(Collider collider, Vector3 relativeVelocity)
    {
        this.collider = collider;
        this.relativeVelocity = relativeVelocity;
    }

    public Collider collider { get; }
    public Vector3 relativeVelocity { get; }
}

public struct RaycastHit
{
    internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
    {
        this.collider = collider;
        this.point = point;
        this.normal = normal;
        this.distance = distance;
    }

    public Collider collider { get; }
    public Vector3 point { get; }
    public Vector3 normal { get; }
    public float distance { get; }
    public Rigidbody rigidbody => collider is null ? null : collider.attachedRigidbody;
}

public static class Physics
{
    internal static readonly List<Collider> colliders = new();
    internal static readonly List<Rigidbody> bodies = new();
    const float Eps = 1e-4f;

    public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        bool found = false;
        foreach (var h in Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction))
            if (!found || h.distance < hitInfo.distance) { hitInfo = h; found = true; }
        return found;
    }

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction) =>
        Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction) =>
        Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    // Slab test against each collider's world AABB (grown by the radius for a sphere cast).
    static List<RaycastHit> Cast(Vector3 o, float r, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
    {
        var res = new List<RaycastHit>();
        var d = dir.normalized;
        if (d.sqrMagnitude < 0.5f) return res;
        var grow = Vector3.one * r;
        foreach (var c in colliders)
        {
            if (!c.Live || (c.isTrigger && q == QueryTriggerInteraction.Ignore) || (mask & (1 << c.go._layer)) == 0) continue;
            var b = c.bounds;
            Vector3 mn = b.min - grow, mx = b.max + grow;
            float tin = float.NegativeInfinity, tout = float.PositiveInfinity;
            int axis = 0;
            bool miss = false;
            for (int i = 0; i < 3 && !miss; i++)
            {
                if (MathF.Abs(d[i]) < 1e-8f) { miss = o[i] < mn[i] || o[i] > mx[i]; continue; }
                float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tin) { tin = t1; axis = i; }
                if (t2 < tout) tout = t2;
                miss = tin > tout;
            }
            if (miss || tout < 0f || tin > max) continue;
            if (tin <= 0f)
            {
                // Starting inside: not a hit for a ray; an overlap at distance 0 for a sphere cast.
                if (r > 0f) res.Add(new RaycastHit(c, Vector3.zero, -d, 0f));
                continue;
            }
            var n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            var p = o + d * tin;
            if (r > 0f) p = Vector3.Max(b.min, Vector3.Min(b.max, p));
            res.Add(new RaycastHit(c, p, n, tin));
        }
        return res;
    }

    // The body's own enabled, solid colliders.
    internal static List<Collider> Own(Rigidbody rb)
    {
        var list = new List<Collider>();
        foreach (var c in rb.go.GetComponentsInChildren<Collider>())
            if (c.Live && !c.isTrigger && ReferenceEquals(c.attachedRigidbody, rb)) list.Add(c);
        return list;
    }

    internal static Bounds Union(List<Collider> cs, out bool any)
    {
        Bounds b = default;
        any = false;
        foreach (var c in cs)
        {
            if (!any) b = c.bounds; else b.Encapsulate(c.bounds);
            any = true;
        }
        return b;
    }

    static bool Overlaps(Bounds a, Bounds b, int axis) =>
        a.min[axis] < b.max[axis] - Eps && b.min[axis] < a.max[axis] - Eps;

    // How far the box may travel along the axis before touching s, or null when s is not in the way.
    static float? Gap(Bounds u, Bounds s, int axis, float delta)
    {
        for (int i = 0; i < 3; i++) if (i != axis && !Overlaps(u, s, i)) return null;
        float g = delta > 0f ? s.min[axis] - u.max[axis] : s.max[axis] - u.min[axis];
        // Already sunk into s (a spin or a regrown box) and moving deeper: pushed back out on this axis.
        if (delta > 0f ? g < -Eps && u.center[axis] < s.center[axis] : g > Eps && u.center[axis] > s.center[axis]) return g;
        bool ahead = delta > 0f ? g >= -Eps && g < delta : g <= Eps && g > delta;
        return ahead ? (delta > 0f ? MathF.Max(0f, g) : MathF.Min(0f, g)) : null;
    }

    /// <summary>
    /// Only colliders without a Rigidbody stop a moving body. Bodies pass through each other and
    /// raise no collisions between them, and a touch just zeroes the velocity on that axis, with no
    /// bounce or friction, unlike Unity's solver.
    /// </summary>
    internal static void Step(float dt)
    {
        var statics = new List<(Collider c, Bounds b)>();
        foreach (var c in colliders)
            if (c.Live && !c.isTrigger && c.attachedRigidbody is null) statics.Add((c, c.bounds));
        var events = new List<(Rigidbody rb, Collider other, Vector3 v)>();
        foreach (var rb in bodies.ToArray())
        {
            if (rb.destroyed || rb.isKinematic || !rb.go.activeInHierarchy) { rb.contacts.Clear(); continue; }
            var tr = rb.transform;
            var v = rb.velocity;
            if (rb.useGravity) v += gravity * dt;
            var w = rb.angularVelocity;
            if (w.sqrMagnitude > 1e-12f)
            {
                tr.rotation = Transform.Norm(Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * tr.rotation);
                rb.angularVelocity = w * Mathf.Clamp01(1f - 0.05f * dt);
            }
            var u = Union(Own(rb), out bool any);
            var v0 = v;
            var touched = new HashSet<Collider>();
            for (int a = 0; a < 3; a++)
            {
                float delta = v[a] * dt, allowed = delta;
                if (delta == 0f) continue;
                if (any)
                {
                    foreach (var s in statics)
                        if (Gap(u, s.b, a, delta) is float g) allowed = delta > 0f ? MathF.Min(allowed, g) : MathF.Max(allowed, g);
                    if (allowed != delta)
                    {
                        foreach (var s in statics)
                            if (Gap(u, s.b, a, delta) is float g && MathF.Abs(g - allowed) < Eps) touched.Add(s.c);
                        v[a] = 0f;
                    }
                }
                var shift = Vector3.zero;
                shift[a] = allowed;
                tr.position += shift;
                u.center += shift;
            }
            rb.velocity = v;
            foreach (var c in touched) if (!rb.contacts.Contains(c)) events.Add((rb, c, v0));
            rb.contacts = touched;
        }
        foreach (var (rb, other, v) in events)
        {
            if (rb.destroyed || other.destroyed) continue;
            var own = Own(rb);
            Collider mine = own.Count > 0 ? own[0] : null;
            var ob = other.bounds;
            ob.extents += Vector3.one * Eps;
            foreach (var c in own) if (c.bounds.Intersects(ob)) { mine = c; break; }
            Engine.SendCollision(rb.go, new Collision(other, v));
            Engine.SendCollision(other.go, new Collision(mine, v));
        }
    }
}

// Stand-in for the Unity engine (not the real engine): objects, game objects, components, behaviours, transforms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public class Object
{
    // Engine bookkeeping is [NonSerialized]: Instantiate never copies it.
    [NonSerialized] internal string _name = "";
    [NonSerialized] internal bool destroyed, dying;

    public string name
    {
        get => this is Component c ? c.go?._name : _name;
        set { if (this is Component c) c.go._name = value; else _name = value; }
    }

    /// <summary>
    /// Compares references only, so a destroyed object never equals null through Equals in this
    /// stub. Unity's Equals uses the same test as ==, under which a destroyed object does equal
    /// null.
    /// </summary>
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    public override string ToString() => $"{name} ({GetType().Name})";

    internal static bool Dead(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object exists) => !Dead(exists);

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        (T)Clone(original, parent, worldPositionStays, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Clone(original, null, true, (position, rotation));
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
        (T)Clone(original, parent, true, (position, rotation));

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) { if (!Dead(obj)) Engine.pending.Add((obj, Engine.now + t)); }
    public static void DestroyImmediate(Object obj) => Kill(obj);
    /// <summary>
    /// Does nothing in this stub. Unity marks the object so that it survives a scene load.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsOfType<T>() where T : Object
    {
        var res = new List<T>();
        foreach (var g in GameObject.scene)
        {
            if (g.destroyed || !g.activeInHierarchy) continue;
            if (g is T found) res.Add(found);
            foreach (var c in g.comps) if (c is T t && !c.destroyed) res.Add(t);
        }
        return res.ToArray();
    }

    internal static void Kill(Object o)
    {
        if (Dead(o) || o.dying) return;
        switch (o)
        {
            case GameObject g: g.Die(); break;
            case Transform: break; // a Transform goes only with its GameObject
            case Component c:
                c.dying = true;
                if (c.awoken && c is MonoBehaviour) Engine.Send(c, Engine.OnDestroyM);
                c.destroyed = true;
                c.go.comps.Remove(c);
                break;
            default: o.destroyed = true; break;
        }
    }

    // ---- cloning ----
    static Object Clone(Object original, Transform parent, bool stays, (Vector3 p, Quaternion r)? pose)
    {
        if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is Material mat) return new Material(mat);
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        if (original is not GameObject && original is not Component)
        {
            var copy = (Object)Make(original.GetType());
            map[original] = copy;
            CopyFields(original, copy, map);
            copy._name = original._name + "(Clone)";
            return copy;
        }
        var src = original as GameObject ?? ((Component)original).go;
        var pairs = new List<(Component, Component)>();
        var root = Build(src, null, map, pairs);
        foreach (var (a, b) in pairs) CopyFields(a, b, map);
        Transform st = src.transform, rt = root.transform;
        if (pose is { } ps) { rt.Reparent(parent, false); rt.position = ps.p; rt.rotation = ps.r; }
        else if (stays || parent is null) { rt._lp = st.position; rt._lr = st.rotation; rt._ls = st.lossyScale; rt.Reparent(parent, true); }
        else rt.Reparent(parent, false);
        root._name = src._name + "(Clone)";
        root.Wake();
        return (Object)map[original];
    }

    static GameObject Build(GameObject src, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
    {
        var g = new GameObject(src._name) { _layer = src._layer, _active = src._active };
        Transform t = g.transform, st = src.transform;
        map[src] = g;
        map[st] = t;
        if (parent is not null) { t._parent = parent; parent.kids.Add(t); }
        t._lp = st._lp; t._lr = st._lr; t._ls = st._ls;
        foreach (var c in src.comps)
        {
            if (c is Transform || c.destroyed) continue;
            var n = (Component)Make(c.GetType());
            n.Attach(g);
            map[c] = n;
            pairs.Add((c, n));
        }
        foreach (var k in st.kids) if (!k.go.destroyed) Build(k.go, t, map, pairs);
        return g;
    }

    internal static object Make(Type t)
    {
        try { return Activator.CreateInstance(t, true); }
        catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
    }

    static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();

    // Fields of this assembly: all but [NonSerialized]; fields of other assemblies: public ones only.
    static FieldInfo[] Fields(Type type)
    {
        if (fieldCache.TryGetValue(type, out var fs)) return fs;
        var list = new List<FieldInfo>();
        var own = typeof(Object).Assembly;
        for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsDefined(typeof(NonSerializedAttribute), false) && (t.Assembly == own || f.IsPublic)) list.Add(f);
        return fieldCache[type] = list.ToArray();
    }

    static void CopyFields(object src, object dst, Dictionary<object, object> map)
    {
        foreach (var f in Fields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map));
    }

    static object CopyValue(object v, Dictionary<object, object> map)
    {
        if (v is null || v is string || v is Delegate || v.GetType().IsValueType) return v;
        if (map.TryGetValue(v, out var done)) return done;
        if (v is Object) return v;
        var t = v.GetType();
        if (v is Array a && a.Rank == 1)
        {
            var n = (Array)a.Clone();
            map[v] = n;
            for (int i = 0; i < n.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map), i);
            return n;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var n = (IList)Activator.CreateInstance(t);
            map[v] = n;
            foreach (var e in (IList)v) n.Add(CopyValue(e, map));
            return n;
        }
        if (t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly)
        {
            var n = Make(t);
            map[v] = n;
            CopyFields(v, n, map);
            return n;
        }
        return v;
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> scene = new();
    [NonSerialized] internal readonly List<Component> comps = new();
    [NonSerialized] readonly Transform _t;
    [NonSerialized] internal bool _active = true;
    [NonSerialized] internal int _layer;

    public GameObject(string name)
    {
        _name = name;
        _t = new Transform();
        _t.Attach(this);
        scene.Add(this);
    }

    public Transform transform => _t;
    public int layer { get => _layer; set => _layer = value; }
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (_t._parent is null || _t._parent.go.activeInHierarchy);

    /// <summary>
    /// Deactivating only clears the flag here. Unity also calls OnDisable on the object's enabled
    /// behaviours.
    /// </summary>
    public void SetActive(bool value)
    {
        if (_active == value) return;
        _active = value;
        if (value) Wake();
    }

    // Awakes every never-awoken component of the part of this subtree that is active in the hierarchy.
    internal void Wake()
    {
        if (destroyed || !activeInHierarchy) return;
        foreach (var c in comps.ToArray()) Engine.Awake(c);
        foreach (var k in _t.kids.ToArray()) k.go.Wake();
    }

    internal void Die()
    {
        var gos = new List<GameObject>();
        Subtree(this, gos);
        foreach (var g in gos) { g.dying = true; foreach (var c in g.comps) c.dying = true; }
        foreach (var g in gos)
            foreach (var c in g.comps.ToArray())
                if (c.awoken && c is MonoBehaviour) Engine.Send(c, Engine.OnDestroyM);
        _t._parent?.kids.Remove(_t);
        _t._parent = null;
        foreach (var g in gos) { g.destroyed = true; foreach (var c in g.comps) c.destroyed = true; }
    }

    static void Subtree(GameObject g, List<GameObject> list)
    {
        list.Add(g);
        foreach (var k in g._t.kids) Subtree(k.go, list);
    }

    public T AddComponent<T>() where T : Component
    {
        var c = (T)Make(typeof(T));
        c.Attach(this);
        if (activeInHierarchy) Engine.Awake(c);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (var c in comps) if (c is T t) return t;
        return default;
    }

    public T[] GetComponents<T>()
    {
        var l = new List<T>();
        foreach (var c in comps) if (c is T t) l.Add(t);
        return l.ToArray();
    }

    public T GetComponentInParent<T>()
    {
        for (var t = _t; t is not null; t = t._parent)
        {
            var c = t.go.GetComponent<T>();
            if (c is not null) return c;
        }
        return default;
    }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive)
    {
        var l = new List<T>();
        Walk(this, includeInactive, l, true);
        return l.Count > 0 ? l[0] : default;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var l = new List<T>();
        Walk(this, includeInactive, l, false);
        return l.ToArray();
    }

    // Depth first, the object itself first.
    static bool Walk<T>(GameObject g, bool inactive, List<T> res, bool first)
    {
        if (!inactive && !g.activeInHierarchy) return false;
        foreach (var c in g.comps)
            if (c is T t) { res.Add(t); if (first) return true; }
        foreach (var k in g._t.kids)
            if (Walk(k.go, inactive, res, first)) return true;
        return false;
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject go;
    [NonSerialized] internal bool awoken, started;

    public GameObject gameObject => go;
    public Transform transform => go?.transform;

    internal void Attach(GameObject g)
    {
        go = g;
        g.comps.Add(this);
        if (this is MonoBehaviour b) Engine.Add(b);
        else if (this is Collider c) Physics.colliders.Add(c);
        else if (this is Rigidbody r) Physics.bodies.Add(r);
    }

    public T GetComponent<T>() => go.GetComponent<T>();
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    /// <summary>
    /// The setter only stores the flag in this stub. Unity's setter can also call OnEnable or
    /// OnDisable on the behaviour.
    /// </summary>
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour { }

public class ScriptableObject : Object
{
    /// <summary>
    /// Only constructs the instance in this stub. Unity's CreateInstance also calls Awake and
    /// OnEnable on the new object.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Make(typeof(T));
}

[AttributeUsage(AttributeTargets.Class)]
public class DefaultExecutionOrder : Attribute
{
    public DefaultExecutionOrder(int order) => this.order = order;
    public int order { get; }
}

public enum Space { World, Self }

public class Transform : Component, IEnumerable
{
    [NonSerialized] internal Transform _parent;
    [NonSerialized] internal readonly List<Transform> kids = new();
    [NonSerialized] internal Vector3 _lp, _ls = Vector3.one;
    [NonSerialized] internal Quaternion _lr = Quaternion.identity;

    public Transform parent => _parent;
    public Vector3 localPosition { get => _lp; set => _lp = value; }
    public Quaternion localRotation { get => _lr; set => _lr = value; }
    public Vector3 localScale { get => _ls; set => _ls = value; }

    public Vector3 position
    {
        get => _parent is null ? _lp : _parent.TransformPoint(_lp);
        set => _lp = _parent is null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent is null ? _lr : _parent.rotation * _lr;
        set => _lr = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 lossyScale => _parent is null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    public Vector3 TransformPoint(Vector3 position)
    {
        var p = _lp + _lr * Vector3.Scale(_ls, position);
        return _parent is null ? p : _parent.TransformPoint(p);
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        var p = _parent is null ? position : _parent.InverseTransformPoint(position);
        return Div(Quaternion.Inverse(_lr) * (p - _lp), _ls);
    }

    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        Reparent(parent, worldPositionStays);
        go.Wake();
    }

    internal void Reparent(Transform p, bool stays)
    {
        if (p is not null && p.IsChildOf(this)) return;
        Vector3 wp = position, ws = lossyScale;
        Quaternion wr = rotation;
        _parent?.kids.Remove(this);
        _parent = p;
        p?.kids.Add(this);
        if (!stays) return;
        position = wp;
        rotation = wr;
        _ls = p is null ? ws : Div(ws, p.lossyScale);
    }

    /// <summary>
    /// Matches direct children by exact name only, so a path such as "a/b" finds nothing here.
    /// Unity's Find follows slash-separated paths down the hierarchy.
    /// </summary>
    public Transform Find(string n)
    {
        foreach (var k in kids) if (k.go._name == n) return k;
        return null;
    }

    public void Rotate(Vector3 axis, float angle, Space relativeTo) => Turn(Quaternion.AngleAxis(angle, axis), relativeTo);
    public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Turn(Quaternion.Euler(xAngle, yAngle, zAngle), relativeTo);

    void Turn(Quaternion q, Space s)
    {
        if (s == Space.Self) _lr = Norm(_lr * q);
        else rotation = Norm(q * rotation);
    }

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
        return false;
    }

    public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();

    // World AABB of a local box: its 8 corners through this transform.
    internal Bounds ToWorld(Bounds local)
    {
        Vector3 c = local.center, e = local.extents;
        var r = new Bounds(TransformPoint(c), Vector3.zero);
        for (int i = 0; i < 8; i++)
            r.Encapsulate(TransformPoint(c + Vector3.Scale(e, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2 & 1) * 2 - 1))));
        return r;
    }

    static float D(float a, float b) => b == 0f ? 0f : a / b;
    static Vector3 Div(Vector3 a, Vector3 b) => new(D(a.x, b.x), D(a.y, b.y), D(a.z, b.z));

    internal static Quaternion Norm(Quaternion q)
    {
        float m = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return m > 0f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
    }
}

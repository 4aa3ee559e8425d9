// Stand-in for the Unity engine (not the real engine): renderers, meshes, materials, lights, projectors, particles, cameras.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _mats = new Material[0];
        [NonSerialized] readonly List<Material> _owned = new();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public virtual Bounds bounds => new(transform.position, Vector3.zero);

        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { if (_mats.Length == 0) _mats = new Material[1]; _mats[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_mats.Clone();
            set => _mats = value is null ? new Material[0] : (Material[])value.Clone();
        }

        public Material material { get { Own(); return sharedMaterial; } }
        public Material[] materials { get { Own(); return sharedMaterials; } set => sharedMaterials = value; }

        // First use gives this renderer its own copies of its materials.
        void Own()
        {
            for (int i = 0; i < _mats.Length; i++)
            {
                if (_mats[i] is null || _owned.Contains(_mats[i])) continue;
                _mats[i] = new Material(_mats[i]) { name = _mats[i].name + " (Instance)" };
                _owned.Add(_mats[i]);
            }
        }

        internal Bounds MeshBounds(Mesh mesh) => mesh is null ? new Bounds(transform.position, Vector3.zero) : transform.ToWorld(mesh.bounds);
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds => MeshBounds(GetComponent<MeshFilter>()?.sharedMesh);
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => MeshBounds(sharedMesh);
    }

    public class LineRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
    }

    public class ParticleSystemRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        List<Vector3> _vertices = new(), _normals = new();
        List<List<int>> _triangles = new();

        public Bounds bounds { get; private set; }
        public void SetVertices(List<Vector3> inVertices) { _vertices = new(inVertices); RecalculateBounds(); }
        public void SetNormals(List<Vector3> inNormals) => _normals = new(inNormals);

        /// <summary>
        /// A submesh index past the end adds empty submeshes here; Unity instead reports an error
        /// and leaves the mesh unchanged.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            while (_triangles.Count <= submesh) _triangles.Add(new());
            _triangles[submesh] = new(triangles);
        }

        public void RecalculateBounds()
        {
            var b = _vertices.Count > 0 ? new Bounds(_vertices[0], Vector3.zero) : default;
            foreach (var p in _vertices) b.Encapsulate(p);
            bounds = b;
        }

        // Host-side: a blank box mesh centred on its origin.
        public static Mesh CreateCube(Vector3 size)
        {
            var m = new Mesh { name = "Cube" };
            var h = size * 0.5f;
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                v.Add(Vector3.Scale(h, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2 & 1) * 2 - 1)));
            m.SetVertices(v);
            return m;
        }
    }

    public class Texture : Object { }

    public class Material : Object
    {
        readonly HashSet<string> _props;
        readonly Dictionary<string, object> _values;

        // Host-side: a material whose shader has these properties.
        public Material(string name, params string[] propertyNames)
        {
            _name = name;
            _props = new(propertyNames);
            _values = new();
        }

        public Material(Material source)
        {
            _name = source._name;
            _props = new(source._props);
            _values = new(source._values);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => Get<Texture>("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => Get("_MainTex_Scale", Vector2.one); set => _values["_MainTex_Scale"] = value; }
        public Vector2 mainTextureOffset { get => Get("_MainTex_Offset", Vector2.zero); set => _values["_MainTex_Offset"] = value; }

        public bool HasProperty(string name) => _props.Contains(name);
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetColor(string name, Color value) => _values[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetFloat(string name, float value) => _values[name] = value;
        public Vector4 GetVector(string name) => Get(name, default(Vector4));
        public void SetVector(string name, Vector4 value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;

        T Get<T>(string name, T fallback = default) => _values.TryGetValue(name, out var v) && v is T t ? t : fallback;
    }

    public enum LightType { Point }
    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public class Projector : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 10f;
        public float aspectRatio { get; set; } = 1f;
        public float nearClipPlane { get; set; } = 0.1f;
        public float farClipPlane { get; set; } = 100f;
        public Material material { get; set; }
        public int ignoreLayers { get; set; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        MinMaxGradient _startColor = new(Color.white);
        int _maxParticles = 1000;
        float _simulationSpeed = 1f;

        // Host-side: particles emitted so far, and whether it still emits.
        [field: NonSerialized] public int particleCount { get; private set; }
        [field: NonSerialized] public bool isEmitting { get; private set; } = true;

        public MainModule main => new(this);
        /// <summary>
        /// This only counts: particles are never simulated or removed, so particleCount only grows,
        /// unlike Unity.
        /// </summary>
        public void Emit(int count) => particleCount += Math.Max(0, count);
        /// <summary>
        /// The emit parameters are ignored here, unlike Unity.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emit(count);

        /// <summary>
        /// stopBehavior is ignored here: with StopEmittingAndClear, Unity also clears the
        /// particles, but particleCount keeps its value.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isEmitting = false;
            if (withChildren)
                foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.isEmitting = false;
        }

        // A handle that writes through to its system.
        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) => _ps = ps;
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }
            public float simulationSpeed { get => _ps._simulationSpeed; set => _ps._simulationSpeed = value; }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) => this.color = color;
            public Color color { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public bool applyShapeToPosition { get; set; }
        }
    }

    public class Camera : Behaviour
    {
        // The first enabled camera on an active object.
        public static Camera main
        {
            get
            {
                foreach (var g in GameObject.scene)
                {
                    if (g.destroyed || !g.activeInHierarchy) continue;
                    var c = g.GetComponent<Camera>();
                    if (c is not null && c.enabled) return c;
                }
                return null;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

/*
 * Simulates the bubbles in the gun's liquid. It uses a fixed pool of 28 bubble and 32 speck
 * spheres, parented to the liquid and reused instead of created per bubble. Tick takes the current
 * fill height, wobble slopes, surface centre and agitation, and pushes them into the bubble
 * material. It then spawns bubbles at a rate set by fill, agitation and Boil and moves live ones
 * up until they meet the tilted surface. There they emerge and pop into falling specks. Pops go
 * into a four-slot ring handed to the liquid material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoreGuns.Weapons.SlimeGun;

// Bubbles rising inside the slime, drawn with one shared material. The shader
// clips them to the surface; this script animates positions.
internal class SlimeJarBubbles
{
    private const int MaxBubbles = 28;
    private const int MaxSpecks = 32;
    private const float PopLife = 1.2f;

    /// <summary>
    /// False when the constructor returned early for lack of a template or mesh; Tick then does
    /// nothing.
    /// </summary>
    internal bool Valid => _material != null;

    /// <summary>
    /// This jar's own copy of the bubble material, freed with the gun.
    /// </summary>
    internal Material Material => _material;

    private class Bubble
    {
        internal Transform T;
        internal Vector3 Local;   // position in the liquid's local space
        internal float Radius;    // local units
        internal float Speed;     // local units per second, before agitation
        internal float Phase;
        internal bool Wall;
        internal float Angle;
        /// <summary>
        /// Zero means still rising; UpdateBubble sets a tiny positive value to start emerging.
        /// </summary>
        internal float Emerge;    // progress once it has reached the top (0 before)
        internal float EmergeTime;
        internal bool Active;
    }

    private class Speck
    {
        internal Transform T;
        internal Vector3 Local;
        internal Vector3 Velocity;
        internal float Radius;
        internal float Life;
        internal bool Active;
    }

    /// <summary>
    /// Shared by every instance and built on the first successful construction.
    /// </summary>
    private static Mesh _sphere;

    private readonly Transform _liquid;
    private readonly Material _material;
    private readonly Material _liquidMaterial;
    /// <summary>
    /// Smaller horizontal extent of the liquid mesh, in the mesh's local units.
    /// </summary>
    private readonly float _radius;
    private readonly float _halfHeight;
    private readonly Vector3 _center;

    private readonly List<Bubble> _bubbles = new List<Bubble>();
    private readonly List<Speck> _specks = new List<Speck>();
    /// <summary>
    /// xyz is the pop's world position and w its age in seconds, with -1 marking an empty slot.
    /// </summary>
    private readonly Vector4[] _pops = new Vector4[4];
    private int _popIndex;

    private float _spawnAccum;
    private float _boil;
    private float _fillY;
    private float _wobbleX;
    private float _wobbleZ;
    private Vector3 _surfaceCenter;

    internal SlimeJarBubbles(Renderer liquid, Material liquidMaterial, Material template)
    {
        _liquid = liquid.transform;
        _liquidMaterial = liquidMaterial;

        MeshFilter filter = liquid.GetComponent<MeshFilter>();
        if (template == null || filter == null || filter.sharedMesh == null)
        {
            return;
        }

        Bounds bounds = filter.sharedMesh.bounds;
        _center = bounds.center;
        // Taking the smaller of x and z keeps bubbles inside a non-round cross-section.
        _radius = Mathf.Min(bounds.extents.x, bounds.extents.z);
        _halfHeight = bounds.extents.y;

        // A per-jar copy, so the per-frame SetFloat calls do not change the shared template.
        _material = new Material(template);

        if (_sphere == null)
        {
            _sphere = BuildSphere(12, 8);
        }

        for (int i = 0; i < 4; i++)
        {
            _pops[i] = new Vector4(0f, 0f, 0f, -1f);
        }

        for (int i = 0; i < MaxBubbles; i++)
        {
            _bubbles.Add(new Bubble { T = CreateSphere("Bubble") });
        }
        for (int i = 0; i < MaxSpecks; i++)
        {
            _specks.Add(new Speck { T = CreateSphere("Speck") });
        }
    }

    internal void Boil(float amount)
    {
        // Keeps the stronger of the current and requested level; Tick decays it by 2 per second,
        // so Boil(1) fades out in half a second.
        _boil = Mathf.Max(_boil, amount);
    }

    internal void Tick(
        float dt,
        float fill,
        float fillY,
        float wobbleX,
        float wobbleZ,
        Vector3 surfaceCenter,
        float agitation)
    {
        if (_material == null)
        {
            return;
        }

        _fillY = fillY;
        _wobbleX = wobbleX;
        _wobbleZ = wobbleZ;
        _surfaceCenter = surfaceCenter;
        _boil = Mathf.Max(0f, _boil - dt * 2f);

        // Only the x scale converts local sizes to world sizes.
        float worldScale = _liquid.lossyScale.x;

        _material.SetFloat("_FillY", fillY);
        _material.SetFloat("_WobbleX", wobbleX);
        _material.SetFloat("_WobbleZ", wobbleZ);
        _material.SetVector("_Center", surfaceCenter);
        _material.SetVector("_AxisPos", _liquid.TransformPoint(_center));
        _material.SetVector("_AxisDir", _liquid.up);
        _material.SetFloat("_Radius", _radius * worldScale);

        // Agitation and boiling speed up the rise from the bottom.
        if (fill > 0.05f)
        {
            // Worked example: fill 0.5 with no agitation or boil gives 2.75 bubbles per second.
            // The accumulator carries the fractions, so at 60 fps a bubble spawns roughly every 22
            // frames.
            float riseRate = Mathf.Lerp(1.5f, 4f, fill)
                           + agitation * 14f
                           + _boil * 40f;
            _spawnAccum += riseRate * dt;
            // A long frame can spawn several; when the pool is full, Spawn returns and that count
            // is simply consumed.
            while (_spawnAccum >= 1f)
            {
                _spawnAccum -= 1f;
                Spawn(agitation);
            }
        }
        else
        {
            // Clearing the accumulator stops a burst of spawns when the jar refills.
            _spawnAccum = 0f;
        }

        // World up expressed in liquid space, so bubbles rise along gravity even when the jar is
        // tilted.
        Vector3 upLocal = _liquid.InverseTransformDirection(Vector3.up).normalized;

        foreach (Bubble b in _bubbles)
        {
            if (b.Active)
            {
                UpdateBubble(b, dt, upLocal, agitation);
            }
        }

        foreach (Speck s in _specks)
        {
            if (s.Active)
            {
                UpdateSpeck(s, dt, worldScale);
            }
        }

        for (int i = 0; i < 4; i++)
        {
            if (_pops[i].w < 0f)
            {
                continue;
            }
            _pops[i].w += dt;
            if (_pops[i].w > PopLife)
            {
                // After 1.2 s the slot is freed and the shader's pop ends.
                _pops[i].w = -1f;
            }
        }

        if (_liquidMaterial != null)
        {
            _liquidMaterial.SetFloat("_PopScale", _radius * worldScale);
            _liquidMaterial.SetVector("_Pop0", _pops[0]);
            _liquidMaterial.SetVector("_Pop1", _pops[1]);
            _liquidMaterial.SetVector("_Pop2", _pops[2]);
            _liquidMaterial.SetVector("_Pop3", _pops[3]);
        }
    }

    private void Spawn(float agitation)
    {
        Bubble b = _bubbles.Find(x => !x.Active);
        if (b == null)
        {
            return;
        }

        // Mostly small ones, a few larger.
        float t = Random.value;
        // Squaring biases toward small bubbles. For example, 0.5 becomes 0.25, giving a radius of
        // 0.08 times the jar radius.
        t *= t;
        b.Radius = _radius * Mathf.Lerp(0.05f, 0.17f, t);

        // Larger bubbles also rise faster, and agitation and boil speed all of them up.
        b.Speed = _radius * Mathf.Lerp(0.7f, 2.1f, t) * (1f + agitation * 0.8f + _boil * 0.8f);
        b.Phase = Random.Range(0f, 10f);
        b.Wall = Random.value < 0.6f;
        b.Angle = Random.Range(0f, Mathf.PI * 2f);
        b.Emerge = 0f;
        b.EmergeTime = Random.Range(0.12f, 0.35f) * Mathf.Lerp(1f, 1.6f, t);

        Vector3 upLocal = _liquid.InverseTransformDirection(Vector3.up).normalized;
        // Wall bubbles hug the side; interior ones stay at least 1.2 bubble radii inside it,
        // reusing the PopLife value as the margin.
        float radial = b.Wall ? WallRadial(b.Radius) : Random.Range(0f, _radius - b.Radius * PopLife);

        // Start near the bottom, then let it rise to the surface.
        Vector3 flat = new Vector3(Mathf.Cos(b.Angle), 0f, Mathf.Sin(b.Angle)) * radial;
        // Starts 1.5 radii above the bottom of the bounds, or at the top when the jar is upside
        // down, so it begins at the end gravity rises from.
        float along = -_halfHeight + b.Radius * 1.5f;
        if (Vector3.Dot(upLocal, Vector3.up) < 0f)
        {
            along = -along;
        }

        b.Local = _center + flat + Vector3.up * along;

        Vector3 world = _liquid.TransformPoint(b.Local);
        // When the fill is too low to cover the start point, the bubble is dropped and its slot
        // stays free.
        if (world.y > SurfaceAt(world) - b.Radius * _liquid.lossyScale.x)
        {
            return;
        }

        b.Active = true;
        b.T.gameObject.SetActive(true);
        Place(b.T, b.Local, b.Radius);
    }

    private float WallRadial(float bubbleRadius)
    {
        const float WallGap = 0.075f;
        // Lets a wall bubble poke past the radius. For example, jar radius 1 and bubble 0.1 give a
        // gap of min(0.075, 0.06) = 0.06, so the centre sits at 0.96 and the edge at 1.06.
        float gap = Mathf.Min(_radius * WallGap, bubbleRadius * 0.6f);
        return _radius + gap - bubbleRadius;
    }

    private void UpdateBubble(Bubble b, float dt, Vector3 upLocal, float agitation)
    {
        float worldScale = _liquid.lossyScale.x;
        float bubbleWorld = b.Radius * worldScale;

        if (b.Emerge > 0f)
        {
            b.Emerge += dt;
            // Goes from 0 to 1 over EmergeTime.
            float k = Mathf.Clamp01(b.Emerge / b.EmergeTime);

            // World space, because the surface is not level along the gravity line.
            Vector3 world = _liquid.TransformPoint(b.Local);
            float surface = SurfaceAt(world);
            // Rides the local surface height, rising from 0.25 radii below it to 0.15 above.
            world.y = surface + Mathf.Lerp(-0.25f, 0.15f, k) * bubbleWorld;
            b.Local = _liquid.InverseTransformPoint(world);

            // Swell as it goes, then snap.
            float s = 1f + k * 0.18f + Mathf.Sin(k * 25f) * 0.03f * k;
            Place(b.T, b.Local, b.Radius * s);

            if (k >= 1f)
            {
                Pop(b, world, bubbleWorld);
            }
            return;
        }

        b.Phase += dt * 5f;

        // Rises along world up in local space; the horizontal part is then replaced below.
        Vector3 pos = b.Local + upLocal * (b.Speed * dt);
        Vector3 flat = new Vector3(pos.x - _center.x, 0f, pos.z - _center.z);

        if (b.Wall)
        {
            // Glides around the wall, letting it collect along the edge.
            b.Angle += Mathf.Sin(b.Phase) * dt * 0.6f;
            // A wall bubble keeps a fixed radial distance; only its angle drifts back and forth.
            flat = new Vector3(Mathf.Cos(b.Angle), 0f, Mathf.Sin(b.Angle)) * WallRadial(b.Radius);
        }
        else
        {
            Vector3 wander = new Vector3(
                Mathf.Sin(b.Phase),
                0f,
                Mathf.Cos(b.Phase * 0.8f)) * (_radius * 0.15f * dt * (1f + agitation));
            flat += wander;

            float limit = _radius - b.Radius * PopLife;
            if (flat.magnitude > limit)
            {
                flat = flat.normalized * limit;
            }
        }

        // Clamps local height so the sphere stays within the mesh's vertical bounds.
        float along = Mathf.Clamp(
            pos.y - _center.y,
            -_halfHeight + b.Radius,
            _halfHeight - b.Radius);
        b.Local = _center + flat + Vector3.up * along;

        float wobbleScale = 1f + Mathf.Sin(b.Phase * 2.3f) * 0.06f;
        Place(b.T, b.Local, b.Radius * wobbleScale);

        // Reached the surface: start emerging.
        Vector3 movedWorld = _liquid.TransformPoint(b.Local);
        float movedSurface = SurfaceAt(movedWorld);
        // Emerging begins once the centre is within 0.3 world radii of the surface.
        if (movedWorld.y >= movedSurface - bubbleWorld * 0.3f)
        {
            b.Emerge = 0.0001f;
            return;
        }

        // A bubble pressed against the top of the bounds (the bottom when the jar is upside down)
        // without meeting the surface is removed with no pop.
        if (Mathf.Abs(along) >= _halfHeight - b.Radius - 0.0001f)
        {
            b.Active = false;
            b.T.gameObject.SetActive(false);
        }
    }

    private void Pop(Bubble b, Vector3 world, float bubbleWorld)
    {
        b.Active = false;
        b.T.gameObject.SetActive(false);

        // Round-robin write: a fifth pop within 1.2 s overwrites the oldest slot.
        _pops[_popIndex] = new Vector4(world.x, world.y, world.z, 0f);
        _popIndex = (_popIndex + 1) % 4;

        // The integer overload excludes the maximum, so 3 to 5 specks, fewer if the speck pool
        // runs out.
        int count = Random.Range(3, 6);
        Vector3 upLocal = _liquid.InverseTransformDirection(Vector3.up).normalized;

        for (int i = 0; i < count; i++)
        {
            Speck s = _specks.Find(x => !x.Active);
            if (s == null)
            {
                return;
            }

            Vector3 side = Random.insideUnitSphere;
            // Removes the up component so the random part spreads only sideways.
            side -= upLocal * Vector3.Dot(side, upLocal);

            s.Local = b.Local;
            s.Radius = b.Radius * Random.Range(0.18f, 0.32f);
            s.Velocity = (upLocal * Random.Range(1.6f, 3f) + side * 1.4f) * (b.Radius * 6f);
            s.Life = 0f;
            s.Active = true;
            s.T.gameObject.SetActive(true);
            Place(s.T, s.Local, s.Radius);
        }
    }

    private void UpdateSpeck(Speck s, float dt, float worldScale)
    {
        s.Life += dt;

        // Falls out of the spray instead of rising like the host bubble.
        Vector3 fall = _liquid.InverseTransformDirection(Vector3.down)
                     * (3.4335f / Mathf.Max(0.0001f, worldScale));
        s.Velocity += fall * dt;
        s.Local += s.Velocity * dt;

        // Full size for 0.25 s, then shrinking to nothing at 0.6 s.
        float shrink = 1f - Mathf.Clamp01((s.Life - 0.25f) / 0.35f);
        Place(s.T, s.Local, s.Radius * shrink);

        Vector3 world = _liquid.TransformPoint(s.Local);
        float surface = SurfaceAt(world);

        // The 0.05 s grace keeps specks born at the surface from being culled at once.
        if (s.Life > 0.6f
            || (s.Life > 0.05f && world.y < surface - s.Radius * worldScale))
        {
            s.Active = false;
            s.T.gameObject.SetActive(false);
        }
    }

    // The surface tilts with the wobble, so each point gets its own height.
    private float SurfaceAt(Vector3 world)
    {
        Vector3 from = world - _surfaceCenter;
        // A plane through the surface centre. For example, with fillY 0.2 and wobbleX 0.1, a point
        // 0.5 along x gives 0.25.
        return _fillY + from.x * _wobbleX + from.z * _wobbleZ;
    }

    private static void Place(Transform t, Vector3 local, float radius)
    {
        t.localPosition = local;
        // The sphere mesh has radius 0.5, so a scale of twice the radius gives the intended size.
        t.localScale = Vector3.one * (radius * 2f);
    }

    private Transform CreateSphere(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(_liquid, false);

        MeshFilter filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = _sphere;

        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        go.SetActive(false);
        return go.transform;
    }

    private static Mesh BuildSphere(int lon, int lat)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var triangles = new List<int>();

        for (int y = 0; y <= lat; y++)
        {
            // Rings run from pole to pole with a duplicated seam column; 12 by 8 yields 117
            // vertices and 192 triangles.
            float v = Mathf.PI * y / lat;
            for (int x = 0; x <= lon; x++)
            {
                float u = Mathf.PI * 2f * x / lon;
                Vector3 n = new Vector3(
                    Mathf.Sin(v) * Mathf.Cos(u),
                    Mathf.Cos(v),
                    Mathf.Sin(v) * Mathf.Sin(u));
                vertices.Add(n * 0.5f);
                normals.Add(n);
            }
        }

        for (int y = 0; y < lat; y++)
        {
            for (int x = 0; x < lon; x++)
            {
                int i = y * (lon + 1) + x;
                int j = i + (lon + 1);
                triangles.Add(i);
                triangles.Add(i + 1);
                triangles.Add(j);
                triangles.Add(i + 1);
                triangles.Add(j + 1);
                triangles.Add(j);
            }
        }

        Mesh mesh = new Mesh();
        mesh.name = "MoreGunsBubble";
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }
}

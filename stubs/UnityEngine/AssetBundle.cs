// Stand-in for the Unity engine (not the real engine): AssetBundle, reading the placeholder text bundle format.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine;

public class AssetBundle : Object
{
    sealed class Entry
    {
        public string Type, Name;
        public string[] Flags;
        public readonly List<(int depth, string name, string[] flags)> Parts = new();
    }

    readonly List<Entry> _entries = new();
    readonly Dictionary<string, Object> _built = new();
    static GameObject _holder;

    /// <summary>
    /// Reads a plain-text list of named entries rather than a built binary bundle as Unity does; a
    /// missing, unreadable or malformed file gives null, as a failed load does in Unity.
    /// </summary>
    public static AssetBundle LoadFromFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { _name = Path.GetFileName(path) };
            Entry last = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.TrimEnd();
                var body = line.TrimStart();
                if (body.Length == 0 || body[0] == '#') continue;
                var words = body.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int indent = line.Length - body.Length;
                if (indent == 0)
                {
                    if (words.Length < 2) return null;
                    bundle._entries.Add(last = new Entry { Type = words[0], Name = words[1], Flags = words[2..] });
                }
                else if (last != null) last.Parts.Add((indent / 2, words[0], words[1..]));
            }
            return bundle;
        }
        catch (Exception) { return null; }
    }

    public T LoadAsset<T>(string name) where T : Object
    {
        var e = _entries.Find(x => x.Name == name);
        if (e == null) return null;
        if (!_built.TryGetValue(e.Name, out var asset)) _built[e.Name] = asset = Build(e);
        return asset as T;
    }

    /// <summary>
    /// Gives each name exactly as written in the file, while Unity gives lowercase asset paths.
    /// </summary>
    public string[] GetAllAssetNames() => _entries.ConvertAll(e => e.Name).ToArray();

    static Object Build(Entry e)
    {
        switch (e.Type)
        {
            case "AudioClip": return new AudioClip { name = e.Name };
            case "Material": return Blank(e.Name);
            case "GameObject": break;
            default: return null;
        }
        // Built under a hidden inactive holder, so the asset stays dormant and is never found or hit.
        if (_holder is null)
        {
            _holder = new GameObject("AssetBundleAssets");
            _holder.SetActive(false);
        }
        var root = new GameObject(e.Name);
        root.transform.SetParent(_holder.transform, false);
        Dress(root, e.Flags);
        var stack = new List<GameObject> { root };
        foreach (var (depth, name, flags) in e.Parts)
        {
            int d = Math.Clamp(depth, 1, stack.Count);
            var g = new GameObject(name);
            g.transform.SetParent(stack[d - 1].transform, false);
            stack.RemoveRange(d, stack.Count - d);
            stack.Add(g);
            Dress(g, flags);
        }
        return root;
    }

    static void Dress(GameObject g, string[] flags)
    {
        if (Array.IndexOf(flags, "mesh") >= 0)
        {
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.CreateCube(Vector3.one * 0.1f);
            g.AddComponent<MeshRenderer>().sharedMaterial = Blank(g.name);
        }
        if (Array.IndexOf(flags, "particles") >= 0)
        {
            g.AddComponent<ParticleSystem>();
            g.AddComponent<ParticleSystemRenderer>().sharedMaterial = Blank(g.name);
        }
    }

    static Material Blank(string name) => new(name, "_Color", "_TintColor", "_EmissionColor", "_EmissionMap", "_MainTex");
}

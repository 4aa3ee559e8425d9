// Stand-in for the Unity engine (not the real engine): the frame loop and messages, Time, Input, KeyCode.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class Engine
{
    internal const int AwakeM = 0, StartM = 1, FixedUpdateM = 2, UpdateM = 3, LateUpdateM = 4, OnDestroyM = 5, OnCollisionEnterM = 6;
    static readonly string[] Messages = { "Awake", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDestroy", "OnCollisionEnter" };
    static readonly Dictionary<Type, (int order, MethodInfo[] methods)> cache = new();
    static readonly List<MonoBehaviour> all = new();
    internal static readonly List<(Object obj, double at)> pending = new();
    internal static double now, fixedNow;
    /// <summary>
    /// Every frame lasts exactly 1/60 s, unlike Unity, whose frame time follows the real frame
    /// rate.
    /// </summary>
    const double FrameTime = 1.0 / 60.0;

    // Steps one frame of 1/60 s.
    public static void Step()
    {
        now += FrameTime;
        Time.frameCount++;
        Input.BeginFrame();
        Time.deltaTime = (float)FrameTime;
        Starts();
        while (fixedNow + 0.02 <= now + 1e-9)
        {
            fixedNow += 0.02;
            Time.deltaTime = Time.fixedDeltaTime;
            Phase(FixedUpdateM);
            Physics.Step(Time.fixedDeltaTime);
        }
        Time.deltaTime = (float)FrameTime;
        Starts();
        Phase(UpdateM);
        Phase(LateUpdateM);
        EndOfFrame();
        Input.EndFrame();
    }

    // Steps frames until that much time has passed.
    public static void Run(float seconds)
    {
        double end = now + seconds - 1e-6;
        while (now < end) Step();
    }

    static (int order, MethodInfo[] methods) Info(Type type)
    {
        if (cache.TryGetValue(type, out var info)) return info;
        var ms = new MethodInfo[Messages.Length];
        for (int k = 0; k < ms.Length; k++)
        {
            var args = k == OnCollisionEnterM ? new[] { typeof(Collision) } : Type.EmptyTypes;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && ms[k] == null; t = t.BaseType)
                ms[k] = t.GetMethod(Messages[k], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
        }
        int order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
        return cache[type] = (order, ms);
    }

    // Kept sorted by execution order, then creation order.
    internal static void Add(MonoBehaviour b)
    {
        int o = Info(b.GetType()).order, i = all.Count;
        while (i > 0 && Info(all[i - 1].GetType()).order > o) i--;
        all.Insert(i, b);
    }

    internal static void Send(Component c, int message, object arg = null)
    {
        var m = Info(c.GetType()).methods[message];
        if (m == null) return;
        try { m.Invoke(c, arg == null ? null : new[] { arg }); }
        catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException ?? e); }
        catch (Exception e) { Console.Error.WriteLine(e); }
    }

    internal static void Awake(Component c)
    {
        if (c.awoken || c.destroyed) return;
        c.awoken = true;
        if (c is MonoBehaviour) Send(c, AwakeM);
    }

    static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && b.go.activeInHierarchy;

    static void Starts()
    {
        int n;
        do
        {
            n = all.Count;
            foreach (var b in all.ToArray())
                if (!b.started && b.awoken && Live(b)) { b.started = true; Send(b, StartM); }
        } while (all.Count != n);
    }

    static void Phase(int message)
    {
        foreach (var b in all.ToArray())
            if (b.started && Info(b.GetType()).methods[message] != null && Live(b)) Send(b, message);
    }

    internal static void SendCollision(GameObject g, Collision collision)
    {
        foreach (var c in g.comps.ToArray())
            if (c is MonoBehaviour b && b.awoken && Live(b)) Send(b, OnCollisionEnterM, collision);
    }

    static void EndOfFrame()
    {
        for (bool any = true; any;)
        {
            any = false;
            for (int i = 0; i < pending.Count; i++)
            {
                if (pending[i].at > now + 1e-9) continue;
                var o = pending[i].obj;
                pending.RemoveAt(i--);
                Object.Kill(o);
                any = true;
            }
        }
        pending.RemoveAll(p => p.obj.destroyed);
        all.RemoveAll(b => b.destroyed);
        GameObject.scene.RemoveAll(g => g.destroyed);
        Physics.colliders.RemoveAll(c => c.destroyed);
        Physics.bodies.RemoveAll(r => r.destroyed);
    }
}

public static class Time
{
    /// <summary>
    /// Reads the frame clock even inside FixedUpdate, where Unity's Time.time gives the fixed-step
    /// time instead.
    /// </summary>
    public static float time => (float)Engine.now;
    public static float deltaTime { get; internal set; } = 1f / 60f;
    /// <summary>
    /// Fixed at 0.02 s; Unity also defaults to 0.02 s but lets it be set.
    /// </summary>
    public static float fixedDeltaTime => 0.02f;
    public static int frameCount { get; internal set; }
}

/// <summary>
/// Only three keys, where Unity's KeyCode has a member for every key.
/// </summary>
public enum KeyCode { None, F8, F9 }

public static class Input
{
    static readonly HashSet<KeyCode> held = new(), queued = new(), down = new();

    /// <summary>
    /// Settable here, unlike Unity's read-only property; it is cleared at the end of each frame.
    /// </summary>
    public static Vector2 mouseScrollDelta { get; set; }
    public static void Press(KeyCode key) { held.Add(key); queued.Add(key); }
    public static void Release(KeyCode key) => held.Remove(key);
    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);

    internal static void BeginFrame() { down.Clear(); down.UnionWith(queued); queued.Clear(); }
    internal static void EndFrame() { down.Clear(); mouseScrollDelta = Vector2.zero; }
}

// One booted game for the whole run: Plugin.Awake may run only once per process, so every test shares it and
// builds what it shoots at.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MoreGuns.Tests;

public sealed class GameFixture
{
    /// <summary>
    /// This file is deleted when the fixture is built, so every run starts from the default
    /// settings.
    /// </summary>
    public static readonly string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", "SyraNo.MoreGuns.cfg");
    private readonly StringWriter _log = new();

    public GameFixture()
    {
        // Everything written to the console is captured into _log, which tests read through Log.
        // The writer is wrapped so that writes are thread-safe.
        Console.SetOut(TextWriter.Synchronized(_log));
        if (File.Exists(ConfigPath))
        {
            File.Delete(ConfigPath);
        }
        Level.Mode = GameMode.Singleplayer;
        // The set-up order is: the level, then the plugin, then the item folder, then one frame
        // with the level marked as generated.
        Level.Build();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        StatsManager.instance.LoadItemsFromFolder();
        LevelGenerator.Instance.Generated = true;
        Engine.Step();
    }

    public string Log => _log.ToString();
}

/// <summary>
/// xUnit creates a single GameFixture for every test class in the "Game" collection, and does not
/// run tests in one collection in parallel.
/// </summary>
[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

[Collection("Game")]
public abstract class GameTest : IDisposable
{
    protected readonly GameFixture Game;
    /// <summary>
    /// Objects made through the helpers, all destroyed in Dispose.
    /// </summary>
    private readonly List<GameObject> _made = new();

    protected GameTest(GameFixture game) => Game = game;

    protected static Transform Camera => UnityEngine.Camera.main.transform;

    protected EnemyParent AddEnemy(Enemy.EnemyType type, Vector3 at)
    {
        var enemy = Level.AddEnemy("Target", type, at);
        _made.Add(enemy.gameObject);
        Engine.Step();
        return enemy;
    }

    protected PhysGrabObject AddProp(Vector3 at)
    {
        var prop = Level.AddProp("Box", at);
        _made.Add(prop.gameObject);
        return prop;
    }

    protected GameObject AddWall(Vector3 center, Vector3 size)
    {
        var wall = new GameObject("Wall");
        wall.AddComponent<BoxCollider>().size = size;
        wall.transform.position = center;
        _made.Add(wall);
        return wall;
    }

    /// <summary>
    /// Single throws unless exactly one registered item has this name. The gun appears one unit in
    /// front of the camera, and one frame runs before the component is looked up.
    /// </summary>
    protected T Spawn<T>(string gunName) where T : Component
    {
        var item = WeaponRegistry.Items.Single(i => i.itemName == gunName);
        var gun = REPOLib.Modules.Items.SpawnItem(item, Camera.position + Camera.forward, Quaternion.identity);
        _made.Add(gun);
        Engine.Step();
        return gun.GetComponent<T>();
    }

    // Grabs the gun, so that the local player is its shooter, and aims it at a point.
    protected ItemGun Hold(string gunName, Vector3 aim)
    {
        var gun = Spawn<ItemGun>(gunName);
        Look(aim);
        PhysGrabber.instance.Grab(gun.GetComponent<PhysGrabObject>());
        // Half a second lets the grab take hold before the test goes on.
        Engine.Run(0.5f);
        return gun;
    }

    protected static void Look(Vector3 point) => Camera.rotation = Quaternion.LookRotation(point - Camera.position);

    protected static Vector3 Center(EnemyParent enemy) => enemy.Enemy.CenterTransform.position;

    /// <summary>
    /// The order matters: first the grab is released, then the test's objects are destroyed, then
    /// one frame is run, then destroyed enemies are dropped from the director's list, and finally
    /// the game mode is reset.
    /// </summary>
    public void Dispose()
    {
        if (PhysGrabber.instance.grabbed)
        {
            PhysGrabber.instance.Release();
        }
        foreach (var made in _made)
        {
            Object.Destroy(made);
        }
        Engine.Step();
        // Entries that compare equal to null, meaning destroyed enemies, are removed.
        EnemyDirector.instance.enemiesSpawned.RemoveAll(e => e == null);
        Level.Mode = GameMode.Singleplayer;
    }
}

// The example host: plays the part of BepInEx and the game around MoreGuns.dll, on the stand-ins in stubs/.
// Usage: dotnet run --project example [-- --host | --client], then one command a line on stdin.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

internal static class Program
{
    private static void Main(string[] args)
    {
        // 1. The level.
        Level.Mode = args.Contains("--host") ? GameMode.Host : args.Contains("--client") ? GameMode.Client : GameMode.Singleplayer;
        // This must run before AddEnemy. An enemy joins EnemyDirector.instance.enemiesSpawned, the
        // list that status prints, only if the director built here already exists.
        Level.Build();
        // Positions are floor points, and AddEnemy lifts the body by half its height. Heavy is 1.6
        // m tall, so Brute's centre is at (-3, 0.8, 8) and its mass is 1 << 3 = 8. Light is 0.8 m
        // tall, so Runner's centre is at (0, 0.4, 8) and its mass is 2.
        Level.AddEnemy("Brute", Enemy.EnemyType.Heavy, new Vector3(-3f, 0f, 8f));
        Level.AddEnemy("Runner", Enemy.EnemyType.Light, new Vector3(0f, 0f, 8f));
        // A prop is placed by its centre, unlike an enemy. A y of 0.3 is half the 0.6 m box, so
        // the crate rests on the floor.
        Level.AddProp("Crate", new Vector3(3f, 0.3f, 6f));

        // 2. BepInEx loads the plug-in class onto a GameObject, which runs its Awake.
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "MoreGuns.dll"));
        // This takes the first type that carries BepInPlugin, and First throws if the assembly has
        // none.
        var pluginType = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        // AddComponent<T> is generic, so the plug-in type is bound at run time through
        // MakeGenericMethod. The BaseUnityPlugin constructor reads the BepInPlugin attribute for
        // the log name and the settings file name.
        typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(pluginType)
            .Invoke(new GameObject("BepInEx_Manager"), null);

        // 3. The game loads its items, 4. the level is generated.
        StatsManager.instance.LoadItemsFromFolder();
        LevelGenerator.Instance.Generated = true;
        if (Level.Mode == GameMode.Client)
        {
            // The remote host has already spawned one of each registered gun.
            int i = 0;
            // Guns are laid in a row 1 m apart, starting at x = -1.5, 0.2 m up and 1.5 m ahead.
            // With three registered guns, they sit at x = -1.5, -0.5 and 0.5.
            foreach (var item in REPOLib.Modules.Items.Registered)
            {
                UnityEngine.Object.Instantiate(item.prefab.Prefab, new Vector3(-1.5f + i++, 0.2f, 1.5f), Quaternion.identity);
            }
        }
        Engine.Step();

        // 5. The player's input, one command a line.
        string line;
        // ReadLine gives null at the end of input, which ends the program, so a piped script file
        // behaves like typed commands.
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The line is split only on spaces, with empty entries removed, so words may be
            // separated by several spaces. Blank lines and lines starting with # are skipped.
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                continue;
            }
            try
            {
                Run(words);
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException)
            {
                // Only bad numbers, missing words and unknown key names are reported here, and the
                // loop goes on. For example, "wait" with no number prints the line with the index
                // message. Any other exception is not caught.
                Console.WriteLine("? " + line + " (" + e.Message + ")");
            }
        }
    }

    /// <summary>
    /// The invariant culture makes the decimal mark a dot whatever the machine's locale.
    /// </summary>
    private static float Number(string[] words, int i) => float.Parse(words[i], CultureInfo.InvariantCulture);

    private static KeyCode Key(string[] words) => Enum.Parse<KeyCode>(words[1], true);

    private static void Run(string[] words)
    {
        var camera = Camera.main.transform;
        var grabber = PhysGrabber.instance;
        switch (words[0])
        {
            case "wait":
                Engine.Run(Number(words, 1));
                break;
            case "press":
                // The key is down for exactly one Engine.Step and then released. The hold and
                // release commands keep it down across any number of waits.
                Input.Press(Key(words));
                Engine.Step();
                Input.Release(Key(words));
                break;
            case "hold":
                Input.Press(Key(words));
                break;
            case "release":
                Input.Release(Key(words));
                break;
            case "look":
                // This turns the camera toward the world point x y z. With the camera still at its
                // start, 1.6 m above the origin, "look 0 0.4 8" faces the Runner's centre, tilted
                // slightly down.
                camera.rotation = Quaternion.LookRotation(new Vector3(Number(words, 1), Number(words, 2), Number(words, 3)) - camera.position);
                break;
            case "grab":
                // A second grab releases whatever is held instead of picking something new.
                if (grabber.grabbed)
                {
                    Console.WriteLine("released " + grabber.grabbedPhysGrabObject.name);
                    grabber.Release();
                    break;
                }
                // The search skips player tumble bodies and anything 10 m or more from the camera.
                // It then takes the object best aligned with the view, but only if its cosine to
                // the camera's forward exceeds 0.3, about 72.5°. Enemy bodies and guns count.
                // Looking along +z from (0, 1.6, 0), the Runner scores 8 / 8.09 ≈ 0.99 against the
                // crate's 6 / 6.83 ≈ 0.88, so the Runner is taken.
                var target = UnityEngine.Object.FindObjectsOfType<PhysGrabObject>()
                    .Where(o => o.GetComponent<PlayerTumble>() == null)
                    .Where(o => Vector3.Distance(o.centerPoint, camera.position) < 10f)
                    .OrderByDescending(o => Vector3.Dot((o.centerPoint - camera.position).normalized, camera.forward))
                    .FirstOrDefault(o => Vector3.Dot((o.centerPoint - camera.position).normalized, camera.forward) > 0.3f);
                if (target == null)
                {
                    Console.WriteLine("nothing to grab");
                    break;
                }
                grabber.Grab(target);
                Console.WriteLine("grabbed " + target.name);
                break;
            case "fire":
                // Only a held object with an ItemGun can fire. RequestShot just sets a flag that
                // the gun's next Update consumes, and no step runs here, so the shot happens
                // during a later wait or press. The gun clears the flag on every Update, so a
                // request made while it is not Idle is dropped.
                var gun = grabber.grabbed && grabber.grabbedPhysGrabObject != null ? grabber.grabbedPhysGrabObject.GetComponent<ItemGun>() : null;
                if (gun == null)
                {
                    Console.WriteLine("no gun held");
                    break;
                }
                gun.RequestShot();
                break;
            case "mouse":
                // The look input keeps this value for one Engine.Step, then goes back to zero, so
                // each mouse command is one frame of movement.
                var look = InputManager.instance.inputActions[InputKey.Look];
                look.SetValue(new Vector2(Number(words, 1), Number(words, 2)));
                Engine.Step();
                look.SetValue(Vector2.zero);
                break;
            case "scroll":
                // One step runs with this scroll delta.
                Input.mouseScrollDelta = new Vector2(0f, Number(words, 1));
                Engine.Step();
                break;
            case "status":
                Status();
                break;
            default:
                Console.WriteLine("? " + string.Join(' ', words));
                break;
        }
    }

    // What a player would see: enemies, players, props and guns, and the lights that are on.
    private static void Status()
    {
        Console.WriteLine($"-- t={Time.time:0.00}s");
        foreach (var parent in EnemyDirector.instance.enemiesSpawned)
        {
            var enemy = parent.Enemy;
            var body = enemy.Rigidbody.transform;
            // Despawned enemies stay in the director's list, so they are printed too, with their
            // despawn countdown and a "(despawned)" mark. Scale is the body's x scale, and mass is
            // that of its grab object's rigidbody.
            Console.WriteLine($"enemy {parent.enemyName} ({enemy.Type}) pos {body.position} scale {body.localScale.x:0.00} mass {enemy.Rigidbody.physGrabObject.rb.mass:0.00} health {enemy.Health.healthCurrent} stun {enemy.StateStunned.stunTimer:0.0} despawn {parent.DespawnedTimer:0} state {enemy.CurrentState}{(parent.Spawned ? "" : " (despawned)")}");
        }
        foreach (var player in SemiFunc.PlayerGetAll())
        {
            Console.WriteLine($"player {player.name} pos {player.transform.position} scale {player.playerAvatarVisuals.transform.localScale.x:0.00} health {player.playerHealth.health} voice pitch {player.voiceChat.pitchOverride:0.00} tumbling {player.tumble.isTumbling}");
        }
        // Each grabbable object is printed at most once. A gun is shown with its battery and a
        // held flag. Any other object is shown as a prop, unless it is an enemy body, already
        // printed above, or a player's tumble body.
        foreach (var obj in UnityEngine.Object.FindObjectsOfType<PhysGrabObject>())
        {
            var gun = obj.GetComponent<ItemGun>();
            if (gun != null)
            {
                var battery = obj.GetComponent<ItemBattery>();
                Console.WriteLine($"gun {obj.GetComponent<ItemAttributes>().item.itemName} pos {obj.transform.position} state {gun.stateCurrent} battery {battery.batteryLifeInt}/{battery.batteryBars}{(obj.playerGrabbing.Count > 0 ? " held" : "")}");
            }
            else if (!obj.isEnemy && obj.GetComponent<PlayerTumble>() == null)
            {
                Console.WriteLine($"prop {obj.name} pos {obj.transform.position}");
            }
        }
        foreach (var light in UnityEngine.Object.FindObjectsOfType<Light>().Where(l => l.intensity > 0.01f))
        {
            Console.WriteLine($"light {light.name} at {light.transform.position} intensity {light.intensity:0.00} color {light.color}");
        }
    }
}

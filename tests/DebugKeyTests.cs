/*
 * Exercises the two debug keys. F8 spawns the next gun in a fixed cycle, and only when chat is
 * closed, the level is not a menu and generation has finished. Holding F9 moves the held gun's
 * model under an inspect anchor with a light: look input tilts it and scroll input brings it
 * closer. Releasing F9 puts the model back. Key presses go through Input, and Engine.Step runs the
 * frame in which the mod reads them.
 */
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace MoreGuns.Tests;

public class DebugKeyTests : GameTest
{
    public DebugKeyTests(GameFixture game) : base(game)
    {
        // As if the settings file had been edited before the start.
        var path = Path.GetTempFileName();
        // Both entries are already true in the file, so Bind returns them as true even though
        // their defaults are false.
        File.WriteAllText(path, "[Debug]\nSpawnKeyEnabled = true\nInspectKeyEnabled = true\n");
        var config = new ConfigFile(path);
        Plugin.DebugSpawnEnabled = config.Bind("Debug", "SpawnKeyEnabled", false, "");
        Plugin.InspectEnabled = config.Bind("Debug", "InspectKeyEnabled", false, "");
        File.Delete(path);
    }

    /// <summary>
    /// The key is down for exactly one frame, so each call counts as a single press.
    /// </summary>
    private static void Press(KeyCode key)
    {
        Input.Press(key);
        Engine.Step();
        Input.Release(key);
    }

    [Fact]
    public void TheSpawnKeyCyclesThroughTheGunsInALevel()
    {
        // Not while chatting, in a menu level or before the level is generated.
        ChatManager.instance.chatActive = true;
        Press(KeyCode.F8);
        ChatManager.instance.chatActive = false;
        Level.InMenu = true;
        Press(KeyCode.F8);
        Level.InMenu = false;
        LevelGenerator.Instance.Generated = false;
        Press(KeyCode.F8);
        LevelGenerator.Instance.Generated = true;
        // None of the three blocked presses may have logged a spawn.
        Assert.DoesNotContain("Debug spawned", Game.Log);

        // This is the expected cycle order: after the fourth gun it wraps back to the Gravity Gun.
        foreach (var name in new[] { "Gravity Gun", "Void Gun", "Slime Gun", "Shrink Gun", "Gravity Gun" })
        {
            // Split yields one more piece than there are matches, so before + 1 means exactly one
            // new log line for this name.
            int before = Game.Log.Split("Debug spawned " + name + ".").Length;
            Press(KeyCode.F8);
            Assert.Equal(before + 1, Game.Log.Split("Debug spawned " + name + ".").Length);
        }
        var spawned = Object.FindObjectsOfType<ItemGun>();
        // Five presses give five guns. These guns are not in _made, so they are destroyed here
        // rather than in Dispose.
        Assert.Equal(5, spawned.Length);
        foreach (var gun in spawned)
        {
            Object.Destroy(gun.gameObject);
        }
    }

    [Fact]
    public void HoldingTheInspectKeyShowsTheHeldGunUpClose()
    {
        var gun = Hold("Gravity Gun", Camera.position + Vector3.forward * 5f);
        var model = WeaponParts.FindDeep(gun.transform, "GravityGunModel");
        Input.Press(KeyCode.F9);
        Engine.Step();
        Assert.Equal("Pivot", model.parent.name);
        Assert.Equal("MoreGunsInspectAnchor", model.parent.parent.name);
        Assert.NotNull(model.parent.parent.GetComponentInChildren<Light>());
        Assert.True(InputManager.instance.aimingDisabledTimer > 0f);

        var pivot = model.parent;
        var look = InputManager.instance.inputActions[InputKey.Look];
        // A large upward look value must leave the pitch clamped at 89°.
        look.SetValue(new Vector2(0f, 500f));
        Engine.Step();
        look.SetValue(Vector2.zero);
        Assert.Equal(89f, pivot.localRotation.eulerAngles.x, 1);

        float distance = pivot.parent.localPosition.z;
        Input.mouseScrollDelta = new Vector2(0f, 1f);
        Engine.Run(1f);
        // One second of scroll input at 1 brings the anchor to 90% of its former distance.
        Assert.Equal(distance * 0.9f, pivot.parent.localPosition.z, 2);
        // The key is released so that the next test does not start out inspecting.
        Input.Release(KeyCode.F9);
    }

    [Fact]
    public void ReleasingTheInspectKeyPutsTheModelBackAndADestroyedGunTakesItsModel()
    {
        var gun = Hold("Gravity Gun", Camera.position + Vector3.forward * 5f);
        var model = WeaponParts.FindDeep(gun.transform, "GravityGunModel");
        var (parent, position, rotation, scale) = (model.parent, model.localPosition, model.localRotation, model.localScale);
        Input.Press(KeyCode.F9);
        Engine.Step();
        var anchor = model.parent.parent.gameObject;
        Input.Release(KeyCode.F9);
        Engine.Step();

        Assert.Equal(parent, model.parent);
        Assert.Equal((position, rotation, scale), (model.localPosition, model.localRotation, model.localScale));
        // The anchor object is gone once the key is released.
        Assert.True(anchor == null);

        Input.Press(KeyCode.F9);
        Engine.Step();
        // When the gun is destroyed while being inspected, its model goes with it instead of being
        // put back.
        Object.Destroy(gun.gameObject);
        Engine.Run(0.1f);
        Input.Release(KeyCode.F9);
        Assert.True(model == null);
    }
}

using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Input;
using MelonLoader;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuestFreecam.Tests;

/// <summary>Each test starts a new game session with the mod loaded through the MelonLoader stand-in.</summary>
public abstract class ModTest : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    protected readonly StringWriter Log = new();
    protected readonly MelonMod Mod;
    protected RigManager Rig = null!;
    protected Camera Camera = null!;

    protected ModTest()
    {
        Console.SetOut(Log);
        Game.Reset();
        Mod = MelonMod.Load(typeof(FreecamController).Assembly);
    }

    protected static XRController Left => Game.Xr.LeftController;
    protected static XRController Right => Game.Xr.RightController;
    protected bool Mounted => Camera.transform.parent?.name == "QuestFreecamAnchor";

    /// <summary>The menu opens, the rig spawns, and a few frames pass with nothing pressed.</summary>
    protected void Start(string camera = "Headset")
    {
        Game.OpenMenu();
        Rig = Game.Spawn(camera);
        Camera = Rig.ControllerRig.headset.GetComponent<Camera>();
        Game.Frames(0.3f);
    }

    /// <summary>The default chord, left grip and stick click, pressed for a frame and released.</summary>
    protected static void Chord()
    {
        Left.GripButton = Left.JoystickButton = true;
        Game.Frame();
        Left.GripButton = Left.JoystickButton = false;
        Game.Frame();
    }

    protected static Element Setting(string name) =>
        ((PageLinkElement)Page.Root.Elements.Single(each => each.ElementName == "Quest Freecam")).LinkedPage.Elements.Single(each => each.ElementName == name);

    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

    public void Dispose()
    {
        foreach (var mod in MelonMod.RegisteredMelons.ToArray()) mod.Unload();
        Console.SetOut(_console);
    }
}

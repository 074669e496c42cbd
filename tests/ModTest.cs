using Il2CppSLZ.Marrow;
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

    public void Dispose()
    {
        if (MelonMod.RegisteredMelons.Contains(Mod)) Mod.Unload();
        Console.SetOut(_console);
    }
}

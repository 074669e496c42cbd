/*
 * Checks the mod's lifecycle. Loading logs readiness and patches four methods. Unloading releases
 * the camera, removes every patch, clears every BoneLib hook the mod set, and empties the BoneMenu
 * root. The second test checks that the menu page is added only once its root exists, and only
 * once.
 */
using BoneLib;
using BoneLib.BoneMenu;
using StandIn;
using Xunit;

namespace QuestFreecam.Tests;

public class LoadTests : ModTest
{
    [Fact]
    public void LoadingInstallsThePatchesAndUnloadingRemovesEveryHook()
    {
        Start();
        Chord();
        Assert.Contains("QuestFreecam ready. BoneMenu > Quest Freecam.", Log.ToString());
        Assert.Equal(4, Mod.HarmonyInstance.GetPatchedMethods().Count());

        Mod.Unload();
        Assert.Contains("Freecam released: mod unloaded.", Log.ToString());
        Assert.Empty(Mod.HarmonyInstance.GetPatchedMethods());
        Assert.Null(Hooking.OnLevelLoading);
        Assert.Null(Hooking.OnLevelLoaded);
        Assert.Null(Hooking.OnLevelUnloaded);
        Assert.Null(Hooking.OnSwitchAvatarPrefix);
        Assert.Null(Hooking.OnSwitchAvatarPostfix);
        Assert.Null(Hooking.OnPlayerResurrected);
        Assert.Empty(Page.Root.Elements);
        Assert.False(Mounted);
    }

    [Fact]
    public void TheMenuPageAppearsOnceTheRootExistsAndOnlyOnce()
    {
        // Opening the menu after half a second shows no page yet. After another second the page is
        // present exactly once, not once per frame.
        Game.Frames(0.5f);
        Game.OpenMenu();
        Assert.Empty(Page.Root.Elements);
        Game.Frames(1f);
        Assert.Single(Page.Root.Elements, each => each.ElementName == "Quest Freecam");
    }
}

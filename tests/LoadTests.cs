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
        Game.OpenMenu();
        Game.Frame();
        Assert.Contains("QuestFreecam ready. BoneMenu > Quest Freecam.", Log.ToString());
        Assert.Equal(4, Mod.HarmonyInstance.GetPatchedMethods().Count());
        Assert.NotEmpty(Page.Root.Elements);

        Mod.Unload();
        Assert.Empty(Mod.HarmonyInstance.GetPatchedMethods());
        Assert.Null(Hooking.OnLevelLoading);
        Assert.Null(Hooking.OnPlayerResurrected);
        Assert.Empty(Page.Root.Elements);
    }
}

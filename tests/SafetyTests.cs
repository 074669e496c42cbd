/*
 * Checks that outside events release the freecam and that it comes back correctly afterwards.
 * Covered are level changes, avatar switches, respawns, rig destruction, pausing, lost tracking,
 * and the Quest case where the rig has only a main camera.
 */
using BoneLib;
using MelonLoader;
using StandIn;
using UnityEngine;
using Xunit;

namespace QuestFreecam.Tests;

public class SafetyTests : ModTest
{
    [Fact]
    public void ALevelChangeReleasesAndOnlyTheNewRigIsTakenUp()
    {
        Start();
        Chord();
        Hooking.OnLevelLoading(default);
        Assert.Contains("Freecam released: level transition.", Log.ToString());
        Assert.False(Mounted);
        // A chord pressed during the transition does not remount the old rig. It waits and is
        // taken up by the new level's rig once that rig exists.
        Game.Frames(0.3f);
        Chord();
        Game.Frames(0.5f);
        Assert.False(Mounted);

        Rig = Game.ChangeLevel();
        Camera = Rig.ControllerRig.headset.GetComponent<Camera>();
        Game.Frames(0.3f);
        Assert.True(Mounted);
    }

    [Theory]
    [InlineData("avatar changing")]
    [InlineData("player respawned")]
    [InlineData("level transition")]
    public void AnAvatarSwitchARespawnOrTheRigsDestructionReleases(string reason)
    {
        Start();
        Chord();
        if (reason == "avatar changing") Game.SwitchAvatar();
        else if (reason == "player respawned") Game.Respawn(Rig);
        else Rig.OnDestroy();
        Assert.Contains("Freecam released: " + reason + ".", Log.ToString());
        Assert.False(Mounted);
    }

    [Fact]
    public void PauseStopsFlightWhileTheHeadIsFollowedAndLostTrackingReleases()
    {
        Start();
        Chord();
        Left.Joystick2DAxis = new(0f, 1f);
        Game.Frames(0.2f);
        var start = Camera.transform.position;
        // While paused the stick no longer flies the camera, but the head offset is still applied
        // both locally and in world space.
        Rig.ControllerRig.IsPaused = true;
        Game.Xr.HMD.Position += new Vector3(0f, 0.1f, 0f);
        Game.Frames(0.2f);
        Assert.True(Mounted);
        Near(new Vector3(0f, 0.1f, 0f), Camera.transform.localPosition);
        Near(start + new Vector3(0f, 0.1f, 0f), Camera.transform.position);

        Rig.ControllerRig.IsPaused = false;
        Left.Joystick2DAxis = Vector2.zero;
        Game.Frame();
        // After unpausing with the stick centred, the camera stays exactly where the pause left
        // it.
        Near(start + new Vector3(0f, 0.1f, 0f), Camera.transform.position);

        Game.Xr.HMD.IsTracking = false;
        Game.Frame();
        Assert.Contains("Freecam released: tracking unavailable.", Log.ToString());
        Assert.False(Mounted);
    }

    [Fact]
    public void OnQuestARigWithOnlyAMainCameraIsTakenAfterFiveSeconds()
    {
        // The mod is reloaded as Android so the platform check applies. A rig with only a main
        // camera is not taken at 4.2 s but is taken by 4.8 s.
        Mod.Unload();
        Application.platform = RuntimePlatform.Android;
        MelonMod.Load(typeof(FreecamController).Assembly);
        Start("Main Camera");
        Chord();
        Game.Frames(4.2f);
        Assert.False(Mounted);
        Game.Frames(0.6f);
        Assert.True(Mounted);
    }
}

/*
 * Checks how mounting is requested and how releasing restores the rig. Covered are chord press
 * edges, requests made before a rig exists, expiry of waiting requests, the BoneMenu toggle, and
 * the restored camera hierarchy for each release reason.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace QuestFreecam.Tests;

public class ToggleTests : ModTest
{
    [Fact]
    public void AChordHeldSinceBeforeMustBeReleasedThenAPressMounts()
    {
        Start();
        // The buttons of the RightBTrigger chord are held before that combo is selected, so they
        // must be released and pressed again before anything mounts.
        Right.BButton = Right.TriggerButton = true;
        // LeftGripClick, RightGripClick, LeftYTrigger, RightBTrigger.
        for (var step = 0; step < 3; step++) Setting("Toggle Combo").OnSelectRight();
        Game.Frames(0.2f);
        Assert.False(Mounted);

        Right.BButton = Right.TriggerButton = false;
        Game.Frame();
        Right.BButton = Right.TriggerButton = true;
        Game.Frame();
        Assert.True(Mounted);
    }

    [Fact]
    public void ARequestBeforeTheRigIsReadyWaitsUnlessASecondPressCancelsIt()
    {
        // With no rig yet, the first chord queues a request and the second cancels it. The third
        // queues again, and Start then mounts at once.
        Game.Frames(0.1f);
        Chord();
        Chord();
        Assert.Contains("Freecam request cancelled.", Log.ToString());
        Chord();
        Assert.Contains("Freecam queued", Log.ToString());
        Start();
        Assert.True(Mounted);
    }

    [Fact]
    public void AWaitingRequestExpiresAfter12Seconds()
    {
        Game.Frames(0.1f);
        Chord();
        // At 11.5 s the request is still waiting, and at 12 s it expires. A rig that appears later
        // is then not mounted.
        Game.Frames(11.5f);
        Assert.DoesNotContain("expired", Log.ToString());
        Game.Frames(0.5f);
        Assert.Contains("Freecam request expired while waiting for a playable headset.", Log.ToString());
        Start();
        Assert.False(Mounted);
    }

    [Fact]
    public void TheMenuButtonTogglesAndASettingChangedThereTakesEffectWhileMounted()
    {
        Start();
        Setting("Toggle Freecam").OnSelectElement();
        Assert.True(Mounted);
        // The first MeshRenderer under the camera is the blackout overlay. It is forced off while
        // mounted, and turning Ignore Effects off in the menu shows it again immediately.
        var blackout = Camera.GetComponentsInChildren<MeshRenderer>(true)[0];
        Assert.True(blackout.forceRenderingOff);

        Setting("Ignore Effects").OnSelectElement();
        Assert.False(blackout.forceRenderingOff);
        Setting("Toggle Freecam").OnSelectElement();
        Assert.False(Mounted);
    }

    [Theory]
    [InlineData("toggled off")]
    [InlineData("disabled in BoneMenu")]
    [InlineData("disabled or headset focus lost")]
    public void ReleasePutsTheCameraAndHeadsetBack(string reason)
    {
        Start();
        var vrRoot = Rig.ControllerRig.vrRoot;
        // Sibling children are placed before and after the camera to check that release puts the
        // camera back at the same sibling index.
        Game.Create<Transform>("Before", vrRoot).SetSiblingIndex(0);
        Game.Create<Transform>("After", vrRoot);
        Chord();
        var anchor = Camera.transform.parent;
        var reference = Rig.ControllerRig.headset;
        Assert.Equal("QuestFreecamTrackingReference", reference.name);
        Game.Frames(0.2f);

        if (reason == "toggled off") Chord();
        else if (reason == "disabled in BoneMenu") Setting("Enabled").OnSelectElement();
        else { Application.isFocused = false; Game.Frame(); }

        Assert.Contains("Freecam released: " + reason + ".", Log.ToString());
        Assert.Same(vrRoot, Camera.transform.parent);
        Assert.Equal(1, Camera.transform.GetSiblingIndex());
        Assert.Same(Camera.transform, Rig.ControllerRig.headset);
        // Unity's overloaded null comparison shows that the anchor and the tracking reference have
        // been destroyed. The camera is back at its original local height of 1.6.
        Assert.True(anchor == null);
        Assert.True(reference == null);
        Near(new Vector3(0f, 1.6f, 0f), Camera.transform.localPosition);
    }
}

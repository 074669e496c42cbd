/*
 * Unit tests for input rules and helpers, run without mounting: PressEdge, chord matching per
 * ToggleCombo, HandInput thresholds, Native.Restore error handling and RigBinding.FindCamera's
 * choice of camera. The class has no ModTest base, so the camera test resets the Game scene itself
 * before and after.
 */
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow.Input;
using StandIn;
using UnityEngine;
using Xunit;

namespace QuestFreecam.Tests;

public class RuleTests
{
    /// <summary>
    /// Builds a connected hand with a zero stick. Only the named buttons are set, and they are
    /// passed positionally into HandInput's constructor.
    /// </summary>
    private static HandInput Hand(bool click = false, bool grip = false, bool secondary = false, bool trigger = false) =>
        new(true, Vector2.zero, click, grip, false, secondary, trigger);

    [Fact]
    public void PressEdgeFiresOnlyOnAPressAfterARelease()
    {
        var edge = new PressEdge();
        // A press held from the start does not fire. After a release the next press fires once and
        // does not repeat while held.
        Assert.False(edge.Read(true, true));
        Assert.False(edge.Read(false, true));
        Assert.True(edge.Read(true, true));
        Assert.False(edge.Read(true, true));
        edge.Read(false, true);
        // A read whose second argument is false drops the recorded release, so the following press
        // needs a fresh release. Reset does the same.
        Assert.False(edge.Read(false, false));
        Assert.False(edge.Read(true, true));
        edge.Read(false, true);
        edge.Reset();
        Assert.False(edge.Read(true, true));
    }

    [Fact]
    public void EachComboFiresOnlyOnItsOwnChordAndCountsItsOwnHand()
    {
        var chords = new Dictionary<ToggleCombo, FreecamInput>
        {
            [ToggleCombo.LeftGripClick] = new(Hand(click: true, grip: true), default),
            [ToggleCombo.RightGripClick] = new(default, Hand(click: true, grip: true)),
            [ToggleCombo.LeftYTrigger] = new(Hand(secondary: true, trigger: true), default),
            [ToggleCombo.RightBTrigger] = new(default, Hand(secondary: true, trigger: true)),
        };
        // Every input is compared against every combo, and each one must be down only for its own
        // chord.
        foreach (var (combo, input) in chords)
        {
            foreach (var other in chords.Keys)
            {
                input.TryChord(other, out bool down);
                Assert.Equal(combo == other, down);
            }
        }
        // An undefined combo value still reports readable and down for a left grip-click input.
        Assert.True(chords[ToggleCombo.LeftGripClick].TryChord((ToggleCombo)99, out bool fallback) && fallback);

        // The return value reports whether the hand the combo needs is connected. Hand() is
        // connected, while default is not.
        var leftOnly = new FreecamInput(Hand(), default);
        Assert.True(leftOnly.TryChord(ToggleCombo.LeftYTrigger, out _));
        Assert.False(leftOnly.TryChord(ToggleCombo.RightGripClick, out _));
        Assert.False(leftOnly.TryChord(ToggleCombo.RightBTrigger, out _));
    }

    [Fact]
    public void HandInputUsesItsThresholdsAndDropsNonFiniteSticks()
    {
        // A grip of 0.65 counts but a trigger of 0.64 does not. A NaN axis zeroes the whole stick.
        // Setting TriggerButton counts as the trigger, and a disconnected hand reads as default.
        var hand = new XRController { Grip = 0.65f, Trigger = 0.64f, AButton = true, Joystick2DAxis = new(float.NaN, 1f) };
        var read = HandInput.Read(hand);
        Assert.True(read.Connected && read.Grip && read.Primary);
        Assert.False(read.Trigger || read.Secondary);
        Assert.Equal(Vector2.zero, read.Stick);
        hand.TriggerButton = true;
        Assert.True(HandInput.Read(hand).Trigger);
        hand.IsConnected = false;
        Assert.Equal(default, HandInput.Read(hand));
    }

    [Fact]
    public void RestoreGoesOnAfterAFailedStepAndLogsOnlyRealErrors()
    {
        var log = new List<string>();
        var ran = false;
        // A failing step does not stop later steps. Its message is logged, but
        // ObjectCollectedException is passed over silently.
        Native.Restore(() => throw new InvalidOperationException("broken step"), log.Add);
        Native.Restore(() => throw new ObjectCollectedException(), log.Add);
        Native.Restore(() => ran = true, log.Add);
        Assert.Equal(["broken step"], log);
        Assert.True(ran);
    }

    [Fact]
    public void TheRigsOwnHeadsetCameraWinsAndAMainCameraOnlyWhenAllowed()
    {
        Game.Reset();
        // The spawned rig's headset is named Main Camera, so FindCamera returns it only when the
        // last argument allows a main camera.
        var rig = Game.Spawn("Main Camera");
        var controls = rig.ControllerRig;
        var main = controls.headset.GetComponent<Camera>();
        Assert.Null(RigBinding.FindCamera(rig, controls, false));
        Assert.Same(main, RigBinding.FindCamera(rig, controls, true));

        // A Headset camera outside the rig, or one rendering to a texture, is never chosen.
        Game.Create<Camera>("Headset", null);
        Game.Create<Camera>("Headset", rig.transform).targetTexture = new RenderTexture();
        Assert.Same(main, RigBinding.FindCamera(rig, controls, true));

        // A Headset camera under the rig beats the main camera. The one the controller rig
        // actually uses as its headset wins even when main cameras are not allowed.
        var headset = Game.Create<Camera>("Headset", rig.transform);
        Assert.Same(headset, RigBinding.FindCamera(rig, controls, true));
        var own = Game.Create<Camera>("Headset", controls.vrRoot);
        controls.headset = own.transform;
        Assert.Same(own, RigBinding.FindCamera(rig, controls, false));
        Game.Reset();
    }
}

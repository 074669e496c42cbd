/*
 * Checks how the mounted freecam moves: where mounting puts it, how sticks and triggers fly it,
 * how it turns, how it recentres, and whether the player's body stays put. Each test starts the
 * game, mounts with the chord, then sets controller and headset state frame by frame and compares
 * camera transforms with Near. Moved measures exactly one frame of input and then clears sticks
 * and triggers and runs one more frame, so back-to-back measurements don't carry input into each
 * other. Fly mounts and presses Smoothing left twice, and the distances below assume that turns
 * smoothing off.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace QuestFreecam.Tests;

public class FlightTests : ModTest
{
    /// <summary>
    /// Body is the point the camera orbits and faces. Gaze is the horizontal direction it flies
    /// along. Gaze is normalized so that scaling it by a distance gives an exact expected
    /// displacement.
    /// </summary>
    private static readonly Vector3 Body = new(0f, 1.468f, 0f);
    private static readonly Vector3 Gaze = new Vector3(-0.7f, 0f, 1f).normalized;

    /// <summary>How far the camera moves in one frame of this input, with smoothing off.</summary>
    private Vector3 Moved(Action input, float deltaTime = 0.02f)
    {
        input();
        var before = Camera.transform.position;
        Game.Frame(deltaTime);
        var moved = Camera.transform.position - before;
        // The input is cleared only after the position is read, and the extra frame below lets any
        // residual motion settle before the next call measures.
        Left.Joystick2DAxis = Right.Joystick2DAxis = Vector2.zero;
        Left.TriggerButton = Right.TriggerButton = false;
        Game.Frame();
        return moved;
    }

    private void Fly()
    {
        Start();
        Chord();
        Setting("Smoothing").OnSelectLeft();
        Setting("Smoothing").OnSelectLeft();
    }

    /// <summary>
    /// Heading in degrees about the vertical axis, from forward's x and z; forward (1,0,0) gives 90
    /// and (0,0,1) gives 0.
    /// </summary>
    private float Yaw() => MathF.Atan2(Camera.transform.forward.x, Camera.transform.forward.z) * 180f / MathF.PI;

    [Fact]
    public void MountingPutsTheCameraBehindTheBodyLookingAtItAndTheHeadStillMovesIt()
    {
        Start();
        Chord();
        // Mounting puts the camera 1.8 m back from Body along Gaze, looking along Gaze.
        Near(Body - Gaze * 1.8f, Camera.transform.position);
        Near(Gaze, Camera.transform.forward);
        var reference = Rig.ControllerRig.headset;
        Assert.Same(Rig.ControllerRig.vrRoot, reference.parent);

        // Moving the HMD must still show up as the camera's local offset, and the tracking
        // reference must mirror the raw HMD pose.
        Game.Xr.HMD.Position += new Vector3(0.1f, 0f, 0f);
        Game.Frame();
        Near(new Vector3(0.1f, 0f, 0f), Camera.transform.localPosition);
        Near(Game.Xr.HMD.Position, reference.localPosition);
    }

    [Fact]
    public void SticksFlyAlongTheFlattenedGazeAndTriggersScaleTheSpeed()
    {
        Fly();
        // The head is pitched 45° about x, yet the forward flight below has no vertical part,
        // because the gaze is flattened before it is used.
        Game.Xr.HMD.Rotation = Quaternion.AngleAxis(45f, new Vector3(1f, 0f, 0f));
        Game.Frame();
        // A full stick over a 0.02 s frame moves 0.06, i.e. 3 m/s. Both triggers give 0.021
        // (0.35×). The right trigger alone gives 0.15 (2.5×). The right stick's y flies straight
        // up.
        Near(Gaze * 0.06f, Moved(() => Left.Joystick2DAxis = new(0f, 1f)));
        Near(Vector3.up * 0.06f, Moved(() => Right.Joystick2DAxis = new(0f, 1f)));
        Near(Gaze * 0.021f, Moved(() => (Left.Joystick2DAxis, Left.TriggerButton, Right.TriggerButton) = (new(0f, 1f), true, true)));
        Near(Gaze * 0.15f, Moved(() => (Left.Joystick2DAxis, Right.TriggerButton) = (new(0f, 1f), true)));

        Setting("Smoothing").OnSelectRight();
        Setting("Smoothing").OnSelectRight();
        // With smoothing back on, the first frame covers only 1 − e^−0.2 ≈ 0.181 of the full step,
        // about 0.0109 instead of 0.06.
        Near(Gaze * (0.06f * (1f - MathF.Exp(-0.2f))), Moved(() => Left.Joystick2DAxis = new(0f, 1f)));
    }

    [Fact]
    public void SmallSticksAreIgnoredAndALongFrameCountsAsFiftyMilliseconds()
    {
        Fly();
        // A 0.18 deflection is inside the dead zone and moves nothing. A 0.59 deflection gives
        // half speed (0.03), so the stick is rescaled from the dead-zone edge rather than used
        // raw.
        Assert.Equal(Vector3.zero, Moved(() => Left.Joystick2DAxis = new(0f, 0.18f)));
        Near(Gaze * 0.03f, Moved(() => Left.Joystick2DAxis = new(0f, 0.59f)));
        // A 0.3 s frame moves only 0.15, which is 3 m/s × 0.05 s, so long frames are capped.
        Near(Gaze * 0.15f, Moved(() => Left.Joystick2DAxis = new(0f, 1f), 0.3f));
    }

    [Fact]
    public void SmoothTurnsBySpeedTimesFrameAndSnapTurnsOncePerPush()
    {
        Fly();
        // The head is offset 0.3 m sideways so the check below shows that turning pivots about the
        // eye and not about the anchor.
        Game.Xr.HMD.Position += new Vector3(0.3f, 0f, 0f);
        Game.Frame();
        var start = Yaw();
        var eye = Camera.transform.position;
        Moved(() => Right.Joystick2DAxis = new(1f, 0f));
        // A full right stick for 0.02 s adds 1.8°, i.e. 90°/s, and the eye position does not move.
        Assert.Equal(start + 1.8f, Yaw(), 2);
        Near(eye, Camera.transform.position);

        Setting("Turn Mode").OnSelectRight();
        Game.Frame();
        start = Yaw();
        // The first push of 0.8 snaps 30°. Holding it does nothing more. Easing back to 0.5 does
        // not re-arm the snap, so the next 0.8 adds nothing.
        foreach (var x in new[] { 0.8f, 0.8f, 0.5f, 0.8f }) { Right.Joystick2DAxis = new(x, 0f); Game.Frame(); }
        Assert.Equal(start + 30f, Yaw(), 2);
        // Dropping to 0.2 re-arms the snap, so the next 0.8 adds a second 30°.
        foreach (var x in new[] { 0.2f, 0.8f }) { Right.Joystick2DAxis = new(x, 0f); Game.Frame(); }
        Assert.Equal(start + 60f, Yaw(), 2);
    }

    [Fact]
    public void RecentringPutsTheCameraTwoMetresInFrontFacingTheBody()
    {
        Start();
        // With the rig turned 90°, the body faces +x. Recentring on left A puts the camera 2 m
        // along +x, looking back along −x at the body.
        Rig.transform.rotation = Quaternion.AngleAxis(90f, Vector3.up);
        Chord();
        Left.AButton = true;
        Game.Frame();
        Near(Body + new Vector3(2f, 0f, 0f), Camera.transform.position);
        Near(new Vector3(-1f, 0f, 0f), Camera.transform.forward);

        Left.AButton = false;
        Left.Joystick2DAxis = new(0f, 1f);
        Game.Frames(0.5f);
        Left.Joystick2DAxis = Vector2.zero;
        // After half a second of flight, right A also recentres to the same spot.
        Right.AButton = true;
        Game.Frame();
        Near(Body + new Vector3(2f, 0f, 0f), Camera.transform.position);
    }

    [Fact]
    public void FreezeKeepsThePlayerInPlaceUntilItIsTurnedOff()
    {
        Start();
        Chord();
        // While the player is frozen, the sticks fly only the camera, so the rig stays at the
        // origin facing +z.
        Left.Joystick2DAxis = new(0f, 1f);
        Right.Joystick2DAxis = new(1f, 0f);
        Game.Frames(0.5f);
        Near(Vector3.zero, Rig.transform.position);
        Near(Vector3.forward, Rig.transform.forward);

        // Unfreezing lets the same sticks move and turn the rig itself.
        Setting("Freeze Player").OnSelectElement();
        Game.Frames(0.5f);
        Assert.True(Rig.transform.position.magnitude > 0.5f);
        Assert.True(Rig.transform.forward.x > 0.5f);
    }
}

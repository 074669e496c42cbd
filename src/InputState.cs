using Il2CppSLZ.Marrow.Input;
using UnityEngine;

namespace QuestFreecam;

/// <summary>
/// The default value means disconnected with every input false.
/// </summary>
internal readonly record struct HandInput(bool Connected, Vector2 Stick, bool Click, bool Grip, bool Primary, bool Secondary, bool Trigger)
{
    public static HandInput Read(XRController? hand)
    {
        if (hand is null || hand.WasCollected || !hand.IsConnected) return default;
        Vector2 stick = hand.Joystick2DAxis;
        // Non-finite stick values become zero so they cannot reach flight math.
        if (!float.IsFinite(stick.x) || !float.IsFinite(stick.y)) stick = Vector2.zero;
        return new(
            true,
            stick,
            hand.JoystickButton,
            hand.GripButton || hand.Grip >= 0.65f,
            hand.AButton,
            hand.BButton,
            hand.TriggerButton || hand.Trigger >= 0.65f);
    }
}

internal readonly record struct FreecamInput(HandInput Left, HandInput Right)
{
    public bool TryChord(ToggleCombo combo, out bool down)
    {
        down = combo switch
        {
            ToggleCombo.RightGripClick => Right.Grip && Right.Click,
            ToggleCombo.LeftYTrigger => Left.Secondary && Left.Trigger,
            ToggleCombo.RightBTrigger => Right.Secondary && Right.Trigger,
            _ => Left.Grip && Left.Click,
        };
        // Returns the connection state of the hand the combo uses. Unknown combos fall back to
        // left grip plus click.
        return combo is ToggleCombo.RightGripClick or ToggleCombo.RightBTrigger ? Right.Connected : Left.Connected;
    }
}

/// <summary>
/// Fires only on a press that follows a release seen while available. It starts unreleased, so a
/// button held at start, reset or reconnect must be released first. Example: down, up, down gives
/// false, false, true.
/// </summary>
internal sealed class PressEdge
{
    private bool _released;

    public bool Read(bool down, bool available)
    {
        if (!available)
        {
            _released = false;
            return false;
        }
        bool fired = _released && down;
        _released = !down;
        return fired;
    }
    public void Reset() => _released = false;
}

/*
 * Lets the headset camera fly free of the player's body: its transform is taken out of its
 * tracking parent and hung under a new anchor object. Each frame the live HMD pose, measured from
 * the HMD position read at construction, becomes the camera's local pose, while stick input moves
 * and turns the anchor. The constructor snapshots the camera's local transform, sibling index and
 * HMD heading. Attach must run once before Fly, PauseFlight or ApplyPose, and Restore undoes it.
 * When the camera is itself the rig's headset, Attach puts a new transform at its old local pose
 * in its place, and Owned checks that this arrangement still holds.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuestFreecam;

internal sealed class FreecamRig
{
    private readonly RigBinding _binding;
    private readonly Transform _eye;
    private readonly Transform? _originalParent;
    private readonly Transform _originalHeadset;
    private readonly Vector3 _savedPosition;
    private readonly Vector3 _savedScale;
    private readonly Vector3 _hmdOrigin;
    private readonly Quaternion _savedRotation;
    /// <summary>
    /// Inverse of the HMD's flattened heading at construction; Place composes it into the anchor
    /// rotation so that heading maps onto the chosen view direction.
    /// </summary>
    private readonly Quaternion _inverseHmdYaw;
    private readonly int _siblingIndex;
    private GameObject? _anchor;
    private GameObject? _trackingReference;
    /// <summary>
    /// Kept so Restore can remove exactly the delegate Attach added.
    /// </summary>
    private Il2CppSystem.Action? _stockPoseCallback;
    private Vector3 _velocity;
    /// <summary>
    /// Snap turning fires once and then waits here until the stick has come back near center.
    /// </summary>
    private bool _snapReady;
    private TurnMode? _lastTurnMode;

    public FreecamRig(RigBinding binding, HeadPose pose)
    {
        _binding = binding;
        _eye = binding.Camera.transform;
        _originalParent = _eye.parent;
        _originalHeadset = binding.Controls.headset;
        if (!Native.Alive(_originalParent) || !Native.Alive(_originalHeadset))
        {
            throw new InvalidOperationException("The headset tracking hierarchy is not ready.");
        }

        _savedPosition = _eye.localPosition;
        _savedRotation = _eye.localRotation;
        _savedScale = _eye.localScale;
        _siblingIndex = _eye.GetSiblingIndex();
        _hmdOrigin = pose.Position;
        // Flat falls back to world forward when the head points straight up or down and has no
        // usable yaw.
        _inverseHmdYaw = Quaternion.Inverse(Quaternion.LookRotation(Flat(pose.Rotation * Vector3.forward, Vector3.forward)));
    }

    public RigBinding Binding => _binding;
    /// <summary>
    /// True only while the camera is still a child of the anchor and the rig's headset is still the
    /// transform Attach left there.
    /// </summary>
    public bool Owned => Native.Alive(_anchor) && Native.Alive(_eye) && Native.Alive(_originalParent)
        && Native.Same(_eye.parent, _anchor!.transform) && Native.Same(_binding.Controls.headset, ExpectedHeadset);

    private Transform? ExpectedHeadset => Native.Alive(_trackingReference) ? _trackingReference!.transform : _originalHeadset;

    public void Attach(HeadPose pose, Action syncTrackedPose)
    {
        _anchor = new GameObject("QuestFreecamAnchor");
        // A new GameObject lands in the active scene; moving it into the parent's scene ties it to
        // that scene's lifetime, except when that scene is DontDestroyOnLoad.
        var gameplayScene = _originalParent!.gameObject.scene;
        if (gameplayScene.IsValid() && gameplayScene.isLoaded && _anchor.scene.handle != gameplayScene.handle && gameplayScene.name != "DontDestroyOnLoad")
        {
            SceneManager.MoveGameObjectToScene(_anchor, gameplayScene);
        }
        if (Native.Same(_eye, _originalHeadset))
        {
            // The camera is about to leave its parent, so the rig gets a separate transform at the
            // camera's old local pose to use as its headset.
            _trackingReference = new GameObject("QuestFreecamTrackingReference");
            var trackingReference = _trackingReference.transform;
            trackingReference.SetParent(_originalParent, false);
            trackingReference.localPosition = _savedPosition;
            trackingReference.localRotation = _savedRotation;
            trackingReference.localScale = _savedScale;
            _binding.Controls.headset = trackingReference;
        }
        // Reparenting with worldPositionStays false keeps the local values, so the view jumps
        // until Place positions the anchor.
        _eye.SetParent(_anchor.transform, false);
        if (!Owned)
        {
            throw new InvalidOperationException("Could not acquire the headset tracking hierarchy.");
        }

        _eye.localScale = _savedScale;
        // Placement runs before the callback is added, so the first pose sync already sees a
        // placed anchor.
        Place(pose, inFront: false);
        _stockPoseCallback = syncTrackedPose;
        _binding.Controls.onLastCameraUpdate += _stockPoseCallback;
    }

    public void Fly(HeadPose pose, FreecamInput input, Settings settings, bool recenter, float deltaTime)
    {
        if (recenter)
        {
            Place(pose, inFront: true);
            return;
        }

        var anchor = _anchor!.transform;
        // Caps a long frame: a 0.2 s hitch moves and turns as if only 0.05 s had passed.
        var dt = Mathf.Clamp(deltaTime, 0f, 0.05f);
        var turn = Turn(input.Right.Stick.x, settings.Turn, settings.TurnSpeed, dt);
        if (!Mathf.Approximately(turn, 0f))
        {
            // The turn pivots on the eye's current world point rather than the anchor origin: the
            // point is taken before rotating, and the anchor is shifted afterwards by however far
            // that point moved, so only the view direction changes.
            var eyeOffset = pose.Position - _hmdOrigin;
            var pivot = anchor.TransformPoint(eyeOffset);
            anchor.rotation = Quaternion.AngleAxis(turn, Vector3.up) * anchor.rotation;
            anchor.position += pivot - anchor.TransformPoint(eyeOffset);
        }

        // Moves along the head's world yaw, with the anchor's forward as fallback when looking
        // straight up or down.
        var forward = Flat(anchor.rotation * pose.Rotation * Vector3.forward, anchor.forward);
        var right = Vector3.Cross(Vector3.up, forward);
        var move = DeadZone(input.Left.Stick);
        var vertical = DeadZone(new Vector2(0f, input.Right.Stick.y));
        var intent = forward * move.y + right * move.x + Vector3.up * vertical.y;
        // Left trigger slows to 0.35x, right trigger speeds to 2.5x; with both held the left one
        // wins.
        var speedScale = input.Left.Trigger ? 0.35f : input.Right.Trigger ? 2.5f : 1f;
        // Clamping the combined intent keeps diagonal stick plus vertical input from going faster
        // than Speed.
        var targetVelocity = Vector3.ClampMagnitude(intent, 1f) * (settings.Speed * speedScale);
        // Frame-rate independent easing: with Smoothing 0.1 and dt 0.05 the velocity covers 1 -
        // e^-0.5, about 39%, of the gap this frame; Smoothing 0 jumps straight to the target.
        var factor = settings.Smoothing == 0f ? 1f : 1f - Mathf.Exp(-dt / settings.Smoothing);
        _velocity = Vector3.Lerp(_velocity, targetVelocity, factor);
        anchor.position += _velocity * dt;
        ApplyPose(pose);
    }

    public void PauseFlight()
    {
        _velocity = Vector3.zero;
        _snapReady = false;
    }

    public void ApplyPose(HeadPose pose)
    {
        // The offset is zero at the construction pose, so the camera then sits exactly at the
        // anchor origin.
        _eye.localPosition = pose.Position - _hmdOrigin;
        _eye.localRotation = pose.Rotation;
    }

    /// <summary>
    /// The anchor is posed so the eye ends 2 m in front of the body (inFront) or 1.8 m behind and
    /// to the right of it, looking back toward a point 78% of the way from pelvis to head. Heading
    /// comes from the pelvis, then the rig manager, then world forward, whichever is first
    /// non-vertical.
    /// </summary>
    private void Place(HeadPose pose, bool inFront)
    {
        var head = _binding.Physics.m_head;
        var pelvis = _binding.Physics.m_pelvis;
        var rigHeading = Flat(pelvis.forward, Flat(_binding.Manager.transform.forward, Vector3.forward));
        var side = Vector3.Cross(Vector3.up, rigHeading);
        var eyeHeading = inFront ? rigHeading : (-rigHeading + side * 0.7f).normalized;
        var bodyCenter = Vector3.Lerp(pelvis.position, head.position, 0.78f);
        var anchor = _anchor!.transform;
        var rotation = Quaternion.LookRotation(-eyeHeading, Vector3.up) * _inverseHmdYaw;
        var target = bodyCenter + eyeHeading * (inFront ? 2f : 1.8f);
        // Subtracting the rotated head offset puts the eye, not the anchor origin, at the target.
        anchor.SetPositionAndRotation(target - rotation * (pose.Position - _hmdOrigin), rotation);
        _velocity = Vector3.zero;
        ApplyPose(pose);
    }

    /// <summary>
    /// Smooth mode returns speed times dt degrees after the dead zone. Snap mode returns ±30
    /// degrees once the stick passes 0.7, then nothing until it has dropped to 0.22 or less;
    /// switching modes also disarms it.
    /// </summary>
    private float Turn(float x, TurnMode mode, float speed, float dt)
    {
        if (_lastTurnMode != mode)
        {
            _snapReady = false;
        }
        _lastTurnMode = mode;

        if (mode == TurnMode.Smooth)
        {
            return DeadZone(new Vector2(x, 0f)).x * speed * dt;
        }

        if (Mathf.Abs(x) <= 0.22f)
        {
            _snapReady = true;
        }
        if (!_snapReady || Mathf.Abs(x) < 0.7f)
        {
            return 0f;
        }

        _snapReady = false;
        return Mathf.Sign(x) * 30f;
    }

    /// <summary>
    /// Radial dead zone that rescales 0.18–1 to 0–1 while keeping direction: a magnitude of 0.59
    /// becomes (0.59 - 0.18) / 0.82 = 0.5.
    /// </summary>
    private static Vector2 DeadZone(Vector2 stick)
    {
        var magnitude = stick.magnitude;
        return magnitude > 0.18f ? stick * (Mathf.InverseLerp(0.18f, 1f, magnitude) / magnitude) : Vector2.zero;
    }

    private static Vector3 Flat(Vector3 forward, Vector3 fallback)
    {
        forward.y = 0f;
        return forward.sqrMagnitude < 0.0001f ? fallback : forward.normalized;
    }

    /// <summary>
    /// Each step runs in its own Native.Restore so one failure does not skip the later ones. The
    /// tracking reference is destroyed only once it is no longer the rig's headset, and the anchor
    /// only once the camera has left it.
    /// </summary>
    public void Restore(Action<string> log)
    {
        Native.Restore(() =>
        {
            if (_stockPoseCallback != null && Native.Alive(_binding.Controls))
            {
                _binding.Controls.onLastCameraUpdate -= _stockPoseCallback;
            }
            _stockPoseCallback = null;
        }, log);

        Native.Restore(RestoreEye, log);
        Native.Restore(() =>
        {
            if (Native.Alive(_trackingReference) && Native.Alive(_binding.Controls) && Native.Same(_binding.Controls.headset, _trackingReference!.transform))
            {
                // If the original headset is gone, the rig's headset is searched for again,
                // without the Main Camera fallback.
                Transform? headset = Native.Alive(_originalHeadset) ? _originalHeadset : null;
                if (headset is null && Native.Alive(_binding.Manager))
                {
                    headset = RigBinding.FindCamera(_binding.Manager, _binding.Controls, false)?.transform;
                }
                _binding.Controls.headset = headset;
            }
        }, log);
        Native.Restore(() =>
        {
            if (Native.Alive(_trackingReference) && (!Native.Alive(_binding.Controls) || !Native.Same(_binding.Controls.headset, _trackingReference!.transform)))
            {
                UnityEngine.Object.Destroy(_trackingReference);
            }
        }, log);
        Native.Restore(() =>
        {
            if (Native.Alive(_anchor) && (!Native.Alive(_eye) || !Native.Same(_eye.parent, _anchor!.transform)))
            {
                UnityEngine.Object.Destroy(_anchor);
            }
        }, log);
    }

    /// <summary>
    /// Does nothing unless the camera is still under the anchor. Without the original parent it
    /// goes under the rig's vrRoot unless that root is the camera or below it; failing that it is
    /// unparented in place and its saved local pose is not reapplied.
    /// </summary>
    private void RestoreEye()
    {
        if (!Native.Alive(_eye) || !Native.Alive(_anchor) || !Native.Same(_eye.parent, _anchor!.transform))
        {
            return;
        }

        if (!Native.Alive(_originalParent))
        {
            var fallback = Native.Alive(_binding.Controls) ? _binding.Controls.vrRoot : null;
            if (Native.Alive(fallback) && !Native.Same(fallback, _eye) && !fallback!.IsChildOf(_eye))
            {
                _eye.SetParent(fallback, false);
            }
            else
            {
                _eye.SetParent(null, true);
                return;
            }
        }
        else
        {
            _eye.SetParent(_originalParent, false);
            _eye.SetSiblingIndex(_siblingIndex);
        }
        _eye.localPosition = _savedPosition;
        _eye.localRotation = _savedRotation;
        _eye.localScale = _savedScale;
    }
}

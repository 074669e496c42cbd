/*
 * Reads the HMD pose from the Marrow XR layer and reports false, with a default pose, when the XR
 * object or HMD is missing, collected, disconnected or not tracking, or its values are unusable.
 */
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;

namespace QuestFreecam;

internal readonly record struct HeadPose(Vector3 Position, Quaternion Rotation)
{
    public static bool TryRead(out HeadPose pose)
    {
        pose = default;
        var xr = MarrowGame.xr;
        if (xr == null || xr.WasCollected)
        {
            return false;
        }

        var hmd = xr.HMD;
        if (hmd == null || hmd.WasCollected || !hmd.IsConnected || !hmd.IsTracking)
        {
            return false;
        }

        var position = hmd.Position;
        var rotation = hmd.Rotation;
        // The dot product of a quaternion with itself is its squared length: 1 for a valid
        // rotation, 0 for a default all-zero one, which is rejected.
        var quaternionLength = Quaternion.Dot(rotation, rotation);
        if (!float.IsFinite(position.sqrMagnitude) || !float.IsFinite(quaternionLength) || quaternionLength < 0.5f)
        {
            return false;
        }

        pose = new HeadPose(position, rotation);
        return true;
    }
}

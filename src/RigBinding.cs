/*
 * Bundles the live player's rig manager, controller rig, physics rig, avatar and headset camera,
 * and checks that they still belong together. Find returns null when any part is missing or
 * inactive. Current re-validates a binding against the player BoneLib currently reports.
 * FindCamera picks the rig's render camera.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace QuestFreecam;

internal sealed record RigBinding(RigManager Manager, OpenControllerRig Controls, PhysicsRig Physics, Avatar Avatar, Camera Camera)
{
    public static RigBinding? Find(RigManager manager, bool allowMainCamera)
    {
        if (!Native.Alive(manager) || !manager.isActiveAndEnabled)
        {
            return null;
        }

        // The controller rig must match both what BoneLib reports and what the manager holds, or
        // no binding is made.
        var controls = BoneLib.Player.ControllerRig;
        var physics = manager.physicsRig;
        var avatar = manager.avatar;
        if (!Native.Alive(controls)
            || !controls.isActiveAndEnabled
            || !Native.Same(controls, manager.ControllerRig)
            || !Native.Alive(physics)
            || !Native.Alive(avatar)
            || !Native.Alive(physics.m_head)
            || !Native.Alive(physics.m_pelvis))
        {
            return null;
        }

        var camera = FindCamera(manager, controls, allowMainCamera);
        return Native.Alive(camera) ? new RigBinding(manager, controls, physics, avatar, camera) : null;
    }

    public bool Current() => Native.Same(Manager, BoneLib.Player.RigManager)
        && Native.Same(Controls, BoneLib.Player.ControllerRig)
        && Native.Same(Controls, Manager.ControllerRig)
        && Manager.isActiveAndEnabled
        && Controls.isActiveAndEnabled
        && Native.Same(Physics, Manager.physicsRig)
        && Native.Same(Avatar, Manager.avatar)
        && Native.Alive(Physics.m_head)
        && Native.Alive(Physics.m_pelvis)
        && Usable(Camera);

    /// <summary>
    /// A camera qualifies if it is active, renders both eyes, is either stereo or named Headset,
    /// and draws to the screen rather than to a texture.
    /// </summary>
    public static bool Usable([NotNullWhen(true)] Camera? camera) => Native.Alive(camera)
        && camera.isActiveAndEnabled
        && camera.stereoTargetEye == StereoTargetEyeMask.Both
        && (camera.stereoEnabled || camera.name == "Headset")
        && camera.targetTexture == null;

    /// <summary>
    /// Prefers the camera on the controller rig's headset transform when it is named Headset and
    /// lies under the rig. Otherwise it scans all cameras under the rig: a Headset camera returns
    /// at once, and a Main Camera, the last one found, is returned only when allowed and nothing
    /// better turned up.
    /// </summary>
    public static Camera? FindCamera(RigManager manager, OpenControllerRig controls, bool allowMainCamera)
    {
        var rigRoot = manager.transform;
        var headset = controls.headset;
        if (Native.Alive(headset))
        {
            var camera = headset.GetComponent<Camera>();
            if (Usable(camera) && camera.name == "Headset" && camera.transform.IsChildOf(rigRoot))
            {
                return camera;
            }
        }

        Camera? mainCamera = null;
        var cameras = Camera.allCameras;
        for (var index = 0; index < cameras.Length; index++)
        {
            var camera = cameras[index];
            if (!Usable(camera) || !camera.transform.IsChildOf(rigRoot))
            {
                continue;
            }

            if (camera.name == "Headset")
            {
                return camera;
            }

            if (allowMainCamera && camera.name == "Main Camera")
            {
                mainCamera = camera;
            }
        }

        return mainCamera;
    }
}

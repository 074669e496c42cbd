// Stand-in for the game (Il2CppSLZ.Marrow, Il2CppSLZ.VRMK): the player's rig, the headset and
// controllers, and StandIn.Game, which spawns the rig, runs a frame and raises the game's events in
// the game's order.
using System.Runtime.CompilerServices;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Input
{
    public sealed class XRController : Il2CppObjectBase
    {
        public bool IsConnected = true;
        public Vector2 Joystick2DAxis;
        public bool JoystickButton, GripButton, AButton, BButton, TriggerButton;
        public float Grip, Trigger;
    }

    public sealed class XRHeadset : Il2CppObjectBase
    {
        public bool IsConnected = true, IsTracking = true;
        public Vector3 Position = new(0f, 1.6f, 0f);
        public Quaternion Rotation = Quaternion.identity;
    }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public sealed class XRApi : Il2CppObjectBase
    {
        public XRHeadset HMD = new();
        public XRController LeftController = new(), RightController = new();
    }

    public static class MarrowGame
    {
        public static XRApi xr = new();
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public Il2CppReferenceArray<SkinnedMeshRenderer> bodyMeshes, headMeshes, hairMeshes;
        public Animator animator;
    }
}

namespace Il2CppSLZ.Marrow
{
    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_head, m_pelvis;
    }

    public class ArtRig : MonoBehaviour
    {
        public Transform artHead;
    }

    public class ControllerRig : MonoBehaviour
    {
        public bool IsPaused, _isPlatformPaused;
        public Transform headset, vrRoot;
        public Il2CppSystem.Action onLastCameraUpdate;

        /// <summary>The locomotion stick.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector2 GetPrimaryAxis() => MarrowGame.xr.LeftController.Joystick2DAxis;
    }

    public class OpenControllerRig : ControllerRig
    {
        public const float TurnSpeed = 120f;

        /// <summary>Turns the player (the rig root, this rig's parent) about the up axis.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessSecondaryThumbstick(Vector2 axis, float deltaTime)
        {
            var root = transform.parent;
            root.rotation = Quaternion.AngleAxis(axis.x * TurnSpeed * deltaTime, Vector3.up) * root.rotation;
        }
    }

    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public Avatar avatar;
        public OpenControllerRig ControllerRig;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }
    }

    public class PlayerAvatarArt : MonoBehaviour
    {
        public static readonly Vector3 HiddenHeadOffset = new(0f, 0f, -0.3f);
        public OpenControllerRig _openCtrlRig;
        internal ArtRig ArtRig;
        internal Vector3 HeadRest;

        /// <summary>Hides the head from the first-person view: collapses the head bone and moves it back.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateAvatarHead()
        {
            var head = ArtRig.artHead;
            head.localScale = Vector3.one * 0.01f;
            head.localPosition = HeadRest + HiddenHeadOffset;
        }
    }
}

namespace StandIn
{
    /// <summary>Plays the game's part around the mod: spawns the rig, runs frames and raises events.</summary>
    public static class Game
    {
        public const int AvatarLayer = 9, UiLayer = 5;
        public const float WalkSpeed = 2f;
        private static int _level = 1;

        public static XRApi Xr => MarrowGame.xr;
        public static RigManager Rig => Player.RigManager;

        /// <summary>A new session: no rig, no menu, a fresh headset and controllers, time at zero.</summary>
        public static void Reset()
        {
            if (Rig != null) UnityEngine.Object.Destroy(Rig.gameObject);
            Player.RigManager = null;
            Player.ControllerRig = null;
            Page.Root = null;
            MarrowGame.xr = new();
            Time.realtimeSinceStartupAsDouble = 0;
            Application.isFocused = true;
            Application.platform = RuntimePlatform.WindowsPlayer;
        }

        /// <summary>BoneMenu's root page appears once the game's menu exists.</summary>
        public static void OpenMenu() => Page.Root ??= new Page("BoneMenu", Color.white);

        /// <summary>Spawns the local player's rig at the origin, facing +z, and points BoneLib at it.</summary>
        public static RigManager Spawn(string cameraName = "Headset")
        {
            var manager = Create<RigManager>("[RigManager (Blank)]", null);
            var controls = Create<OpenControllerRig>("ControllerRig", manager.transform);
            controls.vrRoot = Create<Transform>("VRRoot", controls.transform);
            var camera = Create<Camera>(cameraName, controls.vrRoot);
            camera.transform.localPosition = Xr.HMD.Position;
            camera.cullingMask = ~(1 << AvatarLayer);
            controls.headset = camera.transform;
            var blackout = Create<MeshRenderer>("QuestBlackOut", camera.transform);
            blackout.gameObject.layer = UiLayer;
            var physics = Create<PhysicsRig>("PhysicsRig", manager.transform);
            physics.m_head = Create<Transform>("Head", physics.transform);
            physics.m_head.localPosition = new(0f, 1.6f, 0f);
            physics.m_pelvis = Create<Transform>("Pelvis", physics.transform);
            physics.m_pelvis.localPosition = new(0f, 1f, 0f);
            manager.physicsRig = physics;
            manager.ControllerRig = controls;
            Create<ArtRig>("ArtRig", manager.transform);
            Create<PlayerAvatarArt>("PlayerAvatarArt", manager.transform)._openCtrlRig = controls;
            SwapAvatar(manager);
            Player.RigManager = manager;
            Player.ControllerRig = controls;
            return manager;
        }

        /// <summary>One frame in the game's order, with the headset and controllers as set before it.</summary>
        public static void Frame(float deltaTime = 0.02f)
        {
            // Time here moves only by the given step, so every frame is exactly deltaTime long,
            // whereas Unity's engine advances these clocks by elapsed real time.
            Time.realtimeSinceStartupAsDouble += deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            foreach (var mod in MelonMod.RegisteredMelons.ToArray()) mod.OnUpdate();
            var manager = Rig;
            if (manager != null)
            {
                var controls = manager.ControllerRig;
                var walk = controls.GetPrimaryAxis();
                var root = manager.transform;
                root.position += root.rotation * new Vector3(walk.x, 0f, walk.y) * (WalkSpeed * deltaTime);
                controls.ProcessSecondaryThumbstick(Xr.RightController.Joystick2DAxis, deltaTime);
                var art = manager.GetComponentInChildren<PlayerAvatarArt>();
                // The avatar's animation poses the head bone before the head update hides it.
                art.ArtRig.artHead.localPosition = art.HeadRest;
                art.UpdateAvatarHead();
            }
            foreach (var mod in MelonMod.RegisteredMelons.ToArray()) mod.OnLateUpdate();
            if (manager != null)
            {
                var controls = manager.ControllerRig;
                if (controls.headset != null) controls.headset.SetLocalPositionAndRotation(Xr.HMD.Position, Xr.HMD.Rotation);
                controls.onLastCameraUpdate?.Invoke();
            }
        }

        public static void Frames(float seconds, float deltaTime = 0.02f)
        {
            for (var time = 0f; time < seconds - 1e-4f; time += deltaTime) Frame(deltaTime);
        }

        /// <summary>Loading raised, the rig destroyed, unloaded raised, a new rig spawned, loaded raised.</summary>
        public static RigManager ChangeLevel()
        {
            Hooking.OnLevelLoading?.Invoke(default);
            var old = Rig;
            // Unity sends OnDestroy itself when an object is destroyed, but this stub's Destroy
            // sends no messages, so the call is made here by hand first.
            old.OnDestroy();
            UnityEngine.Object.Destroy(old.gameObject);
            Hooking.OnLevelUnloaded?.Invoke();
            UnityEngine.SceneManagement.SceneManager.Active = new(++_level, "Level" + _level);
            var manager = Spawn();
            Hooking.OnLevelLoaded?.Invoke(default);
            return manager;
        }

        public static void SwitchAvatar()
        {
            Hooking.OnSwitchAvatarPrefix?.Invoke(Rig.avatar);
            SwapAvatar(Rig);
            Hooking.OnSwitchAvatarPostfix?.Invoke(Rig.avatar);
        }

        public static void Respawn(RigManager manager) => Hooking.OnPlayerResurrected?.Invoke(manager);

        /// <summary>A humanoid avatar on its own layer, its head meshes under the head bone and hidden, left out of the camera's view.</summary>
        private static void SwapAvatar(RigManager manager)
        {
            if (manager.avatar != null) UnityEngine.Object.Destroy(manager.avatar.gameObject);
            var avatar = Create<Avatar>("Avatar", manager.transform);
            avatar.animator = avatar.gameObject.AddComponent<Animator>();
            var head = avatar.animator.head = Create<Transform>("Head", avatar.transform);
            head.localPosition = new(0f, 1.6f, 0f);
            avatar.bodyMeshes = new[] { Mesh("Body", avatar.transform, false) };
            avatar.headMeshes = new[] { Mesh("HeadMesh", head, true) };
            avatar.hairMeshes = new[] { Mesh("Hair", head, true) };
            var art = manager.GetComponentInChildren<PlayerAvatarArt>();
            art.ArtRig = manager.GetComponentInChildren<ArtRig>();
            art.ArtRig.artHead = head;
            art.HeadRest = head.localPosition;
            manager.avatar = avatar;
        }

        private static SkinnedMeshRenderer Mesh(string name, Transform parent, bool hidden)
        {
            var mesh = Create<SkinnedMeshRenderer>(name, parent);
            mesh.gameObject.layer = AvatarLayer;
            mesh.forceRenderingOff = hidden;
            mesh.shadowCastingMode = hidden ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
            return mesh;
        }

        public static T Create<T>(string name, Transform parent) where T : Component, new()
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent, false);
            return typeof(T) == typeof(Transform) ? gameObject.transform as T : gameObject.AddComponent<T>();
        }
    }
}

// Stand-in for Unity's engine as the game exposes it through Il2CppInterop: objects, transforms with
// a real hierarchy, vector and quaternion math (through System.Numerics), cameras and renderers.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Num = System.Numerics;

namespace Il2CppInterop.Runtime
{
    public class ObjectCollectedException : Exception { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public bool WasCollected;
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase
    {
        private readonly T[] _items;
        public Il2CppArrayBase(T[] items) => _items = items;
        public int Length => _items.Length;
        public T this[int index] => _items[index];
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
    }
}

namespace Il2CppSystem
{
    /// <summary>A game-side delegate: combines and removes like a System.Action.</summary>
    public class Action
    {
        private readonly System.Action _call;
        private Action(System.Action call) => _call = call;
        public void Invoke() => _call?.Invoke();
        public static implicit operator Action(System.Action call) => call is null ? null : new(call);
        public static Action operator +(Action left, Action right) => left?._call + right?._call;
        public static Action operator -(Action left, Action right) => left?._call - right?._call;
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly record struct Scene(int handle, string name)
    {
        /// <summary>
        /// Any non-zero handle counts as loaded here, while Unity reports whether the scene has
        /// actually finished loading.
        /// </summary>
        public bool isLoaded => handle != 0;
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        /// <summary>
        /// A settable field, whereas Unity exposes the active scene through
        /// SceneManager.GetActiveScene().
        /// </summary>
        public static Scene Active = new(1, "Level");
        /// <summary>
        /// Only this object's own scene field changes and its children keep theirs, whereas Unity
        /// moves a root object together with its hierarchy.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject gameObject, Scene scene) => gameObject.scene = scene;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11 }
    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum HumanBodyBones { Head = 10 }

    public static class Time
    {
        /// <summary>
        /// Writable fields that the harness advances, whereas in Unity both are read-only
        /// properties the engine updates.
        /// </summary>
        public static double realtimeSinceStartupAsDouble;
        public static float unscaledDeltaTime;
    }

    public static class Application
    {
        /// <summary>
        /// Writable here, unlike Unity's read-only Application.isFocused and Application.platform.
        /// </summary>
        public static bool isFocused = true;
        public static RuntimePlatform platform = RuntimePlatform.WindowsPlayer;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        /// <summary>
        /// The tolerance is a fixed 1e-6, while Unity's scales with the larger magnitude, so for
        /// values near 1000 Unity accepts a gap near 0.001 that this stub rejects.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f;
        public static float Exp(float power) => MathF.Exp(power);
        public static float Abs(float value) => Math.Abs(value);
        public static float Sign(float value) => value >= 0f ? 1f : -1f;
        public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Clamp((value - a) / (b - a), 0f, 1f);
    }

    public record struct Color(float r, float g, float b, float a = 1f)
    {
        public static Color white => new(1f, 1f, 1f);
        public static Color yellow => new(1f, 0.92f, 0.016f);
        public static Color green => new(0f, 1f, 0f);
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => default;
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 operator *(Vector2 v, float d) => new(v.x * d, v.y * d);
    }

    /// <summary>
    /// Record equality makes == exact here, whereas Unity's Vector3 == treats vectors within a
    /// small distance as equal.
    /// </summary>
    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => default;
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0f, 1f);
        public static Vector3 ClampMagnitude(Vector3 v, float max) => v.magnitude > max ? v.normalized * max : v;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###})";
        internal Num.Vector3 Numerics => new(x, y, z);
        internal static Vector3 From(Num.Vector3 v) => new(v.X, v.Y, v.Z);
    }

    /// <summary>
    /// == compares components exactly here, while Unity's Quaternion == uses the dot product and
    /// treats nearly equal rotations as equal.
    /// </summary>
    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
        private Num.Quaternion Numerics => new(x, y, z, w);
        private static Quaternion From(Num.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
        public static Quaternion Inverse(Quaternion q) => From(Num.Quaternion.Inverse(q.Numerics));
        public static float Dot(Quaternion a, Quaternion b) => Num.Quaternion.Dot(a.Numerics, b.Numerics);
        public static Quaternion AngleAxis(float degrees, Vector3 axis) => From(Num.Quaternion.CreateFromAxisAngle(Num.Vector3.Normalize(axis.Numerics), degrees * MathF.PI / 180f));
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            // Rows are where the rotation sends x, y and z (left-handed, z forward, as Unity does).
            var z = Num.Vector3.Normalize(forward.Numerics);
            var x = Num.Vector3.Normalize(Num.Vector3.Cross(up.Numerics, z));
            var y = Num.Vector3.Cross(z, x);
            return From(Num.Quaternion.Normalize(Num.Quaternion.CreateFromRotationMatrix(new Num.Matrix4x4(x.X, x.Y, x.Z, 0f, y.X, y.Y, y.Z, 0f, z.X, z.Y, z.Z, 0f, 0f, 0f, 0f, 1f))));
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => From(Num.Quaternion.Concatenate(b.Numerics, a.Numerics));
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(Num.Vector3.Transform(v.Numerics, q.Numerics));
    }

    public class Object : Il2CppObjectBase
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        internal bool Destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => _id;

        /// <summary>
        /// Destruction happens at once here: a component leaves its object's list, or an object is
        /// detached and it and all descendants are marked destroyed, so == null turns true
        /// immediately. Unity defers destruction until after the current update loop and sends
        /// OnDestroy, which this stub never does.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is Component component)
            {
                component.Destroyed = true;
                component.gameObject.Components.Remove(component);
                return;
            }
            var gameObject = (GameObject)target;
            gameObject.transform.SetParent(null, false);
            foreach (var child in gameObject.transform.Walk())
            {
                child.gameObject.Destroyed = true;
                child.gameObject.Components.ForEach(each => each.Destroyed = true);
            }
        }

        public static bool operator ==(Object left, Object right) =>
            left is null || left.Destroyed ? right is null || right.Destroyed : ReferenceEquals(left, right);
        public static bool operator !=(Object left, Object right) => !(left == right);
        public override bool Equals(object other) => other is Object item ? this == item : other is null && this == null;
        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        public Scene scene = SceneManager.Active;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored because objects here have no active state, whereas with false
        /// Unity leaves out components on inactive objects.
        /// </summary>
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            new(transform.Walk().SelectMany(each => each.gameObject.Components.OfType<T>()).ToArray());
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>(false) is { Length: > 0 } found ? found[0] : null;
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        /// <summary>
        /// Only the enabled flag and destruction count here, while Unity also requires the
        /// GameObject to be active in the hierarchy.
        /// </summary>
        public bool isActiveAndEnabled => enabled && this != null;
    }

    public class MonoBehaviour : Behaviour { }
    public class Rigidbody : Component { }
    public class Material : Object { }
    public class RenderTexture : Object { }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class Animator : Behaviour
    {
        public bool isHuman = true;
        public Transform head;
        /// <summary>
        /// Only the head is mapped and any other bone gives null, where Unity returns the mapped
        /// bone of a humanoid avatar.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => bone == HumanBodyBones.Head ? head : null;
    }

    public class Camera : Behaviour
    {
        private static readonly List<Camera> Cameras = new();
        public Camera() => Cameras.Add(this);
        public int cullingMask = -1;
        public bool stereoEnabled = true;
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;
        public RenderTexture targetTexture;
        public static Il2CppReferenceArray<Camera> allCameras => Cameras.Where(each => each.isActiveAndEnabled).ToArray();
    }

    /// <summary>Local pose kept per transform; world pose derived through the parents, as the engine does.</summary>
    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }
        public int childCount => _children.Count;

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            var inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent is null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var inParent = parent is null ? point : parent.InverseTransformPoint(point);
            var local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public void SetLocalPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            localPosition = newPosition;
            localRotation = newRotation;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var (worldPosition, worldRotation) = (position, rotation);
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
        }

        public int GetSiblingIndex() => parent?._children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (parent is null) return;
            parent._children.Remove(this);
            parent._children.Insert(Math.Clamp(index, 0, parent._children.Count), this);
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (var current = this; current is not null; current = current.parent)
                if (ReferenceEquals(current, ancestor)) return true;
            return false;
        }

        internal IEnumerable<Transform> Walk() => _children.ToArray().SelectMany(child => child.Walk()).Prepend(this);
    }
}

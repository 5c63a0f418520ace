// Stand-in for the game engine (UnityEngine and its Networking, Events, AddressableAssets and
// ResourceManagement parts): objects with components, frames and coroutines as the host drives them,
// the stage floor as the plane y = 0, and the few math, image and asset types the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        int _id = ++_nextId;
        bool _destroyed;

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => _id;

        // A destroyed object is false and equal to null, as the engine's objects are.
        public static implicit operator bool(Object obj) => !(obj is null) && !obj._destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !a && !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => _id;

        /// <summary>
        /// Destroy takes effect at once here, marking the object, removing it from the scene and
        /// running OnDestroy before returning, unlike Unity, which finishes destruction only after
        /// the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj._destroyed = true;
            if (obj is GameObject gameObject)
            {
                GameObject.scene.Remove(gameObject);
                foreach (var component in gameObject.components.ToArray()) Destroy(component);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour behaviour) Engine.Call(behaviour, "OnDestroy");
            }
        }

        /// Clones the object with copies of its components as "name(Clone)"; their Awake runs at once.
        public static GameObject Instantiate(GameObject original)
        {
            var clone = new GameObject(original.name + "(Clone)");
            clone.transform.position = original.transform.position;
            foreach (var component in original.components.Where(component => !(component is Transform)))
            {
                // MemberwiseClone gives a shallow copy, so reference fields and lists still point
                // at the original's objects, unlike Unity, which clones serialized fields and
                // repoints references within the copied object to the clone.
                var copy = (Component)component.MemberwiseClone();
                copy._id = ++_nextId;
                copy.gameObject = clone;
                clone.components.Add(copy);
            }
            foreach (var behaviour in clone.components.OfType<MonoBehaviour>().ToArray()) Engine.Awake(behaviour);
            return clone;
        }

        /// The live components of this type on active scene objects; prefabs are not in the scene.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.scene.Where(gameObject => gameObject.activeInHierarchy).SelectMany(gameObject => gameObject.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        readonly bool _prefab;

        public int layer;
        public Transform transform { get; }
        public bool activeInHierarchy => this && !_prefab;

        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool prefab)
        {
            this.name = name;
            _prefab = prefab;
            if (!prefab) scene.Add(this);
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake runs here and OnEnable is never called, unlike Unity, which calls it
            // right after Awake on an active object with an enabled component.
            if (component is MonoBehaviour behaviour && !_prefab) Engine.Awake(behaviour);
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        /// <summary>
        /// Only the Transform is added here, unlike Unity, which also gives the primitive a mesh
        /// filter, a renderer and a collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString());
    }

    public enum PrimitiveType { Cube = 3 }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// The engine's player loop as the host drives it: Awake at once, Start before the next frame,
    /// and one step of each coroutine a frame until its owner is destroyed.
    public static class Engine
    {
        static readonly List<MonoBehaviour> _starting = new List<MonoBehaviour>();
        static readonly List<(MonoBehaviour owner, IEnumerator steps)> _coroutines = new List<(MonoBehaviour, IEnumerator)>();

        public static int frameCount { get; private set; }

        internal static void Awake(MonoBehaviour behaviour)
        {
            _starting.Add(behaviour);
            Call(behaviour, "Awake");
        }

        internal static object Call(MonoBehaviour behaviour, string method)
        {
            try { return behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null); }
            catch (TargetInvocationException ex) { Debug.Log(ex.InnerException); return null; }
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator steps)
        {
            if (Step(owner, steps)) _coroutines.Add((owner, steps));
        }

        static bool Step(MonoBehaviour owner, IEnumerator steps)
        {
            try { return owner && steps.MoveNext(); }
            catch (Exception ex) { Debug.Log(ex); return false; }
        }

        public static void Frame()
        {
            frameCount++;
            var running = _coroutines.ToArray();
            var starting = _starting.ToArray();
            _starting.Clear();
            foreach (var behaviour in starting)
                if (behaviour && Call(behaviour, "Start") is IEnumerator steps) StartCoroutine(behaviour, steps);
            foreach (var coroutine in running)
                if (!Step(coroutine.owner, coroutine.steps)) _coroutines.Remove(coroutine);
        }

        /// Runs frames until every Start has run and no coroutine is left, at most maxFrames.
        public static void RunFrames(int maxFrames = 2000)
        {
            do Frame(); while ((_starting.Count > 0 || _coroutines.Count > 0) && --maxFrames > 0);
        }

        /// Destroys every scene object (their OnDestroy runs) and drops what was waiting to run.
        public static void DestroyScene()
        {
            foreach (var gameObject in GameObject.scene.ToArray()) Object.Destroy(gameObject);
            _starting.Clear();
            _coroutines.Clear();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
    }

    public static class Time
    {
        static readonly Stopwatch _clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
    }

    public static class Random
    {
        static readonly System.Random _random = new System.Random();
        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = _random.NextDouble() * 2 * Math.PI, radius = Math.Sqrt(_random.NextDouble());
                return new Vector2((float)(radius * Math.Cos(angle)), (float)(radius * Math.Sin(angle)));
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => Dot(this, this);
        public void Normalize()
        {
            float length = (float)Math.Sqrt(sqrMagnitude);
            this = length > 1e-5f ? this * (1f / length) : default;
        }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };

        /// The rotation that turns world forward to this direction, keeping world up above it.
        public static Quaternion LookRotation(Vector3 forward)
        {
            forward.Normalize();
            double yaw = Math.Atan2(forward.x, forward.z) / 2, pitch = -Math.Asin(forward.y) / 2;
            float cy = (float)Math.Cos(yaw), sy = (float)Math.Sin(yaw), cp = (float)Math.Cos(pitch), sp = (float)Math.Sin(pitch);
            return new Quaternion { w = cy * cp, x = cy * sp, y = sy * cp, z = -sy * sp };
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            return 2f * Vector3.Dot(u, v) * u + (q.w * q.w - Vector3.Dot(u, u)) * v + 2f * q.w * Vector3.Cross(u, v);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct RaycastHit { public Vector3 point; }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        /// <summary>
        /// Only World is known here, giving 11; every other name gives -1, which Unity returns only
        /// for names that are not defined layers.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName == "World" ? 11 : -1;
    }

    public static class Physics
    {
        /// The stage floor, the plane y = 0 on the World layer, is the only ground.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            direction.Normalize();
            if ((layerMask & 1 << LayerMask.NameToLayer("World")) == 0 || direction.y >= 0f || origin.y < 0f) return false;
            float distance = origin.y / -direction.y;
            if (distance > maxDistance) return false;
            hitInfo.point = origin + direction * distance;
            return true;
        }
    }

    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public CollisionDetectionMode collisionDetectionMode;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        public int width, height;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public static class ImageConversion
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// Takes the size from a PNG's header chunk; anything that is not a PNG is refused.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG is accepted and only its size is read, with no pixels decoded and
            // markNonReadable ignored, unlike Unity, which also loads JPG data into the texture.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft fills public properties as well as fields, while Unity's JsonUtility fills
        /// only serializable fields.
        /// </summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite) => Newtonsoft.Json.JsonConvert.PopulateObject(json, objectToOverwrite);
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// True while a run is hosted.
        public static bool active { get; internal set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// A load that is done on the frame after it was asked for.
    public sealed class AsyncOperationHandle<TObject> where TObject : class
    {
        readonly int _doneFrame = Engine.frameCount + 1;
        readonly object _key;
        readonly TObject _asset;
        internal bool valid = true;

        internal AsyncOperationHandle(object key, TObject asset) { _key = key; _asset = asset; }
        public bool IsDone => Engine.frameCount >= _doneFrame;
        public AsyncOperationStatus Status => !IsDone ? AsyncOperationStatus.None : _asset != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public TObject Result => Status == AsyncOperationStatus.Succeeded ? _asset : null;
        /// <summary>
        /// An unknown key gives a KeyNotFoundException here, where Addressables reports an
        /// InvalidKeyException.
        /// </summary>
        public Exception OperationException => Status == AsyncOperationStatus.Failed ? new KeyNotFoundException("No asset is registered under the key " + _key + ".") : null;
        public bool IsValid() => valid;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        internal static readonly Dictionary<object, object> assets = new Dictionary<object, object>();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) where TObject : class =>
            new AsyncOperationHandle<TObject>(key, assets.TryGetValue(key, out var asset) ? asset as TObject : null);
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) where TObject : class => handle.valid = false;
    }
}

// A stand-in for the game engine (UnityEngine, UnityEngine.AI, UnityEngine.UI, TMPro), not the engine:
// a plain scene of objects and components with frames, coroutines, box colliders and a flat navmesh,
// enough for the plug-in to run here. Frames is the stand-in-only entry that runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        internal bool destroyed;

        private static bool IsNull(Object obj) => (object)obj == null || obj.destroyed;

        // Destroyed objects count as null, as in the engine.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => !IsNull(obj);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = Copy(original, parent);
            Frames.Wake(copy);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Frames.Wake(copy);
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name + "(Clone)")
            {
                layer = original.layer, tag = original.tag, activeSelf = original.activeSelf,
            };
            copy.transform.parentTransform = parent;
            parent?.children.Add(copy.transform);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localEulerAngles = original.transform.localEulerAngles;
            foreach (Component component in original.components)
            {
                if (!(component is Transform))
                {
                    // Each component is cloned field by field, so a field that points at an object
                    // inside the original hierarchy still points there in the copy, and private
                    // non-serialized fields are copied too; Unity's Instantiate points such
                    // references at the matching copies and copies only serialized fields.
                    copy.Attach(component.Copy());
                }
            }
            foreach (Transform child in original.transform.children.ToList())
            {
                Copy(child.gameObject, copy.transform).name = child.name;
            }
            return copy;
        }

        public static void Destroy(Object obj, float t = 0f) => Frames.pendingDestroys.Add((obj, Time.time + t));

        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToList())
                {
                    DestroyImmediate(child.gameObject);
                }
                foreach (Component component in gameObject.components.ToList())
                {
                    DestroyImmediate(component);
                }
                gameObject.transform.parentTransform?.children.Remove(gameObject.transform);
                Frames.scene.Remove(gameObject);
            }
            else if (obj is Component component && !component.destroyed)
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken)
                {
                    Frames.Send(behaviour, "OnDestroy");
                }
                component.gameObject.components.Remove(component);
            }
            if (obj != null)
            {
                obj.destroyed = true;
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Frames.scene.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when a tag is set that the project
        /// does not define.
        /// </summary>
        public string tag = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Frames.scene.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            Frames.Wake(this);
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            Frames.Wake(this);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(components.OfType<T>());
                foreach (Transform child in transform.children)
                {
                    found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
                }
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // Each copy gets its own state; references to assets stay shared.
        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal List<Coroutine> coroutines = new List<Coroutine>();

        internal override Component Copy()
        {
            var copy = (MonoBehaviour)base.Copy();
            copy.awoken = copy.started = false;
            copy.coroutines = new List<Coroutine>();
            return copy;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine };
            coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal int frame;
        internal float until;
        internal bool done;

        internal void Advance()
        {
            done = !routine.MoveNext();
            frame = Frames.frameCount;
            // Any yielded value other than WaitForSeconds resumes on the next frame, even another
            // Coroutine; Unity waits for a yielded Coroutine to finish.
            until = Time.time + (routine.Current is WaitForSeconds wait ? wait.seconds : 0f);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>
    /// Stand-in only: runs the frames of the scene and clears it between runs.
    /// </summary>
    public static class Frames
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static readonly List<(Object obj, float due)> pendingDestroys = new List<(Object, float)>();
        internal static int frameCount;
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Runs count frames of deltaTime seconds each: Start, Update, coroutines, agents, then due destroys.
        /// </summary>
        public static void Run(int count = 1, float deltaTime = 0.1f)
        {
            for (int i = 0; i < count; i++)
            {
                frameCount++;
                Time.deltaTime = deltaTime;
                Time.time += deltaTime;
                foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                {
                    if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    {
                        if (!behaviour.started)
                        {
                            behaviour.started = true;
                            Send(behaviour, "Start");
                        }
                        // Only Start and Update are sent. FixedUpdate, LateUpdate, OnEnable and
                        // OnDisable never run here, not even on SetActive or on destroy, while
                        // Unity sends all of them.
                        Send(behaviour, "Update");
                    }
                }
                // Coroutines of an object that is inactive in the hierarchy are only skipped here,
                // and they go on once it is active again; Unity stops them for good when the
                // object is deactivated.
                foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                {
                    foreach (Coroutine coroutine in behaviour.coroutines.ToList())
                    {
                        if (!coroutine.done && coroutine.frame < frameCount && Time.time + 0.0001f >= coroutine.until)
                        {
                            coroutine.Advance();
                        }
                    }
                    behaviour.coroutines.RemoveAll(coroutine => coroutine.done);
                }
                foreach (AI.NavMeshAgent agent in Object.FindObjectsOfType<AI.NavMeshAgent>())
                {
                    agent.Move(deltaTime);
                }
                // A destroy may ask for more; those due go in the same frame.
                while (pendingDestroys.Any(p => p.due <= Time.time + 0.0001f))
                {
                    var pending = pendingDestroys.First(p => p.due <= Time.time + 0.0001f);
                    pendingDestroys.Remove(pending);
                    Object.DestroyImmediate(pending.obj);
                }
            }
        }

        /// <summary>
        /// Destroys every object in the scene, their OnDestroy running as usual.
        /// </summary>
        public static void Clear()
        {
            foreach (GameObject gameObject in scene.Where(o => o.transform.parent == null).ToList())
            {
                Object.DestroyImmediate(gameObject);
            }
            pendingDestroys.Clear();
        }

        // Awake for the behaviours that have just become active in the hierarchy.
        internal static void Wake(GameObject gameObject)
        {
            foreach (MonoBehaviour behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>())
            {
                if (!behaviour.awoken)
                {
                    behaviour.awoken = true;
                    Send(behaviour, "Awake");
                }
            }
        }

        // Messages are found by name, private or public, on the class or the nearest base that declares them.
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            if (!messages.TryGetValue((behaviour.GetType(), message), out MethodInfo method))
            {
                for (Type type = behaviour.GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }
                messages[(behaviour.GetType(), message)] = method;
            }
            // An exception from a message leaves Run at once and skips the rest of the frame;
            // Unity logs it and goes on with the other behaviours.
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localEulerAngles;

        public Transform parent => parentTransform;

        /// <summary>
        /// World position is the parent's position plus the local one, ignoring the parent's
        /// rotation and scale, and InverseTransformPoint below does the same; Unity applies both.
        /// </summary>
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        /// <summary>
        /// Gets and sets the local rotation only; Unity's rotation is in world space, combined with
        /// every parent's.
        /// </summary>
        public Quaternion rotation
        {
            get => Quaternion.Euler(localEulerAngles.x, localEulerAngles.y, localEulerAngles.z);
            set => localEulerAngles = value.eulerAngles;
        }

        // Yaw and pitch in degrees.
        public Vector3 forward
        {
            get
            {
                double yaw = localEulerAngles.y * Math.PI / 180, pitch = localEulerAngles.x * Math.PI / 180;
                return new Vector3((float)(Math.Sin(yaw) * Math.Cos(pitch)), (float)-Math.Sin(pitch), (float)(Math.Cos(yaw) * Math.Cos(pitch)));
            }
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
            Frames.Wake(gameObject);
        }

        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static float Angle(Vector3 from, Vector3 to)
        {
            // With a zero-length vector the dot product is 0 here, so the angle is 90; Unity
            // returns 0 in that case.
            float dot = (from.x * to.x + from.y * to.y + from.z * to.z) / Math.Max(1e-5f, from.magnitude * to.magnitude);
            return (float)(Math.Acos(Math.Clamp(dot, -1f, 1f)) * 180 / Math.PI);
        }

        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Vector2
    {
        public float x, y;

        public static Vector2 operator *(Vector2 a, float d) => new Vector2 { x = a.x * d, y = a.y * d };
    }

    // Only its Euler angles are kept.
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        private static System.Random generator = new System.Random();

        public static void InitState(int seed) => generator = new System.Random(seed);

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : generator.Next(minInclusive, maxExclusive);

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)generator.NextDouble() * (maxInclusive - minInclusive);

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = generator.NextDouble() * 2 * Math.PI, radius = Math.Sqrt(generator.NextDouble());
                return new Vector2 { x = (float)(Math.Cos(angle) * radius), y = (float)(Math.Sin(angle) * radius) };
            }
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            foreach (Collider collider in Colliders(layerMask, QueryTriggerInteraction.UseGlobal))
            {
                if (collider.Enter(ray.origin, ray.direction, out float distance) && distance <= maxDistance &&
                    (hitInfo.collider == null || distance < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { collider = collider, distance = distance };
                }
            }
            return hitInfo.collider != null;
        }

        // True when a collider lies across the segment.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 along = end - start;
            return Colliders(layerMask, queryTriggerInteraction).Any(collider =>
                collider.Enter(start, along.normalized, out float distance) && distance <= along.magnitude);
        }

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query) =>
            Object.FindObjectsOfType<Collider>().Where(collider => collider.enabled &&
                (layerMask & (1 << collider.gameObject.layer)) != 0 && !(collider.isTrigger && query == QueryTriggerInteraction.Ignore));
    }

    // A box of the given size around its object.
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        // Where a ray from origin enters the box; a box that holds the origin is not hit.
        internal bool Enter(Vector3 origin, Vector3 direction, out float distance)
        {
            distance = 0f;
            float far = float.MaxValue;
            bool inside = true;
            for (int axis = 0; axis < 3; axis++)
            {
                float low = transform.position[axis] - size[axis] / 2, high = transform.position[axis] + size[axis] / 2;
                inside &= origin[axis] > low && origin[axis] < high;
                if (Math.Abs(direction[axis]) < 1e-6f)
                {
                    if (origin[axis] < low || origin[axis] > high)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (low - origin[axis]) / direction[axis], t2 = (high - origin[axis]) / direction[axis];
                distance = Math.Max(distance, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            return !inside && distance <= far;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class Camera : Behaviour
    {
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        /// <summary>
        /// Stand-in only: what PlayOneShot was asked to play.
        /// </summary>
        public List<AudioClip> played = new List<AudioClip>();

        internal override Component Copy()
        {
            var copy = (AudioSource)base.Copy();
            copy.played = new List<AudioClip>();
            return copy;
        }

        /// <summary>
        /// Plays nothing and only records the clip; the second overload drops volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip) => played.Add(clip);
        public void PlayOneShot(AudioClip clip, float volumeScale) => played.Add(clip);
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Bool = 4,
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public bool fireEvents = true;
        public bool applyRootMotion = true;
        private Dictionary<int, object> values = new Dictionary<int, object>();

        internal override Component Copy()
        {
            var copy = (Animator)base.Copy();
            copy.values = new Dictionary<int, object>(values);
            return copy;
        }

        public AnimatorControllerParameter[] parameters => runtimeAnimatorController != null ? runtimeAnimatorController.parameters : new AnimatorControllerParameter[0];

        public static int StringToHash(string name)
        {
            int hash = 17;
            foreach (char character in name)
            {
                hash = unchecked(hash * 31 + character);
            }
            return hash;
        }

        /// <summary>
        /// Values are only stored and no state machine runs. So a trigger stays set until
        /// ResetTrigger, where Unity clears it once a transition uses it, and names the controller
        /// lacks are kept, where Unity warns and ignores them.
        /// </summary>
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetBool(int id, bool value) => values[id] = value;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetTrigger(string name) => SetBool(name, true);
        public void ResetTrigger(string name) => SetBool(name, false);
        public float GetFloat(string name) => values.TryGetValue(StringToHash(name), out object value) ? (float)value : 0f;
        public bool GetBool(string name) => values.TryGetValue(StringToHash(name), out object value) && (bool)value;
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    // The whole floor is walkable.
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// maxDistance and areaMask are ignored and every point counts as on the mesh; Unity
        /// returns false when no navmesh lies within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float acceleration;
        public float angularSpeed;
        public float stoppingDistance;
        public bool autoBraking = true;
        public bool isStopped;
        public Vector3 velocity { get; private set; }
        public bool isOnNavMesh { get; private set; }
        private Vector3? destination;

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            return isOnNavMesh = true;
        }

        /// <summary>
        /// Always returns true and never computes a path; Unity returns false for an agent that is
        /// not on a navmesh.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            destination = target;
            return true;
        }

        // Straight at the destination at its speed.
        internal void Move(float deltaTime)
        {
            // acceleration, angularSpeed, stoppingDistance and autoBraking play no part and the
            // transform is never turned, unlike Unity's agent, which eases its speed, stops short
            // by stoppingDistance and by default turns to face its way.
            velocity = Vector3.zero;
            if (!enabled || isStopped || !isOnNavMesh || destination == null)
            {
                return;
            }
            Vector3 to = destination.Value - transform.position;
            Vector3 step = to.normalized * Math.Min(speed * deltaTime, to.magnitude);
            transform.position = transform.position + step;
            velocity = step / deltaTime;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text;
    }
}

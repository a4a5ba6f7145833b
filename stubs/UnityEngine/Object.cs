// Stand-in for the Unity engine (not Unity itself): the object model (objects, game objects,
// components, transforms), MonoBehaviour messages and coroutines, driven by Player.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Scene state lives in static lists on Player (roots, behaviours, coroutines and the destroy
    /// queue), which GameObject, Transform and MonoBehaviour update directly. Changes of active
    /// state, enabled state, parent or components call Player.Refresh, which sends Awake, OnEnable
    /// and OnDisable through a per-type reflection cache. While Player.Build holds messages back,
    /// nothing is sent; afterwards Build refreshes the new roots. Destroy only queues the object,
    /// and Player.Frame destroys the queue after the coroutines, then runs a pending scene load.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public class Object
    {
        internal bool m_Destroyed;
        string m_Name;
        public virtual string name { get => m_Name; set => m_Name = value; }

        // A destroyed object compares equal to null, as in Unity.
        static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Gives the bare name, where Unity's ToString appends the type in parentheses; an unnamed
        /// base Object gives null here.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Builds a new copy of a prefab that Resources.Load returned.</summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            var prefab = original as GameObject;
            if (prefab?.m_Source == null) throw new NotSupportedException("The stand-in instantiates prefabs loaded from Resources only.");
            var copy = Resources.Build(prefab.m_Source, parent);
            copy.name = copy.name ?? prefab.name;
            return (T)(Object)copy;
        }

        public static void Destroy(Object obj)
        {
            if (obj != null) Player.s_DestroyQueue.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Marks the root of the hierarchy, so calling this on a child keeps its whole tree,
            // where Unity accepts only root objects or their components and warns otherwise. A
            // target that is neither a GameObject nor a Component throws here.
            go.transform.root.gameObject.m_Persistent = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal JObject m_Source;      // set on prefabs that Resources.Load returns
        internal bool m_Persistent;
        bool m_ActiveSelf = true;

        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name = "New Game Object") : this(name, true) { }

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var type in components) AddComponent(type);
        }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            // Every object gets a RectTransform, where Unity gives a plain Transform unless a UI
            // component asks for a RectTransform.
            transform = new RectTransform();
            transform.gameObject = this;
            m_Components.Add(transform);
            if (inScene) Player.s_Roots.Add(transform);
        }

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && !m_Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            Player.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_Components.Add(component);
            if (component is MonoBehaviour behaviour) Player.s_Behaviours.Add(behaviour);
            Player.Refresh(this, false);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_Destroyed);
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                result.AddRange(GetComponents<T>());
                foreach (Transform child in transform) result.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Parents that are inactive are searched too, and only destroyed components are skipped,
        /// where Unity's default skips components on inactive game objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Transform parent { get => m_Parent; set => SetParent(value); }
        public Transform root => m_Parent == null ? this : m_Parent.root;
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public IEnumerator GetEnumerator() => m_Children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        /// <summary>Keeps the local position, rotation and scale (worldPositionStays is not honoured).</summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            else Player.s_Roots.Remove(this);
            m_Parent = newParent;
            if (m_Parent != null) m_Parent.m_Children.Add(this);
            else Player.s_Roots.Add(this);
            Player.Refresh(gameObject);
        }

        List<Transform> Siblings => m_Parent != null ? m_Parent.m_Children : Player.s_Roots;
        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            var siblings = Siblings;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(Siblings.Count);

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return m_Parent == null ? p : m_Parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (m_Parent != null) point = m_Parent.InverseTransformPoint(point);
            var inverse = new Quaternion(-localRotation.x, -localRotation.y, -localRotation.z, localRotation.w);
            var p = inverse * (point - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        /// <summary>Finds a child, active or not, by a path of names.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.m_Children.LastOrDefault(c => c.name == part && !c.m_Destroyed);
                if (t == null) return null;
            }
            return t;
        }
    }

    /// <summary>Pivot and anchors are at the centre: localPosition is the centre's place in the parent.</summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta.x = size; else sizeDelta.y = size;
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set { m_Enabled = value; Player.Refresh(gameObject, false); } }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object, where Unity's CreateInstance also sends Awake and OnEnable
        /// to it.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Live, m_Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            Player.s_Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopAllCoroutines() => Player.s_Coroutines.RemoveAll(c => c.m_Owner == this);
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        object m_Wait;
        float m_ResumeTime;
        int m_Frame;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal bool Ready(bool endOfFrame)
        {
            if (m_Wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            switch (m_Wait)
            {
                case WaitForSeconds _: return Time.time >= m_ResumeTime;
                case AsyncOperation operation: return operation.isDone;
                case Coroutine coroutine: return coroutine.m_Done;
                default: return Time.frameCount > m_Frame;
            }
        }

        /// <summary>Runs the routine up to its next yield; a yielded IEnumerator runs nested.</summary>
        internal void Step()
        {
            try
            {
                while (m_Stack.Count > 0)
                {
                    var top = m_Stack.Peek();
                    if (!top.MoveNext()) { m_Stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { m_Stack.Push(nested); continue; }
                    m_Wait = top.Current;
                    m_Frame = Time.frameCount;
                    if (m_Wait is WaitForSeconds wait) m_ResumeTime = Time.time + wait.m_Seconds;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            m_Done = true;
            Player.s_Coroutines.Remove(this);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static class Application
    {
        /// <summary>
        /// A settable static field, where Unity's persistentDataPath is a read-only property;
        /// AppTest points it at a temporary folder.
        /// </summary>
        public static string persistentDataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "hangar-planner");
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed and settable, where Unity's Screen.width and height are read-only and follow the
        /// real display.
        /// </summary>
        public static int width = 1280;
        public static int height = 800;
    }

    /// <summary>
    /// The player loop of the stand-in. Start, Update, coroutines, LateUpdate and end-of-frame
    /// coroutines run in that order each frame; an exception in one is logged and the frame goes
    /// on. Destroyed objects and a requested scene load are dealt with at the end of the frame.
    /// </summary>
    public static class Player
    {
        internal static readonly List<Transform> s_Roots = new List<Transform>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        internal static readonly List<Object> s_DestroyQueue = new List<Object>();
        internal static int s_Loading;
        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>True while a web request is in flight.</summary>
        public static bool busy => Networking.UnityWebRequest.s_InFlight > 0;

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (var behaviour in s_Behaviours.ToList())
            {
                if (behaviour.m_Live && !behaviour.m_Started)
                {
                    behaviour.m_Started = true;
                    Send(behaviour, "Start");
                }
            }
            SendAll("Update");
            RunCoroutines(false);
            SendAll("LateUpdate");
            RunCoroutines(true);
            while (s_DestroyQueue.Count > 0)
            {
                var queue = s_DestroyQueue.ToList();
                s_DestroyQueue.Clear();
                foreach (var obj in queue) DestroyNow(obj);
            }
            SceneManager.LoadPending();
            Input.EndFrame();
        }

        /// <summary>Runs frames until no web request has been in flight for a few frames.</summary>
        public static void RunUntilIdle(float deltaTime = 1 / 30f)
        {
            for (var idleFrames = 0; idleFrames < 5;)
            {
                Frame(deltaTime);
                if (busy) { idleFrames = 0; System.Threading.Thread.Sleep(2); }
                else idleFrames++;
            }
        }

        static void SendAll(string message)
        {
            foreach (var behaviour in s_Behaviours.ToList())
            {
                if (behaviour.m_Live) Send(behaviour, message);
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var coroutine in s_Coroutines.ToList())
            {
                if (!coroutine.m_Done && coroutine.Ready(endOfFrame)) coroutine.Step();
            }
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            var type = behaviour.GetType();
            if (!s_Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_Messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>
        /// Brings the behaviours of an object (and its children) in line with its state: Awake
        /// once it is first active, OnEnable/OnDisable as it goes live or not. Nothing is sent
        /// while a scene or prefab is being built.
        /// </summary>
        internal static void Refresh(GameObject go, bool children = true)
        {
            if (s_Loading > 0) return;
            foreach (var behaviour in go.m_Components.OfType<MonoBehaviour>().ToList())
            {
                if (behaviour.m_Destroyed) continue;
                if (!behaviour.m_Awoken && go.activeInHierarchy)
                {
                    behaviour.m_Awoken = true;
                    Send(behaviour, "Awake");
                }
                var live = behaviour.enabled && go.activeInHierarchy;
                if (live == behaviour.m_Live) continue;
                behaviour.m_Live = live;
                if (!go.activeInHierarchy) behaviour.StopAllCoroutines();
                Send(behaviour, live ? "OnEnable" : "OnDisable");
            }
            if (!children) return;
            foreach (Transform child in go.transform) Refresh(child.gameObject);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            if (obj is Component component)
            {
                component.gameObject.m_Components.Remove(component);
                Kill(component);
                return;
            }
            if (!(obj is GameObject go))
            {
                obj.m_Destroyed = true; // an asset such as a texture
                return;
            }
            foreach (Transform child in go.transform) DestroyNow(child.gameObject);
            var wasActive = go.activeInHierarchy;
            // The Transform goes last, so OnDestroy still finds the parents.
            foreach (var c in go.m_Components.OrderBy(component => component is Transform).ToList())
            {
                if (wasActive && c is MonoBehaviour b && b.m_Live) Send(b, "OnDisable");
                Kill(c);
            }
            var parent = go.transform.parent;
            if (parent != null) parent.m_Children.Remove(go.transform);
            else s_Roots.Remove(go.transform);
            go.m_Destroyed = true;
        }

        static void Kill(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                if (behaviour.m_Awoken) Send(behaviour, "OnDestroy");
                behaviour.StopAllCoroutines();
                s_Behaviours.Remove(behaviour);
            }
            component.m_Destroyed = true;
        }

        /// <summary>Builds objects with messages held back, then wakes what is active.</summary>
        internal static T Build<T>(Func<T> build)
        {
            var before = s_Roots.ToList();
            s_Loading++;
            T result;
            try { result = build(); }
            finally { s_Loading--; }
            if (s_Loading == 0)
            {
                foreach (var root in s_Roots.Except(before).ToList()) Refresh(root.gameObject);
                if (result is GameObject go) Refresh(go);
            }
            return result;
        }
    }
}

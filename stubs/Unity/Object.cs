// Stand-in for UnityEngine's object model (not available here): objects, game objects, components and behaviours with real state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private int instanceId = ++nextId;
        internal bool destroyed;

        private string nameValue = "";
        public virtual string name { get => nameValue; set => nameValue = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name;

        /// <summary>
        /// Destroys at once, the same as DestroyImmediate, unlike Unity, which delays Destroy until
        /// after the current Update loop, so in this stub the object compares equal to null
        /// straight after the call.
        /// </summary>
        public static void Destroy(Object obj) => obj?.DestroyNow();
        /// <summary>Destroys the object once the delay has passed (at the end of that frame).</summary>
        public static void Destroy(Object obj, float delay)
        {
            if (obj is null) return;
            if (delay <= 0f) obj.DestroyNow();
            else HostLoop.PendingDestroys.Add((obj, Time.time + delay));
        }
        public static void DestroyImmediate(Object obj) => obj?.DestroyNow();
        /// <summary>
        /// Has an empty body, unlike Unity, which marks the object to survive a scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() => destroyed = true;

        /// <summary>A field-by-field copy under a new instance id (what Instantiate makes of an asset or a component).</summary>
        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextId;
            copy.destroyed = false;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiation.Copy(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiation.Copy(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiation.Copy(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiation.Copy(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiation.Copy(original, parent, false, (position, rotation));

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        /// <summary>Live game objects and their components of the type; those on inactive game objects only when asked.</summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            HostLoop.LiveObjects.ToList()
                .Where(o => includeInactive || o.activeInHierarchy)
                .SelectMany(o => new Object[] { o }.Concat(o.components))
                .OfType<T>()
                .Where(o => !o.destroyed)
                .ToArray();
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        /// <summary>A component's name is its game object's.</summary>
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string value) => owner.CompareTag(value);

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => owner.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { owner?.DestroyNow(); return; }
            if (this is Behaviour b && b.enabled && owner != null && owner.activeInHierarchy) b.Call("OnDisable");
            if (this is MonoBehaviour m) m.Call("OnDestroy");
            destroyed = true;
            owner?.components.Remove(this);
        }

        internal void Call(string method)
        {
            for (var type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info == null) continue;
                var result = info.Invoke(this, null);
                if (result is IEnumerator routine && this is MonoBehaviour mb) mb.StartCoroutine(routine);
                return;
            }
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (owner != null && owner.activeInHierarchy) Call(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && owner != null && owner.activeInHierarchy;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal bool done;
        internal Coroutine(IEnumerator routine) { stack.Push(routine); }
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float until;
        public WaitForSeconds(float seconds) { until = Time.time + seconds; }
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float until;
        public WaitForSecondsRealtime(float seconds) { until = Time.realtimeSinceStartup + seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public class WaitUntil : IEnumerator
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public object Current => null;
        public bool MoveNext() => !predicate();
        public void Reset() { }
    }

    public class WaitWhile : IEnumerator
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public object Current => null;
        public bool MoveNext() => predicate();
        public void Reset() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> routines = new List<Coroutine>();
        internal bool started;
        internal bool awoken;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            routines.Add(coroutine);
            HostLoop.Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; routines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) => routines.RemoveAll(c => c.stack.Contains(routine));
        public void StopAllCoroutines() => routines.Clear();

        public void Invoke(string methodName, float time) => StartCoroutine(Delayed(methodName, time));

        private IEnumerator Delayed(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            Call(methodName);
        }
        /// <summary>
        /// Has an empty body, so a method queued by Invoke still runs after this call, unlike
        /// Unity, which cancels every pending Invoke on the behaviour.
        /// </summary>
        public void CancelInvoke() { }

        public static void print(object message) => Debug.Log(message);

        /// <summary>Runs Start once, before the behaviour's first Update (the chainloader calls it right after Awake).</summary>
        public void RunStart()
        {
            if (started) return;
            started = true;
            Call("Start");
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;

        public Transform transform { get; private set; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public SceneManagement.Scene scene => new SceneManagement.Scene { isLoaded = !destroyed };
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { owner = this };
            this.components.Add(transform);
            HostLoop.Objects.Add(this);
            foreach (var type in components) AddComponent(type);
        }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                var replacement = (Transform)Activator.CreateInstance(type, true);
                replacement.owner = this;
                transform.ReplaceWith(replacement);
                components[components.IndexOf(transform)] = replacement;
                transform.destroyed = true;
                transform = replacement;
                return replacement;
            }
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { required.m_Type0, required.m_Type1 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.awoken = true;
                component.Call("Awake");
                if (((Behaviour)component).enabled && !component.destroyed) component.Call("OnEnable");
            }
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            GetComponentsInChildren<Component>(includeInactive).Where(type.IsInstanceOfType).ToArray();

        private static void Collect<T>(GameObject node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.activeInHierarchy) return;
            found.AddRange(node.GetComponents<T>());
            foreach (var child in node.transform.children.ToList()) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (var node = transform; node != null; node = node.parent)
                if (includeInactive || node.gameObject.activeInHierarchy) found.AddRange(node.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy) Activated(value);
        }

        internal void Activated(bool active)
        {
            foreach (var component in components.ToList())
            {
                if (!(component is MonoBehaviour behaviour)) continue;
                if (active && !behaviour.awoken) { behaviour.awoken = true; behaviour.Call("Awake"); }
                if (behaviour.enabled) behaviour.Call(active ? "OnEnable" : "OnDisable");
            }
            foreach (var child in transform.children.ToList())
                if (child.gameObject.activeSelf) child.gameObject.Activated(active);
        }

        public bool CompareTag(string value) => tag == value;

        /// <summary>A primitive with a cube-sized mesh, its renderer and a matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Gives Plane the same one-unit flat bounds as Quad, unlike Unity, whose Plane
            // primitive measures ten units on each side and lies in the XZ plane.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, type == PrimitiveType.Quad || type == PrimitiveType.Plane ? new Vector3(1f, 1f, 0f) : Vector3.one) };
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>();
            return go;
        }

        /// <summary>
        /// Matches only an exact name, unlike Unity, which also reads a name containing '/' as a
        /// path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => HostLoop.Objects.FirstOrDefault(o => !o.destroyed && o.activeInHierarchy && o.name == name);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // As in Unity, every behaviour of the hierarchy gets OnDisable and OnDestroy while all its
            // components still exist; only then is the hierarchy gone.
            var hierarchy = GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
            var behaviours = hierarchy.SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
            foreach (var b in behaviours) if (!b.destroyed && b.enabled && b.owner.activeInHierarchy) b.Call("OnDisable");
            foreach (var b in behaviours) if (!b.destroyed) b.Call("OnDestroy");
            transform.SetParent(null);
            foreach (var o in hierarchy)
            {
                foreach (var component in o.components) component.destroyed = true;
                o.components.RemoveAll(c => !(c is Transform));
                o.destroyed = true;
                HostLoop.Objects.Remove(o);
            }
        }
    }
}

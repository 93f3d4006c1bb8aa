// Stand-in for UnityEngine's object model: objects and their lifetime, game objects, components,
// transforms, the MonoBehaviour lifecycle and the engine's frame loop, which the host drives through
// PlayerLoop.RunFrame. Only what the mod and the example host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<(Object target, float time)> pending = new List<(Object, float)>();
        internal bool destroyed;

        public virtual string name { get; set; }

        // Like Unity's, a destroyed object counts as null.
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? (object)a == b : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object target) => Destroy(target, 0f);
        // Destruction waits for the end of the frame in which the delay runs out.
        public static void Destroy(Object target, float delay) { if (target) pending.Add((target, Time.time + delay)); }
        public static void DestroyImmediate(Object target) { if (target) target.Kill(); }
        internal virtual void Kill() => destroyed = true;

        internal static void EndFrame()
        {
            foreach (var entry in pending.Where(p => p.time <= Time.time).ToList())
            {
                pending.Remove(entry);
                DestroyImmediate(entry.target);
            }
        }

        /// <summary>
        /// Only Component types can be searched for here, whereas Unity's FindObjectsOfType also
        /// finds other loaded Object types such as ScriptableObject instances.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Component => Component.all.OfType<T>().Where(c => c && c.gameObject.activeInHierarchy).ToArray();

        public static T Instantiate<T>(T original, Transform parent = null, bool instantiateInWorldSpace = false) where T : Object
        {
            var source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            copy.transform.parentField = null;
            // References anywhere inside the copy that point into the original now point into the copy.
            foreach (var component in map.Values.OfType<Component>())
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(component, Remap(field.GetValue(component), map));
            Component.all.AddRange(map.Values.OfType<Component>());
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)source.MemberwiseClone();
            map[source] = copy;
            copy.components = source.components.Select(c => (Component)(map[c] = c.Copy())).ToList();
            copy.transform.children = new List<Transform>();
            foreach (var child in source.transform.children)
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.parentField = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case Array array when !array.GetType().GetElementType().IsPrimitive:
                    var arrayCopy = (Array)array.Clone();
                    for (var i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(Remap(arrayCopy.GetValue(i), map), i);
                    return arrayCopy;
                case ValueType _ when !value.GetType().IsPrimitive && !value.GetType().IsEnum:
                    foreach (var field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        field.SetValue(value, Remap(field.GetValue(value), map));
                    return value;
                default:
                    return value;
            }
        }

        internal virtual Object Copy() => (Object)MemberwiseClone();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only runs the constructor, whereas Unity's CreateInstance also sends Awake and
        /// OnEnable to the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        internal readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // A RectTransform in the list takes the place of the plain transform.
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable message is sent here or anywhere else in this stub, though
        /// Unity sends them when an object's active state or a behaviour's enabled flag changes.
        /// Only Awake runs, and only for behaviours that have not been woken yet.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!GetComponent(required.type)) AddComponent(required.type);
            var component = (Component)Activator.CreateInstance(type);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour) behaviour.Awaken();
            return component;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            Component.all.Add(component);
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));

        // Awake runs once, the first time a behaviour's object is active in the hierarchy.
        internal void Wake()
        {
            foreach (var behaviour in Tree().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList()) behaviour.Awaken();
        }

        internal override void Kill()
        {
            transform.parent?.children.Remove(transform);
            foreach (var child in transform.children.ToList()) child.gameObject.Kill();
            foreach (var component in components.ToList()) component.Kill();
            base.Kill();
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> all = new List<Component>();

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void Kill()
        {
            if (this is MonoBehaviour behaviour && behaviour.awoken) behaviour.Call("OnDestroy");
            gameObject.components.Remove(this);
            all.Remove(this);
            base.Kill();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken, started;

        internal void Awaken()
        {
            if (awoken) return;
            awoken = true;
            Call("Awake");
        }

        internal override Object Copy()
        {
            var copy = (MonoBehaviour)base.Copy();
            copy.awoken = copy.started = false;
            return copy;
        }

        // Messages are found by name on the type or its bases, public or not, as Unity does; an
        // exception is logged and the frame goes on.
        internal void Call(string message)
        {
            if (!messages.TryGetValue((GetType(), message), out var method))
            {
                for (var type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(GetType(), message)] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    /// <summary>
    /// The engine's frame. The host calls RunFrame where the engine would run one.
    /// </summary>
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            // FixedUpdate runs exactly once per frame, with fixedDeltaTime equal to deltaTime,
            // whereas Unity runs it zero or more times per frame at its own fixed step.
            Time.deltaTime = Time.fixedDeltaTime = deltaTime;
            Time.time += deltaTime;
            Input.BeginFrame();
            foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var behaviour in Component.all.OfType<MonoBehaviour>().ToList())
                {
                    if (!behaviour || !behaviour.isActiveAndEnabled) continue;
                    if (!behaviour.started)
                    {
                        behaviour.started = true;
                        behaviour.Call("Start");
                    }
                    behaviour.Call(message);
                }
            Object.EndFrame();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentField; set => SetParent(value); }
        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            parentField?.children.Remove(this);
            parentField = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = parent ? new Vector3(worldScale.x / parent.lossyScale.x, worldScale.y / parent.lossyScale.y, worldScale.z / parent.lossyScale.z) : worldScale;
            }
            gameObject.Wake();
        }

        public Matrix4x4 localToWorldMatrix => parentField ? parentField.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position { get => parentField ? parentField.TransformPoint(localPosition) : localPosition; set => localPosition = parentField ? parentField.InverseTransformPoint(value) : value; }
        public Quaternion rotation { get => parentField ? parentField.rotation * localRotation : localRotation; set => localRotation = parentField ? Quaternion.Inverse(parentField.rotation) * value : value; }
        public Vector3 lossyScale => parentField ? Vector3.Scale(parentField.lossyScale, localScale) : localScale;
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
            {
                found = found.children.FirstOrDefault(c => c.name == part);
                if (!found) return null;
            }
            return found;
        }

        internal override Object Copy()
        {
            var copy = (Transform)base.Copy();
            copy.children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin, offsetMax, anchoredPosition, sizeDelta;
        /// <summary>
        /// The rect is worked out from sizeDelta and pivot alone, whereas Unity's also adds the
        /// parent's size times the anchor spread, so the two agree only when anchorMin equals
        /// anchorMax. For example, sizeDelta (100, 50) and pivot (0.5, 0.5) give x -50, y -25,
        /// width 100, height 50.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; }
    }

    public static class Input
    {
        static HashSet<KeyCode> next = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        /// <summary>Stand-in only: the host presses a key, which is down for the next frame.</summary>
        public static void PressKey(KeyCode key) => next.Add(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        internal static void BeginFrame()
        {
            down = next;
            next = new HashSet<KeyCode>();
        }
    }

    public enum KeyCode { None, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }
}

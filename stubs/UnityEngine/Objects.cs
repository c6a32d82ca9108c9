// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour): a registry of live objects in creation order, Unity's null rules for destroyed
// objects, and the message methods (Awake, Start, Update, OnGUI, OnDestroy) found by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public enum HideFlags { None, HideAndDontSave }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public class Object
    {
        // Every live object, oldest first; Destroy and EngineHost.Reset take objects out.
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null, as in Unity, while the reference stays set.
        private static bool Gone(Object o) { return (object)o == null || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return Gone(a) || Gone(b) ? Gone(a) && Gone(b) : (object)a == (object)b; }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Gone(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return base.GetHashCode(); }

        internal void ThrowIfDestroyed()
        {
            if (destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        }

        // Destroys at once rather than at the end of the frame; a GameObject takes its children
        // and components with it.
        public static void Destroy(Object obj)
        {
            if (Gone(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Object o in Live.ToArray())
                    if (o is Transform t && !t.destroyed && t.parent == go.transform) Destroy(t.gameObject);
                for (int i = go.components.Count - 1; i >= 0; i--) Remove(go.components[i]);
            }
            else if (obj is Transform) return;   // a transform goes only with its GameObject
            else if (obj is Component c) { Remove(c); return; }
            obj.destroyed = true;
            Live.Remove(obj);
        }

        private static void Remove(Component c)
        {
            if (c is MonoBehaviour mb && mb.awoken) mb.Send("OnDestroy");
            c.gameObject.components.Remove(c);
            c.destroyed = true;
            Live.Remove(c);
        }

        // Components on active GameObjects (and any other live object of the type), in creation order.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Live)
                if (o is T t && (!(o is Component c) || (c.go != null && c.go.activeInHierarchy))) found.Add(t);
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        private readonly Transform own;

        public int layer;
        // The scene a root object belongs to; children are in their root's scene.
        public string sceneName = "Main";

        public GameObject(string name)
        {
            this.name = name;
            own = AddComponent<Transform>();
        }

        public Transform transform { get { ThrowIfDestroyed(); return own; } }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (own.parent == null || own.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(own.root.gameObject.sceneName);

        public T AddComponent<T>() where T : Component
        {
            ThrowIfDestroyed();
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        public T GetComponent<T>()
        {
            ThrowIfDestroyed();
            foreach (Component c in components)
                if (c is T t) return t;
            return default(T);
        }

        public void SetActive(bool value)
        {
            ThrowIfDestroyed();
            active = value;
            // Behaviours that were never awake (added while inactive) wake when they become active.
            if (activeInHierarchy) WakeAll(this);
        }

        private static void WakeAll(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && !mb.awoken && !mb.destroyed) mb.Wake();
            foreach (Object o in Live.ToArray())
                if (o is Transform t && !t.destroyed && t.parent == go.own && t.gameObject.activeSelf) WakeAll(t.gameObject);
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject { get { ThrowIfDestroyed(); return go; } }
        public Transform transform => gameObject.transform;
        public override string name { get => go != null ? go.name : ""; set => gameObject.name = value; }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        // Itself first, then each parent; inactive objects are skipped unless asked for.
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }
    }

    // Position, rotation and scale are kept relative to the parent, so children follow it.
    // Scale is applied per axis before rotation, which is exact for unrotated or uniformly
    // scaled parents.
    public class Transform : Component
    {
        private Transform parentT;
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;

        public Vector3 localScale = Vector3.one;

        public Transform parent => parentT;
        public Transform root => parentT == null ? this : parentT.root;

        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRot = parentT == null ? value : Conjugate(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT == null ? localScale : Scale(parentT.lossyScale, localScale);
        public Vector3 up => rotation * Vector3.up;

        // Keeps the world position, rotation and scale, as Unity's SetParent does by default.
        public void SetParent(Transform newParent)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentT = newParent;
            position = pos;
            rotation = rot;
            localScale = newParent == null ? scale : Divide(scale, newParent.lossyScale);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentT)
                if (t == other) return true;
            return false;
        }

        public Vector3 TransformVector(Vector3 v) { return rotation * Scale(lossyScale, v); }
        public Vector3 TransformPoint(Vector3 v) { return position + TransformVector(v); }

        private Vector3 InverseTransformPoint(Vector3 p) { return Divide(Conjugate(rotation) * (p - position), lossyScale); }

        private static Quaternion Conjugate(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }
        private static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        // A zero scale axis cannot be undone; it is left as it is.
        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x != 0f ? a.x / b.x : a.x, b.y != 0f ? a.y / b.y : a.y, b.z != 0f ? a.z / b.z : a.z);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            EngineHost.Start(c);
            return c;
        }

        internal bool Running => !destroyed && enabled && go != null && go.activeInHierarchy;

        internal void Wake()
        {
            awoken = true;
            Send("Awake");
        }

        internal bool Has(string message) { return Find(GetType(), message) != null; }

        // Calls the parameterless message method if the type (or a base type) declares one. An
        // exception is printed and the frame goes on, as Unity logs it and continues.
        internal void Send(string message)
        {
            MethodInfo m = Find(GetType(), message);
            if (m == null) return;
            try { ((Action)m.CreateDelegate(typeof(Action), this))(); }
            catch (Exception e) { EngineHost.Report(e); }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (found != null && found.ReturnType != typeof(void)) found = null;
            Messages[(type, message)] = found;
            return found;
        }
    }
}

// Stands in for the Unity engine's scene API as the game process gives it to a plug-in: objects,
// game objects, components, transforms, renderers, time and the frame loop. A plain stand-in for
// this plug-in's tests and host stand-in, not the engine.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object
    {
        private static int lastId;
        private readonly int id = Interlocked.Increment(ref lastId);
        internal bool destroyed, dying;

        internal Object() { }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        // Immediate here; Unity defers to the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.dying) return;
            obj.dying = true;
            Exception failure = obj.Teardown();
            // An exception thrown by OnDestroy reaches the caller of Destroy here, after the
            // teardown has finished; in Unity such exceptions are logged and Destroy itself does
            // not throw.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // Returns the first exception an OnDestroy threw; the teardown finishes regardless.
        internal virtual Exception Teardown()
        {
            destroyed = true;
            return null;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Mesh mesh) return (T)(Object)mesh.Clone();
            // Only a Mesh can be copied here; Unity's Instantiate clones any Object, including a
            // game object together with its components and children.
            throw new NotSupportedException("Instantiate of " + original.GetType().Name + " is not supported by this stand-in");
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            // Only components are searched, so FindObjectsOfType<GameObject>() gives an empty
            // array here while Unity returns the active game objects; results are also sorted by
            // instance ID, an order Unity does not promise.
            foreach (GameObject go in GameObject.scene)
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                    if (c is T t) found.Add(t);
            }
            found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return new Il2CppReferenceArray<T>(found.ToArray());
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            scene.Add(this);
        }

        public int layer { get; set; }
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also runs OnEnable or OnDisable on the scripts of the
        /// object and of its children.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            Type type = typeof(T);
            if (type == typeof(Transform)) return (T)(Component)transform;
            if (type.IsAbstract || type == typeof(MonoBehaviour))
                throw new InvalidOperationException("Cannot add a component of type " + type.Name);
            T made;
            if (type.Assembly == typeof(Object).Assembly)
                made = (T)Activator.CreateInstance(type, true);
            else if (!ClassInjector.IsRegistered(type))
                throw new InvalidOperationException(type.FullName + " is not registered in IL2CPP; call ClassInjector.RegisterTypeInIl2Cpp first");
            else
                made = (T)Activator.CreateInstance(type, IntPtr.Zero);
            // The new component gets no Awake or OnEnable call here, while Unity runs both at once
            // on a MonoBehaviour added to an active game object.
            Attach(made);
            return made;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, found);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            foreach (Component c in go.components)
                if (c is T t) found.Add(t);
            for (int i = 0; i < go.transform.childCount; i++)
            {
                GameObject child = go.transform.GetChild(i).gameObject;
                if (includeInactive || child.activeSelf) Collect(child, includeInactive, found);
            }
        }

        internal override Exception Teardown()
        {
            List<MonoBehaviour> behaviours = new List<MonoBehaviour>(GetComponentsInChildren<MonoBehaviour>(true));
            behaviours.RemoveAll(b => b.dying);
            foreach (MonoBehaviour b in behaviours) b.dying = true;
            Exception failure = null;
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.destroyed) continue;
                Exception e = HostLoop.Call(b, "OnDestroy");
                failure ??= e;
            }
            transform.Detach();
            Kill(this);
            return failure;
        }

        private static void Kill(GameObject go)
        {
            go.destroyed = true;
            scene.Remove(go);
            foreach (Component c in go.components) c.destroyed = true;
            for (int i = 0; i < go.transform.childCount; i++) Kill(go.transform.GetChild(i).gameObject);
        }
    }

    public class Component : Object
    {
        internal Component() { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) =>
            gameObject.GetComponentsInChildren<T>(includeInactive);

        // A Transform cannot be destroyed on its own, as in Unity.
        internal override Exception Teardown()
        {
            if (this is Transform)
            {
                dying = false;
                return null;
            }
            gameObject.components.Remove(this);
            return base.Teardown();
        }
    }

    public class Transform : Component
    {
        private Transform parentNode;
        private readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        public Transform parent => parentNode;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is not null && parent.destroyed) parent = null;
            for (Transform t = parent; t is not null; t = t.parentNode)
                if (ReferenceEquals(t, this)) throw new InvalidOperationException("Cannot parent a transform under itself or its children");
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            Detach();
            parentNode = parent;
            parent?.children.Add(this);
            if (!worldPositionStays) return;
            rotation = worldRotation;
            position = worldPosition;
            Vector3 above = parent is null ? Vector3.one : parent.lossyScale, local = localScale;
            for (int i = 0; i < 3; i++)
                if (above[i] != 0f) local[i] = worldScale[i] / above[i];
            localScale = local;
        }

        internal void Detach()
        {
            parentNode?.children.Remove(this);
            parentNode = null;
        }

        public Vector3 position
        {
            get => parentNode is null ? localPosition : parentNode.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentNode is null ? value : parentNode.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentNode is null ? localRotation : parentNode.rotation * localRotation;
            set => localRotation = parentNode is null ? value : Quaternion.Inverse(parentNode.rotation) * value;
        }

        public Vector3 lossyScale => parentNode is null ? localScale : Vector3.Scale(parentNode.lossyScale, localScale);

        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentNode is null ? local : parentNode.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Transform Find(string name)
        {
            Transform at = this;
            foreach (string part in name.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in at.children)
                    if (child.name == part) { next = child; break; }
                if (next is null) return null;
                at = next;
            }
            return at;
        }
    }

    public class Behaviour : Component
    {
        internal Behaviour() { }

        /// <summary>
        /// Setting enabled only changes the flag here; in Unity it also calls OnEnable or OnDisable
        /// on the script.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer) { }

        protected MonoBehaviour() { }

        internal override Exception Teardown()
        {
            Exception failure = HostLoop.Call(this, "OnDestroy");
            return base.Teardown() ?? failure;
        }
    }

    public sealed class MeshFilter : Component
    {
        internal MeshFilter() { }

        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        private MaterialPropertyBlock block;

        internal Renderer() { }

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                materials[0] = value;
            }
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new Il2CppReferenceArray<Material>(materials);
            set => materials = value is null ? Array.Empty<Material>() : (Material[])value;
        }

        public bool HasPropertyBlock() => block != null;

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.Clear();
            if (block != null) dest.values.CopyFrom(block.values);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { block = null; return; }
            block = new MaterialPropertyBlock();
            block.values.CopyFrom(properties.values);
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal MeshRenderer() { }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyValues values = new PropertyValues();

        public bool isEmpty => values.IsEmpty;

        public void Clear() => values.Clear();

        public void SetFloat(string name, float value) => values.Floats[Shader.PropertyToID(name)] = value;
        public void SetColor(string name, Color value) => values.Colors[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => values.Colors.TryGetValue(Shader.PropertyToID(name), out Color v) ? v : default;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    // The host stand-in's frame: what the engine's player loop does for script callbacks.
    public static class HostLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> callbacks = new Dictionary<(Type, string), MethodInfo>();

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            // Only Update and LateUpdate run in this frame; Awake, Start, FixedUpdate and OnEnable
            // are never called, unlike Unity's player loop, which calls Start before a script's
            // first Update.
            Exception failure = Pass("Update");
            Exception late = Pass("LateUpdate");
            failure ??= late;
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // Destroys every live root object, so each test starts from an empty scene.
        public static void Clear()
        {
            foreach (GameObject go in GameObject.scene.ToArray())
                if (go && go.transform.parent is null) Object.Destroy(go);
        }

        // A throwing callback does not stop the others, as in Unity; the first error is rethrown
        // once the pass is done.
        private static Exception Pass(string method)
        {
            Exception failure = null;
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (!b || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                Exception e = Call(b, method);
                failure ??= e;
            }
            return failure;
        }

        internal static Exception Call(MonoBehaviour behaviour, string method)
        {
            Type type = behaviour.GetType();
            MethodInfo found;
            lock (callbacks)
            {
                if (!callbacks.TryGetValue((type, method), out found))
                {
                    for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                            null, Type.EmptyTypes, null);
                    callbacks[(type, method)] = found;
                }
            }
            try
            {
                found?.Invoke(behaviour, null);
                return null;
            }
            catch (TargetInvocationException e)
            {
                return e.InnerException;
            }
        }
    }
}

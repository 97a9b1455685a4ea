// Stand-in for the Unity engine API (UnityEngine, UnityEngine.Rendering) plus the engine's frame loop and contact
// reports (Stubs.Engine) that the example host drives. It is not Unity's code: it holds only the members this
// project calls, written from the callers. Plain: no physics simulation, rendering or sound. Objects hold their
// data; object lifetime, the hierarchy, the force-to-velocity rules and the maths are real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Stubs;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum Space { World = 0, Self = 1 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum PhysicMaterialCombine { Average, Minimum, Multiply, Maximum }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    // ══════════════════════ objects and lifetime ══════════════════════

    public class Object : Il2CppObjectBase
    {
        // Live objects keyed by pointer; pointers come from a counter, so this is creation order.
        internal static readonly SortedDictionary<long, Object> Live = new SortedDictionary<long, Object>();
        private string _name = "";
        private bool _destroying;

        public Object() : this(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { Live[Pointer.ToInt64()] = this; }

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => name;

        // A destroyed object compares equal to null, as in the engine.
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Pointer == IntPtr.Zero;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();

        // Immediate. A GameObject takes its components and child objects with it; every MonoBehaviour among them
        // gets its OnDestroy while all of them are still alive, then all pointers go to zero.
        public static void Destroy(Object obj)
        {
            // Unity only marks the object here and destroys it after the current frame's updates,
            // so it still compares unequal to null until then. In this stub it compares equal to
            // null as soon as Destroy returns.
            if (obj == null || obj._destroying) return;
            var doomed = new List<Object>();
            if (obj is GameObject go) go.CollectSubtree(doomed); else doomed.Add(obj);
            foreach (var o in doomed) o._destroying = true;
            foreach (var o in doomed) if (o is MonoBehaviour b) Engine.Send(b, "OnDestroy");
            if (obj is GameObject g) g.transform.parent?._children.Remove(g.transform);
            else if (obj is Component c && c.gameObject != null) c.gameObject._components.Remove(c);
            foreach (var o in doomed) { Live.Remove(o.Pointer.ToInt64()); o.Pointer = IntPtr.Zero; }
        }

        // Components count only on active objects, as the engine leaves out inactive ones.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.Values.OfType<T>().Where(o => !(o is Component c) || (c.gameObject != null && c.gameObject.activeInHierarchy)).ToArray();
    }

    public static class Resources
    {
        // Every live object of the type, inactive ones and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.Values.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // Behaviours that become active in the hierarchy get OnEnable.
        public void SetActive(bool value)
        {
            // Deactivating sends nothing here, while Unity calls OnDisable on every behaviour that
            // stops being active and enabled.
            if (_activeSelf == value) return;
            var before = new HashSet<MonoBehaviour>(GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.isActiveAndEnabled));
            _activeSelf = value;
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(true))
                if (b.isActiveAndEnabled && !before.Contains(b)) Engine.Send(b, "OnEnable");
        }

        // A type with an (IntPtr) constructor (an injected mod class) is built through it with a fresh pointer.
        public T AddComponent<T>() where T : Component
        {
            var ctor = typeof(T).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            T c = ctor != null ? (T)ctor.Invoke(new object[] { NewPointer() }) : (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            _components.Add(c);
            // Only OnEnable is sent. Unity first calls Awake on a new MonoBehaviour and calls
            // Start before its first Update, and this stub never sends Awake or Start.
            if (c is MonoBehaviour b && b.isActiveAndEnabled) Engine.Send(b, "OnEnable");
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components) if (c is T t) return t;
            return default;
        }
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(_components.OfType<T>());
            foreach (var child in transform._children.ToList()) child.gameObject.CollectInChildren(found, includeInactive);
        }

        internal void CollectSubtree(List<Object> doomed)
        {
            doomed.Add(this);
            doomed.AddRange(_components);
            foreach (var child in transform._children) child.gameObject.CollectSubtree(doomed);
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled
        {
            get => _enabled;
            set
            {
                // Setting enabled to false sends nothing here, while Unity calls OnDisable on an
                // active behaviour that gets disabled.
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour b && b.isActiveAndEnabled) Engine.Send(b, "OnEnable");
            }
        }
        public bool isActiveAndEnabled => Pointer != IntPtr.Zero && _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    // ══════════════════════ hierarchy ══════════════════════

    // World values combine the parent's world values with the local ones (scale per axis, no skew).
    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 s = lossyScale;
            Vector3 p = Quaternion.Inverse(rotation) * (point - position);
            return new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            if (p == null) { localScale = scale; return; }
            Vector3 ps = p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }
    }

    // ══════════════════════ physics ══════════════════════

    // Positions never integrate: forces only change velocities, by the ForceMode rule.
    public sealed class Rigidbody : Component
    {
        private Vector3? _inertiaTensor;

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public bool isKinematic { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public float maxAngularVelocity { get; set; } = 7f;
        // With no collider shapes to weigh, the centre of mass is the body's origin.
        public Vector3 worldCenterOfMass => position;
        // With no collider shapes to integrate, the automatic tensor is mass × 0.01 on each axis (mass 5 gives 0.05).
        public Vector3 inertiaTensor { get => _inertiaTensor ?? Vector3.one * (mass * 0.01f); set => _inertiaTensor = value; }
        public void ResetInertiaTensor() => _inertiaTensor = null;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        // Kinematic bodies ignore forces. AddTorque uses the same mass rule as AddForce.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) velocity += VelocityDelta(force, mode); }
        /// <summary>
        /// Unity turns torque into angular velocity through the inertia tensor, not the mass, so a
        /// body's spin here can differ from the engine's for the same torque.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += VelocityDelta(torque, mode); }

        private Vector3 VelocityDelta(Vector3 f, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Impulse: return f / mass;
                case ForceMode.VelocityChange: return f;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                default: return f / mass * Time.fixedDeltaTime;
            }
        }
    }

    public sealed class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }

        // The rigidbody on this object or the nearest parent.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent) { var rb = t.GetComponent<Rigidbody>(); if (rb != null) return rb; }
                return null;
            }
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct SoftJointLimit { public float limit; }
    public struct JointDrive { public float positionSpring, positionDamper, maximumForce; }

    // Holds its settings only; nothing is solved, so it never breaks.
    public sealed class ConfigurableJoint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
    }

    public struct ContactPoint
    {
        internal ContactPoint(Vector3 point, Vector3 normal) { this.point = point; this.normal = normal; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
    }

    // What one side of a contact is told about the other side (built by Engine.Contact).
    public class Collision
    {
        private readonly ContactPoint[] _contacts;
        internal Collision(Collider other, Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            collider = other;
            this.relativeVelocity = relativeVelocity;
            _contacts = contacts;
        }
        public Collider collider { get; }
        public Rigidbody rigidbody => collider.attachedRigidbody;
        public Transform transform => collider.transform;
        public Vector3 relativeVelocity { get; }
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int index) => _contacts[index];
    }

    public struct RaycastHit
    {
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public float distance { get; }
        public Collider collider { get; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    // The stand-in has no scene geometry, so casts hit nothing. Ignored collider pairs are recorded.
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        private static readonly HashSet<(long, long)> _ignored = new HashSet<(long, long)>();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { hitInfo = default; return false; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { hitInfo = default; return false; }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) _ignored.Add(PairKey(collider1, collider2)); else _ignored.Remove(PairKey(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => _ignored.Contains(PairKey(collider1, collider2));
        private static (long, long) PairKey(Collider a, Collider b)
        {
            long x = a.Pointer.ToInt64(), y = b.Pointer.ToInt64();
            return x < y ? (x, y) : (y, x);
        }
        internal static void ClearIgnores() => _ignored.Clear();
    }

    public struct LayerMask
    {
        // The stand-in has no layer names set up.
        public static int NameToLayer(string layerName) => -1;
    }

    public sealed class AnimationCurve
    {
        // Nothing evaluates a curve in the stand-in, so its keys are not kept.
        public void AddKey(float time, float value) { }
    }

    // ══════════════════════ meshes, materials, renderers ══════════════════════

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public sealed class Mesh : Object
    {
        private readonly List<int[]> _subMeshes = new List<int[]>();
        private readonly List<string> _blendShapeNames = new List<string>();

        public Il2CppStructArray<Vector3> vertices { get; set; } = new Il2CppStructArray<Vector3>(0);
        public Il2CppStructArray<Vector3> normals { get; set; } = new Il2CppStructArray<Vector3>(0);
        public Il2CppStructArray<Vector4> tangents { get; set; } = new Il2CppStructArray<Vector4>(0);
        public Il2CppStructArray<Vector2> uv { get; set; } = new Il2CppStructArray<Vector2>(0);
        public Il2CppStructArray<Matrix4x4> bindposes { get; set; } = new Il2CppStructArray<Matrix4x4>(0);
        public Il2CppStructArray<BoneWeight> boneWeights { get; set; } = new Il2CppStructArray<BoneWeight>(0);

        // Triangles only serve rendering, which the stand-in does not do: just the submesh count is kept.
        public int subMeshCount { get; set; }
        public Il2CppStructArray<int> triangles { set => subMeshCount = 1; }
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds = true) { }

        // Frames are kept by shape name only; the deltas have no use without rendering.
        public int blendShapeCount => _blendShapeNames.Count;
        public string GetBlendShapeName(int shapeIndex) => _blendShapeNames[shapeIndex];
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Il2CppStructArray<Vector3> deltaVertices,
            Il2CppStructArray<Vector3> deltaNormals, Il2CppStructArray<Vector3> deltaTangents)
        {
            if (!_blendShapeNames.Contains(shapeName)) _blendShapeNames.Add(shapeName);
        }

        // Bounds and normals only serve rendering, which the stand-in does not do.
        public void RecalculateBounds() { }
        public void RecalculateNormals() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class Texture : Object { }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();
        // Every stand-in shader declares the usual lit-surface properties.
        private static readonly HashSet<string> _properties = new HashSet<string>
        {
            "_Color", "_MainTex", "_BaseColor", "_BaseMap", "_Cutoff", "_Glossiness", "_Smoothness", "_Metallic", "_MetallicGlossMap",
            "_SpecColor", "_SpecGlossMap", "_BumpScale", "_BumpMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor",
            "_EmissionMap", "_DetailAlbedoMap", "_DetailNormalMap"
        };

        // Any name is found; the same name gives the same shader while it lives.
        public static Shader Find(string name)
        {
            // Unity returns null for a name that matches no shader; here every name gives a
            // shader.
            if (!_found.TryGetValue(name, out var s) || s == null) _found[name] = s = new Shader { name = name };
            return s;
        }
        internal static bool Declares(string propertyName) => _properties.Contains(propertyName);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => shader != null && Shader.Declares(name);
        public void SetColor(string name, Color value) => _values[name] = value;
        /// <summary>
        /// A colour never set reads as default(Color) here, with every channel at zero, while Unity
        /// returns the shader's default value for a declared property.
        /// </summary>
        public Color GetColor(string name) => _values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        // No per-renderer copies are made: material and materials are the shared ones.
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Il2CppReferenceArray<Material> sharedMaterials { get => new Il2CppReferenceArray<Material>(_materials); set => _materials = value.ToArray(); }
        public Il2CppReferenceArray<Material> materials { get => sharedMaterials; set => sharedMaterials = value; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> _blendShapeWeights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new Il2CppReferenceArray<Transform>(0);
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public void SetBlendShapeWeight(int index, float value) => _blendShapeWeights[index] = value;
        public float GetBlendShapeWeight(int index) => _blendShapeWeights.TryGetValue(index, out var w) ? w : 0f;
    }

    // ══════════════════════ audio (no sound output) ══════════════════════

    public sealed class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };

        // Nothing plays the samples (the stand-in has no sound output), so they are not kept.
        public void SetData(Il2CppStructArray<float> data, int offsetSamples) { }
    }

    public sealed class AudioSource : Behaviour
    {
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    // ══════════════════════ time and randomness ══════════════════════

    // Set by Engine.Step.
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        /// <summary>
        /// Step overwrites this every frame with its dt, so a value set here lasts only until the
        /// next Step; in Unity a set fixed step stays in force.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Here this advances only by each Step's dt and goes back to 0 on Reset. In Unity it is
        /// real elapsed time since startup.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
    }

    // Xorshift128, seedable with InitState.
    public static class Random
    {
        private static uint _x, _y, _z, _w;
        static Random() { InitState(Environment.TickCount); }

        public static void InitState(int seed)
        {
            _x = (uint)seed;
            _y = _x * 1812433253u + 1u;
            _z = _y * 1812433253u + 1u;
            _w = _z * 1812433253u + 1u;
        }
        private static uint Next()
        {
            uint t = _x ^ (_x << 11);
            _x = _y; _y = _z; _z = _w;
            return _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
        }

        // 0..1 inclusive; the float Range includes both ends, the int Range excludes max.
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive)) : minInclusive;
    }

    // ══════════════════════ maths ══════════════════════

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Infinity = float.PositiveInfinity;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public const float Epsilon = float.Epsilon;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);
        public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        // Vectors shorter than 1e-5 normalize to zero.
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        // Equal when closer than about 1e-5, as in the engine.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944e-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object other) => other is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 planeNormal)
        {
            float sqr = Dot(planeNormal, planeNormal);
            return sqr < Mathf.Epsilon ? v : v - planeNormal * (Dot(v, planeNormal) / sqr);
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
        public override string ToString() => $"({x:F5}, {y:F5}, {z:F5}, {w:F5})";

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static Quaternion Normalize(Quaternion q)
        {
            float m = Mathf.Sqrt(Dot(q, q));
            return m < Mathf.Epsilon ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            if (axis.sqrMagnitude < 1e-12f) return identity;
            axis.Normalize();
            float half = angle * Mathf.Deg2Rad * 0.5f, s = Mathf.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
        }

        // Unity order: z first, then x, then y (all about fixed axes).
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-10f) return FromToRotation(Vector3.forward, f);
            r.Normalize();
            Vector3 u = Vector3.Cross(f, r);
            // Rotation matrix with columns right, up, forward, turned into a quaternion.
            float m00 = r.x, m10 = r.y, m20 = r.z, m01 = u.x, m11 = u.y, m21 = u.z, m02 = f.x, m12 = f.y, m22 = f.z;
            float trace = m00 + m11 + m22;
            if (trace > 0f)
            {
                float s = Mathf.Sqrt(trace + 1f) * 2f;
                return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            if (m00 > m11 && m00 > m22)
            {
                float s = Mathf.Sqrt(1f + m00 - m11 - m22) * 2f;
                return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                float s = Mathf.Sqrt(1f + m11 - m00 - m22) * 2f;
                return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            float s2 = Mathf.Sqrt(1f + m22 - m00 - m11) * 2f;
            return new Quaternion((m02 + m20) / s2, (m12 + m21) / s2, 0.25f * s2, (m10 - m01) / s2);
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 a = fromDirection.normalized, b = toDirection.normalized;
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f)
            {
                // Opposite directions: half a turn about any axis square to the start.
                Vector3 axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(a, b);
            return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
        }
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center, size;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color cyan => new Color(0f, 1f, 1f);

        public float maxColorComponent => Mathf.Max(Mathf.Max(r, g), b);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";

        // Hue, saturation and value all run 0..1. Example: (0, 1, 1) is red, (1/3, 1, 1) green.
        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S <= 0f) return new Color(V, V, V);
            float h = Mathf.Repeat(H, 1f) * 6f;
            int sector = Mathf.FloorToInt(h) % 6;
            float f = h - Mathf.Floor(h), p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch (sector)
            {
                case 0: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                default: return new Color(V, p, q);
            }
        }
    }
}

namespace Stubs
{
    using UnityEngine;

    // The engine's part that the example host drives: frames, contact reports, and a clean slate.
    public static class Engine
    {
        public static readonly List<MelonLoader.MelonMod> Mods = new List<MelonLoader.MelonMod>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        // Destroys every live scene object (OnDestroy runs), sets time back to 0, drops mods and ignored pairs.
        // Assets flagged DontUnloadUnusedAsset outlive it, as they outlive a scene change in the engine.
        public static void Reset()
        {
            foreach (var o in Object.Live.Values.ToList())
                if ((o.hideFlags & HideFlags.DontUnloadUnusedAsset) == 0) Object.Destroy(o);
            Time.time = 0f;
            Time.realtimeSinceStartup = 0f;
            Mods.Clear();
            Physics.ClearIgnores();
        }

        // One frame of dt seconds: FixedUpdate on every active behaviour, then Update, then each mod's OnUpdate.
        // Behaviours destroyed during the frame are skipped.
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartup += dt;
            var behaviours = Object.Live.Values.OfType<MonoBehaviour>().ToList();
            // FixedUpdate runs exactly once per Step. Unity runs it zero or more times per frame,
            // at its own fixed step.
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Send(b, "FixedUpdate");
            foreach (var b in behaviours) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var mod in Mods.ToList()) mod.OnUpdate();
        }

        // The physics reports a contact to both sides. Each side is told about the other collider; the other side
        // sees the relative velocity and the normal reversed.
        public static void Contact(Collider touched, Collider other, Vector3 relativeVelocity, Vector3 point, Vector3 normal, bool stay)
        {
            // Any pair of colliders gets the report here. Unity sends collision messages only when
            // at least one side has a non-kinematic Rigidbody.
            string message = stay ? "OnCollisionStay" : "OnCollisionEnter";
            var toTouched = new Collision(other, relativeVelocity, new ContactPoint(point, normal));
            var toOther = new Collision(touched, -relativeVelocity, new ContactPoint(point, -normal));
            // Only the collider's own object is told. Unity also sends the message to the object
            // that holds the attached Rigidbody when that Rigidbody sits on a parent.
            SendToObject(touched.gameObject, message, toTouched);
            SendToObject(other.gameObject, message, toOther);
        }

        // As in the engine, collision messages reach disabled behaviours too, but only on active objects.
        private static void SendToObject(GameObject go, string message, Collision collision)
        {
            if (go == null || !go.activeInHierarchy) return;
            foreach (var b in go.GetComponents<MonoBehaviour>()) if (b.Pointer != IntPtr.Zero) Send(b, message, collision);
        }

        // Calls the named message method (any access level, found once per type), passing the argument when the
        // method takes one. An exception is written to the console and the frame goes on, as the engine does.
        internal static void Send(MonoBehaviour target, string message, object arg = null)
        {
            var key = (target.GetType(), message);
            if (!_messages.TryGetValue(key, out var method)) _messages[key] = method = FindMessage(key.Item1, message);
            if (method == null) return;
            try { method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Console.WriteLine($"{key.Item1.Name}.{message}: {e.InnerException}"); }
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length <= 1) return m;
            return null;
        }
    }
}

// Stand-in del motor Unity: la escena viva (objetos, componentes, jerarquía), Time y Physics sobre cajas.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum PrimitiveType { Quad }
    public enum ForceMode { Impulse }
    public enum QueryTriggerInteraction { Ignore }
    public enum StereoTargetEyeMask { None, Both }

    public class Object
    {
        internal bool _destroyed;

        public virtual string name { get; set; }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            // The includeInactive argument is ignored; every component of every object still in
            // the scene is returned.
            return GameObject.Scene.SelectMany(go => go.Components).OfType<T>().ToArray();
        }

        public static void Destroy(Object obj)
        {
            // Destruction happens at once in this stub, whereas Unity destroys the object at the
            // end of the frame.
            if (obj != null) obj.Remove();
        }

        internal virtual void Remove()
        {
            _destroyed = true;
        }

        // Como en Unity: un objeto destruido es igual a null
        public static bool operator ==(Object a, Object b)
        {
            return ReferenceEquals(a, b) || (IsNull(a) && IsNull(b));
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj._destroyed;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            Scene.Add(this);
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];

        public static GameObject Find(string name) => Scene.FirstOrDefault(go => go.name == name);

        /// <summary>
        /// A quad gets a flat BoxCollider here; Unity gives it a MeshCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f);
            return go;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        internal override void Remove()
        {
            base.Remove();
            Scene.Remove(this);
            transform.SetParent(null, false);
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Remove();
            foreach (Component component in Components) component._destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() where T : class
        {
            return transform.SelfAndDescendants().SelectMany(t => t.gameObject.Components).OfType<T>().ToArray();
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T component = t.GetComponent<T>();
                if (component != null) return component;
            }
            return null;
        }

        internal override void Remove()
        {
            base.Remove();
            gameObject.Components.Remove(this);
        }
    }

    // Sin rotación ni escala: la posición en el mundo es la del padre más la local
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent { get; private set; }
        /// <summary>
        /// Always world z, whatever the rotation; Unity turns it with the rotation.
        /// </summary>
        public Vector3 forward => new Vector3(0f, 0f, 1f);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>
        /// Matches only a direct child's exact name; Unity's Find also accepts a path such as a/b.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == ancestor) return true;
            }
            return false;
        }

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            return new[] { this }.Concat(Children.SelectMany(c => c.SelfAndDescendants()));
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !_destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Camera : Behaviour
    {
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;

        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader, where Unity returns null for an unknown name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;

        public Material(Shader shader)
        {
            this.shader = shader;
        }
    }

    public class MeshRenderer : Component
    {
        public Material material;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class Collider : Component
    {
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position)
        {
            Bounds box = bounds;
            return Vector3.Max(box.min, Vector3.Min(box.max, position));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity, angularVelocity;

        public void AddForce(Vector3 force, ForceMode mode) => velocity = velocity + force / mass;

        /// <summary>
        /// Divides by mass instead of using the inertia tensor as Unity does.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity = angularVelocity + torque / mass;
    }

    public static class Time
    {
        public static float timeScale = 1f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> OverlapSphere(
            Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The layer mask and trigger setting are ignored, and each collider counts as its
            // axis-aligned box.
            Collider[] hits = Object.FindObjectsOfType<Collider>()
                .Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
            return new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>(hits);
        }

        // La esfera barrida contra una caja es el rayo contra la caja ensanchada por el radio;
        // como en Unity, una caja que ya toca la esfera al salir no cuenta.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float best = maxDistance;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                // The layer mask is ignored, and distances are in multiples of direction, so only
                // a unit direction matches Unity. The widened box also counts hits near edges and
                // corners that a true sphere sweep would miss.
                float enter = SweepEnter(origin, radius, direction, collider.bounds);
                if (enter < 0f || enter > best) continue;
                best = enter;
                hitInfo.collider = collider;
                hitInfo.point = collider.ClosestPoint(origin + direction * enter);
            }
            return hitInfo.collider != null;
        }

        private static float SweepEnter(Vector3 origin, float radius, Vector3 direction, Bounds box)
        {
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float lo = box.min[i] - radius, hi = box.max[i] + radius;
                if (System.Math.Abs(direction[i]) < 1e-6f)
                {
                    if (origin[i] < lo || origin[i] > hi) return -1f;
                    continue;
                }
                float a = (lo - origin[i]) / direction[i], b = (hi - origin[i]) / direction[i];
                enter = System.Math.Max(enter, System.Math.Min(a, b));
                exit = System.Math.Min(exit, System.Math.Max(a, b));
            }
            return enter <= exit ? enter : -1f;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

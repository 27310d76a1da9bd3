// Stands in for Unity's engine objects (Object, GameObject, Component, Transform) so BoneMenu builds and runs outside the game.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private static int _dead;
        private readonly int _id = --_nextId;
        internal bool _destroyed;
        private string _name = "";

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static IEnumerable<Object> All()
        {
            if (_dead > 256 && _dead > Live.Count / 2)
            {
                Live.RemoveAll(o => o._destroyed);
                _dead = 0;
            }
            for (int i = 0; i < Live.Count; i++)
                if (!Live[i]._destroyed) yield return Live[i];
        }

        internal virtual void Kill()
        {
            if (_destroyed) return;
            _destroyed = true;
            _dead++;
        }

        /// <summary>
        /// The object is marked destroyed at once here, so it compares equal to null right after
        /// the call, while Unity defers destruction until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj != null) obj.Kill();
        }

        /// <summary>
        /// When given a child object, this stub moves the whole root hierarchy into the
        /// DontDestroyOnLoad scene, while Unity only accepts root GameObjects (or their components)
        /// and otherwise logs a warning and does nothing.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject._sceneHandle = SceneManager.DdolHandle;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in All())
                if (o is T t && IsActiveObject(o)) list.Add(t);
            return list.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in All())
                if (o is T t && IsActiveObject(o)) return t;
            return null;
        }

        private static bool IsActiveObject(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            return go == null ? !(o is Component) : go.activeInHierarchy;
        }

        private static bool Same(Object a, Object b)
        {
            bool an = (object)a == null, bn = (object)b == null;
            if (an && bn) return true;
            if (an) return b._destroyed;
            if (bn) return a._destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object o) => (object)o != null && !o._destroyed;
        public override bool Equals(object other) => other is Object o ? Same(this, o) : other == null && _destroyed;
        public override int GetHashCode() => _id;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal int _sceneHandle;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            _sceneHandle = SceneManager.ActiveHandle;
            Attach(new Transform());
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity's setter throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => !_destroyed && _active && (_transform?.parent == null || _transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes in this stub; Unity also runs OnEnable or OnDisable on the
        /// object's enabled behaviours when its active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) => _active = value;
        public Scene scene => _transform != null ? new Scene(_transform.root.gameObject._sceneHandle) : default;

        internal void Attach(Component c)
        {
            c.gameObject = this;
            if (c is Transform t)
            {
                if (_transform == null) _components.Add(t);
                else _components[_components.IndexOf(_transform)] = t;
                _transform = t;
            }
            else
            {
                _components.Add(c);
            }
            c.OnAttached();
        }

        /// <summary>
        /// The component is built with its constructor and only the internal OnAttached hook runs,
        /// while Unity calls Awake (and OnEnable when active) on a MonoBehaviour as it is added.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (c is T t && !c._destroyed) return t;
            return default;
        }

        private void Collect<T>(List<T> list, bool children, bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
                foreach (Component c in _components)
                    if (c is T t && !c._destroyed) list.Add(t);
            if (!children) return;
            foreach (Transform ch in _transform._children) ch.gameObject.Collect(list, true, includeInactive);
        }


        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (includeInactive || activeInHierarchy)
            {
                T own = GetComponent<T>();
                if (own != null) return own;
            }
            foreach (Transform ch in _transform._children)
            {
                T t = ch.gameObject.GetComponentInChildren<T>(includeInactive);
                if (t != null) return t;
            }
            return default;
        }


        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, true, includeInactive);
            return list.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }


        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = _transform; t != null; t = t.parent) t.gameObject.Collect(list, false, includeInactive);
            return list.ToArray();
        }

        internal override void Kill()
        {
            if (_destroyed) return;
            base.Kill();
            if (_transform != null)
            {
                foreach (Transform ch in _transform._children.ToArray()) ch.gameObject.Kill();
                _transform.Detach();
            }
            foreach (Component c in _components.ToArray()) c.Kill();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                // A cylinder gets a MeshCollider here, along with a plane and a quad, while Unity
                // gives its cylinder primitive a CapsuleCollider.
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        internal virtual void OnAttached() { }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);

        internal override void Kill()
        {
            if (_destroyed) return;
            if (this is Transform && gameObject != null && !gameObject._destroyed && gameObject.transform == this) return;
            gameObject?._components.Remove(this);
            base.Kill();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !_destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        private Vector3 _lp = Vector3.zero, _ls = Vector3.one;
        private Quaternion _lr = Quaternion.identity;

        public Transform parent => _parent;
        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value.normalized; }
        public Vector3 localScale { get => _ls; set => _ls = value; }

        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 l = _lp + _lr * Vector3.Scale(_ls, p);
            return _parent == null ? l : _parent.TransformPoint(l);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = _parent == null ? p : _parent.InverseTransformPoint(p);
            return Vector3.Scale(Quaternion.Inverse(_lr) * (l - _lp), Inv(_ls));
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        private static Vector3 Inv(Vector3 s) => new Vector3(s.x != 0 ? 1f / s.x : 0f, s.y != 0 ? 1f / s.y : 0f, s.z != 0 ? 1f / s.z : 0f);

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            rotation = r;
            position = p;
        }


        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (p == _parent || (p != null && p.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            int scene = gameObject != null ? gameObject.scene.handle : 0;
            Detach();
            if (p != null)
            {
                _parent = p;
                p._children.Add(this);
            }
            else if (gameObject != null)
            {
                gameObject._sceneHandle = scene;
            }
            if (!worldPositionStays) return;
            rotation = wr;
            position = wp;
            _ls = p == null ? ws : Vector3.Scale(ws, Inv(p.lossyScale));
        }

        internal void Detach()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        public bool IsChildOf(Transform p)
        {
            if (p == null) return false;
            for (Transform t = this; t != null; t = t._parent)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        internal void CopyTo(RectTransform r)
        {
            r._lp = _lp;
            r._lr = _lr;
            r._ls = _ls;
            r._parent = _parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = r;
            r._children = _children;
            foreach (Transform c in _children) c._parent = r;
            _children = new List<Transform>();
            _parent = null;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }
}

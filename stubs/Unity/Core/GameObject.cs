// Stand-in for Unity: GameObject with its component list, active state and hierarchy look-ups.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal bool _keep;
        internal Transform _transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            _name = name;
            _transform = new Transform();
            Attach(_transform);
            PlayerLoop.GameObjects.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Scene scene => new Scene(Root._keep ? "DontDestroyOnLoad" : SceneManager.s_active);
        public Transform transform => _transform;
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (_transform._parent == null || _transform._parent._go.activeInHierarchy);

        internal GameObject Root
        {
            get { var t = _transform; while (t._parent != null) t = t._parent; return t._go; }
        }

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) PlayerLoop.RefreshTree(this);
        }

        internal void Attach(Component c)
        {
            c._go = this;
            _components.Add(c);
            PlayerLoop.Register(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r._type) == null) AddComponent(r._type);
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (!type.IsInstanceOfType(_transform)) ReplaceTransform((Transform)Activator.CreateInstance(type, true));
                return _transform;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            PlayerLoop.Refresh(c);
            return c;
        }

        internal void ReplaceTransform(Transform t)
        {
            var old = _transform;
            t._parent = old._parent;
            t._children.AddRange(old._children);
            foreach (var child in t._children) child._parent = t;
            if (t._parent != null) t._parent._children[t._parent._children.IndexOf(old)] = t;
            t._localPosition = old._localPosition;
            t._localRotation = old._localRotation;
            t._localScale = old._localScale;
            t._go = this;
            _components[_components.IndexOf(old)] = t;
            old._destroyed = true;
            _transform = t;
            PlayerLoop.Register(t);
        }

        internal Component GetComponent(Type type)
        {
            foreach (var c in _components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components) if (c is T t) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        internal void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in _components) if (c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in _transform._children)
            {
                var found = child._go.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        internal void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(includeInactive, result);
        }

        private void Collect<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in _components) if (c is T t) result.Add(t);
            foreach (var child in _transform._children) child._go.Collect(includeInactive, result);
        }

        internal T GetComponentInParent<T>()
        {
            for (var t = _transform; t != null; t = t._parent)
            {
                if (!t._go.activeInHierarchy) continue;
                var found = t._go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
            go.AddComponent<BoxCollider>();
            return go;
        }
    }
}

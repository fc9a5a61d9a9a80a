// Stand-in for Unity: the base of every engine object (null when destroyed), instantiation, destruction and look-ups.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        internal int _id = ++s_nextId;
        internal bool _destroyed, _dying;
        internal string _name = "";

        public string name
        {
            get => this is Component c ? c._go._name : _name;
            set { if (this is Component c) c._go._name = value; else _name = value; }
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Uses the short type name, where Unity prints the full one, such as
        /// UnityEngine.GameObject.
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        private static bool IsNull(Object o) => o is null || o._destroyed;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static T Instantiate<T>(T original) where T : Object => Clone.Make(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone.Make(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone.Make(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone.Make(original, parent, true, position, rotation);

        internal Object ShallowCopy()
        {
            var o = (Object)MemberwiseClone();
            o._id = ++s_nextId;
            return o;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) PlayerLoop.DestroyLater(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) PlayerLoop.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target is Component c ? c._go : target as GameObject;
            if (go) go._keep = true;
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            // Searches only registered components, so a GameObject or any other non-component type
            // is never found here, unlike Unity.
            foreach (var c in PlayerLoop.Components) if (c is T t && !c._destroyed && c._go.activeInHierarchy) return t;
            return null;
        }

        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude);
        /// <summary>
        /// The sort mode is ignored and results keep registration order, unlike Unity's InstanceID
        /// sort.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var c in PlayerLoop.Components)
                if (c is T t && !c._destroyed && (findObjectsInactive == FindObjectsInactive.Include || c._go.activeInHierarchy)) list.Add(t);
            return list.ToArray();
        }
    }
}

// Stand-in for UnityEngine.Object: identity, names, destroyed-equals-null comparison, Instantiate and Destroy.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int s_NextInstanceID;
        private static readonly List<WeakReference<Object>> s_Registry = new List<WeakReference<Object>>();
        private static int s_RegistryPruneAt = 1024;

        internal int m_InstanceID;
        internal bool m_Destroyed;
        private string m_Name = "";

        public Object()
        {
            m_InstanceID = ++s_NextInstanceID;
            Register(this);
        }

        public string name
        {
            get { return GetNameInternal(); }
            set { SetNameInternal(value); }
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetNameInternal()
        {
            return m_Name;
        }

        internal virtual void SetNameInternal(string value)
        {
            m_Name = value ?? "";
        }

        internal virtual void OnEngineDestroy()
        {
        }

        internal virtual Object CloneInternal()
        {
            // MemberwiseClone is shallow, so the copy shares every reference-type field, such as a
            // list or array, with the original. Unity's Instantiate copies serialized fields, so
            // the clone of a plain Object gets its own lists and arrays.
            Object copy = (Object)MemberwiseClone();
            copy.m_InstanceID = ++s_NextInstanceID;
            copy.m_Destroyed = false;
            Register(copy);
            copy.name = name + "(Clone)";
            return copy;
        }

        public int GetInstanceID()
        {
            return m_InstanceID;
        }

        private static void Register(Object obj)
        {
            s_Registry.Add(new WeakReference<Object>(obj));
            if (s_Registry.Count >= s_RegistryPruneAt)
            {
                s_Registry.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_Destroyed);
                s_RegistryPruneAt = Math.Max(1024, s_Registry.Count * 2);
            }
        }

        internal static List<Object> LiveObjects()
        {
            List<Object> list = new List<Object>();
            foreach (WeakReference<Object> w in s_Registry)
            {
                if (w.TryGetTarget(out Object o) && !o.m_Destroyed)
                {
                    list.Add(o);
                }
            }
            return list;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.m_Destroyed;
            bool yNull = (object)y == null || y.m_Destroyed;
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (other != null && (object)o == null)
            {
                return false;
            }
            return this == o;
        }

        public override int GetHashCode()
        {
            return m_InstanceID;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.m_Destroyed)
            {
                return;
            }
            EngineHost.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed)
            {
                return;
            }
            EngineHost.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if ((object)go != null)
            {
                go.transform.root.gameObject.m_DontDestroyOnLoad = true;
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in EngineHost.AllGameObjects())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T g)
                {
                    found.Add(g);
                }
                foreach (Component c in go.m_Components)
                {
                    if (c is T t && !c.m_Destroyed)
                    {
                        found.Add(t);
                    }
                }
            }
            if (found.Count == 0 && !typeof(Component).IsAssignableFrom(typeof(T)) && typeof(T) != typeof(GameObject))
            {
                foreach (Object o in LiveObjects())
                {
                    if (o is T t)
                    {
                        found.Add(t);
                    }
                }
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Clone(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return Clone(original, parent, instantiateInWorldSpace, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Clone(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return Clone(original, parent, true, position, rotation);
        }

        private static T Clone<T>(T original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if ((object)go == null)
            {
                return (T)original.CloneInternal();
            }
            GameObject clone = Cloning.CloneHierarchy(go, parent, worldSpace, position, rotation, out Dictionary<Object, Object> map);
            if (original is GameObject)
            {
                return (T)(Object)clone;
            }
            return (T)map[original];
        }
    }
}

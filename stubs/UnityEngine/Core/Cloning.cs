// Stand-in engine internals for Object.Instantiate: copies a GameObject hierarchy with its components and fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloning
    {
        private const BindingFlags AllFields = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Assembly s_EngineAssembly = typeof(Object).Assembly;

        internal static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            List<(Component from, Component to)> pairs = new List<(Component, Component)>();
            GameObject root = CopyObject(original, map, pairs, true);
            foreach ((Component from, Component to) in pairs)
            {
                CopyFields(from, to, map);
            }
            Transform rt = root.m_Transform;
            Transform ot = original.m_Transform;
            if (position.HasValue)
            {
                rt.SetParent(parent, false);
                rt.rotation = rotation.Value;
                rt.position = position.Value;
            }
            else if ((object)parent != null && !worldSpace)
            {
                rt.SetParent(parent, false);
            }
            else
            {
                Vector3 pos = ot.position;
                Quaternion rot = ot.rotation;
                rt.SetParent(parent, false);
                rt.rotation = rot;
                rt.position = pos;
            }
            if (root.activeInHierarchy)
            {
                AwakeTree(root);
            }
            return root;
        }

        private static GameObject CopyObject(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs, bool isRoot)
        {
            GameObject copy = new GameObject(isRoot ? source.name + "(Clone)" : source.name);
            // A root copied from an object with no parent is made active here even when the
            // original is inactive, whereas Unity's Instantiate gives the clone the original's
            // activeSelf.
            copy.m_ActiveSelf = isRoot && (object)source.m_Transform.m_Parent == null ? true : source.m_ActiveSelf;
            copy.layer = source.layer;
            copy.hideFlags = source.hideFlags;
            map[source] = copy;
            Transform st = source.m_Transform;
            if (st is RectTransform)
            {
                copy.AddComponentInternal(st.GetType());
            }
            Transform ct = copy.m_Transform;
            map[st] = ct;
            ct.m_LocalRotation = st.m_LocalRotation;
            ct.m_LocalScale = st.m_LocalScale;
            ct.m_LocalPosition = st.m_LocalPosition;
            if (st is RectTransform srt && ct is RectTransform crt)
            {
                crt.CopyFrom(srt);
            }
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed)
                {
                    continue;
                }
                Component cc = copy.AddComponentInternal(c.GetType());
                if (c is Behaviour b)
                {
                    ((Behaviour)cc).m_Enabled = b.m_Enabled;
                }
                map[c] = cc;
                pairs.Add((c, cc));
            }
            foreach (Transform child in st.m_Children)
            {
                if (child.m_GameObject.m_Destroyed)
                {
                    continue;
                }
                GameObject childCopy = CopyObject(child.m_GameObject, map, pairs, false);
                childCopy.m_Transform.m_Parent = ct;
                ct.m_Children.Add(childCopy.m_Transform);
                childCopy.m_Transform.m_LocalPosition = child.m_LocalPosition;
                if (child is RectTransform srt2 && childCopy.m_Transform is RectTransform crt2)
                {
                    crt2.CopyFrom(srt2);
                }
            }
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engineType = t.Assembly == s_EngineAssembly;
                foreach (FieldInfo f in t.GetFields(AllFields))
                {
                    if (f.IsInitOnly && !engineType)
                    {
                        continue;
                    }
                    if (!engineType && !f.IsPublic && !HasSerializeField(f))
                    {
                        continue;
                    }
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) && !engineType)
                    {
                        continue;
                    }
                    if (TryCopy(f.GetValue(from), map, 0, engineType, out object copy))
                    {
                        f.SetValue(to, copy);
                    }
                }
            }
        }

        private static bool HasSerializeField(FieldInfo f)
        {
            foreach (object a in f.GetCustomAttributes(false))
            {
                if (a.GetType().Name == "SerializeField")
                {
                    return true;
                }
            }
            return false;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map.TryGetValue(o, out Object mapped))
            {
                return mapped;
            }
            return value;
        }

        private static bool TryCopy(object value, Dictionary<Object, Object> map, int depth, bool engine, out object result)
        {
            result = value;
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
            {
                return true;
            }
            if (value is Delegate)
            {
                return false;
            }
            if (value is Object)
            {
                result = Remap(value, map);
                return true;
            }
            if (depth > 8)
            {
                return false;
            }
            Type type = value.GetType();
            if (value is Array array)
            {
                if (array.Rank != 1)
                {
                    return false;
                }
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    if (TryCopy(array.GetValue(i), map, depth + 1, engine, out object item))
                    {
                        copy.SetValue(item, i);
                    }
                }
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    copy.Add(TryCopy(item, map, depth + 1, engine, out object c) ? c : item);
                }
                result = copy;
                return true;
            }
            if (type.Assembly == typeof(object).Assembly || type.Namespace == "System.Collections.Generic")
            {
                if (type.IsValueType)
                {
                    return true;
                }
                if (engine && value is IEnumerable)
                {
                    try
                    {
                        result = Activator.CreateInstance(type, value);
                    }
                    catch (Exception)
                    {
                        result = value;
                    }
                    return true;
                }
                return engine;
            }
            bool engineClass = engine && type.Assembly == s_EngineAssembly;
            if (type.IsValueType || type.IsDefined(typeof(SerializableAttribute), false) || engineClass)
            {
                // MemberwiseClone also carries over private fields that are not serialized in user
                // [Serializable] types, whereas Unity's Instantiate leaves such fields at the
                // values the type's constructor sets.
                object copy = s_MemberwiseClone.Invoke(value, null);
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(AllFields))
                    {
                        if ((engine || f.IsPublic || HasSerializeField(f)) && TryCopy(f.GetValue(value), map, depth + 1, engine, out object c))
                        {
                            f.SetValue(copy, c);
                        }
                    }
                }
                result = copy;
                return true;
            }
            return engine;
        }

        private static void AwakeTree(GameObject go)
        {
            if (!go.m_ActiveSelf || go.m_Destroyed)
            {
                return;
            }
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    mb.RunAwakeAndEnable();
                }
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                AwakeTree(child.m_GameObject);
            }
        }
    }
}

// Stand-in engine internals: finds and sends the message methods (Awake, Update ...) that Unity calls by name.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        private const BindingFlags Flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Dictionary<(Type, string, Type), MethodInfo> s_Cache = new Dictionary<(Type, string, Type), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, Type argType)
        {
            (Type, string, Type) key = (type, name, argType);
            if (s_Cache.TryGetValue(key, out MethodInfo found))
            {
                return found;
            }
            Type[] sig = argType == null ? Type.EmptyTypes : new[] { argType };
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(name, Flags, null, sig, null);
                if (found != null)
                {
                    break;
                }
            }
            s_Cache[key] = found;
            return found;
        }

        internal static object Send(Object target, string name)
        {
            return Send(target, name, null, null);
        }

        internal static object Send(Object target, string name, Type argType, object arg)
        {
            MethodInfo m = Find(target.GetType(), name, argType);
            if (m == null)
            {
                return null;
            }
            return Call(target, m, argType == null ? null : new[] { arg });
        }

        internal static object Call(Object target, MethodInfo m, object[] args)
        {
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Report(target, m.Name, e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Report(target, m.Name, e);
            }
            return null;
        }

        internal static void Report(Object target, string what, Exception e)
        {
            string owner = (object)target == null ? "?" : target.GetType().Name;
            Console.Error.WriteLine("[Engine] Exception in " + owner + "." + what + ": " + e);
        }
    }
}

// Stand-in for UnityEngine's Resources: loaded-object lookup and the built-in resources (blank assets by name).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class Resources
    {
        private static readonly Dictionary<(Type, string), Object> s_Builtin = new Dictionary<(Type, string), Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in Object.LiveObjects())
            {
                if (o is T t)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            (Type, string) key = (typeof(T), path);
            if (!s_Builtin.TryGetValue(key, out Object obj) || obj == null)
            {
                // Creates a blank T named after the file part of the path and caches it per type
                // and path, while Unity returns its real built-in asset with content.
                obj = (Object)Activator.CreateInstance(typeof(T), true);
                obj.name = Path.GetFileNameWithoutExtension(path);
                obj.hideFlags = HideFlags.HideAndDontSave;
                s_Builtin[key] = obj;
            }
            return (T)obj;
        }
    }
}

// Stand-in for UnityEngine's AssetBundle: a placeholder is UTF-8 text naming its assets, one a line; loads give blank assets of the asked type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly List<string> assetNames = new List<string>();
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        private AssetBundle()
        {
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            // Any zero byte gives null here, so only a text list of names loads, not the binary
            // bundles Unity reads.
            if (binary == null || binary.Length == 0 || Array.IndexOf(binary, (byte)0) >= 0)
            {
                return null;
            }
            AssetBundle bundle = new AssetBundle();
            bundle.name = "";
            string text = Encoding.UTF8.GetString(binary);
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                bundle.assetNames.Add(line);
            }
            return bundle;
        }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null)
            {
                return null;
            }
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return LoadFromMemory(memory.ToArray());
            }
        }

        public string[] GetAllAssetNames()
        {
            string[] names = new string[assetNames.Count];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = assetNames[i].ToLowerInvariant();
            }
            return names;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            string listed = Match(name);
            return listed != null ? Load(listed, typeof(T)) as T : null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            List<T> all = new List<T>();
            foreach (string listed in assetNames)
            {
                if (Load(listed, typeof(T)) is T asset)
                {
                    all.Add(asset);
                }
            }
            return all.ToArray();
        }

        private string Match(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            foreach (string listed in assetNames)
            {
                if (string.Equals(listed, name, StringComparison.OrdinalIgnoreCase))
                {
                    return listed;
                }
            }
            foreach (string listed in assetNames)
            {
                if (string.Equals(ShortName(listed), name, StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName(listed), ShortName(name), StringComparison.OrdinalIgnoreCase))
                {
                    return listed;
                }
            }
            return null;
        }

        private static string ShortName(string path)
        {
            int slash = path.LastIndexOfAny(new[] { '/', '\\' });
            string last = slash >= 0 ? path.Substring(slash + 1) : path;
            int dot = last.LastIndexOf('.');
            return dot > 0 ? last.Substring(0, dot) : last;
        }

        private Object Load(string listed, Type type)
        {
            string key = type.FullName + "|" + listed;
            if (loaded.TryGetValue(key, out Object cached) && cached != null)
            {
                return cached;
            }
            Object asset = Create(ShortName(listed), type);
            if (asset != null)
            {
                loaded[key] = asset;
            }
            return asset;
        }

        private static Object Create(string assetName, Type type)
        {
            Object asset;
            if (type == typeof(GameObject))
            {
                GameObject go = new GameObject(assetName);
                go.SetActive(false);
                return go;
            }
            if (type == typeof(Sprite))
            {
                Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                tex.name = assetName;
                asset = Sprite.Create(tex, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            }
            else if (type == typeof(Texture2D) || type == typeof(Texture))
            {
                asset = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            }
            else if (type == typeof(AudioClip))
            {
                asset = AudioClip.Create(assetName, 44100, 1, 44100, false);
            }
            else if (type == typeof(Material))
            {
                asset = new Material(Shader.Find("Standard"));
            }
            else if (type == typeof(Font))
            {
                asset = new Font(assetName);
            }
            else if (type == typeof(Shader))
            {
                return Shader.Find(assetName);
            }
            else
            {
                return null;
            }
            asset.name = assetName;
            return asset;
        }
    }
}

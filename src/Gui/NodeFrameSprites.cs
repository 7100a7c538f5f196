/*
 * Loads the two node card frame sprites from PNG resources embedded in the assembly, on first
 * request and at most once each. Get caches each result behind its own tried flag, including a
 * null from a failed load. Load finds the resource by name suffix and builds the sprite. LoadPng
 * decodes the bytes through a reflected ImageConversion.LoadImage that is cached across calls.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JaldaRel.Gui
{
    /// <summary>
    /// 기술 노드 카드 프레임 스프라이트 로더.
    /// - 임베드된 리소스 PNG에서 생성된 스프라이트.
    /// - 리소스 파싱 실패 또는 텍스처 로드 실패 시 null 반환.
    /// - 두 종류: nodeframe_unlocked.png(해금), nodeframe_locked.png(잠김).
    /// </summary>
    internal static class NodeFrameSprites
    {
        private static Sprite _locked;
        private static Sprite _unlocked;
        /// <summary>
        /// Each flag is set before loading, so a failed load returns null on every later call
        /// instead of retrying.
        /// </summary>
        private static bool _lockedTried;
        private static bool _unlockedTried;

        // ImageConversion.LoadImage는 리플렉션으로 찾아 캐시한다.
        private static MethodInfo _loadImage;

        public static Sprite Get(bool unlocked)
        {
            if (unlocked)
            {
                if (!_unlockedTried)
                {
                    _unlockedTried = true;
                    _unlocked = Load("nodeframe_unlocked");
                }
                return _unlocked;
            }
            else
            {
                if (!_lockedTried)
                {
                    _lockedTried = true;
                    _locked = Load("nodeframe_locked");
                }
                return _locked;
            }
        }

        private static Sprite Load(string name)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                string suffix = "." + name + ".png";
                string[] names = asm.GetManifestResourceNames();
                // Resource names carry a namespace prefix, so matching is by case-insensitive
                // suffix, and the first match is used.
                foreach (string candidate in names)
                {
                    if (!candidate.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        continue;

                    using (Stream src = asm.GetManifestResourceStream(candidate))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        src.CopyTo(ms);

                        // LoadImage resizes the texture to the PNG's own dimensions, so the
                        // initial 2x2 size does not matter.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        {
                            wrapMode = TextureWrapMode.Clamp,
                            filterMode = FilterMode.Bilinear
                        };

                        if (!LoadPng(tex, ms.ToArray()))
                            return null;

                        // The sprite covers the whole texture, with a centred pivot at 100 pixels
                        // per world unit.
                        var sprite = Sprite.Create(
                            tex,
                            new Rect(0, 0, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f),
                            100f);
                        sprite.name = name;
                        return sprite;
                    }
                }
                Plugin.Log.LogWarning("[NodeFrame] 프레임 리소스를 찾을 수 없음: " + suffix);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[NodeFrame] 프레임 로드 실패 (" + name + "): " + e.Message);
            }
            return null;
        }

        internal static bool LoadPng(Texture2D tex, byte[] data)
        {
            if (_loadImage == null)
            {
                // The method is found by name through reflection. If the type or method is absent,
                // the exception below is caught in Load, which logs a warning and returns null.
                var conv = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                _loadImage = conv?.GetMethod("LoadImage",
                    new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                if (_loadImage == null)
                    throw new MissingMethodException("UnityEngine.ImageConversion.LoadImage");
            }
            // The final true marks the texture non-readable after upload, freeing its CPU-side
            // copy.
            return (bool)_loadImage.Invoke(null, new object[] { tex, data, true });
        }
    }
}

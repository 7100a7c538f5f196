using System;
using System.IO;
using UnityEngine;

namespace JaldaRel.Gui
{
    /// <summary>
    /// 차원의 틈 카드 화면 에셋 번들 로더.
    /// 어셈블리에 임베디드된 riftcard 번들에서 프리팹과 스프라이트를 읽는다.
    /// 로드에 실패하면(null) 호출부가 코드 생성 카드로 넘어간다.
    /// </summary>
    internal static class RiftCardBundle
    {
        /// <summary>번들 임베디드 리소스 이름의 접미사.</summary>
        private const string BundleSuffix = ".riftcard";

        private static AssetBundle _bundle;
        /// <summary>
        /// Loading runs at most once. After a failed attempt, every later call returns null without
        /// reading the resource again.
        /// </summary>
        private static bool _loadAttempted;

        /// <summary>지정한 프리팹을 재사용 가능한 원본(비인스턴스)으로 돌려준다. 로드 실패 시 null.</summary>
        internal static GameObject Get(string prefabName)
        {
            if (!_loadAttempted) Load();
            if (_bundle == null) return null;

            // A missing prefab only logs and returns null. The bundle stays loaded for other
            // names.
            var prefab = _bundle.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"[RiftCard] 번들에 '{prefabName}' 프리팹이 없음");
                return null;
            }
            // 사용 셰이더가 현재 플랫폼에서 실제로 동작하지 않으면 번들을 쓰지 않는다
            // (호출부가 코드 생성 카드로 넘어감).
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (var mat in renderer.sharedMaterials)
                    if (mat != null && (mat.shader == null || !mat.shader.isSupported))
                    {
                        Plugin.Log.LogWarning($"[RiftCard] 번들 셰이더 미지원({mat.shader?.name}) - 코드 생성 카드를 사용");
                        return null;
                    }
            return prefab;
        }

        /// <summary>번들의 스프라이트. 로드 실패 시 null.</summary>
        internal static Sprite GetSprite(string name)
        {
            if (!_loadAttempted) Load();
            // Sprites skip the shader check that Get applies to prefabs.
            return _bundle != null ? _bundle.LoadAsset<Sprite>(name) : null;
        }

        private static void Load()
        {
            // The flag is set first, so a missing resource or a thrown exception still counts as
            // the single attempt.
            _loadAttempted = true;
            try
            {
                var asm = typeof(Plugin).Assembly;
                string resource = null;
                foreach (var n in asm.GetManifestResourceNames())
                    if (n.EndsWith(BundleSuffix, StringComparison.OrdinalIgnoreCase)) { resource = n; break; }
                if (resource == null)
                {
                    Plugin.Log.LogWarning("[RiftCard] 'riftcard' 임베디드 리소스를 찾을 수 없음 - 코드 생성 카드를 사용");
                    return;
                }
                byte[] bytes;
                using (var stream = asm.GetManifestResourceStream(resource))
                using (var ms = new MemoryStream())
                {
                    // The resource stream is copied to a byte array because LoadFromMemory takes
                    // bytes, not a stream.
                    stream.CopyTo(ms);
                    bytes = ms.ToArray();
                }
                _bundle = AssetBundle.LoadFromMemory(bytes);
                if (_bundle == null)
                    Plugin.Log.LogWarning("[RiftCard] riftcard AssetBundle 로드 실패 - 코드 생성 카드를 사용");
            }
            catch (Exception ex)
            {
                // Any exception is swallowed, leaving _bundle null so callers fall back to
                // code-built cards.
                Plugin.Log.LogWarning($"[RiftCard] 번들 로드 실패: {ex.Message}");
            }
        }
    }
}

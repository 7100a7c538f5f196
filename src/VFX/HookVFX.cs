/*
 * Loads an AssetBundle embedded in the assembly once, on first access, and exposes its eight hook
 * effect prefabs by fixed index. Reading Available triggers the load. _prefabs becomes non-null
 * only if every named prefab exists and all of its shaders are supported. Play creates a
 * GameObject with a HookVFXController, initialises it with the caster, the target and the timings,
 * and schedules its removal.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.VFX
{
    // 갈고리 VFX 번들 로더 — 임베드된 hook AssetBundle 을 처음 사용할 때 1회 로드한다.
    // 프리팹 로드/셰이더 지원 판정 실패 시 Available==false → 호출부가 기존 체인 VFX 로 폴백.
    internal static class HookVFX
    {
        /// <summary>
        /// Manifest name of the embedded bundle; a null stream means the effects stay unavailable.
        /// </summary>
        private const string ResourceName = "JaldaRel.asset.Resources.hook";

        /// <summary>
        /// The order fixes the indices used by the properties below. Reordering changes which
        /// prefab each one returns.
        /// </summary>
        private static readonly string[] PrefabNames = new string[]
        {
            "Hook_Head", "Hook_Link", "Hook_Throw", "Hook_Anchor",
            "Hook_Tension", "Hook_Retract", "Hook_Wrap", "Hook_Bind",
        };

        private static AssetBundle _bundle;
        private static bool _attempted;
        /// <summary>
        /// Stays null unless Load completes every check.
        /// </summary>
        private static GameObject[] _prefabs;

        /// <summary>
        /// Indexes _prefabs directly. HookBindVFX reads Bind and Wrap only after Available has
        /// returned true.
        /// </summary>
        internal static GameObject Head { get { return _prefabs[0]; } }
        internal static GameObject Link { get { return _prefabs[1]; } }
        internal static GameObject Throw { get { return _prefabs[2]; } }
        internal static GameObject Anchor { get { return _prefabs[3]; } }
        internal static GameObject Tension { get { return _prefabs[4]; } }
        internal static GameObject Retract { get { return _prefabs[5]; } }
        internal static GameObject Wrap { get { return _prefabs[6]; } }
        internal static GameObject Bind { get { return _prefabs[7]; } }

        internal static bool Available
        {
            // The first read runs Load; later reads only test the array.
            get { if (!_attempted) Load(); return _prefabs != null; }
        }

        // 시전자→대상 갈고리 연출 컨트롤러 생성
        internal static bool Play(Player caster, Character target, float flyTime, float totalDuration, bool selfPull)
        {
            // A false result lets the caller use its fallback effect.
            if (caster == null || target == null || !Available) return false;
            try
            {
                var go = new GameObject("CST_HookVFX");
                var controller = go.AddComponent<HookVFXController>();
                controller.Init(caster, target, flyTime, totalDuration, selfPull);
                // Removed 2 s after the total duration, as a cleanup bound.
                UnityEngine.Object.Destroy(go, totalDuration + 2f);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HookVFX] play failed: " + e.Message);
                return false;
            }
        }

        private static void Load()
        {
            // Set first so a failed load is not retried.
            _attempted = true;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning("[HookVFX] hook embedded resource not found - fallback chain VFX");
                        return;
                    }
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null)
                {
                    // LoadFromMemory returns null when the data cannot be loaded, including when a
                    // bundle with the same name is already loaded.
                    Plugin.Log.LogWarning("[HookVFX] bundle load failed (already loaded or version mismatch) - fallback chain VFX");
                    return;
                }

                // Filled locally and published only at the end, so any early return leaves
                // _prefabs null.
                var prefabs = new GameObject[PrefabNames.Length];
                for (int i = 0; i < PrefabNames.Length; i++)
                {
                    GameObject prefab = _bundle.LoadAsset<GameObject>(PrefabNames[i]);
                    if (prefab == null)
                    {
                        Plugin.Log.LogWarning("[HookVFX] prefab missing in bundle: " + PrefabNames[i] + " - fallback chain VFX");
                        return;
                    }
                    string shaderName;
                    // Each prefab is checked as it loads; the first failure names the shader and
                    // the prefab.
                    if (!ShadersSupported(prefab, out shaderName))
                    {
                        Plugin.Log.LogWarning(string.Format(
                            "[HookVFX] shader {0} unsupported on {1} ({2}) - fallback chain VFX",
                            shaderName, SystemInfo.graphicsDeviceType, PrefabNames[i]));
                        return;
                    }
                    prefabs[i] = prefab;
                }
                _prefabs = prefabs;
                Plugin.Log.LogInfo(string.Format("[HookVFX] bundle loaded: {0} prefabs", prefabs.Length));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HookVFX] bundle load exception: " + e.Message + " - fallback chain VFX");
                // Any exception leaves the effects unavailable.
                _prefabs = null;
            }
        }

        // 프리팹의 전 렌더러 머티리얼(파티클 트레일 머티리얼 포함) 셰이더 지원 여부 검사
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // Includes inactive children, so every renderer in the prefab is checked.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    if (m.shader == null || !m.shader.isSupported)
                    {
                        badShader = m.shader != null ? m.shader.name : "(null)";
                        return false;
                    }
                }
                // The particle trail material is separate from the shared materials, so it is
                // checked on its own.
                var psr = r as ParticleSystemRenderer;
                Material trail = psr != null ? psr.trailMaterial : null;
                if (trail != null && (trail.shader == null || !trail.shader.isSupported))
                {
                    badShader = trail.shader != null ? trail.shader.name : "(null)";
                    return false;
                }
            }
            return true;
        }
    }
}

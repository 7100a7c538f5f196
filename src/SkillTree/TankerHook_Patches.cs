/*
 * Wires up a hook skill's networking, rooting and icon. Once ZNetScene wakes, two routed RPCs are
 * registered with TankerHook's handlers. Two Harmony prefixes ask TankerHook.IsRooted before each
 * movement update and blank the input of any rooted character, covering monsters through
 * SetMoveDir and players through SetControls. TankerHookIcon loads the hook sprite from an asset
 * bundle embedded in the plugin assembly on first request and caches the result, including a
 * failed one.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class TankerHook_ZNetScene_Awake_Patch
    {
        private static void Postfix()
        {
            try
            {
                if (ZRoutedRpc.instance == null) return;
                // Each peer registers the same RPC names and parameter types, so senders and
                // receivers agree; if ZRoutedRpc is absent, the RPCs are simply left unregistered.
                ZRoutedRpc.instance.Register<ZDOID, Vector3, Vector3>("CST_TankerHook", TankerHook.OnReceive);
                ZRoutedRpc.instance.Register<ZDOID, float>("CST_TankerHookBind", TankerHook.OnReceiveBind);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[TankerHook] rpc register failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "SetMoveDir")]
    internal static class TankerHookRootMonsterPatch
    {
        static void Prefix(Character __instance, ref Vector3 dir)
        {
            // Clearing the direction before Character stores it stops a rooted character walking;
            // only the move direction is changed here.
            if (TankerHook.IsRooted(__instance)) dir = Vector3.zero;
        }
    }
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class TankerHookRootPlayerPatch
    {
        static void Prefix(Player __instance, ref Vector3 movedir, ref bool jump, ref bool run, ref bool autoRun, ref bool dodge)
        {
            if (!TankerHook.IsRooted(__instance)) return;
            // Every movement flag is cleared, not just the direction, so a rooted player cannot
            // jump, dodge, run or auto-run out of the root.
            movedir = Vector3.zero; jump = false; run = false; autoRun = false; dodge = false;
        }
    }

    /// <summary>탱커HOOK 아이콘(내장 Tank_Hook.png). 로드 실패·무아이콘이면 null.</summary>
    public static class TankerHookIcon
    {
        private const string SpriteName = "Tank_Hook";
        private static Sprite _sprite;
        private static bool _attempted;

        public static Sprite GetSprite()
        {
            // _attempted is set even when loading fails, so a missing bundle yields null on every
            // later call with no retry and no repeated warning.
            if (_attempted) return _sprite; // 캐시 hit(같은 순간 중복 로드로 번들 언로드 경고 방지)
            _attempted = true;
            _sprite = Load();
            return _sprite;
        }

        private static Sprite Load()
        {
            try
            {
                var asm = typeof(Plugin).Assembly;
                string resName = null;
                foreach (string n in asm.GetManifestResourceNames())
                {
                    // Manifest names carry a namespace prefix, so only the suffix is matched and
                    // the first match wins.
                    if (n.EndsWith(".tank_hook")) { resName = n; break; }
                }
                if (resName == null) { Plugin.Log.LogWarning("[TankerHook] icon bundle resource not found"); return null; }
                byte[] bytes;
                using (var s = asm.GetManifestResourceStream(resName))
                {
                    if (s == null) return null;
                    // AssetBundle.LoadFromMemory takes a byte array, so the whole resource stream
                    // is copied into memory first.
                    using (var ms = new MemoryStream()) { s.CopyTo(ms); bytes = ms.ToArray(); }
                }
                AssetBundle bundle = AssetBundle.LoadFromMemory(bytes);
                if (bundle == null) { Plugin.Log.LogWarning("[TankerHook] icon bundle load failed"); return null; }
                // Lookup tries a Sprite named Tank_Hook, then a Texture2D of that name, then any
                // usable asset via ExtractAny.
                Sprite sp = bundle.LoadAsset<Sprite>(SpriteName);
                if (sp != null) return sp;
                Texture2D tex = bundle.LoadAsset<Texture2D>(SpriteName);
                if (tex != null) return TextureToSprite(tex);
                sp = ExtractAny(bundle);
                if (sp == null) Plugin.Log.LogWarning("[TankerHook] icon not found in bundle: " + string.Join(", ", bundle.GetAllAssetNames()));
                return sp;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[TankerHook] icon bundle load failed: " + e.Message);
                return null;
            }
        }

        /// <summary>번들 에셋명이 Unity 내부명으로 바뀌는 경우 대비: Sprite→Texture2D→프리팹(SpriteRenderer·Image 체인) 순서로 첫 유효 Sprite 회수.</summary>
        private static Sprite ExtractAny(AssetBundle bundle)
        {
            Sprite[] sprites = bundle.LoadAllAssets<Sprite>();
            if (sprites.Length > 0) return sprites[0];
            Texture2D[] texes = bundle.LoadAllAssets<Texture2D>();
            if (texes.Length > 0) return TextureToSprite(texes[0]);
            foreach (GameObject go in bundle.LoadAllAssets<GameObject>())
            {
                SpriteRenderer sr = go.GetComponentInChildren<SpriteRenderer>(true);
                if (sr != null && sr.sprite != null) return sr.sprite;
                UnityEngine.UI.Image img = go.GetComponentInChildren<UnityEngine.UI.Image>(true);
                if (img != null && img.sprite != null) return img.sprite;
            }
            return null;
        }

        private static Sprite TextureToSprite(Texture2D tex)
        {
            // The sprite spans the whole texture with a centred pivot, e.g. a 128×128 texture
            // gives Rect(0,0,128,128).
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
    }
}

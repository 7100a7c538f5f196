using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using JaldaRel.SkillTree;

namespace JaldaRel.Gui
{
    /// <summary>
    /// 퀘스트/스킬트리 창의 라이트·다크 컨셉 팔레트.
    /// 창마다 따로 리빌드하지 않고, 팔레트 값을 읽는 지점(색 적용·창 생성)에서
    /// 이 클래스를 참조해 라이트/다크를 분기한다.
    /// </summary>
    internal static class UITheme
    {
        /// <summary>현재 다크 컨셉인지. UITheme 설정값 "Dark" 기준.</summary>
        internal static bool IsDark =>
            SkillTreeConfig.UITheme != null && SkillTreeConfig.UITheme.Value == "Dark";

        // 일반 라벨 글씨색.
        internal static Color Label => IsDark ? new Color(0.93f, 0.89f, 0.80f) : new Color(0.18f, 0.10f, 0.04f);

        // 진행도 강조색 [진행도 a/b] — 다크에서 읽히도록 밝은 적색 계열.
        internal static Color Progress => IsDark ? new Color(1f, 0.52f, 0.42f) : new Color(0.55f, 0.08f, 0.08f);

        // 완료 강조색 [완료][수령][일일 결과].
        internal static Color Completed => IsDark ? new Color(1f, 0.82f, 0.25f) : new Color(0.55f, 0.38f, 0f);

        // 지난 결과/완료했는데 보상 수령 전 퀘스트 본문 흐림.
        internal static Color Claimed => IsDark ? new Color(0.62f, 0.60f, 0.56f) : new Color(0.45f, 0.40f, 0.35f);

        // 보상 미리보기 녹색(선행 조건 면제/가정 보상/해당 시간대 없음).
        internal static Color RewardPreview => IsDark ? new Color(0.60f, 0.95f, 0.62f) : new Color(0.02f, 0.10f, 0.02f);

        // 바이옴/특별 이벤트/길드 그룹 헤더.
        internal static Color BiomeHeader => IsDark ? new Color(1f, 0.62f, 0.38f) : new Color(0.45f, 0.05f, 0.05f);

        // 길드 내역 공지문 본문 — 라벨색과 같다.
        internal static Color GuildText => Label;

        // 상점 탭 길드 내역 제목 [길드…].
        internal static Color GuildTitle => IsDark ? new Color(1f, 0.82f, 0.35f) : new Color(0.50f, 0.32f, 0.05f);

        // 목록 행 배경 틴트(약/길드/강).
        internal static Color RowTintFaint => IsDark ? new Color(1f, 1f, 1f, 0.05f) : new Color(0f, 0f, 0f, 0.04f);
        /// <summary>
        /// Dark tints lighten with white and light tints darken with black; alpha rises from faint
        /// to guild to strong.
        /// </summary>
        internal static Color RowTintGuild   => IsDark ? new Color(1f, 1f, 1f, 0.07f) : new Color(0f, 0f, 0f, 0.06f);
        internal static Color RowTintStrong  => IsDark ? new Color(1f, 1f, 1f, 0.1f)  : new Color(0f, 0f, 0f, 0.1f);

        // 텍스트 입력칸/스크롤 목록 배경 틴트.
        // 라이트는 밝은 크림, 다크는 반투명 검정으로 입력칸·목록을 띄운다.
        internal static Color InputBox => IsDark
            ? new Color(0.02f, 0.02f, 0.05f, 0.6f)
            : new Color(1f, 0.98f, 0.92f, 0.65f);

        /// <summary>
        /// In both themes ListBox is more transparent than InputBox.
        /// </summary>
        internal static Color ListBox => IsDark
            ? new Color(0.02f, 0.02f, 0.05f, 0.35f)
            : new Color(1f, 0.98f, 0.92f, 0.5f);

        // 퀘스트 창 외부 배경 번들(라이트/다크).
        private static readonly BundleSlot LightQuestBg = new BundleSlot(
            "JaldaRel.asset.Resources.quest_bg");
        private static readonly BundleSlot DarkQuestBg = new BundleSlot(
            "JaldaRel.asset.Resources.dark_quest_bg");

        // 스킬트리 다크 배경 번들.
        private static readonly BundleSlot DarkSkillBase = new BundleSlot(
            "JaldaRel.asset.Resources.dark_skill_base");

        /// <summary>
        /// 퀘스트 창 외부 배경 스프라이트.
        /// 라이트는 quest_bg, 다크는 dark_quest_bg를 우선 사용하고,
        /// 다크가 설정값이어도 번들 로드에 실패하면 quest_bg로 폴백한다.
        /// </summary>
        internal static Sprite GetQuestBgSprite()
        {
            // If the dark bundle fails, the light background is used.
            if (IsDark)
            {
                Sprite dark = LoadFirstSprite(DarkQuestBg);
                if (dark != null) return dark;
            }
            return LoadFirstSprite(LightQuestBg);
        }

        
        /// <summary>
        /// 스킬트리 다크 배경 dark_skill_base 스프라이트.
        /// 라이트 모드에서는 null을 반환해 등록된 라이트 배경을 쓰게 한다.
        /// </summary>
        internal static Sprite GetDarkSkillBaseSprite()
        {
            // Null in light mode makes ApplySkillTreeBg use the registered light sprite.
            return IsDark ? LoadFirstSprite(DarkSkillBase) : null;
        }

        /// <summary>번들 리소스에서 첫 Sprite를 얻는 공용 루틴(퀘스트/스킬트리 배경 로더). 없으면 첫 Texture2D로 만든다.</summary>
        private static Sprite LoadFirstSprite(BundleSlot slot)
        {
            // Both results are cached: a loaded sprite is returned, and after any failure null is
            // returned without reloading.
            if (slot.Sprite != null) return slot.Sprite;
            if (slot.Failed) return null;

            // A loaded bundle is kept and reused by later calls.
            if (slot.Bundle == null)
            {
                Stream stream = typeof(UITheme).Assembly.GetManifestResourceStream(slot.ResourceName);
                if (stream == null)
                {
                    Plugin.Log.LogWarning("[UITheme] 리소스 스트림이 null: " + slot.ResourceName);
                    slot.Failed = true;
                    return null;
                }
                slot.Bundle = AssetBundle.LoadFromStream(stream);
                if (slot.Bundle == null)
                {
                    Plugin.Log.LogError("[UITheme] AssetBundle.LoadFromStream 실패: " + slot.ResourceName);
                    slot.Failed = true;
                    return null;
                }
                // HideAndDontSave keeps the bundle out of the hierarchy and safe from unused-asset
                // cleanup.
                slot.Bundle.hideFlags = HideFlags.HideAndDontSave;
            }

            // If the bundle holds several sprites, the first one returned is used.
            Sprite[] sprites = slot.Bundle.LoadAllAssets<Sprite>();
            if (sprites != null && sprites.Length > 0)
            {
                slot.Sprite = sprites[0];
                Plugin.Log.LogInfo("[UITheme] " + slot.ResourceName + " sprites=" + sprites.Length + " first=" + slot.Sprite.name + " rect=" + slot.Sprite.rect + " border=" + slot.Sprite.border);
                return slot.Sprite;
            }

            Texture2D[] textures = slot.Bundle.LoadAllAssets<Texture2D>();
            if (textures != null && textures.Length > 0)
            {
                Texture2D tex = textures[0];
                // Textures-only bundles get a sprite of the whole texture with a centre pivot and
                // no border, so Sliced drawing has no 9-slice border.
                slot.Sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                slot.Sprite.name = tex.name;
                Plugin.Log.LogInfo("[UITheme] " + slot.ResourceName + " Texture2D 폴백 textures=" + textures.Length + " first=" + tex.name + " size=" + tex.width + "x" + tex.height);
                return slot.Sprite;
            }

            // The asset names are listed so the bundle's contents show up in the log.
            Plugin.Log.LogWarning("[UITheme] 번들에서 Sprite/Texture2D를 찾지 못함: " + slot.ResourceName + " assets=[" + string.Join(", ", slot.Bundle.GetAllAssetNames()) + "]");
            slot.Failed = true;
            return null;
        }

        private sealed class BundleSlot
        {
            internal readonly string ResourceName;
            internal AssetBundle Bundle;
            internal Sprite Sprite;
            internal bool Failed;
            internal BundleSlot(string resourceName) { ResourceName = resourceName; }
        }

        // 스킬트리 배경 이미지와 라이트 스프라이트. 컨셉 전환 시 재적용한다.
        private static Image _skillBgImage;
        private static Sprite _skillBgLight;

        /// <summary>
        /// Only one skill tree image is tracked; a later call replaces it. The background is
        /// applied at once.
        /// </summary>
        internal static void RegisterSkillTreeBg(Image bgImage, Sprite lightSprite)
        {
            _skillBgImage = bgImage;
            _skillBgLight = lightSprite;
            ApplySkillTreeBg();
        }

        private static void ApplySkillTreeBg()
        {
            if (_skillBgImage == null) return;
            // Uses the dark sprite when dark and loaded, otherwise the light one; if both are null
            // the image is left unchanged.
            Sprite sprite = GetDarkSkillBaseSprite() ?? _skillBgLight;
            if (sprite == null) return;
            _skillBgImage.sprite = sprite;
            // White so the sprite shows untinted; Sliced uses the sprite's border.
            _skillBgImage.color = Color.white;
            _skillBgImage.type = Image.Type.Sliced;
        }

        /// <summary>
        /// 컨셉(UITheme 설정값) 변경 시 퀘스트 창 테마를 무효화하고 스킬트리 배경을 다시 적용한다.
        /// </summary>
        internal static void OnThemeChanged()
        {
            // Errors are logged rather than passed on, so a failed theme switch does not break the
            // caller.
            try
            {
                QuestPanelUI.InvalidateTheme();
                ApplySkillTreeBg();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("[UITheme] 컨셉 적용 실패: " + ex.Message);
            }
        }
    }
}

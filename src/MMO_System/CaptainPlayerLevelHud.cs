using System;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace JaldaRel.MMO_System {
    /// <summary>
    /// 플레이어 머리 위 텍스트의 (Lvl N) → LV N 치환.
    /// EnemyHud.ShowHud 의 원본 본문 후 Harmony postfix 로 실행된다.
    /// </summary>
    [HarmonyPatch]
    public static class CaptainPlayerLevelHud {
        private const string LevelObjName = "mmoname";
        private const string JobLinePath      = "Name/CaptainJobLine(Clone)";
        // jobLine 을 mmoname 위치로 한 번만 옮겼음을 표시하는 자식 오브젝트 이름.
        private const string SwapMarkerName   = "CaptainLevelSwapped";

        // Extra gap between the two lines, scaled by the job line's world scale.
        private const float LineGapPad = 0f;

        // Only shift mmoname when the computed gap exceeds this threshold (scaled by the job line's world scale).
        private const float MinMove = 0.5f;

        // Default format is "(Lvl<color=blue> N</color>)" with optional trailing whitespace.
        private static readonly System.Text.RegularExpressions.Regex DefaultLevelFormat =
            new System.Text.RegularExpressions.Regex(
                @"\(Lvl<color=blue>\s*(\d+)\s*</color>\)\s*",
                System.Text.RegularExpressions.RegexOptions.Compiled);

        // Trailing space keeps the separator after the level number.
        private const string LevelReplacement = "LV <color=#F2B600>$1</color> ";

        /// <summary>
        /// EnemyHud.ShowHud 원본 실행 후 c 키의 HudData.m_gui 을 직접 찾아
        /// "(Lvl N)" 을 "LV N" 으로 치환한다.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.ShowHud))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void ShowHud_Postfix(Character c,
            System.Collections.Generic.Dictionary<Character, EnemyHud.HudData> ___m_huds) {
            try {
                // Only players are handled, so enemy labels keep the default format.
                if (c == null || !c.IsPlayer()) return;
                if (___m_huds == null) return;

                EnemyHud.HudData hudData;
                if (!___m_huds.TryGetValue(c, out hudData)) return;
                if (hudData.m_gui == null) return;

                var levelTransform = hudData.m_gui.transform.Find(LevelObjName);
                var levelText = levelTransform != null
                    ? levelTransform.GetComponent<TextMeshProUGUI>()
                    : null;
                if (levelText == null) return;

                string raw = levelText.text;

                // (1) (Lvl N) -> LV N.
                // The regex consumes optional whitespace on the right to avoid double blanks.
                if (raw.IndexOf("(Lvl", System.StringComparison.Ordinal) >= 0) {
                    // The count of 1 replaces only the first match. Other text in the label is
                    // left untouched.
                    string converted = DefaultLevelFormat.Replace(raw, LevelReplacement, 1);
                    // Assigning only on change avoids marking the TMP dirty on every ShowHud.
                    if (converted != raw) {
                        levelText.text = converted;
                    }
                }

                // (2) fontSize sync with player-name TMP
                var narrativeGui = hudData.m_gui.transform.Find("Name");
                var narrativeText = narrativeGui != null
                    ? narrativeGui.GetComponent<TextMeshProUGUI>()
                    : null;
                if (narrativeText != null &&
                    !Mathf.Approximately(levelText.fontSize, narrativeText.fontSize)) {
                    levelText.fontSize = narrativeText.fontSize;
                }

                // (3) Job line bounds and mmoname bounds measured in world space.
                var jobLineRoot = hudData.m_gui.transform.Find(JobLinePath);
                if (jobLineRoot == null) return;

                // The marker lives under the level label, so it disappears with the HUD and a
                // rebuilt HUD moves its job line again.
                if (levelTransform.Find(SwapMarkerName) == null) {
                    // Move the job line to mmoname's slot position once per HUD.
                    jobLineRoot.position = levelTransform.position;

                    // One-shot marker child so the move is not repeated on every ShowHud.
                    var marker = new GameObject(SwapMarkerName, typeof(RectTransform));
                    marker.transform.SetParent(levelTransform, false);
                }

                // textBounds(로컬 TMP 박스)를 levelTransform/jobLineRoot 로컬 공간에서 읽어
                // 월드 y로 환산한다.
                var jobLineTmq = jobLineRoot.GetComponent<TextMeshProUGUI>();
                if (jobLineTmq == null || !jobLineTmq.gameObject.activeInHierarchy) return;

                // Rebuild the mesh now so textBounds reflect this call's replaced text and font
                // size, not the previous layout.
                levelText.ForceMeshUpdate();
                // An empty label has no glyph bounds to measure, so leave its position alone.
                if (levelText.textInfo == null || levelText.textInfo.characterCount == 0) return;

                float levelDown   = levelTransform.TransformPoint(levelText.textBounds.min).y;
                float jobLineDown = jobLineRoot.TransformPoint(jobLineTmq.textBounds.max).y;

                float jobLineUp = jobLineDown;
                if (narrativeText != null && narrativeText.enabled) {
                    // textBounds.max = 위쪽 경계, ForceMeshUpdate 로 레이아웃 확정.
                    narrativeText.ForceMeshUpdate();
                    if (narrativeText.textInfo != null &&
                        narrativeText.textInfo.characterCount > 0) {
                        // Use the higher of the job line top and the name top so the label clears
                        // whichever line is taller.
                        jobLineUp = Mathf.Max(jobLineDown,
                            narrativeText.transform.TransformPoint(
                                narrativeText.textBounds.max).y);
                    }
                }

                // Gap between the top of the job line / name text and the bottom of the level text.
                float gap = jobLineUp - levelDown + LineGapPad * jobLineRoot.lossyScale.y;

                // Shift mmoname by the gap, skipping small values to avoid jitter.
                if (Mathf.Abs(gap) > MinMove * jobLineRoot.lossyScale.y)
                    levelTransform.position += Vector3.up * gap;
            } catch (Exception ex) {
                // Errors are logged at debug level and swallowed so the HUD update does not throw.
                Plugin.Log.LogDebug($"[CaptainPlayerLevelHud] 오류: {ex.Message}");
            }
        }
    }
}

/*
 * Runs after EnemyHud.ShowHud and adds or updates a coloured job line under the name on each
 * player's overhead HUD. The local player's job comes from the job tree rules; anyone else's comes
 * from the party manager's cache, keyed by the character's owner. The line is cloned once per HUD
 * from a hidden shared template and is hidden while no job is known. TryGetJobColor lets other UI
 * use the same colours.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using JaldaRel.Localization;
using JaldaRel.SkillTree.JobRestriction;
using TMPro;
using UnityEngine;

namespace JaldaRel.MMO_System
{
    /// <summary>
    /// The job line under a player's name over their head (the local player's own job, a party
    /// member's as their vitals tell it), and the job colours the party HUD and map share.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.ShowHud))]
    public static class CaptainJobNameHud
    {
        // CaptainPlayerLevelHud finds the line as Name/CaptainJobLine(Clone).
        private const string TemplateName = "CaptainJobLine";

        private static readonly Dictionary<string, Color> JobColors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { "Mage", new Color(0.55f, 0.45f, 1f) },
            { "Archer", new Color(0.45f, 0.85f, 0.35f) },
            { "Tanker", new Color(0.35f, 0.6f, 1f) },
            { "Paladin", new Color(1f, 0.85f, 0.3f) },
            { "Rogue", new Color(0.85f, 0.3f, 0.35f) },
            { "Producer", new Color(0.9f, 0.6f, 0.25f) },
        };

        private static GameObject s_template;

        public static string GetLocalJobId(Player p) => JobTreeRules.GetCurrentJob(p);

        /// <summary>The job's colour; false for no job or an unknown one.</summary>
        public static bool TryGetJobColor(string jobId, out Color color)
        {
            // The out value must be set even when jobId is null and TryGetValue is skipped. A
            // failed TryGetValue overwrites it with default(Color), not white.
            color = Color.white;
            return jobId != null && JobColors.TryGetValue(jobId, out color);
        }

        private static void Postfix(Character c, Dictionary<Character, EnemyHud.HudData> ___m_huds)
        {
            try
            {
                if (!(c is Player p) || ___m_huds == null || !___m_huds.TryGetValue(c, out EnemyHud.HudData hud) || hud.m_gui == null) return;
                Transform name = hud.m_gui.transform.Find("Name");
                if (name == null) return;
                string jobId = p == Player.m_localPlayer ? GetLocalJobId(p) : PartyManager.GetCachedJobId(p.GetOwner());
                // Instantiate appends "(Clone)" to the copy's name, so this finds the line made on
                // an earlier call for the same HUD instead of adding another.
                Transform line = name.Find(TemplateName + "(Clone)");
                if (jobId == null)
                {
                    if (line != null) line.gameObject.SetActive(false);
                    return;
                }
                // worldPositionStays is false, so the template's local offset of 18 units below
                // Name is kept relative to Name.
                if (line == null) line = UnityEngine.Object.Instantiate(Template(), name, false).transform;
                line.gameObject.SetActive(true);
                TextMeshProUGUI text = line.GetComponent<TextMeshProUGUI>();
                // The key is "job_" plus the lowercased id: "Tanker" looks up "job_tanker". An
                // unlisted job shows that key itself.
                text.text = L.Get("job_" + jobId.ToLowerInvariant());
                text.color = TryGetJobColor(jobId, out Color color) ? color : Color.white;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"[CaptainJobNameHud] 오류: {e.Message}");
            }
        }

        private static GameObject Template()
        {
            if (s_template != null) return s_template;
            // The template stays inactive and survives scene loads. Clones start inactive too,
            // which is why the line is activated after lookup or creation.
            s_template = new GameObject(TemplateName, typeof(RectTransform));
            s_template.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_template);
            s_template.transform.localPosition = new Vector3(0f, -18f, 0f);
            TextMeshProUGUI text = s_template.AddComponent<TextMeshProUGUI>();
            text.fontSize = 14f;
            return s_template;
        }
    }
}

// Replacement for the EpicMMOSystem plug-in: its level keeper (experience, level, the static GetLevel that
// CaptainMMOBridge looks up) and the "(Lvl N)" label it puts under a player's name in the enemy HUD.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace EpicMMOSystem
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class EpicMMOSystem : BaseUnityPlugin
    {
        public const string ModGUID = "WackyMole.EpicMMOSystem";
        public const string ModName = "EpicMMOSystem";
        public const string ModVersion = "1.9.0";

        internal static EpicMMOSystem Instance;

        private void Awake()
        {
            Instance = this;
            new Harmony(ModGUID).PatchAll(typeof(EpicMMOSystem).Assembly);
        }

        internal static void Log(string text) => Instance?.Logger.LogInfo(text);
    }

    // The local player's level and experience, kept in the character's custom data; the level is also
    // put on the player's ZDO, where other clients read it for the name label.
    public static class LevelSystem
    {
        internal const string LevelKey = "EpicMMOSystem_level";
        internal const string ExpKey = "EpicMMOSystem_exp";

        public static int GetLevel() => GetLevel(Player.m_localPlayer);

        internal static int GetLevel(Player player)
        {
            if (player == null) return 0;
            return player.m_customData.TryGetValue(LevelKey, out string s) && int.TryParse(s, out int level) ? level : 1;
        }

        public static long GetExp(Player player) =>
            player != null && player.m_customData.TryGetValue(ExpKey, out string s) && long.TryParse(s, out long exp) ? exp : 0;

        // Experience needed to go from this level to the next.
        public static long ExpToNext(int level) => 100L * level;

        public static void AddExp(int amount)
        {
            Player player = Player.m_localPlayer;
            if (player == null || amount <= 0) return;
            int level = GetLevel(player);
            long exp = GetExp(player) + amount;
            while (exp >= ExpToNext(level))
            {
                exp -= ExpToNext(level);
                level++;
                EpicMMOSystem.Log($"[EpicMMO] level up: {level}");
            }
            player.m_customData[LevelKey] = level.ToString();
            player.m_customData[ExpKey] = exp.ToString();
            player.GetComponent<ZNetView>()?.GetZDO()?.Set(LevelKey.GetStableHashCode(), level);
            EpicMMOSystem.Log($"[EpicMMO] +{amount} exp: level {level}, {exp}/{ExpToNext(level)}");
        }

        // Another player's level, from its ZDO; a player that never sent one is level 1.
        internal static int GetLevelOf(Character c)
        {
            if (c == Player.m_localPlayer) return GetLevel();
            ZDO zdo = c.GetComponent<ZNetView>()?.GetZDO();
            return zdo != null ? zdo.GetInt(LevelKey.GetStableHashCode(), 1) : 1;
        }
    }

    // The level label "mmoname" under a player's hud, in EpicMMO's "(Lvl N)" format.
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.ShowHud))]
    public static class EnemyHud_ShowHud_Patch
    {
        private static void Postfix(Character c, Dictionary<Character, EnemyHud.HudData> ___m_huds)
        {
            if (c == null || !c.IsPlayer() || !___m_huds.TryGetValue(c, out EnemyHud.HudData hud) || hud.m_gui == null) return;
            if (hud.m_gui.transform.Find("mmoname") != null) return;
            var label = new GameObject("mmoname", typeof(RectTransform));
            label.transform.SetParent(hud.m_gui.transform, false);
            label.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            label.AddComponent<TextMeshProUGUI>().text = $"(Lvl<color=blue> {LevelSystem.GetLevelOf(c)}</color>)";
        }
    }
}

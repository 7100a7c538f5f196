/*
 * Connects this mod to the Marketplace mod through Marketplace_API. At startup it registers, once,
 * a party member list, a guild name and change hook, two dialogue conditions, two dialogue
 * commands and a skill point quest reward. After Initialize, the API calls back into the private
 * handlers, which read PartyManager, GuildManager, JobTreeRules and SkillTreeManager and open the
 * mod's own windows. Condition handlers return a pass flag with a localized reason. The command
 * handlers and the reward grant catch and log their own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using JaldaRel.Gui;
using JaldaRel.Localization;
using JaldaRel.MMO_System;
using JaldaRel.SkillTree;
using JaldaRel.SkillTree.JobRestriction;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaRel.Mods
{
    internal static class MarketplaceBridge
    {
        private const string PartyChatCommand = "/p ";
        private const string GuildChatCommand = "/g ";
        private const string ConditionIsClass = "IsClass";
        private const string ConditionHasSkill = "HasSkill";
        private const string CommandOpenSkillTree = "OpenSkillTree";
        private const string CommandOpenGuild = "OpenGuild";
        private const string RewardSkillPoint = "cst_skillpoint";

        private static bool s_initialized;

        internal static void Initialize()
        {
            if (s_initialized) return;
            // The flag is set before the try block, so a later call does nothing even if the API
            // was missing or registration threw.
            s_initialized = true;

            try
            {
                // Marketplace_API 모드가 설치돼 있을 때만 브리지를 가동한다.
                if (!Marketplace_API.IsInstalled()) return;

                Marketplace_API.RegisterGroupHandler(GetGroupMembers);
                Marketplace_API.RegisterGroupChatCommand(PartyChatCommand);
                Marketplace_API.RegisterGuildHandler(GuildChatCommand, GetGuildName, RegisterGuildChangedCallback);

                // 대화 조건/명령과 퀘스트 보상 등록.
                Marketplace_API.RegisterDialogueCondition(ConditionIsClass, CheckIsClass);
                Marketplace_API.RegisterDialogueCondition(ConditionHasSkill, CheckHasSkill);
                Marketplace_API.RegisterDialogueCommand(CommandOpenSkillTree, CmdOpenSkillTree);
                Marketplace_API.RegisterDialogueCommand(CommandOpenGuild, CmdOpenGuild);
                Marketplace_API.RegisterQuestReward(RewardSkillPoint, L.Get("marketplace_reward_skillpoint_name"), GiveSkillPoints, null, DescribeSkillPoints);

                Plugin.Log.LogInfo("[Marketplace] 파티/길드 핸들러, 채팅 명령, 대화 조건/명령, 퀘스트 보상 등록 요청 완료");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Marketplace] 초기화 실패: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// The local player's id always comes first, so outside a party the list has exactly one
        /// entry; party members are added by each entry's Key.
        /// </summary>
        private static List<long> GetGroupMembers()
        {
            var members = new List<long> { PartyManager.SelfId };
            if (PartyManager.IsInParty)
            {
                foreach (var m in PartyManager.GetOtherMembers())
                    members.Add(m.Key);
            }
            return members;
        }

        // 길드 소속이 아니면 null을 돌려준다.
        private static string GetGuildName() =>
            GuildManager.IsInGuild ? GuildManager.MyGuildName : null;

        private static void RegisterGuildChangedCallback(Action onGuildChanged)
        {
            // Subscribes the callback Marketplace supplies so that guild changes reach it; a null
            // callback is ignored.
            if (onGuildChanged != null) GuildManager.OnGuildChanged += onGuildChanged;
        }

        // 현재 플레이어의 직업이 인자로 준 직업 키와 일치하는지 묻는 조건 핸들러.
        // 알 수 없는 키는 거절하고, 스킬트리 매니저가 없으면 현재 직업을 null로 보아 거절한다.
        private static (bool passed, string reason) CheckIsClass(string[] args)
        {
            string key = FirstArg(args);
            string matchedJob = null;
            // Matching ignores case, and matchedJob keeps the rule table's own spelling, so the
            // later comparison and the job_ localization key use it rather than the raw argument.
            foreach (string job in JobTreeRules.Rules.Keys)
            {
                if (string.Equals(job, key, StringComparison.OrdinalIgnoreCase)) { matchedJob = job; break; }
            }
            if (matchedJob == null) return (false, L.Get("marketplace_isclass_bad_arg", key));

            string currentJob = SkillTreeManager.Instance != null
                ? JobTreeRules.GetCurrentJob(Player.m_localPlayer)
                : null;
            // Exact string comparison; a missing manager or no current job gives null, which never
            // equals a matched key.
            if (currentJob == matchedJob) return (true, "");
            return (false, L.Get("marketplace_isclass_not_met", L.Get("job_" + matchedJob.ToLowerInvariant())));
        }

        // 인자로 준 스킬을 1레벨 이상 찍었는지 묻는 조건 핸들러.
        private static (bool passed, string reason) CheckHasSkill(string[] args)
        {
            string key = FirstArg(args);
            SkillTreeManager manager = SkillTreeManager.Instance;
            string matchedNode = null;
            SkillNode matchedNodeData = null;
            // When the manager or its node table is missing, no node matches and the bad-argument
            // reason is returned, so manager is never used below while null.
            if (manager != null && manager.SkillNodes != null)
            {
                foreach (KeyValuePair<string, SkillNode> kv in manager.SkillNodes)
                {
                    if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                    {
                        matchedNode = kv.Key;
                        matchedNodeData = kv.Value;
                        break;
                    }
                }
            }
            if (matchedNode == null) return (false, L.Get("marketplace_hasskill_bad_arg", key));

            // Any level above zero passes; the reason uses the node's display Name, not its key.
            if (manager.GetSkillLevel(matchedNode) > 0) return (true, "");
            return (false, L.Get("marketplace_hasskill_not_met", matchedNodeData.Name));
        }

        // 인벤토리를 연 뒤 "ButtonSkillTree" 버튼의 클릭을 호출해 스킬트리를 연다.
        private static void CmdOpenSkillTree(string[] args)
        {
            try
            {
                if (Plugin.IsSkillTreeOpen) return; // 이미 열려 있으면 무시

                InventoryGui inventoryGui = InventoryGui.instance;
                if (inventoryGui == null) return;
                // The inventory is shown first because the skill tree is opened through a button
                // inside the inventory GUI.
                if (!InventoryGui.IsVisible()) inventoryGui.Show(null, 1);

                Button button = FindSkillTreeButton(inventoryGui);
                if (button == null)
                {
                    Plugin.Log.LogWarning("[Marketplace] ButtonSkillTree 버튼을 찾지 못해 스킬트리를 열지 못했습니다");
                    return;
                }
                // Invoking onClick runs the same listeners as a real click, so the skill tree
                // opens through the button's own handler.
                button.onClick.Invoke();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Marketplace] OpenSkillTree 실패: {e.Message}\n{e.StackTrace}");
            }
        }

        // 인벤토리 창 안의 "스킬트리 열기" 버튼(이름 ButtonSkillTree)을 비활성 자식까지 순회해 이름으로 찾는다.
        private static Button FindSkillTreeButton(InventoryGui inventoryGui)
        {
            // Passing true includes inactive children, so the button is found even when its object
            // is hidden; the first button with that name is returned.
            Button[] buttons = inventoryGui.GetComponentsInChildren<Button>(true);
            foreach (Button button in buttons)
            {
                if (((UnityEngine.Object)button).name != "ButtonSkillTree") continue;
                return button;
            }
            return null;
        }

        // 길드 창을 연다. 길드 소속이면 길드 정보 창, 아니면 길드 목록 창.
        private static void CmdOpenGuild(string[] args)
        {
            try
            {
                // 길드 시스템이 꺼져 있으면 무시한다
                if (!SkillTreeConfig.GuildSystemEnabledValue) return;

                PartyBrowserUI.Close(); // 파티 창을 닫고 길드 창을 연다
                if (GuildManager.IsInGuild) GuildInfoUI.Show();
                else GuildBrowserUI.Show();

                HotkeyWindowMouse.OpenInventoryForMouse();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Marketplace] OpenGuild 실패: {e.Message}\n{e.StackTrace}");
            }
        }

        // 퀘스트 보상(cst_skillpoint): 스킬포인트를 지급하고 떠오르는 글씨로 알린다.
        private static void GiveSkillPoints(string[] args)
        {
            try
            {
                // Missing, non-numeric, overflowing, zero and negative amounts all end here with a
                // warning and no grant.
                int amount = ParseAmount(args);
                if (amount <= 0)
                {
                    Plugin.Log.LogWarning($"[Marketplace] cst_skillpoint 수량이 올바르지 않습니다: '{FirstArg(args)}'");
                    return;
                }
                Player player = Player.m_localPlayer;
                // If Grant reports failure, no floating text is shown.
                if (!NpcQuestPoints.Grant(player, amount)) return;
                SkillEffect.DrawFloatingText(player, L.Get("marketplace_reward_skillpoint_msg", amount));
            }
            catch (Exception e)
            {
                // 조용히 삼키지 않고 로그를 남긴다.
                Plugin.Log.LogError($"[Marketplace] 스킬포인트 보상 지급 실패: {e.Message}\n{e.StackTrace}");
            }
        }

        // 보상 설명 문구(음수 수량은 0으로 표시).
        private static string DescribeSkillPoints(string[] args) =>
            L.Get("marketplace_reward_skillpoint_desc", Math.Max(0, ParseAmount(args)));

        /// <summary>
        /// Parses the trimmed first argument in invariant culture, with a leading sign allowed: "5"
        /// gives 5, "-2" gives -2, and "abc" or an out-of-range number gives 0.
        /// </summary>
        private static int ParseAmount(string[] args) =>
            int.TryParse(FirstArg(args), NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) ? amount : 0;

        /// <summary>
        /// Returns an empty string for a null array, an empty array or a null first element, so
        /// callers can log and parse it without null checks.
        /// </summary>
        private static string FirstArg(string[] args) =>
            args != null && args.Length > 0 && args[0] != null ? args[0].Trim() : "";
    }
}

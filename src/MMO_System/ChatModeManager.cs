/*
 * Lets the player pick a chat channel with slash words and sends later plain text to that channel.
 * Two Harmony hooks on Chat catch the switch. The Update postfix strips a typed prefix such as "/g
 * " while the input has focus. The InputText prefix handles bare mode words on Enter and routes
 * plain text by the stored mode. Both read and write the private m_input text through Traverse and
 * share one static mode, which each Chat Awake resets to Normal. Party and guild change events
 * drop that mode back to Normal when membership ends, with a notice in the chat log.
 */
using HarmonyLib;
using UnityEngine;
using JaldaRel.Localization;

namespace JaldaRel.MMO_System
{
    /// <summary>
    /// 채팅 채널 전환.
    ///   "/p" "/g" "/s" "/w" "/a"(=일반) 입력 시: 접두사를 지우고 모드를 전환.
    ///   이후 일반 텍스트는 선택된 채널로 전송.
    /// 구독: PartyManager.OnPartyChanged / GuildManager.OnGuildChanged → 그룹 이탈 시 일반으로 복귀.
    /// </summary>
    [HarmonyPatch]
    internal static class ChatModeManager
    {
        /// <summary>
        /// Normal leaves plain text to the game's own InputText; every other value makes the
        /// InputText prefix send the text itself and skip the original.
        /// </summary>
        private enum Mode { Normal, Party, Guild, Shout, Whisper }

        /// <summary>
        /// These two are internal, so code outside this class can reach the party and guild tints;
        /// the other colours are private.
        /// </summary>
        internal const string PartyColorHex = "#8ec9ff";
        internal const string GuildColorHex = "#ff9a2e";
        private const string ShoutColorHex = "#ffe14d";
        private const string WhisperColorHex = "#d8d8d8";
        private const string NormalColorHex = "#bbbbbb";

        /// <summary>
        /// Shared by both hooks and the leave handlers; it persists across messages until a mode
        /// word, a leave event or a new Chat changes it.
        /// </summary>
        private static Mode s_mode = Mode.Normal;
        /// <summary>
        /// Keeps repeated Chat Awake calls from adding the event handlers more than once; it is
        /// never cleared.
        /// </summary>
        private static bool s_subscribed = false;
        private static bool s_prefixStripDisabled;   // 리플렉션 실패 시 실시간 전환을 한 번만 끔(제출 시 전환으로 폴백)
        /// <summary>
        /// Each warning flag lets its message be logged only once; nothing in this class clears
        /// them.
        /// </summary>
        private static bool s_readWarned;
        private static bool s_caretWarned;

        /// <summary>
        /// Takes the lowercased word after the slash; "a" and "all" both mean Normal. An unknown
        /// word such as "help" sets Normal but returns false, so callers leave that text to the
        /// game.
        /// </summary>
        private static bool TryGetMode(string word, out Mode mode)
        {
            switch (word)
            {
                case "p": mode = Mode.Party; return true;
                case "g": mode = Mode.Guild; return true;
                case "s": mode = Mode.Shout; return true;
                case "w": mode = Mode.Whisper; return true;
                case "a": case "all": mode = Mode.Normal; return true;
                default: mode = Mode.Normal; return false;
            }
        }

        /// <summary>
        /// Chat.m_input 의 text 프로퍼티·필드를 순차 시도하고 결과를 read-back으로 검증한다.
        /// 실패 시 사유 문자열 반환.
        /// </summary>
        private static bool TryWriteInputText(Chat chat, string value, out string reason)
        {
            reason = null;
            try
            {
                object input = Traverse.Create(chat).Field("m_input").GetValue();
                if (input == null) { reason = "m_input 없음"; return false; }
                Traverse t = Traverse.Create(input);
                Traverse prop = t.Property("text");
                Traverse field = t.Field("text");
                // The property is tried before the field, in the same order ReadInputText uses, so
                // the read-back checks the member that was written.
                if (prop.PropertyExists()) prop.SetValue(value);
                else if (field.FieldExists()) field.SetValue(value);
                else { reason = input.GetType().Name + "에 text 프로퍼티/필드 없음"; return false; }

                // read-back: 값이 정말 바뀌었는지 확인
                string now = ReadInputText(chat);
                // The read-back catches a setter that ignores or alters the value. For example,
                // writing "hi" and reading back null fails here, and the Update hook then turns
                // live switching off.
                if (now != value) { reason = "쓰기 후 값 불일치(기대 '" + value + "', 실제 '" + now + "')"; return false; }
            }
            catch (System.Exception ex)
            {
                reason = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
            // Caret placement has its own try after a successful write, so a failure here only
            // warns and the method still returns true.
            try
            {
                object input = Traverse.Create(chat).Field("m_input").GetValue();
                Traverse caret = Traverse.Create(input).Property("caretPosition");
                // For "/p hello" the new text is "hello" and the caret goes to 5, so typing
                // continues at the end.
                if (caret.PropertyExists()) caret.SetValue(value.Length);
                else WarnCaretOnce("caretPosition 프로퍼티 없음");
            }
            catch (System.Exception ex) { WarnCaretOnce(ex.GetType().Name + ": " + ex.Message); }
            return true;
        }

        /// <summary>커서만 실패한 건 기능에 영향이 없으므로 1회만 경고</summary>
        private static void WarnCaretOnce(string reason)
        {
            if (s_caretWarned) return;
            s_caretWarned = true;
            Plugin.Log.LogWarning("[ChatMode] 입력칸 커서를 끝으로 옮기지 못했습니다(" + reason + "). 접두사 제거와 모드 전환은 정상 동작합니다.");
        }

        /// <summary>입력칸 텍스트 읽기 — 구조를 못 읽으면 1회 경고</summary>
        private static string ReadInputText(Chat chat)
        {
            try
            {
                // Every failure path returns null instead of throwing; both hooks treat null as
                // nothing to act on.
                object input = Traverse.Create(chat).Field("m_input").GetValue();
                if (input == null) { WarnReadOnce("m_input 없음"); return null; }
                Traverse t = Traverse.Create(input);
                Traverse prop = t.Property("text");
                if (prop.PropertyExists()) return prop.GetValue<string>();
                Traverse field = t.Field("text");
                if (field.FieldExists()) return field.GetValue<string>();
                WarnReadOnce(input.GetType().Name + "에 text 프로퍼티/필드 없음");
                return null;
            }
            catch (System.Exception ex) { WarnReadOnce(ex.GetType().Name + ": " + ex.Message); return null; }
        }

        private static void WarnReadOnce(string reason)
        {
            if (s_readWarned) return;
            s_readWarned = true;
            Plugin.Log.LogWarning("[ChatMode] 입력칸 텍스트를 읽지 못했습니다(" + reason + "). 채팅 모드 전환이 동작하지 않을 수 있습니다.");
        }

        /// <summary>
        /// Party and guild modes are entered only when already in that group. Otherwise the current
        /// mode is kept and an error notice is shown in the normal colour. Shout, whisper and
        /// Normal are always accepted.
        /// </summary>
        private static void SwitchTo(Mode mode)
        {
            if (mode == Mode.Party)
            {
                if (!PartyManager.IsInParty)
                {
                    Notice(NormalColorHex, L.Get("party_console_not_in_party"));
                }
                else
                {
                    s_mode = Mode.Party;
                    Notice(PartyColorHex, L.Get("chat_mode_party_on"));
                }
            }
            else if (mode == Mode.Guild)
            {
                if (!GuildManager.IsInGuild)
                {
                    Notice(NormalColorHex, L.Get("guild_error_not_in_guild"));
                }
                else
                {
                    s_mode = Mode.Guild;
                    Notice(GuildColorHex, L.Get("chat_mode_guild_on"));
                }
            }
            else if (mode == Mode.Shout)
            {
                s_mode = Mode.Shout;   // 그룹 불필요
                Notice(ShoutColorHex, L.Get("chat_mode_shout_on"));
            }
            else if (mode == Mode.Whisper)
            {
                s_mode = Mode.Whisper;
                Notice(WhisperColorHex, L.Get("chat_mode_whisper_on"));
            }
            else
            {
                s_mode = Mode.Normal;
                Notice(NormalColorHex, L.Get("chat_mode_normal"));
            }
        }

        /// <summary>
        /// Called by the change handlers and by the InputText prefix when a send finds the group
        /// gone.
        /// </summary>
        private static void Release(string noticeKey)
        {
            s_mode = Mode.Normal;
            Notice(NormalColorHex, L.Get(noticeKey));   // 일반 모드 복귀 + 시각적 피드백
        }

        // ---- 이탈 구독 ----

        private static void OnPartyChanged()
        {
            // Acts only when the mode depends on the party, so a party change while in guild mode
            // leaves guild mode alone.
            if (s_mode == Mode.Party && !PartyManager.IsInParty) Release("chat_mode_party_ended");
        }

        private static void OnGuildChanged()
        {
            if (s_mode == Mode.Guild && !GuildManager.IsInGuild) Release("chat_mode_guild_ended");
        }

        /// <summary>입력창이 아닌 채팅 로그에 안내(표시 채널은 입력 모드와 무관하게 일반)</summary>
        private static void Notice(string colorHex, string text)
        {
            // Without a chat instance the notice is dropped.
            if (Chat.instance == null) return;
            Chat.instance.AddString("<color=" + colorHex + ">" + text + "</color>");
            // Zeroing the hide timer keeps the chat log visible so the notice is seen.
            Chat.instance.m_hideTimer = 0f;   // 로그 유지
        }

        /// <summary>채팅창 생성 시 모드 리셋 + 그룹 이탈 구독</summary>
        [HarmonyPatch(typeof(Chat), "Awake")]
        private static class Patch_Chat_Awake
        {
            private static void Postfix()
            {
                // The reset runs before the subscription guard, so every new Chat starts in Normal
                // even after the first.
                s_mode = Mode.Normal;
                if (s_subscribed) return;
                s_subscribed = true;
                PartyManager.OnPartyChanged += OnPartyChanged;
                GuildManager.OnGuildChanged += OnGuildChanged;
            }
        }

        /// <summary>
        /// Enter 제출 경로 — 모드 명령("/p" "/g" "/s" "/w" "/a" "/all")은 전환만 하고 원본을 건너뜀.
        /// 그 외 "/" 명령과 일반 모드 평문은 원본 InputText가 처리, 나머지 모드의 평문은 선택된 채널로 전송.
        /// 예외 시 원본 InputText 계속 실행.
        /// </summary>
        [HarmonyPatch(typeof(Chat), "InputText")]
        private static class Patch_Chat_InputText
        {
            private static bool Prefix(Chat __instance)
            {
                try
                {
                    string raw = ReadInputText(__instance);
                    // Empty or blank input goes to the original InputText unchanged.
                    if (string.IsNullOrWhiteSpace(raw)) return true;
                    string body = raw.Trim();

                    // Slash text never reaches a channel. "/P" or "/ p" switches mode and swallows
                    // the line, but "/p hello" does not match a mode word and, like any other
                    // command, goes to the original.
                    if (body[0] == '/')
                    {
                        string command = body.Substring(1).Trim();
                        if (TryGetMode(command.ToLowerInvariant(), out Mode cmMode))
                        {
                            SwitchTo(cmMode);
                            return false;
                        }
                        return true;
                    }

                    // Shout and whisper use the game's SendText with the matching Talker type.
                    // Returning false skips the original so the text is not sent twice.
                    if (s_mode == Mode.Shout)
                    {
                        __instance.SendText(Talker.Type.Shout, body);
                        return false;
                    }
                    if (s_mode == Mode.Whisper)
                    {
                        __instance.SendText(Talker.Type.Whisper, body);
                        return false;
                    }
                    if (s_mode == Mode.Party)
                    {
                        // Membership is checked again at send time; if it has ended, the text is
                        // not sent and the mode falls back to Normal.
                        if (!PartyManager.IsInParty) { Release("chat_mode_party_ended"); return false; }
                        PartyChat.SendPartyMessage(body);
                        return false;
                    }
                    if (s_mode == Mode.Guild)
                    {
                        if (!GuildManager.IsInGuild) { Release("chat_mode_guild_ended"); return false; }
                        GuildManager.SendGuildMessage(body);
                        return false;
                    }
                    return true;
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError("[ChatMode] InputText 예외: " + ex.Message + "\n" + ex.StackTrace);
                    return true;   // 원본 InputText 계속 실행
                }
            }
        }

        /// <summary>
        /// 입력창 실시간 전환(보강) — Chat.Update Postfix에서
        /// 입력칸 텍스트가 "/p" "/g" "/s" "/w" "/a"(=일반) + 공백이면 접두사 제거 → 모드 전환.
        /// </summary>
        [HarmonyPatch(typeof(Chat), "Update")]
        private static class Patch_Chat_Update
        {
            private static void Postfix(Chat __instance)
            {
                // Once disabled, live switching stays off; mode words still work on Enter through
                // the InputText prefix.
                if (s_prefixStripDisabled) return;
                try
                {
                    // Runs only while the input has focus, so text in an unfocused field is never
                    // rewritten.
                    if (__instance == null || !__instance.HasFocus()) return;
                    string currentText = ReadInputText(__instance);
                    if (currentText == null || currentText.Length < 3 || currentText[0] != '/') return;   // 최소 "/w "(3자)
                    int spaceIndex = currentText.IndexOf(' ');
                    // A space at index 1, as in "/ x", is rejected; for "/g hi" the space is at 2
                    // and modeWord becomes "g".
                    if (spaceIndex < 2) return;                      // "/"+최소 1자 모드 뒤에 공백이 있어야 전환
                    string modeWord = currentText.Substring(1, spaceIndex - 1).ToLowerInvariant();
                    if (!TryGetMode(modeWord, out Mode mode)) return;        // 그 외 명령은 게임과의 충돌을 피해 패스

                    // The text after the first space becomes the new input, so "/w hello" becomes
                    // "hello" and "/p " becomes empty. The mode changes only after the write
                    // succeeds, so a failed strip leaves the mode as it was.
                    if (!TryWriteInputText(__instance, currentText.Substring(spaceIndex + 1), out string failure))
                    {
                        s_prefixStripDisabled = true;   // 게임 버전 업데이트로 내부 구조가 바뀐 경우 대비 — 제출 시 전환으로 폴백
                        Plugin.Log.LogWarning("[ChatMode] 입력칸 접두사 제거 실패(" + failure + ") - 실시간 전환을 끄고 Enter 제출 시에만 전환합니다. 게임 버전 변경으로 Chat.m_input 구조가 달라졌을 수 있습니다.");
                        return;
                    }
                    SwitchTo(mode);
                }
                catch (System.Exception ex)
                {
                    s_prefixStripDisabled = true;   // 비필수 보강 기능 — 실패가 본기능을 막지 않음
                    Plugin.Log.LogError("[ChatMode] Update 예외 - 실시간 전환을 끕니다: " + ex.Message + "\n" + ex.StackTrace);
                }
            }
        }
    }
}

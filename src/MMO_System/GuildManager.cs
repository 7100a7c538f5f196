/*
 * Keeps guilds on the server and mirrors the local player's guild on each client. Every client
 * action is wrapped into Request and goes to RPC_Request on the server. That handler names the
 * sender from its peer and checks the op in tiers: open to anyone, then members only, officers,
 * and the leader. Each change is followed by notices and by sending the serialized guild to every
 * online member. Guilds live only in server memory, keyed and matched by player name regardless of
 * case. Offline members get nothing until their next spawn, when the client asks for a sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using JaldaRel.Gui;
using JaldaRel.Localization;
using JaldaRel.SkillTree;

namespace JaldaRel.MMO_System
{
    /// <summary>
    /// Guilds. The server keeps every guild and its roster (members by player name, with their
    /// ranks) and is the only one to change them: a client asks through the routed RPC
    /// <c>JaldaRel_GuildRequest(string op, string arg)</c>, and the server answers the asker with
    /// <c>JaldaRel_GuildNotice(string key, string args)</c>, sends each online member the guild as
    /// it now is through <c>JaldaRel_GuildState(string)</c>, an invited player the invite through
    /// <c>JaldaRel_GuildInvite(string guild, string inviter)</c> and guild chat through
    /// <c>JaldaRel_GuildChat(string name, string text)</c>, and the public guilds through
    /// <c>JaldaRel_GuildList(string)</c>. The client side keeps the local player's guild as the
    /// last state told it.
    /// </summary>
    public static class GuildManager
    {
        internal const string RequestRpc = "JaldaRel_GuildRequest";
        internal const string StateRpc = "JaldaRel_GuildState";
        internal const string NoticeRpc = "JaldaRel_GuildNotice";
        internal const string InviteRpc = "JaldaRel_GuildInvite";
        internal const string ChatRpc = "JaldaRel_GuildChat";
        internal const string ListRpc = "JaldaRel_GuildList";

        /// <summary>
        /// These bounds are used by IsValidName and are passed as the two arguments of the bad-name
        /// notice.
        /// </summary>
        private const int MinNameLength = 3;
        private const int MaxNameLength = 24;
        private const int MaxDescriptionLength = 120;

        /// <summary>One roster line as <see cref="GetRosterSnapshot"/> gives it.</summary>
        public sealed class RosterEntry
        {
            public string Name;
            public GuildRank Rank;
            public bool IsOnline;
        }

        /// <summary>A public guild as the server lists it to <see cref="OnPublicGuildsReceived"/>.</summary>
        public sealed class PublicGuildEntry
        {
            public string Name;
            public int MemberCount;
            public bool OpenJoin;
        }

        // ── Client side: the local player's guild ──

        private static string s_lastState = "";
        /// <summary>
        /// The client's copy of the roster, in the order the server serialized it; ApplyState
        /// rebuilds it.
        /// </summary>
        private static readonly List<KeyValuePair<string, GuildRank>> s_roster = new List<KeyValuePair<string, GuildRank>>();
        /// <summary>
        /// Remembers the instance the handlers were registered on, so a second ZNet.Awake on the
        /// same instance does not register them again.
        /// </summary>
        private static ZRoutedRpc s_registeredOn;

        /// <summary>Raised when the guild, or membership of one, changes.</summary>
        public static event Action OnGuildChanged;

        /// <summary>Raised with the server's answer to <see cref="RequestPublicGuilds"/>.</summary>
        public static event Action<List<PublicGuildEntry>> OnPublicGuildsReceived;

        /// <summary>The guild's name; null outside a guild.</summary>
        public static string MyGuildName { get; private set; }

        public static bool IsInGuild => MyGuildName != null;

        public static int MyGuildLevel { get; private set; }

        public static bool MyGuildIsPublic { get; private set; }

        /// <summary>Whether anyone may join the public guild without an invite.</summary>
        public static bool MyGuildOpenJoin { get; private set; }

        public static string MyGuildDescription { get; private set; } = "";

        /// <summary>The members, leader first, each with whether they are in the world now: a new list on each call.</summary>
        public static ICollection<RosterEntry> GetRosterSnapshot()
        {
            // Members count as online by player name in ZNet's player list, compared regardless of
            // case as the server compares names. With no ZNet, every member reads offline.
            var online = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ZNet.instance != null)
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                    online.Add(info.m_name);
            var list = new List<RosterEntry>();
            foreach (KeyValuePair<string, GuildRank> m in s_roster)
                list.Add(new RosterEntry { Name = m.Key, Rank = m.Value, IsOnline = online.Contains(m.Key) });
            return list;
        }

        public static void Create(string name) => Request("create", name);
        public static void Join(string guildName) => Request("join", guildName);
        public static void Leave() => Request("leave", "");
        public static void Invite(string playerName) => Request("invite", playerName);
        public static void Kick(string playerName) => Request("kick", playerName);
        public static void Disband() => Request("disband", "");
        public static void Promote(string playerName) => Request("promote", playerName);
        public static void Demote(string playerName) => Request("demote", playerName);
        public static void SetPublic(bool on) => Request("public", on ? "on" : "off");
        public static void SetOpenJoin(bool on) => Request("openjoin", on ? "on" : "off");
        public static void SetDescription(string text) => Request("desc", text);

        /// <summary>Asks the server for the public guilds; the answer comes through <see cref="OnPublicGuildsReceived"/>.</summary>
        public static void RequestPublicGuilds() => Request("list", "");

        /// <summary>Disbands any guild by name; the server does it for an admin only.</summary>
        public static void ForceDisband(string guildName) => Request("forcedisband", guildName);

        /// <summary>A chat line to every online member of the guild, the sender included.</summary>
        public static void SendGuildMessage(string text)
        {
            // Nothing is sent for empty text or with no guild known locally; the server still
            // checks membership on its own.
            if (string.IsNullOrEmpty(text) || !IsInGuild) return;
            Request("chat", text);
        }

        private static void Request(string op, string arg)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                Plugin.Log.LogWarning($"[Guild] 세션 없음: '{op}' 요청을 보내지 않음");
                return;
            }
            // Every op goes to the server peer, even when this process is the server. A null
            // argument is sent as empty.
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), RequestRpc, op, arg ?? "");
        }

        /// <summary>
        /// Only the server peer's messages are accepted, so no other client can push state,
        /// notices, invites, chat or lists.
        /// </summary>
        private static bool FromServer(long sender) => ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();

        /// <summary>"name|level|public|openJoin|description|member:rank;member:rank", or empty outside a guild.</summary>
        private static void RPC_State(long sender, string state)
        {
            if (!FromServer(sender)) return;
            ApplyState(state ?? "");
        }

        private static void ApplyState(string state)
        {
            // An unchanged string skips both the rebuild and OnGuildChanged. So the empty state
            // sent at session start clears only a guild actually held.
            if (state == s_lastState) return;
            s_lastState = state;
            s_roster.Clear();
            string[] f = state.Split('|');
            // Fewer than six fields, or an empty name, means no guild: every property is reset and
            // the roster stays empty.
            if (f.Length < 6 || f[0].Length == 0)
            {
                MyGuildName = null;
                MyGuildLevel = 0;
                MyGuildIsPublic = false;
                MyGuildOpenJoin = false;
                MyGuildDescription = "";
            }
            else
            {
                MyGuildName = f[0];
                // A level that does not parse falls back to 1, the server's starting level.
                MyGuildLevel = int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level) ? level : 1;
                MyGuildIsPublic = f[2] == "1";
                MyGuildOpenJoin = f[3] == "1";
                MyGuildDescription = f[4];
                // "A:Leader;C:Officer" gives two entries. The rank is read after the last colon.
                // An entry with no colon, one starting with a colon, or an unknown rank name is
                // dropped.
                foreach (string entry in f[5].Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = entry.LastIndexOf(':');
                    if (colon <= 0 || !Enum.TryParse(entry.Substring(colon + 1), out GuildRank rank)) continue;
                    s_roster.Add(new KeyValuePair<string, GuildRank>(entry.Substring(0, colon), rank));
                }
            }
            // A subscriber's exception is logged and not rethrown, so a failing UI handler cannot
            // break the RPC handler.
            try
            {
                OnGuildChanged?.Invoke();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Guild] OnGuildChanged 처리 실패: {e.Message}");
            }
        }

        private static void RPC_Notice(long sender, string key, string args)
        {
            if (!FromServer(sender)) return;
            // The server joins a notice's arguments with '|'. Splitting on '|' restores them as
            // format arguments: the bad-name notice arrives as "3|24" and fills two placeholders.
            string text = string.IsNullOrEmpty(args) ? L.Get(key) : L.Get(key, (object[])args.Split('|'));
            if (Console.instance != null) Console.instance.Print("[Guild] " + text);
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null, false);
        }

        private static void RPC_Invite(long sender, string guildName, string inviterName)
        {
            if (!FromServer(sender)) return;
            // Both answers name the guild. The server honours accept only while the invite is
            // still on record.
            GuildInvitePromptUI.Show(L.Get("guild_invite_prompt", inviterName, guildName),
                () => Request("accept", guildName),
                () => Request("decline", guildName));
        }

        /// <summary>"name:memberCount:openJoin;..." of the public guilds.</summary>
        private static void RPC_List(long sender, string list)
        {
            if (!FromServer(sender)) return;
            var guilds = new List<PublicGuildEntry>();
            // Each entry is "name:count:openJoin", e.g. "Aster:5:1". An entry with fewer than
            // three fields is skipped. A count that does not parse reads as 0.
            foreach (string entry in (list ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = entry.Split(':');
                if (f.Length < 3) continue;
                int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count);
                guilds.Add(new PublicGuildEntry { Name = f[0], MemberCount = count, OpenJoin = f[2] == "1" });
            }
            OnPublicGuildsReceived?.Invoke(guilds);
        }

        private static void RPC_Chat(long sender, string playerName, string text)
        {
            if (!FromServer(sender) || Chat.instance == null) return;
            // Zeroing the hide timer restarts the chat window's countdown so the new line is seen.
            Chat.instance.AddString($"<color={ChatModeManager.GuildColorHex}>{L.Get("guild_chat_prefix")} {playerName}</color>: {text}");
            Chat.instance.m_hideTimer = 0f;
        }

        // ── Server side: every guild and its roster ──

        private sealed class Guild
        {
            public string Name;
            public int Level = 1;
            public bool IsPublic;
            public bool OpenJoin;
            public string Description = "";
            /// <summary>
            /// Members are kept in joining order. RemoveMember's fallback heir is the first of
            /// them.
            /// </summary>
            public readonly List<Member> Members = new List<Member>();
            /// <summary>
            /// Names invited and not yet joined or declined; the invite is held until one of those
            /// happens or the guild is dissolved.
            /// </summary>
            public readonly HashSet<string> Invited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public Member Find(string name) => Members.Find(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private sealed class Member
        {
            public string Name;
            public GuildRank Rank;
        }

        /// <summary>
        /// Keyed by guild name regardless of case, so "Aster" and "aster" cannot both exist.
        /// Cleared on every ZNet.Awake.
        /// </summary>
        private static readonly Dictionary<string, Guild> s_guilds = new Dictionary<string, Guild>(StringComparer.OrdinalIgnoreCase);

        private static void RPC_Request(long sender, string op, string arg)
        {
            // Only the server handles requests; a client that receives one ignores it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // The requester is known only by the player name on the sending peer, never from the
            // arguments. A request with no name found is dropped.
            string name = NameOf(sender);
            if (string.IsNullOrEmpty(name)) return;
            arg = (arg ?? "").Trim();
            // A player is in at most one guild: create, join, accept and invite all refuse anyone
            // GuildOf already finds.
            Guild own = GuildOf(name);
            Member self = own?.Find(name);
            // Ops open to anyone, in a guild or not. Any other op falls through to the membership
            // check.
            switch (op)
            {
                case "create":
                    if (own != null) { Notice(sender, "guild_error_already_in_guild"); return; }
                    if (!IsValidName(arg)) { Notice(sender, "guild_error_bad_name", MinNameLength.ToString(), MaxNameLength.ToString()); return; }
                    if (s_guilds.ContainsKey(arg)) { Notice(sender, "guild_error_name_taken", arg); return; }
                    own = new Guild { Name = arg };
                    own.Members.Add(new Member { Name = name, Rank = GuildRank.Leader });
                    // Stored under the name as typed. The case-insensitive dictionary makes the
                    // taken check catch every casing.
                    s_guilds[arg] = own;
                    Notice(sender, "guild_created", arg);
                    SendState(own);
                    return;
                case "join":
                case "accept":
                    AddMember(sender, name, own, arg, op == "accept");
                    return;
                case "decline":
                    // Only an invite on record can be declined, and only the online leader and
                    // officers hear of it.
                    if (s_guilds.TryGetValue(arg, out Guild inviting) && inviting.Invited.Remove(name))
                        NoticeRanked(inviting, "guild_invite_declined", name);
                    return;
                case "forcedisband":
                    if (!IsAdmin(sender)) { Notice(sender, "guild_error_admin_only"); return; }
                    if (!s_guilds.TryGetValue(arg, out Guild target)) { Notice(sender, "guild_error_no_such_guild", arg); return; }
                    Dissolve(target);
                    Notice(sender, "guild_force_disbanded", target.Name);
                    return;
                case "sync":
                    // Sends the sender's guild, or outside one the empty state that clears the
                    // client.
                    SendStateTo(name, own);
                    return;
                case "list":
                    var listed = new List<string>();
                    foreach (Guild g in s_guilds.Values)
                        if (g.IsPublic) listed.Add(string.Join(":", g.Name, g.Members.Count.ToString(CultureInfo.InvariantCulture), g.OpenJoin ? "1" : "0"));
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListRpc, string.Join(";", listed));
                    return;
            }

            // From here self is not null, since own was found by the same name.
            if (own == null) { Notice(sender, "guild_error_not_in_guild"); return; }
            switch (op)
            {
                case "leave":
                    RemoveMember(own, self);
                    Notice(sender, "guild_left", own.Name);
                    return;
                case "chat":
                    // Goes to each online member, the sender included. Offline members get nothing
                    // and nothing is kept for them. The text was trimmed above.
                    if (arg.Length == 0) return;
                    foreach (Member m in own.Members)
                    {
                        long peer = PeerOf(m.Name);
                        if (peer != 0L) ZRoutedRpc.instance.InvokeRoutedRPC(peer, ChatRpc, name, arg);
                    }
                    return;
            }

            // Everything below changes the guild: an officer at least.
            if (self.Rank == GuildRank.Member) { Notice(sender, "guild_error_rank"); return; }
            switch (op)
            {
                case "invite":
                    Invite(sender, name, own, arg);
                    return;
                case "kick":
                {
                    Member target = own.Find(arg);
                    if (target == null) { Notice(sender, "guild_error_no_such_member", arg); return; }
                    // Refuses any target whose GuildRank value is not greater than the kicker's.
                    // That includes the kicker, since equal ranks fail.
                    if (target.Rank <= self.Rank) { Notice(sender, "guild_error_rank"); return; }
                    own.Members.Remove(target);
                    // The kicked player first gets the empty state, which clears their client's
                    // guild. The rest get the notice and the new state.
                    SendStateTo(target.Name, null);
                    long peer = PeerOf(target.Name);
                    if (peer != 0L) Notice(peer, "guild_you_were_kicked", own.Name);
                    NoticeGuild(own, "guild_kicked", target.Name);
                    SendState(own);
                    return;
                }
                case "public":
                case "openjoin":
                    // Any argument other than "on" or "off" is dropped without a notice.
                    if (arg != "on" && arg != "off") return;
                    if (op == "public") own.IsPublic = arg == "on";
                    else own.OpenJoin = arg == "on";
                    NoticeGuild(own, op == "public"
                        ? (own.IsPublic ? "guild_now_public" : "guild_now_private")
                        : (own.OpenJoin ? "guild_open_join_on" : "guild_open_join_off"));
                    SendState(own);
                    return;
                case "desc":
                    // Clean swaps the separators, then cuts to 120 characters; an empty argument
                    // clears the description.
                    own.Description = Clean(arg, MaxDescriptionLength);
                    NoticeGuild(own, "guild_description_set", own.Description);
                    SendState(own);
                    return;
            }

            // Ranks and the guild's end are the leader's.
            if (self.Rank != GuildRank.Leader) { Notice(sender, "guild_error_rank"); return; }
            switch (op)
            {
                case "disband":
                    Dissolve(own);
                    return;
                case "promote":
                case "demote":
                {
                    Member target = own.Find(arg);
                    if (target == null) { Notice(sender, "guild_error_no_such_member", arg); return; }
                    // Promotion moves only Member to Officer and demotion only Officer to Member.
                    // So these ops never touch the leader's rank; leadership passes only in
                    // RemoveMember.
                    GuildRank from = op == "promote" ? GuildRank.Member : GuildRank.Officer;
                    if (target.Rank != from) { Notice(sender, op == "promote" ? "guild_error_cannot_promote" : "guild_error_cannot_demote", target.Name); return; }
                    target.Rank = op == "promote" ? GuildRank.Officer : GuildRank.Member;
                    NoticeGuild(own, op == "promote" ? "guild_promoted" : "guild_demoted", target.Name);
                    SendState(own);
                    return;
                }
            }
            // Reached only by an op no tier matched. A plain member's unknown op stops earlier
            // with a rank notice.
            Plugin.Log.LogWarning($"[Guild] {name}의 알 수 없는 요청 '{op}'");
        }

        /// <summary>Joining takes an invite, or a public guild with open join; and a free place.</summary>
        private static void AddMember(long sender, string name, Guild own, string guildName, bool needInvite)
        {
            // needInvite is true for "accept", so only an invite counts. For "join", an invite or
            // a public guild with open join does.
            if (own != null) { Notice(sender, "guild_error_already_in_guild"); return; }
            if (!s_guilds.TryGetValue(guildName, out Guild g)) { Notice(sender, "guild_error_no_such_guild", guildName); return; }
            bool invited = g.Invited.Contains(name);
            if (!invited && (needInvite || !g.IsPublic || !g.OpenJoin))
            {
                if (needInvite) { Notice(sender, "guild_error_no_invite", g.Name); return; }
                Notice(sender, "guild_error_closed", g.Name);
                // A refused join to a public guild is passed to the leader and officers as a join
                // request.
                if (g.IsPublic) NoticeRanked(g, "guild_join_request", name);
                return;
            }
            int max = SkillTreeConfig.GuildMaxMembersValue;
            // The limit is read from config at each join. A guild over a lowered limit keeps its
            // members but takes no more.
            if (g.Members.Count >= max) { Notice(sender, "guild_error_full", max.ToString()); return; }
            // The invite is used up on joining.
            g.Invited.Remove(name);
            g.Members.Add(new Member { Name = name, Rank = GuildRank.Member });
            Notice(sender, "guild_joined", g.Name);
            NoticeGuild(g, "guild_member_joined", name);
            SendState(g);
        }

        private static void Invite(long sender, string name, Guild own, string targetName)
        {
            // Only an online player can be invited, since the invite goes to their peer.
            long peer = PeerOf(targetName);
            if (peer == 0L) { Notice(sender, "guild_error_player_offline", targetName); return; }
            if (GuildOf(targetName) != null) { Notice(sender, "guild_error_target_in_guild", targetName); return; }
            int max = SkillTreeConfig.GuildMaxMembersValue;
            if (own.Members.Count >= max) { Notice(sender, "guild_error_full", max.ToString()); return; }
            // The name is recorded as given. Capacity is checked now and again by AddMember when
            // the player accepts.
            own.Invited.Add(targetName);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, InviteRpc, own.Name, name);
            Notice(sender, "guild_invite_sent", targetName);
        }

        /// <summary>A member goes; a leaving leader hands over to the first officer, else the longest member; the last one ends the guild.</summary>
        private static void RemoveMember(Guild g, Member member)
        {
            // The leaver gets the empty state first, so their client drops the guild even when
            // they were the last member.
            g.Members.Remove(member);
            SendStateTo(member.Name, null);
            if (g.Members.Count == 0)
            {
                s_guilds.Remove(g.Name);
                return;
            }
            NoticeGuild(g, "guild_member_left", member.Name);
            if (member.Rank == GuildRank.Leader)
            {
                // With members [leader A, member B, officer C], A leaving makes C leader. With no
                // officer, B, the earliest remaining joiner, leads.
                Member heir = g.Members.Find(m => m.Rank == GuildRank.Officer) ?? g.Members[0];
                heir.Rank = GuildRank.Leader;
                NoticeGuild(g, "guild_leader_passed", heir.Name);
            }
            SendState(g);
        }

        private static void Dissolve(Guild g)
        {
            // Each online member gets the empty state and a disband notice. An offline member
            // learns on their next sync, which finds no guild.
            s_guilds.Remove(g.Name);
            foreach (Member m in g.Members)
            {
                SendStateTo(m.Name, null);
                long peer = PeerOf(m.Name);
                if (peer != 0L) Notice(peer, "guild_disbanded", g.Name);
            }
        }

        private static Guild GuildOf(string playerName)
        {
            // A linear search over every guild's members, matching names regardless of case.
            foreach (Guild g in s_guilds.Values)
                if (g.Find(playerName) != null) return g;
            return null;
        }

        private static string Serialize(Guild g)
        {
            // A null guild becomes "", which ApplyState reads as no guild.
            if (g == null) return "";
            // The leader comes first, then officers, then members, each in joining order.
            var members = new List<string>();
            foreach (GuildRank rank in new[] { GuildRank.Leader, GuildRank.Officer, GuildRank.Member })
                foreach (Member m in g.Members)
                    if (m.Rank == rank) members.Add(m.Name + ":" + m.Rank);
            // The result looks like "Aster|1|1|0|Hunters|A:Leader;C:Officer;B:Member". Ranks are
            // written by enum name and parsed back by name on the client.
            return string.Join("|", g.Name, g.Level.ToString(CultureInfo.InvariantCulture), g.IsPublic ? "1" : "0",
                g.OpenJoin ? "1" : "0", g.Description, string.Join(";", members));
        }

        private static void SendState(Guild g)
        {
            foreach (Member m in g.Members) SendStateTo(m.Name, g);
        }

        private static void SendStateTo(string playerName, Guild g)
        {
            long peer = PeerOf(playerName);
            // A player not in the world (peer 0) gets nothing now and catches up through sync on
            // spawn.
            if (peer != 0L) ZRoutedRpc.instance.InvokeRoutedRPC(peer, StateRpc, Serialize(g));
        }

        private static void Notice(long peer, string key, params string[] args)
        {
            // The arguments travel as one '|'-joined string, which RPC_Notice splits again.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, NoticeRpc, key, string.Join("|", args));
        }

        private static void NoticeGuild(Guild g, string key, params string[] args)
        {
            foreach (Member m in g.Members)
            {
                long peer = PeerOf(m.Name);
                if (peer != 0L) Notice(peer, key, args);
            }
        }

        /// <summary>To the online leader and officers.</summary>
        private static void NoticeRanked(Guild g, string key, params string[] args)
        {
            foreach (Member m in g.Members)
            {
                // Plain members are skipped by giving them peer 0.
                long peer = m.Rank == GuildRank.Member ? 0L : PeerOf(m.Name);
                if (peer != 0L) Notice(peer, key, args);
            }
        }

        /// <summary>The name of the player on a peer; the server's own peer is the local player.</summary>
        private static string NameOf(long peerId)
        {
            // The server's own UID is the host's local player, so its name comes from the local
            // Player instead of a peer.
            if (peerId == ZNet.GetUID())
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : null;
            ZNetPeer peer = ZNet.instance.GetPeer(peerId);
            return peer != null ? peer.m_playerName : null;
        }

        /// <summary>The peer of an online player by name; 0 when nobody of that name is in the world.</summary>
        private static long PeerOf(string playerName)
        {
            // Returns the first listed player with that name regardless of case. That character's
            // UserID is used as the routed RPC target.
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                if (string.Equals(info.m_name, playerName, StringComparison.OrdinalIgnoreCase))
                    return info.m_characterID.UserID;
            return 0L;
        }

        /// <summary>The server's own peer, or a peer whose host is on the server's admin list.</summary>
        private static bool IsAdmin(long sender)
        {
            // The server's own peer counts as admin, so the host can force-disband.
            if (sender == ZRoutedRpc.instance.GetServerPeerID()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null && ZNet.instance.IsAdmin(peer.m_rpc.GetSocket().GetHostName());
        }

        private static bool IsValidName(string name)
        {
            // "ab" is too short, "Iron-Wolves_2" passes, and a space fails.
            if (name.Length < MinNameLength || name.Length > MaxNameLength) return false;
            foreach (char c in name)
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') return false;
            return true;
        }

        // The wire separators '|' and ';' cannot be in a description.
        private static string Clean(string text, int max)
        {
            // Replacement comes before truncation, so the 120-character cap applies to the cleaned
            // text.
            text = text.Replace("|", "/").Replace(";", ",");
            return text.Length > max ? text.Substring(0, max) : text;
        }

        /// <summary>A new session: no guild known yet, the RPCs registered on its ZRoutedRpc.</summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class Patch_ZNet_Awake_RegisterGuildRpcs
        {
            private static void Postfix()
            {
                // Each new ZNet empties the server's guilds and resets the client's guild, so no
                // guild carries over to the next session.
                s_guilds.Clear();
                ApplyState("");
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                // s_registeredOn is set only after all six registrations succeed.
                if (rpc == null || rpc == s_registeredOn) return;
                try
                {
                    rpc.Register<string, string>(RequestRpc, RPC_Request);
                    rpc.Register<string>(StateRpc, RPC_State);
                    rpc.Register<string, string>(NoticeRpc, RPC_Notice);
                    rpc.Register<string, string>(InviteRpc, RPC_Invite);
                    rpc.Register<string, string>(ChatRpc, RPC_Chat);
                    rpc.Register<string>(ListRpc, RPC_List);
                    s_registeredOn = rpc;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Guild] RPC 등록 실패: {e.Message}");
                }
            }
        }

        /// <summary>The local player, once in the world, asks the server for its guild.</summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Patch_Player_OnSpawned_SyncGuild
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's spawn asks. The server answers with the state RPC, which
                // ApplyState skips when nothing changed.
                if (__instance == Player.m_localPlayer) Request("sync", "");
            }
        }
    }
}

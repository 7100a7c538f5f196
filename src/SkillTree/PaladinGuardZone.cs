using HarmonyLib;
using UnityEngine;
using JaldaRel.VFX;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// Paladin Judgment persistent defense zone. When the caster lands the
    /// impact, a zone is placed at the landing point. Every player standing
    /// inside it (the caster and players the caster may heal) takes
    /// GuardDamageReductionValue % less damage and is healed every second for
    /// the duration.
    ///
    /// Multiplayer: a routed RPC fans the zone out to every client; each client
    /// affects only its own local player. Damage reduction comes from a Harmony
    /// prefix on Character.RPC_Damage for the local player; healing is applied
    /// on a 1s local tick.
    /// </summary>
    public static class PaladinGuardZone
    {
        /// <summary>RPC fanned out to every client to start a zone.</summary>
        internal const string RpcName = "CST_PaladinGuardZone";
        /// <summary>
        /// Clients farther than this from the zone skip the visual, so Fx may be null, but they
        /// still track the zone and apply its effects.
        /// </summary>
        private const float ReceiveFxMaxDistance = 90f;
        private const float HealInterval = 1f;
        private const float InsideCheckInterval = 0.2f; // on-entry / on-exit detection rate

        // Zone model -----------------------------------------------------

        private class Zone
        {
            public long CasterUid;
            public Vector3 Pos;
            public float Radius;
            public float EndTime;
            public PaladinGuardZoneFx Fx;
        }

        // casterUid -> active zone.
        private static readonly System.Collections.Generic.Dictionary<long, Zone> zones = new System.Collections.Generic.Dictionary<long, Zone>();

        // Lifecycle ------------------------------------------------------

        // Created on first use; destroys itself once every zone has ended.
        private static Runner _runner;

        /// <summary>
        /// Begin a guard zone for the caster. Starts locally for an instant
        /// response (a new cast replaces the caster's existing zone), then fans
        /// out to the other clients via a routed RPC.
        /// </summary>
        public static void Begin(Player caster, Vector3 pos)
        {
            try
            {
                if (caster == null) return;
                long casterUid = OwnerOf(caster);
                // 0 means the player has no valid ZDO. Such a caster gets no zone, because nothing
                // could later match it by owner.
                if (casterUid == 0L) return;

                // First cast and overwrite both: (re)start locally now.
                StartLocal(casterUid, pos);

                // Target 0 sends to every peer, the sender included, which is why OnReceive drops
                // its own echo. The uid travels encoded as a Vector3 to fit the registered
                // signature.
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, 0, pos, EncodeUid(casterUid));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[PaladinGuardZone] begin failed: " + e.Message);
            }
        }

        /// <summary>
        /// Dereferences ZRoutedRpc.instance without a check, so this must run only once that
        /// instance exists.
        /// </summary>
        internal static void Register()
        {
            // Register<TC1, TC2, TC3>: int kind + Vector3 pos + Vector3-encoded uid.
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>(RpcName, OnReceive);
        }

        private static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            try
            {
                // Our own echo is ignored: the sender already started the zone locally.
                // kind is reserved (0 = start).
                if (sender == ZNet.GetUID() || kind != 0) return;
                StartLocal(DecodeUid(data), pos);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[PaladinGuardZone] receive failed: " + e.Message);
            }
        }

        private static void StartLocal(long casterUid, Vector3 pos)
        {
            // With no local player, the zone is dropped rather than queued, so a cast received
            // then is never shown on this client.
            if (Player.m_localPlayer == null) return;

            // Renew: replace the prior zone for this caster.
            if (zones.TryGetValue(casterUid, out var existing)) EndZone(existing);

            float radius = PaladinJudgment_Config.GuardRadiusValue;
            float duration = PaladinJudgment_Config.GuardDurationValue;

            // EndTime uses this client's clock at receipt, so on each client the zone expires
            // relative to when that client got it.
            var zone = new Zone { CasterUid = casterUid, Pos = pos, Radius = radius, EndTime = Time.time + duration };

            if ((Player.m_localPlayer.transform.position - pos).sqrMagnitude <= ReceiveFxMaxDistance * ReceiveFxMaxDistance)
                zone.Fx = PaladinGuardZoneFx.Spawn(pos, radius, duration);

            // One zone per caster at most; overlapping casters each keep their own.
            zones[casterUid] = zone;
            EnsureRunner();
        }

        private static void EndZone(Zone z)
        {
            if (z == null) return;
            if (z.Fx != null) z.Fx.End();
            z.Fx = null;
            // This mutates the dictionary, so callers iterating zones must iterate a copy.
            zones.Remove(z.CasterUid);
        }

        /// <summary>
        /// Ends the zone cast by this player, if any.
        /// </summary>
        public static void Cleanup(Player player)
        {
            if (player == null) return;
            long casterUid = OwnerOf(player);
            if (casterUid != 0L && zones.TryGetValue(casterUid, out var z)) EndZone(z);
        }

        // Per-player effect ----------------------------------------------

        private static bool IsBeneficiary(Zone z, Player me)
        {
            if (me == null) return false;
            if (OwnerOf(me) == z.CasterUid) return true; // caster

            // Players the caster is allowed to heal.
            var caster = FindPlayerByOwner(z.CasterUid);
            return caster != null && SkillEffect.IsHealAllowed(caster, me);
        }

        private static bool InsideZone(Zone z, Player me)
        {
            // Horizontal-only test.
            Vector3 d = me.transform.position - z.Pos;
            // Height is ignored: with radius 5, an offset of (3, 10, 4) gives 9 + 16 = 25 and
            // counts as inside.
            d.y = 0f;
            return d.sqrMagnitude <= z.Radius * z.Radius;
        }

        /// <summary>
        /// Fraction of damage removed for this client's player (0 = none).
        /// Called by the victim-side Harmony prefix.
        /// </summary>
        internal static float GetLocalReduction()
        {
            if (zones.Count == 0) return 0f;
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead()) return 0f;
            foreach (var z in zones.Values)
            {
                // Runner expires zones only once per frame, so the time is checked here too.
                if (Time.time >= z.EndTime) continue;
                if (!InsideZone(z, me) || !IsBeneficiary(z, me)) continue;
                // Overlapping zones do not stack; the first match wins. A value of 30 gives 0.3.
                return PaladinJudgment_Config.GuardDamageReductionValue / 100f;
            }
            return 0f;
        }

        private static void EnsureRunner()
        {
            if (_runner != null) return;
            var go = new GameObject("CST_PaladinGuardZoneRunner");
            // Kept across scene loads so active zones keep ticking.
            Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }

        private class Runner : MonoBehaviour
        {
            private bool _inside;
            private float _nextHeal;
            private float _nextCheck;

            private void Update()
            {
                var me = Player.m_localPlayer;
                if (me == null)
                {
                    // Iterates a copy because EndZone removes entries.
                    foreach (var z in new System.Collections.Generic.List<Zone>(zones.Values)) EndZone(z); // can't track entry without a player; drop cleanly
                    _inside = false; return;
                }

                // Expire elapsed zones every frame.
                foreach (var z in new System.Collections.Generic.List<Zone>(zones.Values))
                    if (Time.time >= z.EndTime) EndZone(z);

                // Entry/exit and heal checks are throttled.
                if (Time.time < _nextCheck) return;
                _nextCheck = Time.time + InsideCheckInterval;

                Zone inZone = null;
                if (!me.IsDead())
                {
                    foreach (var z in zones.Values)
                        if (InsideZone(z, me) && IsBeneficiary(z, me)) { inZone = z; break; }
                }
                bool nowInside = inZone != null;

                if (nowInside && !_inside)
                {
                    // The first heal comes one interval after entry, and leaving and re-entering
                    // restarts that wait.
                    _nextHeal = Time.time + HealInterval;
                    // Effect lasts the remaining time, at least 1 s, plus 1 s. With 4.3 s left it
                    // runs 5.3 s.
                    PaladinHealFx.StartTarget(me, Mathf.Max(1f, inZone.EndTime - Time.time) + 1f);
                }
                else if (!nowInside && _inside)
                {
                    PaladinHealFx.Stop(me);
                }
                _inside = nowInside;

                // Heal while inside.
                if (nowInside && Time.time >= _nextHeal)
                {
                    _nextHeal = Time.time + HealInterval;
                    // Percent of max health per tick. A max of 200 at 5 gives 10 per second.
                    float heal = me.GetMaxHealth() * PaladinJudgment_Config.GuardHealPercentPerSecValue / 100f;
                    if (heal > 0f && me.GetHealth() < me.GetMaxHealth()) me.Heal(heal, true);
                }

                // Reached only after the throttle gate, so the runner can linger up to one check
                // interval after the last zone ends.
                if (zones.Count == 0 && !_inside)
                {
                    // Cleared so the next zone's EnsureRunner builds a fresh runner.
                    _runner = null;
                    Destroy(gameObject);
                }
            }
        }

        // Victim-side damage reduction -----------------------------------

        // Damage reduction is applied at the RPC_Damage layer, on the victim's
        // own client, for the local player only.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class PaladinGuardZoneDamagePatch
        {
            /// <summary>
            /// Low priority runs this after default-priority prefixes, so it scales damage they
            /// have already changed.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    // Each client reduces damage only for its own player; other clients do the
                    // same for theirs.
                    if (__instance == null || __instance != Player.m_localPlayer) return;
                    if (hit == null) return;

                    float r = GetLocalReduction();
                    // Scales every damage type. A reduction of 0.3 multiplies damage by 0.7.
                    if (r > 0f) hit.m_damage.Modify(1f - r);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError("[PaladinGuardZone] RPC_Damage prefix error: " + e.Message);
                }
            }
        }

        // Helpers ---------------------------------------------------------

        // Owner-uid <-> Vector3 codec.
        private static Vector3 EncodeUid(long uid)
        {
            // Each part stays below 2^22, which a float holds exactly. Uid 5,000,000 becomes
            // x=805,696, y=1, z=0, and decodes back as 805,696 + 4,194,304.
            ulong u = (ulong)uid; // 22+22+20 bit split of the 64-bit uid
            return new Vector3((float)(u & 0x3FFFFFUL), (float)((u >> 22) & 0x3FFFFFUL), (float)(u >> 44));
        }
        private static long DecodeUid(Vector3 v) { return (long)(((ulong)v.x) | (((ulong)v.y) << 22) | (((ulong)v.z) << 44)); }

        private static long OwnerOf(Player p)
        {
            var nv = p.GetComponent<ZNetView>();
            ZDO zdo = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
            // Returns 0 when the player has no valid ZNetView or ZDO.
            return zdo != null ? zdo.GetOwner() : 0L;
        }

        private static Player FindPlayerByOwner(long ownerUid)
        {
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && OwnerOf(p) == ownerUid) return p;
            return null;
        }
    }
}

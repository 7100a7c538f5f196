/*
 * Keeps a timed return point for a player as a pipe-separated record: position, world key and UTC
 * expiry ticks. The record lives in the player's custom data, backed by an in-memory mirror, and
 * the expiry ticks are also copied into the player's ZDO. Grant writes all of these and applies a
 * status effect that lasts the configured time. Every read goes through TryGetReturnPoint, which
 * deletes the whole record if it is malformed, belongs to another world or has expired. A postfix
 * on local-player spawn calls RestoreSe to put the ZDO value and the status effect back. Another
 * postfix records when the local player last took more than 0.1 damage.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using JaldaRel.Gui;
using JaldaRel.Localization;
using JaldaRel.VFX;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 귀환 지점의 좌표/월드/만료시각을 플레이어 CustomData에 기록.
    /// 재접속해도 남으며, 만료되거나 다른 월드이거나 제거되면 삭제됨.
    /// </summary>
    internal static class ReturnBuff
    {
        internal const string DataKey = "CST_ReturnPortal";
        /// <summary>
        /// ZDO key that holds the expiry ticks; DeleteData writes 0 here to clear it.
        /// </summary>
        internal static readonly int GateZdoHash = StringExtension.GetStableHashCode("CST_ReturnGateUntil");
        private static readonly int SeHash = StringExtension.GetStableHashCode("CaptainReturnPortal");
        private const string SeName = "CaptainReturnPortal";

        // CustomData 유실(스폰 등) 대비 메모리 미러 — 실제 만료시각은 항상 CustomData
        private static string _mirror;
        /// <summary>
        /// ReadRaw only uses the mirror when this owner name matches the player's name, so one
        /// player's record is never restored onto another.
        /// </summary>
        private static string _mirrorOwner;

        /// <summary>유효(기간 내 + 같은 월드)한 귀환 지점이 기록돼 있는지. 만료/타 월드면 데이터 삭제.</summary>
        internal static bool IsActive(Player player)
        {
            // This check can delete data: an invalid or expired record is wiped as a side effect.
            return TryGetReturnPoint(player, out _, out _);
        }

        internal static bool TryGetReturnPoint(Player player, out Vector3 point, out TimeSpan remaining)
        {
            point = Vector3.zero;
            remaining = TimeSpan.Zero;
            if (player == null) return false;
            string raw = ReadRaw(player);
            if (string.IsNullOrEmpty(raw)) return false;

            // Any one failure clears the record, for example an unparsable field, a world key that
            // differs from the current one, or an expiry at or before now.
            if (!TryParse(raw, out point, out string world, out long expiryTicks)
                || world != CurrentWorldKey()
                || expiryTicks <= DateTime.UtcNow.Ticks)
            {
                DeleteData(player);
                point = Vector3.zero;
                return false;
            }
            // Measured from the same clock as the expiry check, so the remaining time is positive
            // whenever the method returns true.
            remaining = new TimeSpan(expiryTicks - DateTime.UtcNow.Ticks);
            return true;
        }

        internal static bool TryGetReturnPoint(Player player, out Vector3 point)
        {
            return TryGetReturnPoint(player, out point, out _);
        }

        /// <summary>좌표·월드·만료를 CustomData에 기록 + 상태효과 적용.</summary>
        internal static void Grant(Player player, Vector3 returnPoint)
        {
            if (player == null) return;
            double seconds = SkillTreeConfig.ReturnBuffSecondsValue;
            // Expiry is absolute UTC ticks (1 tick = 100 ns), so 300 seconds adds 3,000,000,000
            // ticks to now. Because it is a fixed time, the buff keeps running out while the
            // player is logged off.
            long expiryTicks = DateTime.UtcNow.AddSeconds(seconds).Ticks;
            // The "R" format and invariant culture let TryParse read back the exact floats with
            // '.' as the decimal point. The world key has no '|', so the record always splits into
            // five fields.
            string data = string.Format(CultureInfo.InvariantCulture, "{0:R}|{1:R}|{2:R}|{3}|{4}",
                returnPoint.x, returnPoint.y, returnPoint.z, CurrentWorldKey(), expiryTicks);
            player.m_customData[DataKey] = data;
            _mirror = data;
            _mirrorOwner = player.GetPlayerName();
            ApplySe(player, (float)seconds);
            WriteGate(player, expiryTicks);
            ReturnGateDisplay.EnsureStarted();
            ActiveSkillHUD.Instance?.RefreshSlots();
        }

        /// <summary>유효한 귀환 데이터의 만료시각 ticks (없거나 만료/타 월드면 0).</summary>
        internal static long GetValidExpiryTicks(Player player)
        {
            // Validating first means a stale record is deleted before the stored expiry is read
            // back and returned.
            if (!TryGetReturnPoint(player, out _, out TimeSpan remaining)) return 0L;
            string raw = ReadRaw(player);
            return TryParse(raw, out _, out _, out long ticks) ? ticks : 0L;
        }

        /// <summary>
        /// 귀환문 만료시각을 소유 중인 플레이어 ZDO에 기록 (값이 바뀔 때만).
        /// </summary>
        internal static void WriteGate(Player player, long ticks)
        {
            try
            {
                if (player == null) return;
                ZNetView nv = player.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                ZDO z = nv.GetZDO();
                // Writes only when the stored value differs, so repeated calls with the same ticks
                // leave the ZDO untouched.
                if (z.GetLong(GateZdoHash, 0L) != ticks) z.Set(GateZdoHash, ticks);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[귀환문] ZDO 기록 실패: " + ex.Message); }
        }

        /// <summary>수동 파기. CustomData + 상태효과 둘 다 밀어버림.</summary>
        internal static void Remove(Player player)
        {
            if (player != null) player.GetSEMan()?.RemoveStatusEffect(SeHash, true);
            DeleteData(player);
            ActiveSkillHUD.Instance?.RefreshSlots();
        }

        // ── [귀환] 스폰 시 CustomData에 기록된 만료 시각을 기준으로 재무장.
        internal static void RestoreSe(Player player)
        {
            if (player == null) return;
            if (!TryGetReturnPoint(player, out _, out TimeSpan remaining)) return;
            // Now plus remaining equals the stored expiry, so this resyncs the ZDO after a spawn.
            WriteGate(player, DateTime.UtcNow.Ticks + remaining.Ticks);
            ReturnGateDisplay.EnsureStarted();
            SEMan se = player.GetSEMan();
            // If the effect is already present it is left alone, so its running timer is not
            // reset.
            if (se == null || se.HaveStatusEffect(SeHash)) return;
            ApplySe(player, (float)remaining.TotalSeconds);
        }

        private static void ApplySe(Player player, float ttl)
        {
            SEMan se = player.GetSEMan();
            if (se == null) return;
            // The old instance is removed first so that only one return effect exists, carrying
            // the new duration.
            se.RemoveStatusEffect(SeHash, true);
            SE_Stats t = ScriptableObject.CreateInstance<SE_Stats>();
            t.name = SeName;
            t.m_name = L.Get("se_return_portal");
            t.m_tooltip = L.Get("se_return_portal_tooltip");
            // Clamped to at least one second: 0.4 seconds remaining gives a 1-second effect.
            t.m_ttl = Mathf.Max(1f, ttl);
            t.m_icon = GetIcon();
            se.AddStatusEffect(t, true);
        }

        /// <summary>CustomData에서 읽고, 없으면 같은 플레이어의 메모리 미러로 복원.</summary>
        private static string ReadRaw(Player player)
        {
            // If custom data has lost the entry, the mirror is written back into it so later reads
            // find it there again.
            if (player.m_customData.TryGetValue(DataKey, out string raw) && !string.IsNullOrEmpty(raw))
                return raw;
            if (!string.IsNullOrEmpty(_mirror) && _mirrorOwner == player.GetPlayerName())
            {
                player.m_customData[DataKey] = _mirror;
                return _mirror;
            }
            return null;
        }

        private static void DeleteData(Player player)
        {
            // Clears all three stores (custom data, ZDO gate and mirror) so none of them can
            // revive the record.
            player?.m_customData.Remove(DataKey);
            WriteGate(player, 0L);
            _mirror = null;
            _mirrorOwner = null;
        }

        private static string CurrentWorldKey()
        {
            World w = ZNet.World;
            // Gives "name:uid", or "" when no world is loaded. '|' becomes '_' so the key cannot
            // break the record format.
            return w == null ? "" : string.Format("{0}:{1}", w.m_name, w.m_uid).Replace('|', '_');
        }

        private static bool TryParse(string raw, out Vector3 point, out string world, out long expiryTicks)
        {
            point = Vector3.zero;
            world = null;
            expiryTicks = 0L;
            string[] parts = raw.Split('|');
            // Exactly five fields are required. The world field is taken as-is; only the
            // coordinates and expiry are parsed as numbers.
            if (parts.Length != 5) return false;
            if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                || !long.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out expiryTicks))
                return false;
            point = new Vector3(x, y, z);
            world = parts[3];
            return true;
        }

        internal static Sprite GetCoreIcon() => GetIcon();

        private static Sprite _icon;
        private const string IconResourceName = "JaldaRel.asset.Resources.returnicon.png";
        private static bool _iconWarned;

        /// <summary>귀환 아이콘 — assembly에 포함된 returnicon.png. 로드 실패 시에만 Surtling Core로 폴백.</summary>
        private static Sprite GetIcon()
        {
            // The embedded sprite is looked up on every call. Only the fallback is cached in
            // _icon, and the load-failure warning is logged once.
            Sprite emb = ActiveSkillHUD.GetEmbeddedHudSprite(IconResourceName);
            if (emb != null) return emb;

            if (!_iconWarned)
            {
                _iconWarned = true;
                Plugin.Log.LogWarning("[귀환아이콘] returnicon.png load failed - using Surtling Core icon");
            }

            if (_icon != null) return _icon;
            // Returns null without caching while ObjectDB is unavailable, so a later call tries
            // the lookup again.
            if (ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab("SurtlingCore");
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop != null ? drop.m_itemData?.m_shared?.m_icons : null;
            if (icons != null && icons.Length > 0) _icon = icons[0];
            return _icon;
        }
    }

    /// <summary>로컬 플레이어 스폰 시 SE 복원.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class ReturnBuffRestore
    {
        static void Postfix(Player __instance)
        {
            // Runs only for the local player; other players' spawns are ignored.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            // Started on every local spawn, whether or not a return record exists.
            ReturnGateDisplay.EnsureStarted();
            try { ReturnBuff.RestoreSe(__instance); }
            catch (Exception ex) { Plugin.Log.LogWarning("[귀환] 버프 복원 실패: " + ex.Message); }
        }
    }

    /// <summary>피격 시 귀환 시전이 취소되도록 마지막 피격 시각을 기록.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class ReturnDamageInterrupt
    {
        private const float MinDamage = 0.1f;
        /// <summary>
        /// Starts at -999 so no recent hit is seen before the player takes real damage.
        /// </summary>
        internal static float LastDamageTime = -999f;
        static void Postfix(Character __instance, HitData hit)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            // Hits totalling 0.1 damage or less do not update the timestamp.
            if (hit == null || hit.GetTotalDamage() <= MinDamage) return;
            LastDamageTime = Time.time;
        }
    }
}

using System.Collections.Generic;
using JaldaRel.Localization;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// Shared skill helpers: the texts a skill shows, learned-skill and PvP queries, and the
    /// per-player state of the dodge rules.
    /// </summary>
    public static class SkillEffect
    {
        public enum SkillEffectTextType
        {
            Standard,
            XLarge,
            Passive
        }

        /// <summary>Time.time of each player's last counter-attack dodge (defense_Step6_attack).</summary>
        public static Dictionary<Player, float> nerveLastEvasionTime = new Dictionary<Player, float>();

        /// <summary>Each player's custom dodge chance (0..1), refreshed by UpdateDefenseDodgeRate.</summary>
        internal static readonly Dictionary<Player, float> defenseDodgeRate = new Dictionary<Player, float>();

        /// <summary>Chained dagger hits of each player; a hit more than KnifeChainWindow after the last one starts a new chain.</summary>
        public static Dictionary<Player, int> consecutiveHits = new Dictionary<Player, int>();

        private static readonly Dictionary<Player, float> lastKnifeHitTime = new Dictionary<Player, float>();

        /// <summary>The hit-chain bonus (percent) that the player's next dagger hit carries.</summary>
        internal static readonly Dictionary<Player, float> knifeChainBonus = new Dictionary<Player, float>();

        /// <summary>Time.time until which the player evades the next dodgeable hit (knife step 5).</summary>
        internal static readonly Dictionary<Player, float> knifeEvasionUntil = new Dictionary<Player, float>();

        /// <summary>Damage bonus (percent) of each player's combo spear throw.</summary>
        public static Dictionary<Player, float> spearComboDamageBonus = new Dictionary<Player, float>();

        internal const float KnifeChainWindow = 3f;
        internal const float BackstabMultiplier = 1.5f;
        internal const float KnifeChainBonusPerHit = 10f;
        internal const float KnifeChainBonusMax = 30f;
        internal const float KnifeEvasionChance = 0.25f;
        internal const float KnifeEvasionSeconds = 2f;

        // The buffs of the arrow-rain and explosive-quiver casts, which this version does not
        // contain: their effects are here, nothing turns them on.
        internal static float arrowRainDungeonBuffUntil;
        internal static float arrowRainDungeonBuffBonus;
        internal static float explosiveQuiverUntil;
        internal const float QuiverBlastRadius = 4f;
        internal const float QuiverBlastDamageRatio = 0.5f;

        /// <summary>Set by the quiver's burst prefix for the local player's shot; its first bow projectile is tagged.</summary>
        public static bool ExplosiveQuiverBurstOpen;
        public static bool ExplosiveQuiverBurstTagged;

        /// <summary>Floating text over the player's head, seen by the local client.</summary>
        public static void DrawFloatingText(Player p, string text, Color color = default)
        {
            if (p == null || string.IsNullOrEmpty(text) || DamageText.instance == null) return;
            DamageText.instance.ShowText(DamageText.TextType.Normal, p.GetHeadPoint() + Vector3.up * 0.3f, text, p == Player.m_localPlayer);
        }

        /// <summary>
        /// A skill's message to its own player: centre of the screen for Standard and XLarge, the
        /// corner for Passive. Other players' skills show nothing here.
        /// </summary>
        public static void ShowSkillEffectText(Player p, string text, Color color, SkillEffectTextType type)
        {
            if (p == null || p != Player.m_localPlayer || string.IsNullOrEmpty(text) || MessageHud.instance == null) return;
            string shown = type == SkillEffectTextType.XLarge ? "<size=40>" + text + "</size>" : text;
            MessageHud.MessageType where = type == SkillEffectTextType.Passive ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center;
            MessageHud.instance.ShowMessage(where, shown);
        }

        /// <summary>True when the local player learned the node.</summary>
        public static bool HasSkill(string skillId)
        {
            return (SkillTreeManager.Instance?.GetSkillLevel(skillId) ?? 0) > 0;
        }

        /// <summary>Two different players who both have PvP on.</summary>
        public static bool IsPvPCombat(Character a, Character b)
        {
            if (a == null || b == null || a == b || !a.IsPlayer() || !b.IsPlayer()) return false;
            return a.IsPVPEnabled() && b.IsPVPEnabled();
        }

        /// <summary>A caster may heal a living player that is not an opponent in PvP.</summary>
        public static bool IsHealAllowed(Player caster, Player target)
        {
            if (caster == null || target == null || target.IsDead()) return false;
            return caster == target || !IsPvPCombat(caster, target);
        }

        /// <summary>Refreshes the player's dodge chance from the dodge nodes and the counter-attack cooldown.</summary>
        public static void UpdateDefenseDodgeRate(Player p)
        {
            if (p == null) return;
            defenseDodgeRate[p] = NerveEnhancementSystem.ComputeDodgeChance(p);
        }

        public static bool IsUsingDagger(Player p) => WeaponHelper.IsUsingDagger(p);

        /// <summary>The mace spin (MaceSkills) is the whirlwind: it lasts while the attack it started runs.</summary>
        public static bool IsWhirlwindActive(Player p)
        {
            return p != null && p.InAttack() && MaceSkills.s_lastSpinTime.TryGetValue(p, out float t) && Time.time - t < 2f;
        }

        /// <summary>
        /// Before a dagger hit lands: from behind the target it deals BackstabMultiplier times the
        /// damage (knife_step1_backstab), and it carries the bonus the hit chain has built up.
        /// </summary>
        public static void CheckKnifeExpertBackstab(Player p, Character target, HitData hit)
        {
            float multiplier = 1f;
            if (p == Player.m_localPlayer && HasSkill("knife_step1_backstab"))
            {
                Vector3 toTarget = target.transform.position - p.transform.position;
                toTarget.y = 0f;
                if (toTarget.sqrMagnitude > 0.0001f && Vector3.Dot(target.transform.forward, toTarget.normalized) > 0.5f)
                {
                    multiplier *= BackstabMultiplier;
                    DrawFloatingText(p, L.Get("knife_backstab"), Color.red);
                }
            }
            // The chain's bonus holds only while the chain does.
            if (knifeChainBonus.TryGetValue(p, out float bonus) && bonus > 0f
                && lastKnifeHitTime.TryGetValue(p, out float last) && Time.time - last <= KnifeChainWindow)
                multiplier *= 1f + bonus / 100f;
            if (multiplier > 1f) hit.m_damage.Modify(multiplier);
        }

        /// <summary>Counts the dagger hit into the player's chain.</summary>
        public static void UpdateConsecutiveHits(Player p)
        {
            bool chained = lastKnifeHitTime.TryGetValue(p, out float last) && Time.time - last <= KnifeChainWindow;
            consecutiveHits.TryGetValue(p, out int count);
            consecutiveHits[p] = chained ? count + 1 : 1;
            lastKnifeHitTime[p] = Time.time;
        }

        /// <summary>
        /// With knife_step3_combo, each chained hit after the first adds KnifeChainBonusPerHit
        /// percent to the next hit, up to KnifeChainBonusMax; a broken chain carries none.
        /// </summary>
        public static void CheckKnifeCombatDamage(Player p, HitData hit)
        {
            consecutiveHits.TryGetValue(p, out int count);
            if (p != Player.m_localPlayer || !HasSkill("knife_step3_combo") || count < 2)
            {
                knifeChainBonus.Remove(p);
                return;
            }
            float bonus = Mathf.Min((count - 1) * KnifeChainBonusPerHit, KnifeChainBonusMax);
            knifeChainBonus[p] = bonus;
            DrawFloatingText(p, L.Get("knife_chain", count, bonus), Color.yellow);
        }

        /// <summary>With knife_step5_evasion, a chained hit may make the player evade the next hit for KnifeEvasionSeconds.</summary>
        public static void CheckStep5AttackEvasion(Player p)
        {
            if (p != Player.m_localPlayer || !HasSkill("knife_step5_evasion")) return;
            if (Random.Range(0f, 1f) >= KnifeEvasionChance) return;
            knifeEvasionUntil[p] = Time.time + KnifeEvasionSeconds;
            DrawFloatingText(p, L.Get("knife_evasion_ready"), Color.cyan);
        }

        /// <summary>Percent bonus of the arrow-rain dungeon buff on the player's hits; 0 when it is off.</summary>
        public static float GetArrowRainDungeonBuffDamageBonus(Player p)
        {
            return p != null && p == Player.m_localPlayer && Time.time < arrowRainDungeonBuffUntil ? arrowRainDungeonBuffBonus : 0f;
        }

        public static bool IsExplosiveQuiverActive()
        {
            return Time.time < explosiveQuiverUntil;
        }

        /// <summary>
        /// A tagged arrow bursts where it hit: every monster (or PvP opponent) within
        /// QuiverBlastRadius takes fire damage of QuiverBlastDamageRatio of the arrow's bow and
        /// ammo damage.
        /// </summary>
        public static void ExplodeQuiverArrow(Player p, ExplosiveQuiverArrowTag tag, Vector3 hitPoint, Collider collider)
        {
            float baseDamage = (tag.Weapon?.GetDamage().GetTotalDamage() ?? 0f) + (tag.Ammo?.GetDamage().GetTotalDamage() ?? 0f);
            float damage = Mathf.Max(1f, baseDamage * QuiverBlastDamageRatio);
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c == null || c == p || c.IsDead()) continue;
                if (Vector3.Distance(c.transform.position, hitPoint) > QuiverBlastRadius) continue;
                if (c.IsPlayer() ? !IsPvPCombat(c, p) : c.IsTamed()) continue;
                HitData hit = new HitData();
                hit.m_damage.m_fire = damage;
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = (c.transform.position - hitPoint).normalized;
                hit.m_skill = Skills.SkillType.Bows;
                hit.SetAttacker(p);
                c.Damage(hit);
            }
            if (JaldaRel.VFX.ExplosiveArrowVFX.PlayBlast(hitPoint, QuiverBlastRadius)) CreateQuiverBlastLight(hitPoint);
            else JaldaRel.VFX.VFXManager.PlayVFXMultiplayer("vfx_blobLava_explosion", "sfx_blobLava_explosion", hitPoint, Quaternion.identity, 3f, 1f);
        }

        /// <summary>A short orange flash at a quiver blast.</summary>
        public static void CreateQuiverBlastLight(Vector3 pos)
        {
            GameObject go = new GameObject("CST_QuiverBlastLight");
            go.transform.position = pos + Vector3.up;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.55f, 0.2f);
            light.range = QuiverBlastRadius * 2f;
            light.intensity = 3f;
            Object.Destroy(go, 0.4f);
        }

        /// <summary>The hit effect of a multi-shot arrow on a living target.</summary>
        public static void PlayArcherMultiShotHitEffect(Vector3 point, Character target)
        {
            if (target == null || target.IsDead()) return;
            JaldaRel.VFX.VFXManager.PlayVFXMultiplayer("vfx_arrowhit", "sfx_arrow_hit", point, Quaternion.identity, 2f, 1f);
        }

        // The fan cast seen on another client: an arc of FanOrbCount orbs before the caster.
        internal const int FanOrbCount = 4;
        internal const float FanRadius = 3f;
        internal const float FanLifetime = 6f;
        private static readonly Vector3 FanCenter = new Vector3(0f, 1.6f, 1.5f);
        private static readonly Dictionary<long, List<GameObject>> fanOrbs = new Dictionary<long, List<GameObject>>();

        /// <summary>Another player begins a fan cast: its arc forms before them.</summary>
        public static void OnReceiveFanCastSummon(long sender, long casterId)
        {
            Player caster = FanCaster(sender, casterId);
            if (caster == null) return;
            ClearFanOrbs(casterId);
            JaldaRel.VFX.StaffFanCastVFX.SpawnArc(caster, FanCenter, FanRadius, FanLifetime, 0);
            JaldaRel.VFX.StaffFanCastVFX.PlaySummon(caster.transform.TransformPoint(FanCenter), 0);
        }

        /// <summary>One orb of another player's fan appears, index 0 at the left end of the arc.</summary>
        public static void OnReceiveFanCastSummon2(long sender, long casterId, int index)
        {
            Player caster = FanCaster(sender, casterId);
            if (caster == null || index < 0 || index >= FanOrbCount) return;
            float angle = Mathf.Lerp(-60f, 60f, index / (float)(FanOrbCount - 1));
            Vector3 local = FanCenter + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * FanRadius;
            GameObject orb = JaldaRel.VFX.StaffFanCastVFX.SpawnOrb(caster.transform.TransformPoint(local), 0);
            if (orb != null)
            {
                if (!fanOrbs.TryGetValue(casterId, out List<GameObject> orbs)) fanOrbs[casterId] = orbs = new List<GameObject>();
                orbs.Add(orb);
                Object.Destroy(orb, FanLifetime);
            }
            JaldaRel.VFX.StaffFanCastVFX.PulseArc(caster);
        }

        /// <summary>Another player's fan cast stops: its arc and orbs go.</summary>
        public static void OnReceiveFanCastCancel(long sender, long casterId)
        {
            Player caster = FanCaster(sender, casterId);
            ClearFanOrbs(casterId);
            if (caster != null) JaldaRel.VFX.StaffFanCastVFX.StopArc(caster);
        }

        // The caster of a fan cast that another peer sent; the local player's own echo is skipped.
        private static Player FanCaster(long sender, long casterId)
        {
            if (sender == ZNet.GetUID()) return null;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetOwner() == casterId) return p;
            return null;
        }

        private static void ClearFanOrbs(long casterId)
        {
            if (!fanOrbs.TryGetValue(casterId, out List<GameObject> orbs)) return;
            foreach (GameObject orb in orbs)
                if (orb != null) Object.Destroy(orb);
            fanOrbs.Remove(casterId);
        }

        /// <summary>Staff heal (staff_Step6_heal) levels 1..7: the percent of max health healed.</summary>
        public static float GetStaffHealPercentForLevel(int lv) => 10f + 5f * (Mathf.Clamp(lv, 1, 7) - 1);

        /// <summary>Staff heal cooldown in seconds by level.</summary>
        public static float GetStaffHealCooldownForLevel(int lv) => 60f - 5f * (Mathf.Clamp(lv, 1, 7) - 1);

        /// <summary>The lightning strike that goes with the staff heal, in percent of the staff's damage, by level.</summary>
        public static float GetLightningDamagePercent(int lv) => 50f + 10f * (Mathf.Clamp(lv, 1, 7) - 1);
    }
}

// Replacement for EpicMMOSystem's MonsterDeath_Path: a monster's death is announced to every client with the
// routed RPC "EpicMMOSystem DeadMonster"; each client near it takes the experience and, when the Groups API
// says a group is loaded, sends a share to each group member with "EpicMMOSystem AddGroupExp".
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicMMOSystem
{
    public static class MonsterDeath_Path
    {
        internal const string DeadMonsterRpc = "EpicMMOSystem DeadMonster";
        internal const string GroupExpRpc = "EpicMMOSystem AddGroupExp";
        private const float ExpRange = 50f;
        private const float GroupFactor = 0.7f;

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Patch
        {
            private static void Postfix()
            {
                ZRoutedRpc.instance.Register<ZPackage>(DeadMonsterRpc, RPC_DeadMonster);
                ZRoutedRpc.instance.Register<int>(GroupExpRpc, (sender, exp) => LevelSystem.AddExp(exp));
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_Patch
        {
            // The monster's max health is its experience.
            private static void Prefix(Character __instance)
            {
                if (__instance.IsPlayer() || ZRoutedRpc.instance == null) return;
                var pkg = new ZPackage();
                pkg.Write(Mathf.RoundToInt(__instance.GetMaxHealth()));
                pkg.Write(__instance.transform.position);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, DeadMonsterRpc, pkg);
            }
        }

        public static void RPC_DeadMonster(long sender, ZPackage pkg)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;
            int exp = pkg.ReadInt();
            Vector3 position = pkg.ReadVector3();
            if (Vector3.Distance(position, local.transform.position) > ExpRange) return;

            if (Groups.API.IsLoaded())
            {
                int share = Mathf.RoundToInt(exp * GroupFactor);
                List<Groups.PlayerReference> group = Groups.API.GroupPlayers();
                foreach (Groups.PlayerReference member in group)
                {
                    if (member.peerId == ZNet.GetUID()) continue;
                    ZRoutedRpc.instance.InvokeRoutedRPC(member.peerId, GroupExpRpc, share);
                }
                EpicMMOSystem.Log($"[EpicMMO] kill: group of {group.Count}, {share} exp each");
            }
            LevelSystem.AddExp(exp);
        }
    }
}

using System.Collections.Generic;

namespace JaldaRel.MMO_System
{
    public static class CaptainPartyExp
    {
        /// <summary>The peer ids of the party members other than the leader who are in the world now.</summary>
        public static List<long> GetOnlinePartyMemberPeerIds(Player leader)
        {
            var ids = new List<long>();
            if (leader == null || !PartyManager.IsInParty || ZNet.instance == null) return ids;
            long leaderId = leader.GetOwner();
            foreach (long id in PartyManager.MemberIds)
            {
                if (id != leaderId && (id == PartyManager.SelfId || ZNet.instance.GetPeer(id) != null)) ids.Add(id);
            }
            return ids;
        }
    }
}

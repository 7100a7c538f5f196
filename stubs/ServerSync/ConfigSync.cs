// Replacement for ServerSync's ConfigSync: before it sends a config package to a peer, it waits for the peer's
// outgoing queue to drain, and gives the peer up when that takes longer than its hard-coded 30 seconds (the
// wait ServerSyncTimeoutPatch replaces with a config value).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ServerSync
{
    public class ConfigSync
    {
        private const int QueueLimit = 20000;

        public readonly string Name;

        // Bytes still queued for each peer, and the peers given up for a send that timed out.
        public readonly Dictionary<long, int> SendQueue = new Dictionary<long, int>();
        public readonly List<long> TimedOut = new List<long>();

        public ConfigSync(string name)
        {
            Name = name;
        }

        // Run as a coroutine: sends the package once the peer's queue is short enough.
        public IEnumerator sendZPackage(ZNetPeer peer, byte[] package)
        {
            IEnumerator waitForQueue()
            {
                float timeout = Time.time + 30f;
                while (SendQueue.TryGetValue(peer.m_uid, out int queued) && queued > QueueLimit)
                {
                    if (Time.time > timeout)
                    {
                        System.Console.WriteLine($"[Info   : Unity Log] Disconnecting {peer.m_uid} after 30 seconds config sending timeout");
                        TimedOut.Add(peer.m_uid);
                        yield break;
                    }
                    yield return null;
                }
            }

            yield return waitForQueue();
            if (TimedOut.Contains(peer.m_uid)) yield break;
            SendQueue[peer.m_uid] = (SendQueue.TryGetValue(peer.m_uid, out int before) ? before : 0) + package.Length;
        }
    }
}

/*
 * Shows knife-stack effects (a body aura, a sword stack above the head with one orb per stack, and
 * bursts) from prefabs in an asset bundle embedded in the assembly, and mirrors them to other
 * clients. The public entry points spawn locally first, then call Broadcast; OnReceive on other
 * clients finds the sender's player and runs the same private spawn paths without sending again.
 * The static Auras and Stacks maps keep at most one instance per player and are shared with
 * KnifeStackFollower, which tracks the player each frame and takes itself out of the maps when it
 * expires. Prefabs load lazily on the first GetPrefab call; if loading fails, every spawn returns
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.VFX
{
    // 나이프 스택 연출 — 떠도는 칼날 글로우 전장을 임베디드 번들로 얹는다. 로드 실패 시 바닐라 연출만 유지.
    // 세 부품: Knife_BodyAura(보유자 몸에 입히는 오로라), Knife_SwordStack(머리 위에 도는 스택 칼), Knife_BurstLite/Knife_BurstBig(폭발).
    // 보유자 로컬에서 만든 연출을 RPC로 다른 클라이언트에 뿌리고, 보유자마다 하나씩만 유지한다.
    internal static class KnifeStackVFX
    {
        /// <summary>
        /// Manifest resource name that Load reads the bundle bytes from.
        /// </summary>
        private const string ResourceName = "JaldaRel.asset.Resources.knifestack";
        private const string AuraPrefab = "Knife_BodyAura";
        private const string StackPrefab = "Knife_SwordStack";
        private const string BurstPrefab = "Knife_BurstLite";
        private const string BigBurstPrefab = "Knife_BurstBig";

        // 멀리서 보는 유저가 폭발을 놓치지 않게 넉넉한 수신 거리.
        private const float ReceiveMaxDistance = 90f;
        /// <summary>
        /// Height above the player's position where the sword stack floats and is kept by its
        /// follower.
        /// </summary>
        private const float StackHeadOffsetY = 2.1f;
        private const float BurstLifetime = 2f;
        private const float BigBurstLifetime = 3.5f;
        private const float AuraFadeSeconds = 1.5f;
        // 스택 칼 안전망 — 갱신이 끊기면 이 시간 뒤 정리.
        private const float StackSafetySeconds = 30f;

        // 브로드캐스트에 실리는 연출 종류 — KindClear는 "오로라+칼 전부 중단" 별칭.
        private const int KindAuraStart = 0;
        /// <summary>
        /// Kind codes are sent as an int in the RPC, so sender and receiver must use the same
        /// values.
        /// </summary>
        private const int KindClear = 1;
        private const int KindStacks = 2;
        private const int KindBurst = 3;

        /// <summary>
        /// RPC name passed to InvokeRoutedRPC; OnReceive must be registered under this same name.
        /// </summary>
        internal const string RpcName = "CaptainVFX_KnifeStack";

        /// <summary>
        /// Held in a static field so the loaded bundle is never unloaded.
        /// </summary>
        private static AssetBundle _bundle;
        /// <summary>
        /// Set before loading starts, so a failed load is never retried and GetPrefab keeps
        /// returning null.
        /// </summary>
        private static bool _tried;   // 로드 시도 1회 보장(성공하든 실패하든)
        /// <summary>
        /// Holds only prefabs that were found in the bundle and passed ShadersSupported, keyed by
        /// prefab name.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        /// <summary>
        /// One aura per player; SpawnAura replaces any existing entry, and Release removes it only
        /// while it still points at the same instance.
        /// </summary>
        private static readonly Dictionary<Player, GameObject> Auras = new Dictionary<Player, GameObject>();
        /// <summary>
        /// One sword-stack follower per player, reused across count changes until the count drops
        /// to zero or the follower expires.
        /// </summary>
        private static readonly Dictionary<Player, KnifeStackFollower> Stacks = new Dictionary<Player, KnifeStackFollower>();

        // 스택 칼 재채색용 붉은 톤.
        private static readonly Color RedStart = new Color(1f, 0.12f, 0.06f, 1f);
        /// <summary>
        /// End colour of the red colour-over-lifetime gradient that TintRed builds.
        /// </summary>
        private static readonly Color RedEnd = new Color(0.8f, 0.02f, 0.02f, 1f);
        /// <summary>
        /// Colour written into each blade MeshRenderer's _Color through a property block, so the
        /// shared material stays unchanged.
        /// </summary>
        private static readonly Color BladeTint = new Color(1f, 0.1f, 0.06f, 1f);

        // ---------- 보유자 로컬 측 (trigger) ----------

        // 오로라 시작 — 보유자 몸에 따라붙는다. 로컬 보유자면 다른 클라이언트에도 알린다.
        internal static bool StartAura(Player player, float duration)
        {
            // Only the local holder broadcasts, so an aura spawned from OnReceive is not sent on
            // again.
            if (player == null) return false;
            // Returns false without broadcasting if the prefab is missing or spawning throws, so
            // the caller can fall back.
            if (!SpawnAura(player, duration)) return false;
            if (player == Player.m_localPlayer)
                Broadcast(KindAuraStart, player.transform.position, duration);
            return true;
        }

        /// <summary>
        /// Shared by the local path and the receive path; it does not broadcast.
        /// </summary>
        private static bool SpawnAura(Player player, float duration)
        {
            GameObject prefab = GetPrefab(AuraPrefab);
            if (prefab == null) return false;
            try
            {
                // Fades out any current aura for this player first, which keeps only one live aura
                // per player.
                StopAuraLocal(player);
                GameObject inst = UnityEngine.Object.Instantiate(prefab, player.transform.position, Quaternion.identity);
                KnifeStackFollower follower = inst.AddComponent<KnifeStackFollower>();
                follower.Owner = player;
                follower.Offset = Vector3.zero;
                // Lifetime safety net: duration is raised to at least 1 s, then 2 s are added, so
                // 0.5 gives 3 s and 10 gives 12 s.
                follower.EndTime = Time.time + Mathf.Max(1f, duration) + 2f;
                follower.IsAura = true;
                // Stored after the old aura has been removed by StopAuraLocal.
                Auras[player] = inst;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[약점폭발] 오로라 재생 실패: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a live aura was faded; Clear uses this to decide whether to
        /// broadcast.
        /// </summary>
        private static bool StopAuraLocal(Player player)
        {
            if (!Auras.TryGetValue(player, out GameObject go)) return false;
            // Removes the entry before fading, so the fading instance is no longer tracked and
            // cannot be stopped a second time.
            Auras.Remove(player);
            // A destroyed instance compares equal to null in Unity; it still leaves the map, but
            // the call reports false.
            if (go == null) return false;
            FadeOutAura(go);
            return true;
        }

        // 추적을 끊고 파티클 방출만 멈춘 뒤 잔광 시간을 두고 파괴(갑자기 툭 사라짐 방지).
        private static void FadeOutAura(GameObject go)
        {
            try
            {
                KnifeStackFollower follower = go.GetComponent<KnifeStackFollower>();
                // Removing the follower stops position tracking and keeps its LateUpdate from
                // calling Release on the fading object.
                if (follower != null) UnityEngine.Object.Destroy(follower);
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                UnityEngine.Object.Destroy(go, AuraFadeSeconds);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[약점폭발] 오로라 종료 실패: {ex.Message}");
                // If fading throws, the object is destroyed at once so it cannot linger.
                if (go != null) UnityEngine.Object.Destroy(go);
            }
        }

        // 스택 표시 — count≤0이면 끈다. 칼 인스턴스는 스택이 사는 동안 유지(같은 클론을 재사용).
        internal static bool SetStacks(Player player, int count)
        {
            // Same flow as StartAura: apply locally first, and broadcast only if the holder is the
            // local player.
            if (player == null) return false;
            if (!ApplyStacks(player, count)) return false;
            if (player == Player.m_localPlayer)
                Broadcast(KindStacks, player.transform.position, count);
            return true;
        }

        /// <summary>
        /// Creates the stack once, then only refreshes its timer and how many orbs are visible.
        /// </summary>
        private static bool ApplyStacks(Player player, int count)
        {
            if (count <= 0)
            {
                StopStacksLocal(player);
                // Clearing counts as success only if the stack prefab exists, so a broadcast is
                // suppressed when the bundle is unavailable.
                return GetPrefab(StackPrefab) != null;
            }
            GameObject prefab = GetPrefab(StackPrefab);
            if (prefab == null) return false;
            try
            {
                // The null check also catches a follower whose object Unity has already destroyed,
                // and a new one is then built.
                if (!Stacks.TryGetValue(player, out KnifeStackFollower follower) || follower == null)
                {
                    Vector3 offset = Vector3.up * StackHeadOffsetY;
                    GameObject inst = UnityEngine.Object.Instantiate(prefab, player.transform.position + offset, Quaternion.identity);
                    follower = inst.AddComponent<KnifeStackFollower>();
                    follower.Owner = player;
                    follower.Offset = offset;
                    // Orbs are cached and tinted once per instance, because later calls only reuse
                    // this clone.
                    follower.CacheOrbs();
                    TintRed(inst);
                    Stacks[player] = follower;
                }
                // Each call pushes expiry 30 s ahead, so a stack not updated within 30 s is
                // removed by the follower.
                follower.EndTime = Time.time + StackSafetySeconds;
                // Shows only the first count orbs; for example, count 3 with five orbs leaves Orb
                // 4 and Orb 5 hidden.
                follower.ShowOrbs(count);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[약점폭발] 스택 칼 표시 실패: {ex.Message}");
                return false;
            }
        }

        // 스택 칼을 빨간 톤으로 재채색 — 파티클 시작색 + colorOverLifetime 그라디언트 + 메시 렌더러 색.
        private static void TintRed(GameObject go)
        {
            // Includes inactive children, so orbs hidden now are already red when ShowOrbs turns
            // them on.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // Start colour becomes a random pick between two reds for each particle.
                main.startColor = new ParticleSystem.MinMaxGradient(RedStart, new Color(0.9f, 0.05f, 0.03f, 1f));
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                // Systems without colour-over-lifetime keep only the new start colour.
                if (!col.enabled) continue;
                Gradient g = col.color.gradient;
                if (g == null) continue;
                Gradient red = new Gradient();
                // Replaces the colour keys with red but keeps the prefab's alpha keys, so fade
                // timing is kept.
                red.SetKeys(new[] { new GradientColorKey(RedStart, 0f), new GradientColorKey(RedEnd, 1f) },
                    g.alphaKeys);
                col.color = new ParticleSystem.MinMaxGradient(red);
            }
            // One property block is shared by every mesh renderer; it overrides _Color without
            // touching the shared material.
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            mpb.SetColor("_Color", BladeTint);
            foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
                mr.SetPropertyBlock(mpb);
        }

        /// <summary>
        /// Destroys the stack immediately, unlike the aura, which fades out.
        /// </summary>
        private static void StopStacksLocal(Player player)
        {
            if (!Stacks.TryGetValue(player, out KnifeStackFollower follower)) return;
            Stacks.Remove(player);
            if (follower != null) UnityEngine.Object.Destroy(follower.gameObject);
        }

        // 보유자 상태 정리 — 오로라·스택 칼 전부 중단(로드아웃에서 제거된 경우 등).
        internal static void Clear(Player player)
        {
            if (player == null) return;
            bool hadAura = StopAuraLocal(player);
            // Checked before StopStacksLocal removes the entry, which is needed to decide whether
            // anything was shown.
            bool hadStacks = Stacks.ContainsKey(player);
            StopStacksLocal(player);
            // Nothing is sent when nothing was shown, or when the player is not the local one.
            if ((hadAura || hadStacks) && player == Player.m_localPlayer)
                Broadcast(KindClear, player.transform.position, 0f);
        }

        /// <summary>
        /// Broadcasts whenever the local spawn succeeds, with no holder check, so the caller
        /// decides which client calls this.
        /// </summary>
        internal static bool PlayBurst(Vector3 pos)
        {
            if (!SpawnBurst(pos)) return false;
            Broadcast(KindBurst, pos, 0f);
            return true;
        }

        /// <summary>
        /// Prefers the big burst with its 3.5 s lifetime; if that prefab is missing it uses the
        /// lite one with 2 s.
        /// </summary>
        private static bool SpawnBurst(Vector3 pos)
        {
            GameObject prefab = GetPrefab(BigBurstPrefab);
            float lifetime = BigBurstLifetime;
            if (prefab == null)
            {
                prefab = GetPrefab(BurstPrefab);   // 작은 폭발로 폴백
                lifetime = BurstLifetime;
            }
            // Returns false only when neither burst prefab loaded.
            if (prefab == null) return false;
            try
            {
                GameObject inst = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                UnityEngine.Object.Destroy(inst, lifetime);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[약점폭발] 폭발 이펙트 재생 실패: {ex.Message}");
                return false;
            }
        }

        // ---------- RPC 송수신 ----------

        private static void Broadcast(int kind, Vector3 pos, float value)
        {
            // No-op when routed RPC is not set up, so the effects still play locally.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // Sent to target 0L; the float value holds the duration for aura, the count for
                // stacks, and 0 otherwise.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, kind, pos, value);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[약점폭발] 브로드캐스트 실패: {ex.Message}");
            }
        }

        // 자기 송신 에코 무시 + 수신 거리 밖은 무시(정리는 거리 무관).
        // 오로라·스택은 보유자를 찾아 로컬 연출(Auras는 보유자별 키라 중복 생성 없음).
        internal static void OnReceive(long sender, int kind, Vector3 pos, float value)
        {
            try
            {
                // Drops copies of this client's own messages, because the sender already spawned
                // the effect locally.
                if (sender == ZNet.GetUID()) return;
                Player localPlayer = Player.m_localPlayer;
                if (localPlayer == null) return;
                // Squared distance against 90 × 90 = 8100 avoids a square root; Clear skips the
                // filter so a far-away holder's effects still stop.
                if (kind != KindClear && (localPlayer.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance)
                    return;
                switch (kind)
                {
                    case KindAuraStart:
                    {
                        Player p = FindPlayerBySender(sender);
                        // An unmatched sender is dropped silently; SpawnAura replaces any earlier
                        // aura for that player.
                        if (p != null) SpawnAura(p, value);
                        break;
                    }
                    case KindClear:
                    {
                        Player p = FindPlayerBySender(sender);
                        // Stops both effects locally without broadcasting, so receivers do not
                        // send anything back.
                        if (p != null) { StopAuraLocal(p); StopStacksLocal(p); }
                        break;
                    }
                    case KindStacks:
                    {
                        Player p = FindPlayerBySender(sender);
                        // A count of 0 or less removes the stack, the same as on the holder's
                        // client.
                        if (p != null) ApplyStacks(p, Mathf.RoundToInt(value));
                        break;
                    }
                    case KindBurst:
                        // A burst needs no player lookup; it spawns at the sent position.
                        SpawnBurst(pos);
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[약점폭발] RPC 수신 처리 실패: {ex.Message}");
            }
        }

        /// <summary>
        /// Matches the sender id against the owner of each player's ZDO, skipping the local player;
        /// returns null when none match.
        /// </summary>
        private static Player FindPlayerBySender(long sender)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == Player.m_localPlayer) continue;
                ZNetView nv = p.GetComponent<ZNetView>();
                // Players with no valid network view are skipped instead of throwing.
                ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (zdo != null && zdo.GetOwner() == sender) return p;
            }
            return null;
        }

        // ---------- 번들 로드 ----------

        private static GameObject GetPrefab(string name)
        {
            // The first call runs Load, even if it fails; later calls only look up names.
            if (!_tried) Load();
            Prefabs.TryGetValue(name, out GameObject go);
            return go;
        }

        private static void Load()
        {
            // Set before any work so neither an early return nor an exception leads to another
            // attempt.
            _tried = true;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning("[약점폭발] knifestack 임베디드 리소스를 찾지 못함 - 바닐라 연출로 폴백");
                        return;
                    }
                    // The resource stream is copied into memory because LoadFromMemory takes a
                    // byte array.
                    MemoryStream ms = new MemoryStream();
                    stream.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[약점폭발] knifestack 번들 로드 실패(이미 로드됐거나 버전 불일치) - 바닐라 연출로 폴백");
                    return;
                }
                foreach (string name in new[] { AuraPrefab, StackPrefab, BurstPrefab, BigBurstPrefab })
                {
                    GameObject go = _bundle.LoadAsset<GameObject>(name);
                    if (go == null)
                    {
                        Plugin.Log.LogWarning($"[약점폭발] 번들에 프리팹이 없음: {name}");
                        continue;
                    }
                    // A prefab whose shaders this graphics API cannot run is skipped, so GetPrefab
                    // returns null for it and callers fall back.
                    if (!ShadersSupported(go, out string badShader))
                    {
                        Plugin.Log.LogWarning($"[약점폭발] 셰이더 {badShader}가 이 그래픽 API({SystemInfo.graphicsDeviceType})에서 지원되지 않음: {name}");
                        continue;
                    }
                    Prefabs[name] = go;
                }
                Plugin.Log.LogInfo($"[약점폭발] 번들 로드: 프리팹 {Prefabs.Count}개, 그래픽 API={SystemInfo.graphicsDeviceType}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[약점폭발] 번들 로드 예외: {ex.Message} - 바닐라 연출로 폴백");
                // After an exception no prefab is kept, even if some had loaded, so all effects
                // fall back together.
                Prefabs.Clear();
            }
        }

        // 프리팹의 모든 머티리얼(파티클 트레일 포함) 셰이더가 이 그래픽 API에서 지원되는지 확인.
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // Also walks inactive children and checks every renderer type.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    // Returns false on the first missing or unsupported shader, naming it or
                    // "(null)" in badShader.
                    if (m.shader == null || !m.shader.isSupported)
                    {
                        badShader = m.shader != null ? m.shader.name : "(null)";
                        return false;
                    }
                }
                ParticleSystemRenderer psr = r as ParticleSystemRenderer;
                // Trail materials are separate from sharedMaterials, so particle renderers need a
                // second check.
                Material trail = psr != null ? psr.trailMaterial : null;
                if (trail != null && (trail.shader == null || !trail.shader.isSupported))
                {
                    badShader = trail.shader != null ? trail.shader.name : "(null)";
                    return false;
                }
            }
            return true;
        }

        // ---------- 추적 컴포넌트 ----------

        // 칼 인스턴스를 보유자 몸 위치에 붙여 추적(강체 없음). 보유자가 사라지거나 죽거나 EndTime이 지나면 정리.
        // 오로라는 페이드 종료, 스택 칼은 머리 위 유지.
        internal class KnifeStackFollower : MonoBehaviour
        {
            /// <summary>
            /// Player to follow; a destroyed player compares equal to null and triggers Release.
            /// </summary>
            internal Player Owner;
            internal Vector3 Offset;
            /// <summary>
            /// Time.time after which LateUpdate releases the object; ApplyStacks keeps pushing it
            /// forward for stacks.
            /// </summary>
            internal float EndTime;
            /// <summary>
            /// Chooses fade-out and the Auras map in Release instead of instant destruction and the
            /// Stacks map.
            /// </summary>
            internal bool IsAura;
            private Transform[] _orbs = new Transform[0];   // "Orb_N" 자식, 번호순

            // 자식 Orb_N을 번호순으로 캐시 — 스택 수만큼 앞에서부터 켠다.
            internal void CacheOrbs()
            {
                // Numeric keys order Orb_10 after Orb_2, which plain name sorting would not; a
                // repeated number keeps the last child found.
                SortedDictionary<int, Transform> map = new SortedDictionary<int, Transform>();
                foreach (Transform child in GetComponentsInChildren<Transform>(true))
                {
                    if (!child.name.StartsWith("Orb_", StringComparison.Ordinal)) continue;
                    // Names whose suffix is not an integer are ignored.
                    if (int.TryParse(child.name.Substring(4), out int idx)) map[idx] = child;
                }
                List<Transform> list = new List<Transform>(map.Values);
                _orbs = list.ToArray();
            }

            internal void ShowOrbs(int count)
            {
                for (int i = 0; i < _orbs.Length; i++)
                {
                    if (_orbs[i] == null) continue;
                    GameObject orb = _orbs[i].gameObject;
                    // Turns on orbs with index below count; a count at or above the orb total
                    // shows them all.
                    bool on = i < count;
                    if (orb.activeSelf == on) continue;   // 상태가 바뀔 때만 건드린다
                    orb.SetActive(on);
                    if (on)
                    {
                        // 켠 뒤 자식 파티클 재생.
                        ParticleSystem[] children = orb.GetComponentsInChildren<ParticleSystem>(true);
                        // Restarts the orb's particles, which can start empty again after being
                        // turned off and back on.
                        foreach (ParticleSystem ps in children) ps.Play(true);
                    }
                }
            }

            /// <summary>
            /// Runs after the player's Update, so the effect follows this frame's position without
            /// lagging a frame.
            /// </summary>
            private void LateUpdate()
            {
                // Release also runs when the owner dies, not only on timeout or loss of the
                // player.
                if ((Owner == null || Owner.IsDead()) || Time.time > EndTime)
                {
                    Release();
                    return;
                }
                transform.position = Owner.transform.position + Offset;
            }

            // 오로라는 소유자 캐시를 먼저 비운 뒤 파괴(같은 보유자의 새 오로라가 이 잔광 인스턴스를 Stop하지 않도록).
            private void Release()
            {
                if (Owner != null)
                {
                    if (IsAura)
                    {
                        if (Auras.TryGetValue(Owner, out GameObject tracked) && tracked == gameObject)
                            Auras.Remove(Owner);
                        // Returns after fading, because FadeOutAura destroys the object itself
                        // after the fade time.
                        FadeOutAura(gameObject);
                        return;
                    }
                    // Removes the map entry only if it is this follower, so a newer stack for the
                    // same player stays tracked.
                    if (Stacks.TryGetValue(Owner, out KnifeStackFollower tracked2) && tracked2 == this)
                        Stacks.Remove(Owner);
                }
                Destroy(gameObject);
            }
        }
    }
}

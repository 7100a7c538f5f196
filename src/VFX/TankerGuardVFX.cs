/*
 * Shows a guard effect between two players: a shield on the protected player, an aura on the
 * tanker and a line linking them. A local start plays the effect at once and sends a routed RPC
 * carrying an op code, protected uid and duration, and each receiver replays it keyed by the
 * sender's uid. The prefabs are loaded lazily from an embedded asset bundle the first time Ready
 * is read. Each running effect is a GuardFx component on its own GameObject, stored in Active
 * under the tanker's uid. It builds once both players are found, follows them every frame, then
 * fades out and destroys itself.
 */
namespace JaldaRel.VFX
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using UnityEngine;
    using Object = UnityEngine.Object;

    /// <summary>
    /// VFX do Guard do tanker: escudo no protegido, aura no tanker e link entre os dois.
    /// Sincronizado com os outros clientes via RPC roteado.
    /// </summary>
    internal static class TankerGuardVFX
    {
        private const string ResourceName = "JaldaRel.asset.Resources.tankerguard";
        private const string ShieldPrefabName = "Guard_Shield";
        private const string LinkPrefabName = "Guard_Link";
        private const string AuraPrefabName = "Guard_TankerAura";
        internal const string RpcName = "CST_GuardVfx";
        /// <summary>
        /// Used in TryBuild: the effect is dropped only when both players are farther than 90 units
        /// from the local player.
        /// </summary>
        private const float ReceiveMaxDistance = 90f;
        /// <summary>
        /// Caps any requested duration, including positive infinity, which Mathf.Min turns into
        /// 300.
        /// </summary>
        private const float MaxDuration = 300f;
        /// <summary>
        /// The op codes travel over the wire; OnReceive ignores any value other than these two.
        /// </summary>
        private const int OpStop = 0;
        private const int OpStart = 1;
        private const float ChestHeight = 1.2f;
        /// <summary>
        /// Both players must be found within 3 seconds of Init, or the effect is destroyed unbuilt.
        /// </summary>
        private const float FindTimeout = 3f;
        private const float FadeTime = 0.5f;
        /// <summary>
        /// Minimum lifetime counted from birth, so a guard stopped early still lives at least 2
        /// seconds.
        /// </summary>
        private const float BurstTime = 2f;
        /// <summary>
        /// Hard limit on lifetime: an effect is destroyed at duration plus 2.5 seconds even if its
        /// fade is still running.
        /// </summary>
        private const float SafetyMargin = 2.5f;
        /// <summary>
        /// Dims the shield when the local player is the one being protected.
        /// </summary>
        private const float LocalProtectedAlpha = 0.35f;

        private static AssetBundle _bundle;
        /// <summary>
        /// Set before loading starts, so a failed or partial load is never retried.
        /// </summary>
        private static bool _tried;
        private static GameObject _shieldPrefab;
        private static GameObject _linkPrefab;
        private static GameObject _auraPrefab;

        /// <summary>
        /// Holds at most one effect per tanker uid; entries are removed when the effect begins
        /// ending or is destroyed.
        /// </summary>
        private static readonly Dictionary<long, GuardFx> Active = new Dictionary<long, GuardFx>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// True when at least one prefab loaded; partial sets are allowed and each missing piece is
        /// simply not spawned.
        /// </summary>
        private static bool Ready
        {
            get
            {
                if (!_tried) Load();
                return _shieldPrefab != null || _linkPrefab != null || _auraPrefab != null;
            }
        }

        internal static float MaxReceiveDistance
        {
            get { return ReceiveMaxDistance; }
        }

        /// <summary>
        /// Replaces any effect already running for the same tanker. NaN, zero and negative
        /// durations are rejected.
        /// </summary>
        internal static void PlayStart(long tankerUid, long protectedUid, float duration)
        {
            try
            {
                if (!Ready) return;
                if (float.IsNaN(duration) || duration <= 0f) return;
                duration = Mathf.Min(duration, MaxDuration);

                GuardFx existing;
                if (Active.TryGetValue(tankerUid, out existing))
                {
                    // The entry is removed before the old effect is destroyed; its later OnDestroy
                    // sees a different instance under the key and leaves the new entry alone.
                    Active.Remove(tankerUid);
                    if (existing != null) Object.Destroy(existing.gameObject);
                }

                GameObject go = new GameObject("TankerGuardFx");
                GuardFx fx = go.AddComponent<GuardFx>();
                fx.Init(tankerUid, protectedUid, duration);
                Active[tankerUid] = fx;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[TankerGuard] play start failed: " + e.Message);
            }
        }

        internal static void PlayStop(long tankerUid)
        {
            try
            {
                GuardFx fx;
                if (!Active.TryGetValue(tankerUid, out fx)) return;
                Active.Remove(tankerUid);
                if (fx != null) fx.BeginEnd();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[TankerGuard] play stop failed: " + e.Message);
            }
        }

        /// <summary>
        /// The local uid is the tanker key here, matching what receivers use, since they key the
        /// effect by the sender's uid.
        /// </summary>
        internal static void StartAndBroadcast(long protectedUid, float duration)
        {
            long localUid = ZNet.GetUID();
            PlayStart(localUid, protectedUid, duration);
            Broadcast(OpStart, protectedUid, duration);
        }

        internal static void StopAndBroadcast()
        {
            PlayStop(ZNet.GetUID());
            Broadcast(OpStop, 0L, 0f);
        }

        /// <summary>
        /// Must run once ZRoutedRpc.instance exists; the generic order int, long, float matches the
        /// object array built in Broadcast.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<int, long, float>(RpcName, new Action<long, int, long, float>(OnReceive));
        }

        private static void Broadcast(int op, long protectedUid, float duration)
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // Receivers drop messages whose sender is their own uid, so the sender's copy,
                // already played locally, is not replayed.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, new object[] { op, protectedUid, duration });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[TankerGuard] broadcast failed: " + e.Message);
            }
        }

        /// <summary>
        /// The sender's uid becomes the tanker uid, so a client can only start or stop the effect
        /// keyed to itself.
        /// </summary>
        internal static void OnReceive(long sender, int op, long protectedUid, float duration)
        {
            try
            {
                // The local effect was already started or stopped by the AndBroadcast call, so
                // echoes are ignored.
                if (sender == ZNet.GetUID()) return;
                if (op == OpStop)
                {
                    PlayStop(sender);
                    return;
                }
                if (op != OpStart) return;
                PlayStart(sender, protectedUid, duration);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[TankerGuard] receive failed: " + e.Message);
            }
        }

        /// <summary>
        /// The local uid maps straight to the local player; other players are matched by the owner
        /// of their ZDO. Returns null when no player matches.
        /// </summary>
        internal static Player FindPlayer(long uid)
        {
            if (uid == ZNet.GetUID()) return Player.m_localPlayer;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                ZNetView view = player.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo != null && zdo.GetOwner() == uid) return player;
            }
            return null;
        }

        private static void Load()
        {
            _tried = true;
            try
            {
                // The resource stream is copied into a byte array because the bundle is loaded
                // from memory.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning("[TankerGuard] tankerguard resource not found - VFX skipped");
                        return;
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                    }
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[TankerGuard] tankerguard bundle load failed - VFX skipped");
                    return;
                }

                _shieldPrefab = LoadPrefab(ShieldPrefabName);
                _linkPrefab = LoadPrefab(LinkPrefabName);
                _auraPrefab = LoadPrefab(AuraPrefabName);

                int count = (_shieldPrefab != null ? 1 : 0) + (_linkPrefab != null ? 1 : 0) + (_auraPrefab != null ? 1 : 0);
                Plugin.Log.LogInfo(string.Format("[TankerGuard] bundle loaded: prefabs {0}", count));
            }
            catch (Exception e)
            {
                // Clearing the prefabs makes Ready false, so no effect is started after a failed
                // load.
                Plugin.Log.LogWarning("[TankerGuard] bundle load exception: " + e.Message + " - VFX skipped");
                _shieldPrefab = null;
                _linkPrefab = null;
                _auraPrefab = null;
            }
        }

        /// <summary>
        /// Rejects the whole prefab if any material has a null shader or one unsupported by the
        /// current graphics device; null material slots are skipped.
        /// </summary>
        private static GameObject LoadPrefab(string prefabName)
        {
            GameObject prefab = _bundle.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[TankerGuard] prefab missing in bundle: " + prefabName);
                return null;
            }
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null) continue;
                    if (material.shader == null || !material.shader.isSupported)
                    {
                        Plugin.Log.LogWarning(string.Format("[TankerGuard] shader {0} of {1} unsupported on {2}",
                            material.shader != null ? material.shader.name : "(null)",
                            prefabName,
                            SystemInfo.graphicsDeviceType));
                        return null;
                    }
                }
            }
            return prefab;
        }

        /// <summary>
        /// Uses a property block so the shared materials of the prefab are left unchanged. Sets
        /// _Color to white with the given alpha. A null array is ignored, which covers prefabs
        /// without a Loop child.
        /// </summary>
        private static void ApplyAlpha(Renderer[] renderers, float alpha)
        {
            if (renderers == null) return;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;
                renderer.GetPropertyBlock(block);
                block.SetColor(ColorId, new Color(1f, 1f, 1f, alpha));
                renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// One running guard effect. Its state moves from unbuilt, through built, to ending, and
        /// finally destroyed.
        /// </summary>
        private class GuardFx : MonoBehaviour
        {
            private long _tankerUid;
            private long _protectedUid;
            private float _duration;
            private float _born;
            /// <summary>
            /// Throttles player lookups to once every 0.2 seconds while unbuilt.
            /// </summary>
            private float _nextTry;
            private float _endStart;
            private float _destroyAt;
            private bool _built;
            private bool _ending;
            private bool _loopsStopped;
            private float _shieldAlpha = 1f;
            private Player _tanker;
            private Player _protected;
            private GameObject _shield;
            private GameObject _aura;
            private GameObject _link;
            private GameObject _sparkB;
            private Renderer[] _shieldLoopR;
            private Renderer[] _auraLoopR;
            private Renderer[] _linkR;
            private LineRenderer _line;
            private Transform _node;
            private Transform _sparkA;

            internal void Init(long tankerUid, long protectedUid, float duration)
            {
                _tankerUid = tankerUid;
                _protectedUid = protectedUid;
                _duration = duration;
                _born = Time.time;
            }

            /// <summary>
            /// The order matters: the hard timeout runs first, then building, the end checks,
            /// tracking, and finally fading, so a fading effect keeps following the players.
            /// </summary>
            private void Update()
            {
                float now = Time.time;
                // For example, with a duration of 10 the object is destroyed at 12.5 seconds after
                // Init, whatever state it is in.
                if (now - _born > _duration + SafetyMargin || Player.m_localPlayer == null)
                {
                    Destroy(gameObject);
                    return;
                }

                if (!_built)
                {
                    if (now < _nextTry) return;
                    _nextTry = now + 0.2f;
                    if (!TryBuild(now)) return;
                }

                if (!_ending)
                {
                    // A destroyed Player compares equal to null in Unity, so a player leaving also
                    // starts the fade, as do death and the end of the duration.
                    if (_tanker == null || _protected == null || _tanker.IsDead() || _protected.IsDead() || now - _born >= _duration)
                    {
                        EndInternal(now);
                    }
                }

                Track();
                if (_ending) ProcessEnd(now);
            }

            /// <summary>
            /// Returns false while players are missing, and retries until FindTimeout. A player
            /// found at 1.4 seconds builds normally; after 3 seconds the object is destroyed.
            /// </summary>
            private bool TryBuild(float now)
            {
                if (now - _born > FindTimeout)
                {
                    Destroy(gameObject);
                    return false;
                }

                _tanker = FindPlayer(_tankerUid);
                _protected = FindPlayer(_protectedUid);
                if (_tanker == null || _protected == null) return false;

                Vector3 localPos = Player.m_localPlayer.transform.position;
                float maxSq = ReceiveMaxDistance * ReceiveMaxDistance;
                if ((_tanker.transform.position - localPos).sqrMagnitude > maxSq &&
                    (_protected.transform.position - localPos).sqrMagnitude > maxSq)
                {
                    Destroy(gameObject);
                    return false;
                }

                // Applied once at build time and also used in ProcessEnd to scale the fade.
                _shieldAlpha = _protectedUid == ZNet.GetUID() ? LocalProtectedAlpha : 1f;

                if (_shieldPrefab != null)
                {
                    _shield = Instantiate(_shieldPrefab, _protected.transform.position, Quaternion.identity);
                    ApplyAlpha(_shield.GetComponentsInChildren<Renderer>(true), _shieldAlpha);
                    _shieldLoopR = LoopRenderers(_shield);
                }

                if (_auraPrefab != null)
                {
                    _aura = Instantiate(_auraPrefab, _tanker.transform.position, Quaternion.identity);
                    _auraLoopR = LoopRenderers(_aura);
                }

                if (_linkPrefab != null)
                {
                    // Spawned at the origin; Track places its parts every frame. It expects
                    // children named LinkMat, LinkNode and LinkSpark.
                    _link = Instantiate(_linkPrefab, Vector3.zero, Quaternion.identity);
                    Transform lineT = _link.transform.Find("LinkMat");
                    _line = lineT != null ? lineT.GetComponent<LineRenderer>() : null;
                    _node = _link.transform.Find("LinkNode");
                    _sparkA = _link.transform.Find("LinkSpark");
                    // Clones the spark under the link so there is one spark at each end.
                    if (_sparkA != null) _sparkB = Instantiate(_sparkA.gameObject, _link.transform);
                    _linkR = _link.GetComponentsInChildren<Renderer>(true);
                    ApplyAlpha(_linkR, 1f);
                }

                _built = true;
                return true;
            }

            /// <summary>
            /// Only renderers under a Loop child fade; other parts of the prefab keep their own
            /// look.
            /// </summary>
            private static Renderer[] LoopRenderers(GameObject root)
            {
                Transform loop = root.transform.Find("Loop");
                return loop != null ? loop.GetComponentsInChildren<Renderer>(true) : null;
            }

            private void Track()
            {
                if (_protected == null || _tanker == null) return;
                if (_shield != null) _shield.transform.position = _protected.transform.position;
                if (_aura != null) _aura.transform.position = _tanker.transform.position;
                if (_link == null) return;

                // Both ends of the link are raised by ChestHeight above each player's root
                // position.
                Vector3 from = _tanker.transform.position + Vector3.up * ChestHeight;
                Vector3 to = _protected.transform.position + Vector3.up * ChestHeight;
                Vector3 mid = (from + to) * 0.5f;

                if (_line != null)
                {
                    Camera cam = Camera.main;
                    float camDist = cam != null ? Vector3.Distance(cam.transform.position, mid) : 10f;
                    // The width grows with camera distance so the link stays visible. At 50 units
                    // it is 0.2, and below 22.5 units it stays at the 0.09 floor.
                    float width = Mathf.Max(0.09f, camDist * 0.004f);
                    _line.positionCount = 2;
                    _line.SetPosition(0, from);
                    _line.SetPosition(1, to);
                    _line.startWidth = width;
                    _line.endWidth = width;
                }

                if (_node != null) _node.position = mid;
                if (_sparkA != null) _sparkA.position = from;
                if (_sparkB != null) _sparkB.transform.position = to;
            }

            /// <summary>
            /// Called by PlayStop. An unbuilt effect has nothing to fade, so it is destroyed at
            /// once.
            /// </summary>
            internal void BeginEnd()
            {
                if (!_built)
                {
                    Destroy(gameObject);
                    return;
                }
                EndInternal(Time.time);
            }

            private void EndInternal(float now)
            {
                // Guards against a second call, because both Update and PlayStop can end the
                // effect.
                if (_ending) return;
                _ending = true;
                _endStart = now;
                // For example, an effect born at 0 and ended at 0.5 lives until max(1.1, 2) = 2;
                // one ended at 5 lives until 5.6.
                _destroyAt = Mathf.Max(now + FadeTime + 0.1f, _born + BurstTime);
                GuardFx current;
                // Removes the entry only if it still points to this instance, so a replacement
                // started by PlayStart is kept.
                if (Active.TryGetValue(_tankerUid, out current) && current == this) Active.Remove(_tankerUid);
            }

            private void ProcessEnd(float now)
            {
                // t rises from 0 to 1 over FadeTime. Halfway through, a local protected shield is
                // at 0.35 × 0.5 = 0.175.
                float t = Mathf.Clamp01((now - _endStart) / FadeTime);
                float alpha = 1f - t;
                ApplyAlpha(_shieldLoopR, _shieldAlpha * alpha);
                ApplyAlpha(_auraLoopR, alpha);
                ApplyAlpha(_linkR, alpha);

                // After a full fade the loop particles are cleared and the link is destroyed; the
                // non-loop parts of the shield and aura remain until _destroyAt.
                if (t >= 1f)
                {
                    if (!_loopsStopped)
                    {
                        _loopsStopped = true;
                        StopLoop(_shield);
                        StopLoop(_aura);
                    }
                    if (_link != null)
                    {
                        Destroy(_link);
                        _link = null;
                        _line = null;
                        _node = null;
                        _sparkA = null;
                        _sparkB = null;
                    }
                }

                if (now >= _destroyAt) Destroy(gameObject);
            }

            private static void StopLoop(GameObject root)
            {
                if (root == null) return;
                Transform loop = root.transform.Find("Loop");
                if (loop == null) return;
                foreach (ParticleSystem ps in loop.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // StopEmittingAndClear also removes particles already alive, so nothing
                    // lingers after the fade.
                    if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }

            /// <summary>
            /// The shield, aura and link were instantiated without a parent, so they must be
            /// destroyed here or they would outlive the effect; the second spark goes with the
            /// link.
            /// </summary>
            private void OnDestroy()
            {
                GuardFx current;
                if (Active.TryGetValue(_tankerUid, out current) && current == this) Active.Remove(_tankerUid);
                if (_shield != null) Destroy(_shield);
                if (_aura != null) Destroy(_aura);
                if (_link != null) Destroy(_link);
            }
        }
    }
}

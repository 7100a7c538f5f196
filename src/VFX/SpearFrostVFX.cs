/*
 * Spawns the Spear Frost projectile effects and sounds on the caster and mirrors them on peers
 * through one routed RPC. Prefabs load lazily from an embedded asset bundle on the first Available
 * check. The four required prefabs gate every visual, while each optional one is dropped on its
 * own if it is missing or unsupported. Each Play method plays the sound, spawns locally, then
 * broadcasts pos, dir and a data vector whose x is a kind code. OnReceive decodes that vector,
 * clamps it and spawns the same prefabs. Flight effects and remote buffs sit in static
 * dictionaries so later End or BuffEnd messages can find and retire them.
 */
using JaldaRel.Audio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.VFX
{
    // Spear Frost projectile VFX, loaded from an embedded asset bundle:
    //   • JaldaRel.asset.Resources.spearfrost — Frost_Cast, Frost_Flight,
    //     Frost_Hit and Frost_End (required), plus optional Frost_Impact,
    //     Frost_Bind, Frost_Ground and Frost_Buff.
    //
    // Visual only. The caster spawns the effect locally and fires "CST_SpearFrostFx";
    // peers spawn the same prefabs from that routed RPC. On peers the flight effect
    // stays detached and moves itself along the shot direction.
    internal static class SpearFrostVFX
    {
        /// <summary>
        /// Manifest resource name; Load copies this stream whole into memory before building the
        /// bundle from it.
        /// </summary>
        private const string ResourceName =
            "JaldaRel.asset.Resources.spearfrost";

        /// <summary>
        /// The kind codes below travel in data.x of every broadcast; a negated code tells peers the
        /// sender spawned no visuals.
        /// </summary>
        internal const string RpcName = "CST_SpearFrostFx";
        internal const int KindStart = 1;
        internal const int KindHit = 2;
        internal const int KindEnd = 3;
        internal const int KindImpact = 4;      // hit-target burst (mixes with Hit/End)
        internal const int KindBind = 5;        // target-following icemass (scale in data.y)
        internal const int KindGround = 6;      // frost debris at a ground point
        internal const int KindBuffStart = 7;   // column following the nearest other player
        internal const int KindBuffEnd = 8;     // fade current frost buff
        /// <summary>
        /// Seconds FrostBuffFader takes to ramp alpha from its base value down to zero.
        /// </summary>
        private const float BuffFadeTime = 0.45f;
        /// <summary>
        /// Buffs spawned from received messages, keyed by the player they follow; OnBuffStart
        /// replaces entries and OnBuffEnd removes them.
        /// </summary>
        private static readonly Dictionary<Player, GameObject> _remoteBuffs = new Dictionary<Player, GameObject>();
        private static GameObject _buffPrefab;

        private static AssetBundle _bundle;
        /// <summary>
        /// Set on the first Load so a failed load is not retried on every call; the prefab fields
        /// then stay null and Available reports false.
        /// </summary>
        private static bool _tried;
        private static GameObject _castPrefab;
        private static GameObject _flightPrefab;
        private static GameObject _hitPrefab;
        private static GameObject _endPrefab;
        private static GameObject _impactPrefab;
        private static GameObject _bindPrefab;
        private static GameObject _groundPrefab;
        /// <summary>
        /// Passed as the lifetime in seconds for bind effects, both locally and on peers.
        /// </summary>
        private const float BindAttachRange = 1.5f;
        private const float BurstLifetime = 4f;
        /// <summary>
        /// Peers skip received visuals and sounds farther than this many metres; SpawnBuff also
        /// uses it as the upper clamp on buff lifetime.
        /// </summary>
        private const float ReceiveMaxDistance = 120f;
        private const string SfxCast = "spear_frost_cast";
        private const string SfxPierce = "spear_frost_pierce";
        private const string SfxHit = "spear_frost_hit";
        private const float CastVolume = 0.58f;
        private const float PierceVolume = 1f;
        private const float HitVolume = 0.56f;

        /// <summary>
        /// Triggers Load on first read. Only the four required prefabs count here; each caller
        /// checks the optional prefabs separately.
        /// </summary>
        internal static bool Available { get { if (!_tried) Load(); return _castPrefab != null && _flightPrefab != null && _hitPrefab != null && _endPrefab != null; } }

        // Caster path: plays locally when the bundle is available and broadcasts to
        // peers; a negative kind tells peers the caster had no prefab.
        internal static bool PlayStart(Transform projectile, Vector3 start, Vector3 dir, float speed, float flightTime)
        {
            // The sound plays even with no bundle loaded, so a caster without visuals still hears
            // the cast.
            PlaySfx(KindStart, start);
            bool local = Available;
            // Keyed by the local UID so a later PlayEnd can StopFlight the same entry; parenting
            // to the projectile makes it follow the real shot.
            if (local) SpawnStart(ZNet.GetUID(), start, dir, speed, flightTime, projectile);
            // data packs kind, speed and flightTime; peers clamp speed to 1..200 and flightTime to
            // 0.1..10 before use.
            Broadcast(start, dir, new Vector3(local ? KindStart : -KindStart, speed, flightTime));
            return local;
        }

        internal static bool PlayHit(Vector3 pos, float radius)
        {
            PlaySfx(KindHit, pos);
            bool local = Available;
            if (local) SpawnBurst(_hitPrefab, pos, radius);
            // Bursts ignore direction; data.y carries the radius, which peers clamp to 0.5..20.
            Broadcast(pos, Vector3.forward, new Vector3(local ? KindHit : -KindHit, radius, 0f));
            return local;
        }

        /// <summary>
        /// keepFlight leaves the flight effect running; it travels in data.z as 1 or 0, and peers
        /// stop their copy only when data.z &lt; 0.5.
        /// </summary>
        internal static bool PlayEnd(Vector3 pos, float radius, bool keepFlight = false)
        {
            PlaySfx(KindEnd, pos);
            bool local = Available;
            if (local)
            {
                // Keyed by the local UID, matching the entry SpawnStart made in PlayStart.
                if (!keepFlight) StopFlight(ZNet.GetUID());
                SpawnBurst(_endPrefab, pos, radius);
            }
            Broadcast(pos, Vector3.forward, new Vector3(local ? KindEnd : -KindEnd, radius, keepFlight ? 1f : 0f));
            return local;
        }

        // One-shot burst on the hit target (alongside Hit/End).
        internal static void PlayImpact(Vector3 pos, Vector3 dir)
        {
            // Unlike Hit and End, nothing is broadcast when the caster lacks the prefab, so peers
            // get no impact message at all.
            if (!Available || _impactPrefab == null) return;
            SpawnOneShot(_impactPrefab, pos, dir, 1f, 1.2f, null);
            Broadcast(pos, dir, new Vector3(KindImpact, 1f, 0f));
        }

        // Ice hold: effect is parented to the victim's transform and destroyed
        // after a short lifetime. footPos = ground point matching the victim's foot pivot.
        internal static void PlayBind(Transform target, Vector3 footPos, float scale)
        {
            if (!Available || _bindPrefab == null) return;
            // Spawned at footPos and then parented to target with its world position kept, so it
            // rides along with the victim; peers instead attach it to the nearest character within
            // 1.5 m.
            SpawnOneShot(_bindPrefab, footPos, Vector3.forward, scale, BindAttachRange, target);
            // data.y is the scale; peers clamp it to 0.5..4.
            Broadcast(footPos, Vector3.forward, new Vector3(KindBind, scale, 0f));
        }

        // Frost debris (Frost_Ground prefab) at a ground point.
        internal static void PlayGround(Vector3 groundPos, float scale)
        {
            if (!Available || _groundPrefab == null) return;
            // Lifetime is 4 s; peers clamp the scale to 0.5..10.
            SpawnOneShot(_groundPrefab, groundPos, Vector3.forward, scale, 4f, null);
            Broadcast(groundPos, Vector3.forward, new Vector3(KindGround, scale, 0f));
        }

        internal static GameObject PlayBuff(Player player, float duration)
        {
            // Also needs the optional Frost_Buff prefab; a null return means no fader exists for
            // EndBuff to use.
            if (!Available || _buffPrefab == null || player == null) return null;
            GameObject go = SpawnBuff(player, duration);
            // Broadcast happens only if the local spawn succeeded; peers pick the player nearest
            // the sent position within 1.5 m.
            if (go != null) Broadcast(player.transform.position, Vector3.forward, new Vector3(KindBuffStart, duration, 0f));
            return go;
        }

        /// <summary>
        /// Returns false when go carries no FrostBuffFader, for example when it is null or not made
        /// by SpawnBuff.
        /// </summary>
        internal static bool EndBuff(Player player, GameObject go)
        {
            FrostBuffFader fader = go != null ? go.GetComponent<FrostBuffFader>() : null;
            if (fader == null) return false;
            // Begin ignores repeat calls, so a second EndBuff does not restart the fade, though it
            // still broadcasts.
            fader.Begin();
            if (player != null) Broadcast(player.transform.position, Vector3.forward, new Vector3(KindBuffEnd, 0f, 0f));
            return true;
        }

        private static GameObject SpawnBuff(Player target, float duration)
        {
            try
            {
                // Parented to the player with zero local offset, so the column follows them.
                GameObject go = UnityEngine.Object.Instantiate(_buffPrefab, target.transform);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                go.AddComponent<FrostBuffFader>();
                // Lifetime cap is duration clamped to 1..120 plus 2 s: for example 10 gives 12 s
                // and 500 gives 122 s.
                UnityEngine.Object.Destroy(go, Mathf.Clamp(duration, 1f, ReceiveMaxDistance) + 2.0f);
                return go;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[SpearFrost VFX] buff spawn failed: " + ex.Message); }
            return null;
        }

        private static void OnBuffStart(Vector3 foot, float duration)
        {
            Player target = null;
            // Only players within 1.5 m horizontally (squared 2.25) qualify; the local player is
            // skipped, so the buff lands on another client's player.
            float best = 1.5f * 1.5f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == Player.m_localPlayer || p.IsDead()) continue;
                Vector3 d = p.transform.position - foot; d.y = 0;
                if (d.sqrMagnitude < best) { best = d.sqrMagnitude; target = p; }
            }
            if (target == null) return;
            // Destroys any tracked buff near this player at once before the new one takes its
            // dictionary slot.
            OnBuffEnd(target.transform.position, true);
            GameObject go = SpawnBuff(target, duration);
            if (go != null) _remoteBuffs[target] = go;
        }

        private static void OnBuffEnd(Vector3 pos, bool immediate = false)
        {
            Player target = null;
            float best = 1.5f * 1.5f;
            // The message carries no player id, so the tracked player nearest pos within 1.5 m
            // horizontally is chosen.
            foreach (KeyValuePair<Player, GameObject> pair in _remoteBuffs)
            {
                // A destroyed Player compares equal to null in Unity and is skipped here.
                if (pair.Key == null) continue;
                Vector3 d = pair.Key.transform.position - pos; d.y = 0;
                if (d.sqrMagnitude < best) { best = d.sqrMagnitude; target = pair.Key; }
            }
            if (target == null) return;
            GameObject go = _remoteBuffs[target];
            _remoteBuffs.Remove(target);
            // The GameObject may already be gone through its timed Destroy; in that case only the
            // entry is removed.
            if (go == null) return;
            FrostBuffFader fader = go.GetComponent<FrostBuffFader>();
            // immediate is used when a buff is being replaced; otherwise it fades just like the
            // caster's EndBuff.
            if (immediate || fader == null) UnityEngine.Object.Destroy(go); else fader.Begin();
        }

        // Runs on every client for the routed RPC. Data is clamped before use;
        // effects beyond ReceiveMaxDistance are skipped.
        internal static void OnReceive(long sender, Vector3 pos, Vector3 dir, Vector3 data)
        {
            if (sender == ZNet.GetUID()) return; // the caster already spawned its own effects

            Player local = Player.m_localPlayer;
            if (local == null) return;
            // Rounding tolerates float noise in the sent kind; Abs strips the "no prefab" sign.
            int kind = Mathf.RoundToInt(data.x);
            int abs = Mathf.Abs(kind);
            // BuffEnd is handled before any distance check, so distant peers still release their
            // tracked buffs.
            if (abs == KindBuffEnd) { OnBuffEnd(pos, false); return; }
            if (abs == KindBuffStart)
            {
                if ((local.transform.position - pos).sqrMagnitude <= ReceiveMaxDistance * ReceiveMaxDistance && Available && _buffPrefab != null)
                    OnBuffStart(pos, data.y);
                return;
            }
            // This runs before the range check, so a flight that moved out of range is still
            // retired. keepFlight sends data.z = 1, which skips the stop.
            if (abs == KindEnd && data.z < 0.5f) StopFlight(sender);
            if ((local.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;

            // Sounds play for negative kinds too; PlaySfx stays silent for kinds other than Start,
            // Hit and End.
            PlaySfx(abs, pos);
            if (kind < 0 || !Available) return; // negative kind = sender had no prefab; SFX alone is enough
            // A null parent makes SpawnStart create a detached, self-moving flight keyed by the
            // sender's UID.
            if (abs == KindStart) SpawnStart(sender, pos, dir, Mathf.Clamp(data.y, 1f, 200f), Mathf.Clamp(data.z, 0.1f, 10f), null);
            else if (abs == KindHit) SpawnBurst(_hitPrefab, pos, Mathf.Clamp(data.y, 0.5f, 20f));
            else if (abs == KindEnd) SpawnBurst(_endPrefab, pos, Mathf.Clamp(data.y, 0.5f, 20f));
            else if (abs == KindImpact) SpawnOneShot(_impactPrefab, pos, dir, 1f, 1.2f, null);
            else if (abs == KindBind) SpawnOneShot(_bindPrefab, pos, Vector3.forward, Mathf.Clamp(data.y, 0.5f, 4f),
                BindAttachRange, FindNearestCharacter(pos) /* sender's target; null → stays put */);
            else if (abs == KindGround) SpawnOneShot(_groundPrefab, pos, Vector3.forward, Mathf.Clamp(data.y, 0.5f, 10f), 4f, null);
        }

        // Nearest living character (any player/creature) to a ground point.
        private static Transform FindNearestCharacter(Vector3 foot)
        {
            Character best = null;
            // 1.5 m horizontal cutoff; returns null when no living character is that close.
            float bestSq = 1.5f * 1.5f;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsDead()) continue;
                // Height is ignored, so a character above or below the ground point still matches.
                Vector3 d = c.transform.position - foot; d.y = 0;
                if (d.sqrMagnitude < bestSq) { bestSq = d.sqrMagnitude; best = c; }
            }
            return best != null ? best.transform : null;
        }

        // Impact/Bind/Ground: one-shot burst at pos, uniformly scaled.
        // parent (if set) makes the burst follow a transform.
        private static void SpawnOneShot(GameObject prefab, Vector3 pos, Vector3 dir, float scale, float life, Transform parent)
        {
            try
            {
                if (prefab == null) return;
                // A near-zero direction would make LookRotation degenerate, so identity is used
                // below 0.0001 squared length.
                Quaternion rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir) : Quaternion.identity;
                var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
                go.transform.localScale = Vector3.one * scale;
                // Keeps the world placement it spawned with, then follows the parent from there.
                if (parent != null) go.transform.SetParent(parent, true);
                UnityEngine.Object.Destroy(go, life);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[SpearFrost VFX] one-shot spawn failed: " + ex.Message); }
        }

        // One-shot sounds: never short-repeat one if both local and routed
        // phases fire near-simultaneously, but retain distance attenuation
        // from the given position.
        private static readonly Dictionary<string, float> _lastSfxTime = new Dictionary<string, float>();
        /// <summary>
        /// Each sound name gets an 80 ms window in which further requests are dropped.
        /// </summary>
        private const float SfxRepeatGuard = 0.08f;

        private static void PlaySfx(int kind, Vector3 pos)
        {
            try
            {
                // Hit plays both the pierce and hit sounds, End plays only the hit sound, and any
                // other kind is silent.
                if (kind == KindStart)
                    PlaySfxOnce(SfxCast, pos, CastVolume, 5f, 50f);
                else if (kind == KindHit)
                {
                    PlaySfxOnce(SfxPierce, pos, PierceVolume, 4f, 45f);
                    PlaySfxOnce(SfxHit, pos, HitVolume, 6f, 60f);
                }
                else if (kind == KindEnd)
                    PlaySfxOnce(SfxHit, pos, HitVolume, 6f, 60f);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[SpearFrost SFX] play failed: " + ex.Message); }
        }

        private static void PlaySfxOnce(string name, Vector3 pos, float volume, float minDistance, float maxDistance)
        {
            float now = Time.time;
            float last;
            // Keyed by name, not position. If a play at t = 10.00 stores 10.00, a call at 10.05 is
            // dropped and a call at 10.09 plays and stores 10.09.
            if (_lastSfxTime.TryGetValue(name, out last) && now - last < SfxRepeatGuard)
                return;
            _lastSfxTime[name] = now;
            // Min and max distance drive attenuation from pos; the last argument is passed as 0.
            FireRainAudio.PlayAt(name, pos, volume, minDistance, maxDistance, 0f);
        }

        private static void Broadcast(Vector3 pos, Vector3 dir, Vector3 data)
        {
            // Returns quietly when routed RPC does not exist yet, and the local effects still
            // show.
            if (ZRoutedRpc.instance == null) return;
            // Messages whose sender is the local UID are dropped in OnReceive, so any echo back to
            // the caster is ignored.
            try { ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, new object[] { pos, dir, data }); }
            catch (Exception ex) { Plugin.Log.LogWarning("[SpearFrost VFX] broadcast failed: " + ex.Message); }
        }

        // Flight effects keyed by sender. parent != null: caster path — effect is
        // parented to the projectile; remote path — stays detached and self-moves.
        private static readonly Dictionary<long, GameObject> _flights = new Dictionary<long, GameObject>();
        /// <summary>
        /// Moves the remote flight in a straight line at speed units per second along the
        /// normalized dir, with no gravity or collision, until StopFlight disables it or the timed
        /// destroy fires.
        /// </summary>
        private sealed class FrostFlightMover : MonoBehaviour { private Vector3 _dir; private float _speed; internal void Init(Vector3 dir, float speed) { _dir = dir.normalized; _speed = speed; } private void Update() { transform.position += _dir * (_speed * Time.deltaTime); } }

        private sealed class FrostBuffFader : MonoBehaviour
        {
            private static readonly int ColorId = Shader.PropertyToID("_Color");
            /// <summary>
            /// _t is -1 until Begin, then the seconds since fading started.
            /// </summary>
            private float _t = -1f; private Renderer[] _renderers; private Color[] _base; private MaterialPropertyBlock _mpb;
            internal void Begin()
            {
                // The guard makes repeated Begin calls harmless.
                if (_t >= 0f) return;
                _t = 0f; _renderers = GetComponentsInChildren<Renderer>(true); _base = new Color[_renderers.Length]; _mpb = new MaterialPropertyBlock();
                // Base colours are read from the shared materials once; a renderer without _Color
                // uses white so its alpha can still fade.
                for (int i = 0; i < _renderers.Length; i++) { Material m = _renderers[i] != null ? _renderers[i].sharedMaterial : null; _base[i] = m != null && m.HasProperty(ColorId) ? m.GetColor(ColorId) : Color.white; }
            }
            private void Update()
            {
                if (_t < 0f) return;
                // k falls from 1 to 0 over 0.45 s; at _t = 0.225 alpha is half its base value.
                _t += Time.deltaTime; float k = Mathf.Clamp01(1f - _t / BuffFadeTime);
                // Property blocks override _Color per renderer without changing the shared
                // material.
                for (int i = 0; i < _renderers.Length; i++) { if (_renderers[i] == null) continue; _renderers[i].GetPropertyBlock(_mpb); Color c = _base[i]; c.a *= k; _mpb.SetColor(ColorId, c); _renderers[i].SetPropertyBlock(_mpb); }
                if (k > 0f) return;
                // Particles are cleared at full fade so none linger after the object is destroyed.
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                Destroy(gameObject);
            }
        }

        private static void SpawnStart(long key, Vector3 pos, Vector3 dir, float speed, float flightTime, Transform parent)
        {
            try
            {
                if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward; // never spawn with a zero-vector rotation
                Quaternion rot = Quaternion.LookRotation(dir);
                // The cast flash is independent of the flight and lives 4 s.
                UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(_castPrefab, pos, rot), 4f);

                // Each sender keeps one tracked flight, so a new cast first retires the previous
                // one under the same key.
                StopFlight(key);
                var go = UnityEngine.Object.Instantiate(_flightPrefab, pos, rot);
                if (parent != null) go.transform.SetParent(parent, true);
                else go.AddComponent<FrostFlightMover>().Init(dir, speed); // remote: detached, self-moving
                _flights[key] = go;
                // Backstop lifetime of flightTime + 2 s, for example 3.5 s for a 1.5 s flight, in
                // case no End arrives.
                UnityEngine.Object.Destroy(go, flightTime + 2f);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[SpearFrost VFX] start spawn failed: " + ex.Message); }
        }

        private static void SpawnBurst(GameObject prefab, Vector3 pos, float radius)
        {
            try
            {
                if (prefab == null) return;
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                // Scale is radius / 3: radius 6 gives 2 and radius 1.5 gives 0.5.
                go.transform.localScale = Vector3.one * (radius / 3f);
                UnityEngine.Object.Destroy(go, 4f);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[SpearFrost VFX] burst spawn failed: " + ex.Message); }
        }

        private const float ReferenceRadius = 3f; // prefab authored at 3m blast radius

        private static void StopFlight(long key)
        {
            GameObject go;
            // The entry is removed before the null check, so a destroyed object leaves no stale
            // key.
            if (!_flights.TryGetValue(key, out go)) return;
            _flights.Remove(key);
            if (go == null) return;
            // Stop emission, detach the Trail child so it fades on its own,
            // then release the flight object.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // Trail renderers stop emitting but keep their drawn segments so they can fade out.
            foreach (TrailRenderer tr in go.GetComponentsInChildren<TrailRenderer>(true)) tr.emitting = false;
            Transform trail = go.transform.Find("Trail");
            if (trail != null)
            {
                // Detaching lets the trail live 4 s, after the flight object itself is destroyed
                // at 1.5 s.
                trail.SetParent(null, true);
                UnityEngine.Object.Destroy(trail.gameObject, 4f);
            }
            // Unparented so it stops following the projectile; disabling the mover below freezes a
            // remote copy in place too.
            go.transform.SetParent(null, true);
            FrostFlightMover mover = go.GetComponent<FrostFlightMover>();
            if (mover != null) mover.enabled = false;
            UnityEngine.Object.Destroy(go, 1.5f);
        }

        private static void Load()
        {
            // Set first so that exceptions and early returns still count as an attempt.
            _tried = true;
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (s == null) { Plugin.Log.LogWarning("[SpearFrost VFX] spearfrost embedded resource not found - using legacy effects"); return; }
                    // LoadFromMemory takes a byte array, so the whole stream is buffered first.
                    var ms = new MemoryStream(); s.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                if (_bundle == null) { Plugin.Log.LogWarning("[SpearFrost VFX] spearfrost bundle load failed - using legacy effects"); return; }
                GameObject cast = _bundle.LoadAsset<GameObject>("Frost_Cast");
                GameObject flight = _bundle.LoadAsset<GameObject>("Frost_Flight");
                GameObject hit = _bundle.LoadAsset<GameObject>("Frost_Hit");
                GameObject end = _bundle.LoadAsset<GameObject>("Frost_End");
                // A missing required prefab aborts before assignment, leaving all four fields
                // null.
                if (cast == null || flight == null || hit == null || end == null)
                { Plugin.Log.LogWarning("[SpearFrost VFX] prefab missing in bundle (Frost_Cast/Flight/Hit/End) - using legacy effects"); return; }

                foreach (GameObject prefab in new[] { cast, flight, hit, end })
                {
                    string bad;
                    // One unsupported shader in any required prefab disables all visuals; the
                    // sounds still play.
                    if (!ShadersSupported(prefab, out bad))
                    { Plugin.Log.LogWarning("[SpearFrost VFX] shader " + bad + " not supported on " + UnityEngine.SystemInfo.graphicsDeviceType + " - using legacy effects"); return; }
                }
                _impactPrefab = LoadOptional("Frost_Impact");
                _bindPrefab = LoadOptional("Frost_Bind");
                _groundPrefab = LoadOptional("Frost_Ground");
                _buffPrefab = LoadOptional("Frost_Buff");

                // Assigned last so Available turns true only after every check has passed.
                _castPrefab = cast; _flightPrefab = flight; _hitPrefab = hit; _endPrefab = end;
                Plugin.Log.LogInfo("[SpearFrost VFX] bundle loaded: " + String.Join(", ", _bundle.GetAllAssetNames()) + ", api=" + UnityEngine.SystemInfo.graphicsDeviceType);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[SpearFrost VFX] bundle load exception: " + ex.Message + " - using legacy effects"); _castPrefab = null; }
        }

        // Present in bundle but built against unsupported shaders → skip just that visual.
        private static GameObject LoadOptional(string name)
        {
            // Called from Load only after _bundle has been set.
            var prefab = _bundle.LoadAsset<GameObject>(name);
            if (prefab == null) { Plugin.Log.LogInfo("[SpearFrost VFX] optional prefab " + name + " not in bundle - skipped"); return null; }
            string bad;
            if (!ShadersSupported(prefab, out bad)) { Plugin.Log.LogWarning("[SpearFrost VFX] shader " + bad + " not supported on " + name + " - skipped"); return null; }
            return prefab;
        }

        // A prefab using a shader the running hardware can't run is worse than our legacy fallback (invisible particles).
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // Inactive children are included, so parts disabled in the prefab are checked too.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    // A missing shader counts as unsupported and is reported as "(null)".
                    if (m.shader == null || !m.shader.isSupported) { badShader = m.shader != null ? m.shader.name : "(null)"; return false; }
                }
                // particle trails use a separate material
                var psr = r as ParticleSystemRenderer;
                Material trail = psr != null ? psr.trailMaterial : null;
                if (trail != null && (trail.shader == null || !trail.shader.isSupported)) { badShader = trail.shader != null ? trail.shader.name : "(null)"; return false; }
            }
            return true;
        }
    }
}

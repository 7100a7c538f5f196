/*
 * Plays a looping heal effect on a casting player and on healed players, and mirrors it on nearby
 * peers through one routed RPC. An embedded asset bundle is loaded lazily the first time Ready is
 * read. Spawn instantiates the bundle's two prefabs under a player's transform and tracks at most
 * one live FxInstance per owner id, in separate cast and target tables. Each public entry point
 * spawns locally first and then broadcasts a kind code with the owner id packed into a Vector3.
 * OnReceive on other peers decodes that id, finds the player and repeats the spawn, stop or sound
 * within 90 units. FxInstance ends itself after its duration, fading the child named Loop before
 * destroying the object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.VFX
{
    internal static class PaladinHealFx
    {
        /// <summary>
        /// Manifest resource name of the embedded bundle that Load reads.
        /// </summary>
        private const string ResourceName = "JaldaRel.asset.Resources.paladinhealfx";

        private const string CastPrefabName = "fx_paladin_heal_cast";

        private const string TargetPrefabName = "fx_paladin_heal_target";

        /// <summary>
        /// Senders and receivers must use the same name; Register binds OnReceive to it with an int
        /// kind and two Vector3 payloads.
        /// </summary>
        internal const string RpcName = "CST_PaladinHealFx";

        /// <summary>
        /// Receivers only spawn effects for players within this many units of the local player,
        /// compared as squared distance.
        /// </summary>
        private const float ReceiveMaxDistance = 90f;

        /// <summary>
        /// Kind codes sent as the RPC's int argument; OnReceive drops any value other than these
        /// four.
        /// </summary>
        private const int KindCastStart = 0;

        private const int KindTargetStart = 1;

        private const int KindStop = 2;

        private const int KindSound = 3;

        private const string HealSfxName = "sfx_dverger_heal_finish";

        private const float BurstMaxRadius = 15f;

        /// <summary>
        /// Values carried in data.y of a stop message to select which table to clear. They are
        /// compared with exact float equality, which holds because a float represents these small
        /// whole numbers exactly.
        /// </summary>
        private const float StopCastTable = 0f;

        private const float StopTargetTable = 1f;

        private const float StopBothTables = 2f;

        /// <summary>
        /// Passed to FxInstance.Lifetime: when the clamped duration is at most this value, the
        /// instance is destroyed outright instead of faded.
        /// </summary>
        private const float CastLoopDelay = 5.2f;

        private const float TargetLoopDelay = 2.2f;

        /// <summary>
        /// Fade length and tick; FadeAndDestroy runs round(0.6 / 0.15) = 4 steps.
        /// </summary>
        private const float FadeTime = 0.6f;

        private const float FadeStep = 0.15f;

        /// <summary>
        /// Upper clamp on every spawn duration, including durations received from peers.
        /// </summary>
        private const float MaxDuration = 600f;

        private const string CrossesName = "Crosses";

        /// <summary>
        /// Factor applied by DoubleCrosses to particle systems named Crosses.
        /// </summary>
        private const float CrossesMultiplier = 2f;

        private static AssetBundle _bundle;

        /// <summary>
        /// Set before loading starts, so a failed load is never retried.
        /// </summary>
        private static bool _tried;

        private static GameObject _castPrefab;

        private static GameObject _targetPrefab;

        /// <summary>
        /// Handle of the running CasterSoundLoop, kept so a new call can stop the previous loop.
        /// </summary>
        private static Coroutine _casterSound;

        /// <summary>
        /// Cached shader property id the fade uses to write alpha through a MaterialPropertyBlock
        /// without touching the shared materials.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Live instances keyed by network owner id. Spawn replaces entries and StopTable removes
        /// them, so each owner has at most one tracked cast effect and one tracked target effect.
        /// </summary>
        private static readonly Dictionary<long, FxInstance> CastActive = new Dictionary<long, FxInstance>();

        private static readonly Dictionary<long, FxInstance> TargetActive = new Dictionary<long, FxInstance>();

        /// <summary>
        /// Triggers the one-time load on first read; true only when both prefabs loaded and passed
        /// the shader check.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                if (!_tried)
                {
                    Load();
                }
                return _castPrefab != null && _targetPrefab != null;
            }
        }

        /// <summary>
        /// Spawns the cast effect on the local caster, keyed by this peer's uid. It then broadcasts
        /// the duration in data.x and the heal range in data.z, so receivers compute the same burst
        /// scale.
        /// </summary>
        internal static bool PlayCast(Player caster, float duration, float healRange)
        {
            if (caster == null || !Ready)
            {
                return false;
            }
            long ownerUid = ZNet.GetUID();
            if (!Spawn(caster, _castPrefab, CastActive, ownerUid, duration, CastLoopDelay, BurstScale(healRange)))
            {
                return false;
            }
            Broadcast(KindCastStart, ownerUid, new Vector3(duration, 0f, healRange));
            return true;
        }

        /// <summary>
        /// Plays the heal sound on the caster repeatedly for the given duration. Any earlier loop
        /// is stopped first, and the interval is floored at 0.2 seconds.
        /// </summary>
        internal static void StartCasterSound(Player caster, float duration, float interval)
        {
            if (caster == null)
            {
                return;
            }
            if (_casterSound != null)
            {
                caster.StopCoroutine(_casterSound);
            }
            _casterSound = caster.StartCoroutine(CasterSoundLoop(caster, duration, Mathf.Max(0.2f, interval)));
        }

        /// <summary>
        /// Plays once immediately, then once after each interval while the summed intervals stay
        /// below duration and the caster is alive; duration 5 with interval 2 plays at 0, 2 and 4
        /// seconds. Clearing the handle at the end tells StartCasterSound that no loop is running.
        /// </summary>
        private static IEnumerator CasterSoundLoop(Player caster, float duration, float interval)
        {
            float elapsed = 0f;
            while (elapsed < duration && caster != null && !caster.IsDead())
            {
                PlayHealSound(caster);
                yield return new WaitForSeconds(interval);
                elapsed += interval;
            }
            _casterSound = null;
        }

        /// <summary>
        /// Plays the sound locally, then asks peers to play it at this player's position. An owner
        /// of 0 means no valid network object, so nothing is sent.
        /// </summary>
        internal static void PlayHealSound(Player p)
        {
            if (p == null)
            {
                return;
            }
            PlaySfxAt(p.transform.position + Vector3.up);
            long ownerUid = OwnerOf(p);
            if (ownerUid != 0)
            {
                Broadcast(KindSound, ownerUid, Vector3.zero);
            }
        }

        private static void PlaySfxAt(Vector3 pos)
        {
            try
            {
                // The sound prefab is looked up by name among the scene's registered prefabs;
                // without a scene or a match, nothing plays.
                GameObject prefab = ((ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(HealSfxName) : null);
                if (prefab == null)
                {
                    return;
                }
                GameObject sfx = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                if (sfx != null)
                {
                    VFXManager.ApplySfxScale(sfx, 1f, 0f);
                }
            }
            catch (System.Exception ex)
            {
                // Failures are logged instead of thrown, so a sound problem does not interrupt the
                // caller.
                Plugin.Log.LogWarning("[PaladinHealFx] heal sound failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Scales the Burst child relative to a 15-unit reference radius, clamped to 0.2..3: range
        /// 15 gives 1, 30 gives 2, 60 gives 3 and 1 gives 0.2, while a non-positive range gives 1.
        /// The result is always positive, so Spawn rescales the burst for every cast effect.
        /// </summary>
        private static float BurstScale(float healRange)
        {
            return (healRange > 0f) ? Mathf.Clamp(healRange / BurstMaxRadius, 0.2f, 3f) : 1f;
        }

        /// <summary>
        /// Unlike PlayCast, keys the effect by the target's network owner and refuses targets
        /// without one, because peers locate the player by that id.
        /// </summary>
        internal static bool StartTarget(Player target, float duration)
        {
            if (target == null || !Ready)
            {
                return false;
            }
            long ownerUid = OwnerOf(target);
            if (ownerUid == 0)
            {
                return false;
            }
            if (!Spawn(target, _targetPrefab, TargetActive, ownerUid, duration, TargetLoopDelay))
            {
                return false;
            }
            Broadcast(KindTargetStart, ownerUid, new Vector3(duration, 0f, 0f));
            return true;
        }

        /// <summary>
        /// Ends the target effect for this player's owner and, when includeCast is set, the cast
        /// effect too. With includeCast the stop is broadcast even when nothing was running here,
        /// so peers still clear their copies.
        /// </summary>
        internal static void Stop(Player p, bool includeCast = false)
        {
            if (p == null)
            {
                return;
            }
            long ownerUid = OwnerOf(p);
            if (ownerUid == 0)
            {
                return;
            }
            bool stopped = StopTable(TargetActive, ownerUid);
            if (includeCast)
            {
                stopped |= StopTable(CastActive, ownerUid);
            }
            if (stopped || includeCast)
            {
                // data.y selects the tables: 1 for target only, 2 for both.
                Broadcast(KindStop, ownerUid, new Vector3(0f, includeCast ? StopBothTables : StopTargetTable, 0f));
            }
        }

        /// <summary>
        /// Dereferences the routed RPC instance without a null check, so it must run only after
        /// that instance exists.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>(RpcName, OnReceive);
        }

        private static void Broadcast(int kind, long ownerUid, Vector3 data)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                // Target 0 with the owner uid packed into the position argument; failures are
                // logged, not thrown.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, new object[3]
                {
                    kind,
                    EncodeUid(ownerUid),
                    data
                });
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[PaladinHealFx] broadcast failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors a peer's message locally. Messages from this peer are ignored because the sender
        /// spawned its own effect before broadcasting. Stops are applied with no distance check or
        /// player lookup, so effects still end for players who moved away or left.
        /// </summary>
        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            try
            {
                if (sender == ZNet.GetUID())
                {
                    return;
                }
                long ownerUid = DecodeUid(pos);
                if (kind == KindStop)
                {
                    if (data.y == StopTargetTable || data.y == StopBothTables)
                    {
                        StopTable(TargetActive, ownerUid);
                    }
                    if (data.y == StopCastTable || data.y == StopBothTables)
                    {
                        StopTable(CastActive, ownerUid);
                    }
                    return;
                }
                // Only sound, cast-start and target-start reach the spawning code below; other
                // kinds are dropped here.
                bool unknownKind;
                switch (kind)
                {
                    default:
                        unknownKind = kind != KindSound;
                        break;
                    case KindCastStart:
                    case KindTargetStart:
                        unknownKind = false;
                        break;
                }
                if (unknownKind)
                {
                    return;
                }
                Player localPlayer = Player.m_localPlayer;
                // The sound uses only the scene prefab, so it skips the bundle check that the two
                // spawn kinds need.
                if (localPlayer == null || (kind != KindSound && !Ready))
                {
                    return;
                }
                Player player = FindPlayerByOwner(ownerUid);
                // The owner's player must be loaded on this peer and within 90 units; squared
                // distances avoid a square root.
                if (player != null && !((player.transform.position - localPlayer.transform.position).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance))
                {
                    if (kind == KindSound)
                    {
                        PlaySfxAt(player.transform.position + Vector3.up);
                    }
                    else if (kind == KindCastStart)
                    {
                        // data.x is the sender's duration and data.z its heal range, rescaled here
                        // exactly as PlayCast did.
                        Spawn(player, _castPrefab, CastActive, ownerUid, data.x, CastLoopDelay, BurstScale(data.z));
                    }
                    else
                    {
                        Spawn(player, _targetPrefab, TargetActive, ownerUid, data.x, TargetLoopDelay);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[PaladinHealFx] receive failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Splits the 64-bit id into 22-, 22- and 20-bit pieces. A float holds integers exactly
        /// only up to 2^24, so each piece survives the trip.
        /// </summary>
        private static Vector3 EncodeUid(long uid)
        {
            ulong bits = (ulong)uid;
            return new Vector3((float)(bits & 0x3FFFFF), (float)((bits >> 22) & 0x3FFFFF), (float)(bits >> 44));
        }

        /// <summary>
        /// Reverses EncodeUid by casting each component back to an integer and shifting it into
        /// place. A negative id survives because the top piece carries its sign bits.
        /// </summary>
        private static long DecodeUid(Vector3 v)
        {
            ulong bits = (ulong)(long)v.x | ((ulong)(long)v.y << 22) | ((ulong)(long)v.z << 44);
            return (long)bits;
        }

        /// <summary>
        /// Returns the owner id of the player's network object, or 0 when it has no valid one;
        /// callers treat 0 as no owner.
        /// </summary>
        private static long OwnerOf(Player p)
        {
            ZNetView nview = p.GetComponent<ZNetView>();
            ZDO zdo = ((nview != null && nview.IsValid()) ? nview.GetZDO() : null);
            return (zdo != null) ? zdo.GetOwner() : 0;
        }

        /// <summary>
        /// Scans the loaded players linearly and returns the first whose owner matches, or null.
        /// </summary>
        private static Player FindPlayerByOwner(long ownerUid)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && OwnerOf(player) == ownerUid)
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces any tracked instance for the key, parents a fresh copy to the player at zero
        /// offset and starts it. The default burstScale of 0, used by target effects, leaves the
        /// Burst child unscaled. Duration is clamped to 0.5..600 seconds, so a zero or negative
        /// value still shows the effect briefly. Exceptions are logged and reported as false.
        /// </summary>
        private static bool Spawn(Player player, GameObject prefab, Dictionary<long, FxInstance> table, long key, float duration, float loopDelay, float burstScale = 0f)
        {
            try
            {
                FxInstance existing;
                if (table.TryGetValue(key, out existing) && existing != null)
                {
                    UnityEngine.Object.Destroy(existing.gameObject);
                }
                // Removed even when the stored object was already destroyed, so a failure later in
                // this method leaves no stale entry.
                table.Remove(key);
                GameObject instance = UnityEngine.Object.Instantiate(prefab);
                // Passing false keeps the prefab's local values, and the explicit resets then pin
                // the effect to the player's origin.
                instance.transform.SetParent(player.transform, false);
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
                instance.transform.localScale = Vector3.one;
                if (burstScale > 0f)
                {
                    Transform burst = instance.transform.Find("Burst");
                    if (burst != null)
                    {
                        burst.localScale = Vector3.one * burstScale;
                    }
                }
                DoubleCrosses(instance);
                FxInstance fxInstance = instance.AddComponent<FxInstance>();
                fxInstance.Begin(Mathf.Clamp(duration, 0.5f, MaxDuration), loopDelay);
                table[key] = fxInstance;
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[PaladinHealFx] spawn failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Doubles the particle capacity, the continuous emission rate and every burst's min and
        /// max count on each particle system named Crosses, inactive ones included.
        /// </summary>
        private static void DoubleCrosses(GameObject go)
        {
            foreach (ParticleSystem system in from ps in go.GetComponentsInChildren<ParticleSystem>(true)
                                            where ps.name == CrossesName
                                            select ps)
            {
                // Module structs write through to their particle system, so assigning to these
                // copies changes the spawned instance.
                ParticleSystem.MainModule main = system.main;
                main.maxParticles = Mathf.RoundToInt(main.maxParticles * CrossesMultiplier);
                ParticleSystem.EmissionModule emission = system.emission;
                emission.rateOverTimeMultiplier *= CrossesMultiplier;
                int burstCount = emission.burstCount;
                if (burstCount <= 0)
                {
                    continue;
                }
                // Bursts are read out as copies, so they are edited in an array and written back
                // with SetBursts.
                ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[burstCount];
                emission.GetBursts(bursts);
                for (int i = 0; i < burstCount; i++)
                {
                    bursts[i].count = new ParticleSystem.MinMaxCurve(bursts[i].count.constantMin * CrossesMultiplier, bursts[i].count.constantMax * CrossesMultiplier);
                }
                emission.SetBursts(bursts);
            }
        }

        /// <summary>
        /// Removes the key and ends its instance with a fade. Returns false when no entry existed
        /// or the stored object was already destroyed.
        /// </summary>
        private static bool StopTable(Dictionary<long, FxInstance> table, long key)
        {
            if (!table.TryGetValue(key, out var instance))
            {
                return false;
            }
            table.Remove(key);
            if (instance == null)
            {
                return false;
            }
            instance.EndNow();
            return true;
        }

        /// <summary>
        /// Reads the embedded resource into memory, then loads the bundle and both prefabs. Only
        /// one attempt is made; on any failure the prefab fields stay or are reset to null, which
        /// keeps Ready false.
        /// </summary>
        private static void Load()
        {
            _tried = true;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning("[PaladinHealFx] paladinhealfx resource not found - fallback to vanilla VFX");
                        return;
                    }
                    MemoryStream memoryStream = new MemoryStream();
                    stream.CopyTo(memoryStream);
                    _bundle = AssetBundle.LoadFromMemory(memoryStream.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[PaladinHealFx] paladinhealfx bundle load failed - fallback to vanilla VFX");
                    return;
                }
                _castPrefab = LoadPrefab(CastPrefabName);
                _targetPrefab = LoadPrefab(TargetPrefabName);
                int prefabCount = ((_castPrefab != null) ? 1 : 0) + ((_targetPrefab != null) ? 1 : 0);
                Plugin.Log.LogInfo($"[PaladinHealFx] bundle loaded: prefabs {prefabCount}");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[PaladinHealFx] bundle load exception: " + ex.Message + " - fallback to vanilla VFX");
                _castPrefab = null;
                _targetPrefab = null;
            }
        }

        /// <summary>
        /// Returns null, which keeps Ready false, when any material on any renderer, inactive
        /// children included, has no shader or a shader the current graphics device cannot run.
        /// </summary>
        private static GameObject LoadPrefab(string prefabName)
        {
            GameObject prefab = _bundle.LoadAsset<GameObject>(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[PaladinHealFx] prefab missing in bundle: " + prefabName);
                return null;
            }
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                Material[] sharedMaterials = renderer.sharedMaterials;
                foreach (Material material in sharedMaterials)
                {
                    if (material != null && (material.shader == null || !material.shader.isSupported))
                    {
                        Plugin.Log.LogWarning($"[PaladinHealFx] shader {((material.shader != null) ? material.shader.name : "(null)")} of {prefabName} unsupported on {SystemInfo.graphicsDeviceType}");
                        return null;
                    }
                }
            }
            return prefab;
        }

        /// <summary>
        /// Component added to each spawned effect to drive its lifetime; Begin must be called once
        /// after AddComponent.
        /// </summary>
        private class FxInstance : MonoBehaviour
        {
            /// <summary>
            /// Set when ending starts, so EndNow runs only once and Lifetime does not destroy an
            /// object that is already fading.
            /// </summary>
            private bool _ending;

            private ParticleSystem[] _systems;

            private Renderer[] _loopRenderers;

            /// <summary>
            /// Plays each collected particle system on its own, without cascading to children, then
            /// starts the lifetime timer.
            /// </summary>
            internal void Begin(float duration, float loopDelay)
            {
                _systems = GetComponentsInChildren<ParticleSystem>(true);
                foreach (ParticleSystem system in _systems)
                {
                    if (system != null)
                    {
                        system.Play(false);
                    }
                }
                StartCoroutine(Lifetime(duration, loopDelay));
            }

            /// <summary>
            /// Waits out the duration, then destroys effects at or below the loop delay at once and
            /// sends longer ones through EndNow's fade. With the cast delay of 5.2, a 4-second cast
            /// is destroyed outright and a 10-second one fades.
            /// </summary>
            private IEnumerator Lifetime(float duration, float loopDelay)
            {
                yield return new WaitForSeconds(duration);
                if (duration <= loopDelay)
                {
                    if (!_ending)
                    {
                        UnityEngine.Object.Destroy(gameObject);
                    }
                    yield break;
                }
                EndNow();
            }

            /// <summary>
            /// Stops the lifetime timer so it cannot destroy the object mid-fade. An inactive
            /// component cannot start a coroutine, so in that case the object is destroyed
            /// directly.
            /// </summary>
            internal void EndNow()
            {
                if (_ending)
                {
                    return;
                }
                _ending = true;
                StopAllCoroutines();
                if (!isActiveAndEnabled)
                {
                    UnityEngine.Object.Destroy(gameObject);
                }
                else
                {
                    StartCoroutine(FadeAndDestroy());
                }
            }

            /// <summary>
            /// Fades only the Loop child: every 0.15 seconds it sets alpha to 0.75, 0.5, 0.25 and
            /// then 0 on that child's renderers, then stops and clears its particles. Without an
            /// active Loop child, the object is destroyed immediately.
            /// </summary>
            private IEnumerator FadeAndDestroy()
            {
                Transform loop = transform.Find("Loop");
                if (loop != null && loop.gameObject.activeInHierarchy)
                {
                    _loopRenderers = loop.GetComponentsInChildren<Renderer>(true);
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    int steps = Mathf.Max(1, Mathf.RoundToInt(FadeTime / FadeStep));
                    for (int i = 1; i <= steps; i++)
                    {
                        yield return new WaitForSeconds(FadeStep);
                        float alpha = 1f - (float)i / steps;
                        foreach (Renderer renderer in _loopRenderers)
                        {
                            if (renderer == null)
                            {
                                continue;
                            }
                            // Reading the existing block first keeps any other per-renderer
                            // overrides.
                            renderer.GetPropertyBlock(block);
                            block.SetColor(ColorId, new Color(1f, 1f, 1f, alpha));
                            renderer.SetPropertyBlock(block);
                        }
                    }
                    foreach (ParticleSystem ps in loop.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        if (ps != null)
                        {
                            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        }
                    }
                }
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}

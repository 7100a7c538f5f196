using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.VFX
{
    /// <summary>
    /// Heal visuals and sounds for casters and targets, mirrored to nearby peers over one routed
    /// RPC. Active effects are tracked per owner id, one per table, so a new effect replaces the
    /// old one.
    /// </summary>
    internal static class PaladinHealFx
    {
        private const string ResourceName = "JaldaRel.asset.Resources.paladinhealfx";

        private const string CastPrefabName = "fx_paladin_heal_cast";

        private const string TargetPrefabName = "fx_paladin_heal_target";

        internal const string RpcName = "CST_PaladinHealFx";

        private const float ReceiveMaxDistance = 90f;

        /// <summary>
        /// RPC kinds 0 to 3. Senders and OnReceive must agree on these numbers.
        /// </summary>
        private const int KindCastStart = 0;

        private const int KindTargetStart = 1;

        private const int KindStop = 2;

        private const int KindSound = 3;

        private const string HealSfxName = "sfx_dverger_heal_finish";

        private const float BurstMaxRadius = 15f;

        /// <summary>
        /// Values carried in data.y of a stop message to choose which table(s) to clear.
        /// </summary>
        private const float StopCastTable = 0f;

        private const float StopTargetTable = 1f;

        private const float StopBothTables = 2f;

        /// <summary>
        /// Time after which the cast effect ends with a fade. A shorter duration is destroyed
        /// outright (see FxInstance.Lifetime).
        /// </summary>
        private const float CastLoopDelay = 5.2f;

        private const float TargetLoopDelay = 2.2f;

        private const float FadeTime = 0.6f;

        private const float FadeStep = 0.15f;

        /// <summary>
        /// Upper clamp for any requested duration, in seconds. The lower clamp is 0.5.
        /// </summary>
        private const float MaxDuration = 600f;

        private const string CrossesName = "Crosses";

        private const float CrossesMultiplier = 2f;

        private static AssetBundle _bundle;

        private static bool _tried;

        private static GameObject _castPrefab;

        private static GameObject _targetPrefab;

        private static Coroutine _casterSound;

        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private static readonly Dictionary<long, FxInstance> CastActive = new Dictionary<long, FxInstance>();

        private static readonly Dictionary<long, FxInstance> TargetActive = new Dictionary<long, FxInstance>();

        /// <summary>
        /// The first access loads the bundle. After that, no reload is tried even if loading
        /// failed, so a failed load stays false.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                if (!_tried)
                {
                    Load();
                }
                return (UnityEngine.Object)(object)_castPrefab != (UnityEngine.Object)null && (UnityEngine.Object)(object)_targetPrefab != (UnityEngine.Object)null;
            }
        }

        /// <summary>
        /// Keyed by the local network id, not the ZDO owner. Remote peers match that id against
        /// each player's ZDO owner.
        /// </summary>
        internal static bool PlayCast(Player caster, float duration, float healRange)
        {
            if ((UnityEngine.Object)(object)caster == (UnityEngine.Object)null || !Ready)
            {
                return false;
            }
            long num = ZNet.GetUID();
            if (!Spawn(caster, _castPrefab, CastActive, num, duration, 5.2f, BurstScale(healRange)))
            {
                return false;
            }
            // Packs duration into x and heal range into z, so receivers can rebuild the same burst
            // scale.
            Broadcast(0, num, new Vector3(duration, 0f, healRange));
            return true;
        }

        /// <summary>
        /// Only one caster sound loop exists at a time. Starting again stops the previous loop, and
        /// the interval is floored at 0.2 s.
        /// </summary>
        internal static void StartCasterSound(Player caster, float duration, float interval)
        {
            if ((UnityEngine.Object)(object)caster == (UnityEngine.Object)null)
            {
                return;
            }
            if (_casterSound != null)
            {
                ((MonoBehaviour)(object)caster).StopCoroutine(_casterSound);
            }
            _casterSound = ((MonoBehaviour)(object)caster).StartCoroutine(CasterSoundLoop(caster, duration, Mathf.Max(0.2f, interval)));
        }

        /// <summary>
        /// Counts intervals rather than real time. For example, duration 3 and interval 1 play at
        /// 0, 1 and 2 s, giving three sounds. The loop ends early if the caster dies or is
        /// destroyed.
        /// </summary>
        private static IEnumerator CasterSoundLoop(Player caster, float duration, float interval)
        {
            float elapsed = 0f;
            while (elapsed < duration && (UnityEngine.Object)(object)caster != (UnityEngine.Object)null && !((Character)caster).IsDead())
            {
                PlayHealSound(caster);
                yield return (object)new WaitForSeconds(interval);
                elapsed += interval;
            }
            // Clearing the handle lets a later StartCasterSound skip stopping a loop that has
            // already finished.
            _casterSound = null;
        }

        /// <summary>
        /// Plays locally first, then tells peers. With no valid ZDO owner (0) there is no
        /// broadcast, since peers could not find the player.
        /// </summary>
        internal static void PlayHealSound(Player p)
        {
            if ((UnityEngine.Object)(object)p == (UnityEngine.Object)null)
            {
                return;
            }
            // One unit above the player's position.
            PlaySfxAt(((Component)p).transform.position + Vector3.up);
            long num = OwnerOf(p);
            if (num != 0)
            {
                Broadcast(3, num, Vector3.zero);
            }
        }

        /// <summary>
        /// Uses the game's own prefab by name from ZNetScene. It does nothing when the scene or
        /// prefab is absent. Failures are logged and never thrown.
        /// </summary>
        private static void PlaySfxAt(Vector3 pos)
        {
            try
            {
                GameObject val = (((UnityEngine.Object)(object)ZNetScene.instance != (UnityEngine.Object)null) ? ZNetScene.instance.GetPrefab("sfx_dverger_heal_finish") : null);
                if ((UnityEngine.Object)(object)val == (UnityEngine.Object)null)
                {
                    return;
                }
                GameObject val2 = UnityEngine.Object.Instantiate<GameObject>(val, pos, Quaternion.identity);
                if ((UnityEngine.Object)(object)val2 != (UnityEngine.Object)null)
                {
                    VFXManager.ApplySfxScale(val2, 1f, 0f);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning((object)("[PaladinHealFx] heal sound failed: " + ex.Message));
            }
        }

        /// <summary>
        /// Divides range by BurstMaxRadius and clamps to 0.2..3. For example, 30 gives 2, 1.5 gives
        /// 0.1 raised to 0.2, and 60 gives 4 capped at 3. A range of zero or less keeps the
        /// authored size of 1.
        /// </summary>
        private static float BurstScale(float healRange)
        {
            return (healRange > 0f) ? Mathf.Clamp(healRange / 15f, 0.2f, 3f) : 1f;
        }

        internal static bool StartTarget(Player target, float duration)
        {
            if ((UnityEngine.Object)(object)target == (UnityEngine.Object)null || !Ready)
            {
                return false;
            }
            // Targets are keyed by ZDO owner. A player without a valid network view gets no
            // effect.
            long num = OwnerOf(target);
            if (num == 0)
            {
                return false;
            }
            if (!Spawn(target, _targetPrefab, TargetActive, num, duration, 2.2f))
            {
                return false;
            }
            Broadcast(1, num, new Vector3(duration, 0f, 0f));
            return true;
        }

        /// <summary>
        /// Always stops the target effect. The cast effect stops too when includeCast is true.
        /// </summary>
        internal static void Stop(Player p, bool includeCast = false)
        {
            if ((UnityEngine.Object)(object)p == (UnityEngine.Object)null)
            {
                return;
            }
            long num = OwnerOf(p);
            if (num == 0)
            {
                return;
            }
            bool num2 = StopTable(TargetActive, num);
            if (includeCast)
            {
                num2 |= StopTable(CastActive, num);
            }
            // With includeCast the message is always sent, so peers drop a cast even when nothing
            // was active locally.
            if (num2 || includeCast)
            {
                // data.y is 2 for both tables and 1 for target only.
                Broadcast(2, num, new Vector3(0f, includeCast ? 2f : 1f, 0f));
            }
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>("CST_PaladinHealFx", (Action<long, int, Vector3, Vector3>)OnReceive);
        }

        /// <summary>
        /// The owner id travels in the position vector, split by EncodeUid. Failures are logged,
        /// not thrown.
        /// </summary>
        private static void Broadcast(int kind, long ownerUid, Vector3 data)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, new object[3]
                {
                    kind,
                    EncodeUid(ownerUid),
                    data
                });
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning((object)("[PaladinHealFx] broadcast failed: " + ex.Message));
            }
        }

        /// <summary>
        /// Ignores echoes of our own broadcasts, which were already handled locally.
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
                // Stop is handled before the Ready check, because clearing tables needs no
                // prefabs. A y of 0 clears only the cast table.
                if (kind == 2)
                {
                    if (data.y == 1f || data.y == 2f)
                    {
                        StopTable(TargetActive, ownerUid);
                    }
                    if (data.y == 0f || data.y == 2f)
                    {
                        StopTable(CastActive, ownerUid);
                    }
                    return;
                }
                bool flag;
                switch (kind)
                {
                    default:
                        // Any kind other than 0, 1 or 3 is dropped here.
                        flag = kind != 3;
                        break;
                    case 0:
                    case 1:
                        flag = false;
                        break;
                }
                if (flag)
                {
                    return;
                }
                Player localPlayer = Player.m_localPlayer;
                // Sound uses a game prefab, so it plays even when the bundle failed to load.
                if ((UnityEngine.Object)(object)localPlayer == (UnityEngine.Object)null || (kind != 3 && !Ready))
                {
                    return;
                }
                Player val = FindPlayerByOwner(ownerUid);
                // 8100 is ReceiveMaxDistance squared (90 m). Effects on players farther from us,
                // or not found, are skipped.
                if (!((UnityEngine.Object)(object)val == (UnityEngine.Object)null) && !((((Component)val).transform.position - ((Component)localPlayer).transform.position).sqrMagnitude > 8100f))
                {
                    if (kind == 3)
                    {
                        PlaySfxAt(((Component)val).transform.position + Vector3.up);
                    }
                    else if (kind == 0)
                    {
                        Spawn(val, _castPrefab, CastActive, ownerUid, data.x, 5.2f, BurstScale(data.z));
                    }
                    else
                    {
                        Spawn(val, _targetPrefab, TargetActive, ownerUid, data.x, 2.2f);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning((object)("[PaladinHealFx] receive failed: " + ex.Message));
            }
        }

        /// <summary>
        /// Splits 64 bits into 22, 22 and 20 bit pieces, each small enough to be an exact integer
        /// in a float. For example, 2^22 + 5 becomes (5, 1, 0). Negative ids pass through the
        /// unsigned cast and come back intact.
        /// </summary>
        private static Vector3 EncodeUid(long uid)
        {
            ulong num = (ulong)uid;
            return new Vector3((float)(num & 0x3FFFFF), (float)((num >> 22) & 0x3FFFFF), (float)(num >> 44));
        }

        /// <summary>
        /// Exact inverse of EncodeUid. The layout must match on every peer.
        /// </summary>
        private static long DecodeUid(Vector3 v)
        {
            ulong num = (ulong)(long)v.x | ((ulong)(long)v.y << 22) | ((ulong)(long)v.z << 44);
            return (long)num;
        }

        /// <summary>
        /// Returns 0 when the player has no valid ZNetView/ZDO. Callers treat 0 as "no identity".
        /// </summary>
        private static long OwnerOf(Player p)
        {
            ZNetView component = ((Component)p).GetComponent<ZNetView>();
            ZDO val = (((UnityEngine.Object)(object)component != (UnityEngine.Object)null && component.IsValid()) ? component.GetZDO() : null);
            return (val != null) ? val.GetOwner() : 0;
        }

        /// <summary>
        /// Linear scan that returns the first player whose ZDO owner matches, or null.
        /// </summary>
        private static Player FindPlayerByOwner(long ownerUid)
        {
            foreach (Player allPlayer in Player.GetAllPlayers())
            {
                if ((UnityEngine.Object)(object)allPlayer != (UnityEngine.Object)null && OwnerOf(allPlayer) == ownerUid)
                {
                    return allPlayer;
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces any existing instance under the same key, so each table holds at most one
        /// effect per owner. Returns false only when an exception is thrown.
        /// </summary>
        private static bool Spawn(Player player, GameObject prefab, Dictionary<long, FxInstance> table, long key, float duration, float loopDelay, float burstScale = 0f)
        {
            try
            {
                FxInstance value;
                if (table.TryGetValue(key, out value) && (UnityEngine.Object)(object)value != (UnityEngine.Object)null)
                {
                    UnityEngine.Object.Destroy((UnityEngine.Object)(object)((Component)value).gameObject);
                }
                // Also drops entries whose instance was already destroyed.
                table.Remove(key);
                GameObject val = UnityEngine.Object.Instantiate<GameObject>(prefab);
                // Parented with an identity local transform, so the effect follows the player.
                val.transform.SetParent(((Component)player).transform, false);
                val.transform.localPosition = Vector3.zero;
                val.transform.localRotation = Quaternion.identity;
                val.transform.localScale = Vector3.one;
                // The default of 0 leaves the Burst child at its authored size. Target effects
                // rely on this.
                if (burstScale > 0f)
                {
                    Transform val2 = val.transform.Find("Burst");
                    if ((UnityEngine.Object)(object)val2 != (UnityEngine.Object)null)
                    {
                        val2.localScale = (Vector3.one * burstScale);
                    }
                }
                DoubleCrosses(val);
                FxInstance fxInstance = val.AddComponent<FxInstance>();
                // Duration is clamped to 0.5..600 s.
                fxInstance.Begin(Mathf.Clamp(duration, 0.5f, 600f), loopDelay);
                table[key] = fxInstance;
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning((object)("[PaladinHealFx] spawn failed: " + ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Doubles max particles, rate and burst counts of every child system named Crosses. The
        /// modules are handles, so the writes reach the live systems.
        /// </summary>
        private static void DoubleCrosses(GameObject go)
        {
            foreach (ParticleSystem item in from ps in go.GetComponentsInChildren<ParticleSystem>(true)
                                            where ((UnityEngine.Object)(object)ps).name == "Crosses"
                                            select ps)
            {
                ParticleSystem.MainModule main = item.main;
                main.maxParticles = Mathf.RoundToInt((float)main.maxParticles * 2f);
                ParticleSystem.EmissionModule emission = item.emission;
                emission.rateOverTimeMultiplier *= 2f;
                int burstCount = emission.burstCount;
                if (burstCount <= 0)
                {
                    continue;
                }
                ParticleSystem.Burst[] array = new ParticleSystem.Burst[burstCount];
                emission.GetBursts(array);
                for (int i = 0; i < burstCount; i++)
                {
                    // Rebuilding from constantMin and constantMax turns any curve-based burst
                    // count into a two-constant range.
                    array[i].count = new ParticleSystem.MinMaxCurve(array[i].count.constantMin * 2f, array[i].count.constantMax * 2f);
                }
                emission.SetBursts(array);
            }
        }

        /// <summary>
        /// Removes the entry in every case. Returns true only if a live instance was told to end.
        /// </summary>
        private static bool StopTable(Dictionary<long, FxInstance> table, long key)
        {
            if (!table.TryGetValue(key, out var value))
            {
                return false;
            }
            table.Remove(key);
            if ((UnityEngine.Object)(object)value == (UnityEngine.Object)null)
            {
                return false;
            }
            value.EndNow();
            return true;
        }

        private static void Load()
        {
            // Set before loading so that a failure is not retried on every Ready check.
            _tried = true;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("JaldaRel.asset.Resources.paladinhealfx"))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning((object)"[PaladinHealFx] paladinhealfx resource not found - fallback to vanilla VFX");
                        return;
                    }
                    MemoryStream memoryStream = new MemoryStream();
                    stream.CopyTo(memoryStream);
                    // The embedded stream is copied into a byte array for LoadFromMemory.
                    _bundle = AssetBundle.LoadFromMemory(memoryStream.ToArray());
                }
                if ((UnityEngine.Object)(object)_bundle == (UnityEngine.Object)null)
                {
                    Plugin.Log.LogWarning((object)"[PaladinHealFx] paladinhealfx bundle load failed - fallback to vanilla VFX");
                    return;
                }
                _castPrefab = LoadPrefab("fx_paladin_heal_cast");
                _targetPrefab = LoadPrefab("fx_paladin_heal_target");
                int num = (((UnityEngine.Object)(object)_castPrefab != (UnityEngine.Object)null) ? 1 : 0) + (((UnityEngine.Object)(object)_targetPrefab != (UnityEngine.Object)null) ? 1 : 0);
                Plugin.Log.LogInfo((object)$"[PaladinHealFx] bundle loaded: prefabs {num}");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning((object)("[PaladinHealFx] bundle load exception: " + ex.Message + " - fallback to vanilla VFX"));
                // Null prefabs make Ready false, so no bundle effects are spawned.
                _castPrefab = null;
                _targetPrefab = null;
            }
        }

        /// <summary>
        /// Rejects the whole prefab if any material's shader is missing or unsupported on the
        /// current graphics API.
        /// </summary>
        private static GameObject LoadPrefab(string prefabName)
        {
            GameObject val = _bundle.LoadAsset<GameObject>(prefabName);
            if ((UnityEngine.Object)(object)val == (UnityEngine.Object)null)
            {
                Plugin.Log.LogWarning((object)("[PaladinHealFx] prefab missing in bundle: " + prefabName));
                return null;
            }
            Renderer[] componentsInChildren = val.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer val2 in componentsInChildren)
            {
                Material[] sharedMaterials = val2.sharedMaterials;
                foreach (Material val3 in sharedMaterials)
                {
                    if (!((UnityEngine.Object)(object)val3 == (UnityEngine.Object)null) && ((UnityEngine.Object)(object)val3.shader == (UnityEngine.Object)null || !val3.shader.isSupported))
                    {
                        Plugin.Log.LogWarning((object)$"[PaladinHealFx] shader {(((UnityEngine.Object)(object)val3.shader != (UnityEngine.Object)null) ? ((UnityEngine.Object)val3.shader).name : "(null)")} of {prefabName} unsupported on {SystemInfo.graphicsDeviceType}");
                        return null;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Drives one spawned effect: it plays all systems, then ends by plain destroy or by a
        /// fade, depending on duration.
        /// </summary>
        private class FxInstance : MonoBehaviour
        {
            private bool _ending;

            private ParticleSystem[] _systems;

            private Renderer[] _loopRenderers;

            internal void Begin(float duration, float loopDelay)
            {
                _systems = GetComponentsInChildren<ParticleSystem>(true);
                foreach (ParticleSystem system in _systems)
                {
                    if ((UnityEngine.Object)(object)system != (UnityEngine.Object)null)
                    {
                        // Children are not included because every system is already in the list.
                        system.Play(false);
                    }
                }
                StartCoroutine(Lifetime(duration, loopDelay));
            }

            private IEnumerator Lifetime(float duration, float loopDelay)
            {
                yield return (object)new WaitForSeconds(duration);
                // If the duration is no longer than the loop delay, the object is destroyed
                // without a fade. For example, a 2 s target effect with a 2.2 s delay is simply
                // removed.
                if (duration <= loopDelay)
                {
                    if (!_ending)
                    {
                        UnityEngine.Object.Destroy((UnityEngine.Object)(object)gameObject);
                    }
                    yield break;
                }
                EndNow();
            }

            /// <summary>
            /// Runs once. StopAllCoroutines cancels the pending Lifetime so it cannot destroy
            /// mid-fade.
            /// </summary>
            internal void EndNow()
            {
                if (_ending)
                {
                    return;
                }
                _ending = true;
                StopAllCoroutines();
                // A disabled component cannot start coroutines, so the object is destroyed
                // directly.
                if (!isActiveAndEnabled)
                {
                    UnityEngine.Object.Destroy((UnityEngine.Object)(object)gameObject);
                }
                else
                {
                    StartCoroutine(FadeAndDestroy());
                }
            }

            /// <summary>
            /// Fades only an active Loop child. Without one, the object is destroyed at once.
            /// </summary>
            private IEnumerator FadeAndDestroy()
            {
                Transform loop = transform.Find("Loop");
                if ((UnityEngine.Object)(object)loop != (UnityEngine.Object)null && loop.gameObject.activeInHierarchy)
                {
                    _loopRenderers = loop.GetComponentsInChildren<Renderer>(true);
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    // 0.6 / 0.15 gives 4 steps, so alpha goes 0.75, 0.5, 0.25, 0 at 0.15 s
                    // intervals.
                    int steps = Mathf.Max(1, Mathf.RoundToInt(FadeTime / FadeStep));
                    for (int i = 1; i <= steps; i++)
                    {
                        yield return (object)new WaitForSeconds(FadeStep);
                        float alpha = 1f - (float)i / (float)steps;
                        foreach (Renderer renderer in _loopRenderers)
                        {
                            if ((UnityEngine.Object)(object)renderer == (UnityEngine.Object)null)
                            {
                                continue;
                            }
                            // A property block changes this renderer only, leaving the shared
                            // material untouched.
                            renderer.GetPropertyBlock(block);
                            block.SetColor(ColorId, new Color(1f, 1f, 1f, alpha));
                            renderer.SetPropertyBlock(block);
                        }
                    }
                    // Clears any remaining loop particles so none linger after the mesh has faded.
                    foreach (ParticleSystem ps in loop.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        if ((UnityEngine.Object)(object)ps != (UnityEngine.Object)null)
                        {
                            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        }
                    }
                }
                UnityEngine.Object.Destroy((UnityEngine.Object)(object)gameObject);
            }
        }
    }
}

using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.VFX
{
    /// <summary>
    /// Judgment summon and strike visuals, mirrored to peers. The kind indexes PrefabNames: even
    /// kinds are summons, odd kinds are strikes, and variant v maps to kinds 2v and 2v+1.
    /// </summary>
    internal static class PaladinJudgmentFx
    {
        internal const string RpcName = "CST_PaladinJudgmentFx";

        private static readonly string[] PrefabNames = new string[4] { "Judgment_Mace_Summon", "Judgment_Mace_Strike", "Judgment_Sword_Summon", "Judgment_Sword_Strike" };

        private static readonly GameObject[] Prefabs = new GameObject[4];

        private static AssetBundle _bundle;

        private static bool _tried;

        private const string ResourceName = "JaldaRel.asset.Resources.paladinjudgment";

        /// <summary>
        /// Compared squared as 8100 in OnReceive.
        /// </summary>
        private const float ReceiveMaxDistance = 90f;

        private const float SummonLifetime = 1.2f;

        private const float StrikeLifetime = 6f;

        private const float BaseRange = 8f;

        private const string GroundChild = "Ground";

        private const float GroundSampleRadius = 3f;

        private const float GroundRayUp = 2f;

        private const float MaxGroundTilt = 35f;

        private const string GuardPrefabName = "Judgment_Guard_Zone";

        private static GameObject _guardPrefab;

        private static bool _guardTried;

        /// <summary>
        /// A summon carries the caster's encoded owner id in the position slot, so peers attach it
        /// to that player.
        /// </summary>
        internal static bool PlaySummon(Player caster, int variant)
        {
            if ((UnityEngine.Object)(object)caster == (UnityEngine.Object)null || !SpawnSummon(caster, variant * 2))
            {
                return false;
            }
            Broadcast(variant * 2, EncodeUid(OwnerOf(caster)), Vector3.zero);
            return true;
        }

        /// <summary>
        /// A strike is world-placed. Data packs forward x, forward z and range, and the forward y
        /// component is dropped.
        /// </summary>
        internal static bool PlayStrike(int variant, Vector3 pos, Vector3 forward, float range)
        {
            if (!SpawnStrike(variant * 2 + 1, pos, forward.x, forward.z, range))
            {
                return false;
            }
            Broadcast(variant * 2 + 1, pos, new Vector3(forward.x, forward.z, range));
            return true;
        }

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>("CST_PaladinJudgmentFx", (Action<long, int, Vector3, Vector3>)OnReceive);
        }

        private static void Broadcast(int kind, Vector3 pos, Vector3 data)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, new object[3] { kind, pos, data });
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning((object)("[PaladinJudgmentFx] broadcast failed: " + ex.Message));
            }
        }

        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            try
            {
                if (sender == ZNet.GetUID())
                {
                    return;
                }
                Player localPlayer = Player.m_localPlayer;
                // Kinds outside 0..3 are dropped, which also keeps the Prefabs index in bounds.
                if (!((UnityEngine.Object)(object)localPlayer == (UnityEngine.Object)null) && kind >= 0 && kind <= 3)
                {
                    if ((kind & 1) == 0)
                    {
                        // Summon distance is measured to the caster. Strike distance is measured
                        // to the strike point.
                        Player val = FindPlayerByOwner(DecodeUid(pos));
                        if (!((UnityEngine.Object)(object)val == (UnityEngine.Object)null) && !((((Component)localPlayer).transform.position - ((Component)val).transform.position).sqrMagnitude > 8100f))
                        {
                            SpawnSummon(val, kind);
                        }
                    }
                    else if (!((((Component)localPlayer).transform.position - pos).sqrMagnitude > 8100f))
                    {
                        SpawnStrike(kind, pos, data.x, data.y, data.z);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning((object)("[PaladinJudgmentFx] receive failed: " + ex.Message));
            }
        }

        /// <summary>
        /// Parented to the caster and destroyed after SummonLifetime.
        /// </summary>
        private static bool SpawnSummon(Player caster, int kind)
        {
            GameObject prefab = GetPrefab(kind);
            if ((UnityEngine.Object)(object)prefab == (UnityEngine.Object)null)
            {
                return false;
            }
            try
            {
                GameObject val = UnityEngine.Object.Instantiate<GameObject>(prefab, ((Component)caster).transform);
                val.transform.localPosition = Vector3.zero;
                val.transform.localRotation = Quaternion.identity;
                UnityEngine.Object.Destroy((UnityEngine.Object)(object)val, 1.2f);
                Vector3 position = ((Component)caster).transform.position;
                Vector3 groundNormal = GetGroundNormal(position, position.y + 2f);
                // On flat ground, Ground children keep their authored rotation.
                if (groundNormal != Vector3.up)
                {
                    Transform[] componentsInChildren = val.GetComponentsInChildren<Transform>(true);
                    foreach (Transform val2 in componentsInChildren)
                    {
                        // The root is excluded. Only descendants named Ground get a world-space
                        // tilt matching the slope.
                        if ((UnityEngine.Object)(object)val2 != (UnityEngine.Object)(object)val.transform && ((UnityEngine.Object)(object)val2).name == "Ground")
                        {
                            val2.rotation = Quaternion.FromToRotation(Vector3.up, groundNormal);
                        }
                    }
                }
                PlayAll(val);
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning((object)("[PaladinJudgmentFx] summon spawn failed: " + ex.Message));
                return false;
            }
        }

        private static bool SpawnStrike(int kind, Vector3 pos, float fwdX, float fwdZ, float range)
        {
            GameObject prefab = GetPrefab(kind);
            if ((UnityEngine.Object)(object)prefab == (UnityEngine.Object)null)
            {
                return false;
            }
            try
            {
                // Uses the horizontal forward only. A near-zero vector falls back to world
                // forward.
                Vector3 val = new Vector3(fwdX, 0f, fwdZ);
                if (val.sqrMagnitude < 0.0001f)
                {
                    val = Vector3.forward;
                }
                Vector3 vector = GetGroundNormal(pos, pos.y + 2f);
                // The yaw is applied first, then the tilt onto the ground normal.
                Quaternion quaternion = Quaternion.FromToRotation(Vector3.up, vector) * Quaternion.LookRotation(val.normalized, Vector3.up);
                GameObject val2 = UnityEngine.Object.Instantiate<GameObject>(prefab, pos, quaternion);
                UnityEngine.Object.Destroy((UnityEngine.Object)(object)val2, 6f);
                // Scale is range / BaseRange, clamped to 0.5..2.5, relative to the prefab's scale.
                // For example, range 12 gives 1.5, and range 2 gives 0.25 raised to 0.5.
                val2.transform.localScale = prefab.transform.localScale * Mathf.Clamp(range / 8f, 0.5f, 2.5f);
                PlayAll(val2);
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning((object)("[PaladinJudgmentFx] strike spawn failed: " + ex.Message));
                return false;
            }
        }

        private static void PlayAll(GameObject go)
        {
            ParticleSystem[] componentsInChildren = go.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem val in componentsInChildren)
            {
                ParticleSystem.MainModule val2 = val.main;
                // Hierarchy scaling lets the root scale set by SpawnStrike affect the particles.
                // It is set before playing.
                val2.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            ParticleSystem[] componentsInChildren2 = go.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem val3 in componentsInChildren2)
            {
                val3.Play(true);
            }
        }

        /// <summary>
        /// Asks ZoneSystem for the solid height at p's x/z, starting from rayY. Returns fallbackY
        /// when that fails or ZoneSystem is absent.
        /// </summary>
        internal static float SampleGroundY(Vector3 p, float rayY, float fallbackY)
        {
            ZoneSystem instance = ZoneSystem.instance;
            if ((UnityEngine.Object)(object)instance != (UnityEngine.Object)null && instance.GetSolidHeight(new Vector3(p.x, rayY, p.z), out var height, 0))
            {
                return height;
            }
            return fallbackY;
        }

        internal static Vector3 GetGroundNormal(Vector3 p, float rayY)
        {
            try
            {
                ZoneSystem instance = ZoneSystem.instance;
                if ((UnityEngine.Object)(object)instance == (UnityEngine.Object)null)
                {
                    return Vector3.up;
                }
                // Sample offset in metres, equal to GroundSampleRadius.
                float num = 3f;
                // NaN marks a failed centre sample. Failed side samples fall back to the centre
                // height instead, giving zero slope on that axis.
                float num2 = SampleGroundY(p, rayY, float.NaN);
                if (float.IsNaN(num2))
                {
                    return Vector3.up;
                }
                float num3 = SampleGroundY(p + new Vector3(num, 0f, 0f), rayY, num2);
                float num4 = SampleGroundY(p - new Vector3(num, 0f, 0f), rayY, num2);
                float num5 = SampleGroundY(p + new Vector3(0f, 0f, num), rayY, num2);
                float num6 = SampleGroundY(p - new Vector3(0f, 0f, num), rayY, num2);
                // Central differences over 6 m. For example, with east 1.5 higher than west, x =
                // -1.5 / 6 = -0.25, giving a normal tilted about 14 degrees.
                Vector3 val = new Vector3((0f - (num3 - num4)) / (2f * num), 1f, (0f - (num5 - num6)) / (2f * num)).normalized;
                float num7 = Vector3.Angle(Vector3.up, val);
                if (num7 > 35f)
                {
                    // Limits the tilt to MaxGroundTilt. For example, 50 degrees uses a slerp
                    // factor of 0.7, which gives 35 degrees.
                    val = Vector3.Slerp(Vector3.up, val, 35f / num7);
                }
                return val;
            }
            catch
            {
                return Vector3.up;
            }
        }

        /// <summary>
        /// Shares the bundle with the judgment prefabs. The guard prefab is looked up once and
        /// stays null if missing or if its shaders are unsupported.
        /// </summary>
        internal static GameObject GetGuardPrefab()
        {
            if (!_tried)
            {
                Load();
            }
            if ((UnityEngine.Object)(object)_bundle == (UnityEngine.Object)null)
            {
                return null;
            }
            if (!_guardTried)
            {
                _guardTried = true;
                try
                {
                    GameObject val = _bundle.LoadAsset<GameObject>("Judgment_Guard_Zone");
                    if ((UnityEngine.Object)(object)val != (UnityEngine.Object)null && ShadersSupported(val, out var _))
                    {
                        _guardPrefab = val;
                    }
                }
                catch
                {
                    _guardPrefab = null;
                }
            }
            return _guardPrefab;
        }

        /// <summary>
        /// The caller must keep kind within 0..3. A null slot means the prefab was missing or
        /// rejected.
        /// </summary>
        private static GameObject GetPrefab(int kind)
        {
            if (!_tried)
            {
                Load();
            }
            return Prefabs[kind];
        }

        private static void Load()
        {
            _tried = true;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("JaldaRel.asset.Resources.paladinjudgment"))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning((object)"[PaladinJudgmentFx] paladinjudgment embedded resource not found - fallback to vanilla effects");
                        return;
                    }
                    MemoryStream memoryStream = new MemoryStream();
                    stream.CopyTo(memoryStream);
                    _bundle = AssetBundle.LoadFromMemory(memoryStream.ToArray());
                }
                if ((UnityEngine.Object)(object)_bundle == (UnityEngine.Object)null)
                {
                    Plugin.Log.LogWarning((object)"[PaladinJudgmentFx] paladinjudgment bundle load failed - fallback to vanilla effects");
                    return;
                }
                // A missing or unsupported prefab leaves only its own slot null. The other prefabs
                // still load.
                int num = 0;
                for (int i = 0; i < PrefabNames.Length; i++)
                {
                    GameObject val = _bundle.LoadAsset<GameObject>(PrefabNames[i]);
                    if ((UnityEngine.Object)(object)val == (UnityEngine.Object)null)
                    {
                        Plugin.Log.LogWarning((object)("[PaladinJudgmentFx] prefab not found in bundle: " + PrefabNames[i]));
                        continue;
                    }
                    if (!ShadersSupported(val, out var badShader))
                    {
                        Plugin.Log.LogWarning((object)$"[PaladinJudgmentFx] shader {badShader} unsupported on {SystemInfo.graphicsDeviceType} ({PrefabNames[i]})");
                        continue;
                    }
                    Prefabs[i] = val;
                    num++;
                }
                Plugin.Log.LogInfo((object)$"[PaladinJudgmentFx] bundle loaded ({num}/{PrefabNames.Length} prefabs), graphics API={SystemInfo.graphicsDeviceType}");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning((object)("[PaladinJudgmentFx] bundle load exception: " + ex.Message + " - fallback to vanilla effects"));
                // After an exception, every slot is cleared, so all spawns return false.
                Array.Clear((Array)Prefabs, 0, Prefabs.Length);
            }
        }

        /// <summary>
        /// Checks every material and each particle trail material. Reports the name of the first
        /// failing shader.
        /// </summary>
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            Renderer[] componentsInChildren = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer val in componentsInChildren)
            {
                Material[] sharedMaterials = val.sharedMaterials;
                foreach (Material val2 in sharedMaterials)
                {
                    if (!((UnityEngine.Object)(object)val2 == (UnityEngine.Object)null) && ((UnityEngine.Object)(object)val2.shader == (UnityEngine.Object)null || !val2.shader.isSupported))
                    {
                        badShader = (((UnityEngine.Object)(object)val2.shader != (UnityEngine.Object)null) ? ((UnityEngine.Object)val2.shader).name : "(null)");
                        return false;
                    }
                }
                ParticleSystemRenderer particleSystemRenderer = val as ParticleSystemRenderer;
                Material val3 = (((UnityEngine.Object)(object)particleSystemRenderer != (UnityEngine.Object)null) ? particleSystemRenderer.trailMaterial : null);
                if ((UnityEngine.Object)(object)val3 != (UnityEngine.Object)null && ((UnityEngine.Object)(object)val3.shader == (UnityEngine.Object)null || !val3.shader.isSupported))
                {
                    badShader = (((UnityEngine.Object)(object)val3.shader != (UnityEngine.Object)null) ? ((UnityEngine.Object)val3.shader).name : "(null)");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same 22/22/20 split as PaladinHealFx. Senders and receivers must use the same layout.
        /// </summary>
        private static Vector3 EncodeUid(long uid)
        {
            ulong num = (ulong)uid;
            return new Vector3((float)(num & 0x3FFFFF), (float)((num >> 22) & 0x3FFFFF), (float)(num >> 44));
        }

        private static long DecodeUid(Vector3 v)
        {
            ulong num = (ulong)(long)v.x | ((ulong)(long)v.y << 22) | ((ulong)(long)v.z << 44);
            return (long)num;
        }

        private static long OwnerOf(Player p)
        {
            ZNetView component = ((Component)p).GetComponent<ZNetView>();
            ZDO val = ((((UnityEngine.Object)(object)component != (UnityEngine.Object)null) && component.IsValid()) ? component.GetZDO() : null);
            return (val != null) ? val.GetOwner() : 0;
        }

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
    }
}

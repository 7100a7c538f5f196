/*
 * Spawns one-shot judgment effects from an embedded asset bundle and mirrors them to nearby peers
 * through one routed RPC. The four prefabs are indexed by kind: even kinds are summons attached to
 * the caster, odd kinds are strikes placed at a world position, and variant v maps to kinds 2v and
 * 2v+1. Both spawns tilt toward the ground slope from GetGroundNormal and are destroyed on a fixed
 * timer. The bundle is loaded once on first use, and GetGuardPrefab pulls one more prefab from the
 * same bundle on demand.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace JaldaRel.VFX
{
    internal static class PaladinJudgmentFx
    {
        internal const string RpcName = "CST_PaladinJudgmentFx";

        /// <summary>
        /// Order matters: the index is the kind code, so each summon sits at an even index with its
        /// strike directly after it.
        /// </summary>
        private static readonly string[] PrefabNames = new string[4] { "Judgment_Mace_Summon", "Judgment_Mace_Strike", "Judgment_Sword_Summon", "Judgment_Sword_Strike" };

        /// <summary>
        /// Parallel to PrefabNames. A slot stays null when its prefab is missing or uses an
        /// unsupported shader, and spawning that kind then returns false.
        /// </summary>
        private static readonly GameObject[] Prefabs = new GameObject[4];

        private static AssetBundle _bundle;

        private static bool _tried;

        private const string ResourceName = "JaldaRel.asset.Resources.paladinjudgment";

        private const float ReceiveMaxDistance = 90f;

        /// <summary>
        /// Seconds before spawned summon and strike objects are destroyed.
        /// </summary>
        private const float SummonLifetime = 1.2f;

        private const float StrikeLifetime = 6f;

        /// <summary>
        /// Strike range at which the effect keeps the prefab's own scale.
        /// </summary>
        private const float BaseRange = 8f;

        private const string GroundChild = "Ground";

        /// <summary>
        /// Horizontal offset of the four side height samples used for the slope.
        /// </summary>
        private const float GroundSampleRadius = 3f;

        /// <summary>
        /// Height above the point at which ground sampling starts.
        /// </summary>
        private const float GroundRayUp = 2f;

        /// <summary>
        /// Largest slope in degrees the effects follow; steeper ground is limited to this angle.
        /// </summary>
        private const float MaxGroundTilt = 35f;

        private const string GuardPrefabName = "Judgment_Guard_Zone";

        private static GameObject _guardPrefab;

        /// <summary>
        /// Separate one-time flag, so the guard prefab is looked up once, independently of the main
        /// load.
        /// </summary>
        private static bool _guardTried;

        /// <summary>
        /// variant must be 0 or 1 to index the four prefabs. The local spawn comes first. The
        /// broadcast carries the caster's owner id packed into the position argument, because
        /// summons follow the caster rather than a point.
        /// </summary>
        internal static bool PlaySummon(Player caster, int variant)
        {
            if (caster == null || !SpawnSummon(caster, variant * 2))
            {
                return false;
            }
            Broadcast(variant * 2, EncodeUid(OwnerOf(caster)), Vector3.zero);
            return true;
        }

        /// <summary>
        /// Strikes need no player: pos is sent as a world position, and data packs forward x,
        /// forward z and range in the order OnReceive unpacks them.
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
            ZRoutedRpc.instance.Register<int, Vector3, Vector3>(RpcName, OnReceive);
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
                Plugin.Log.LogWarning("[PaladinJudgmentFx] broadcast failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Ignores its own echoes and kinds outside 0..3. Summon kinds decode the owner id and
        /// check the caster's distance; strike kinds check the strike point's distance instead,
        /// both against 90 units squared.
        /// </summary>
        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            try
            {
                if (sender == ZNet.GetUID())
                {
                    return;
                }
                Player localPlayer = Player.m_localPlayer;
                if (localPlayer != null && kind >= 0 && kind <= 3)
                {
                    if ((kind & 1) == 0)
                    {
                        Player caster = FindPlayerByOwner(DecodeUid(pos));
                        if (caster != null && !((localPlayer.transform.position - caster.transform.position).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance))
                        {
                            SpawnSummon(caster, kind);
                        }
                    }
                    else if (!((localPlayer.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance))
                    {
                        SpawnStrike(kind, pos, data.x, data.y, data.z);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[PaladinJudgmentFx] receive failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Attaches the effect to the caster so it follows them, and destroys it after 1.2 seconds.
        /// Children named Ground are turned to match the slope; an exactly flat normal skips that
        /// search.
        /// </summary>
        private static bool SpawnSummon(Player caster, int kind)
        {
            GameObject prefab = GetPrefab(kind);
            if (prefab == null)
            {
                return false;
            }
            try
            {
                GameObject fx = UnityEngine.Object.Instantiate(prefab, caster.transform);
                fx.transform.localPosition = Vector3.zero;
                fx.transform.localRotation = Quaternion.identity;
                UnityEngine.Object.Destroy(fx, SummonLifetime);
                Vector3 position = caster.transform.position;
                Vector3 groundNormal = GetGroundNormal(position, position.y + GroundRayUp);
                if (groundNormal != Vector3.up)
                {
                    foreach (Transform child in fx.GetComponentsInChildren<Transform>(true))
                    {
                        if (child != fx.transform && child.name == GroundChild)
                        {
                            child.rotation = Quaternion.FromToRotation(Vector3.up, groundNormal);
                        }
                    }
                }
                PlayAll(fx);
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[PaladinJudgmentFx] summon spawn failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds the rotation as a yaw from the flattened forward, then a tilt from up to the
        /// ground normal. A forward shorter than 0.01 falls back to world forward.
        /// </summary>
        private static bool SpawnStrike(int kind, Vector3 pos, float fwdX, float fwdZ, float range)
        {
            GameObject prefab = GetPrefab(kind);
            if (prefab == null)
            {
                return false;
            }
            try
            {
                Vector3 flatForward = new Vector3(fwdX, 0f, fwdZ);
                if (flatForward.sqrMagnitude < 0.0001f)
                {
                    flatForward = Vector3.forward;
                }
                Vector3 groundNormal = GetGroundNormal(pos, pos.y + GroundRayUp);
                Quaternion rotation = Quaternion.FromToRotation(Vector3.up, groundNormal) * Quaternion.LookRotation(flatForward.normalized, Vector3.up);
                GameObject fx = UnityEngine.Object.Instantiate(prefab, pos, rotation);
                UnityEngine.Object.Destroy(fx, StrikeLifetime);
                // Scale is range / 8 clamped to 0.5..2.5: range 8 gives 1, 16 gives 2, 30 gives
                // 2.5 and 2 gives 0.5. The object has no parent, so local scale equals world
                // scale.
                fx.transform.localScale = prefab.transform.localScale * Mathf.Clamp(range / BaseRange, 0.5f, 2.5f);
                PlayAll(fx);
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[PaladinJudgmentFx] strike spawn failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Hierarchy scaling lets the root scale set in SpawnStrike reach every particle system, so
        /// it is set on all systems before any of them plays.
        /// </summary>
        private static void PlayAll(GameObject go)
        {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Play(true);
            }
        }

        /// <summary>
        /// Returns the solid height found from rayY at p's x and z, or fallbackY when there is no
        /// hit or no zone system.
        /// </summary>
        internal static float SampleGroundY(Vector3 p, float rayY, float fallbackY)
        {
            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem != null && zoneSystem.GetSolidHeight(new Vector3(p.x, rayY, p.z), out var height, 0))
            {
                return height;
            }
            return fallbackY;
        }

        /// <summary>
        /// Estimates the slope by central differences: heights 3 units east, west, north and south
        /// give the normal (-(E-W)/6, 1, -(N-S)/6), normalized. If east is 1 higher than west, x is
        /// about -0.17 and the tilt about 9.5 degrees. A side with no hit reuses the centre height,
        /// while a missing centre or any exception returns straight up. Tilts above 35 degrees are
        /// slerped back, so 50 degrees uses factor 0.7 and ends at 35.
        /// </summary>
        internal static Vector3 GetGroundNormal(Vector3 p, float rayY)
        {
            try
            {
                ZoneSystem zoneSystem = ZoneSystem.instance;
                if (zoneSystem == null)
                {
                    return Vector3.up;
                }
                float offset = GroundSampleRadius;
                float centerY = SampleGroundY(p, rayY, float.NaN);
                if (float.IsNaN(centerY))
                {
                    return Vector3.up;
                }
                float eastY = SampleGroundY(p + new Vector3(offset, 0f, 0f), rayY, centerY);
                float westY = SampleGroundY(p - new Vector3(offset, 0f, 0f), rayY, centerY);
                float northY = SampleGroundY(p + new Vector3(0f, 0f, offset), rayY, centerY);
                float southY = SampleGroundY(p - new Vector3(0f, 0f, offset), rayY, centerY);
                Vector3 normal = new Vector3((0f - (eastY - westY)) / (2f * offset), 1f, (0f - (northY - southY)) / (2f * offset)).normalized;
                float tilt = Vector3.Angle(Vector3.up, normal);
                if (tilt > MaxGroundTilt)
                {
                    normal = Vector3.Slerp(Vector3.up, normal, MaxGroundTilt / tilt);
                }
                return normal;
            }
            catch
            {
                return Vector3.up;
            }
        }

        /// <summary>
        /// Loads the main bundle if needed, then tries the guard prefab once. The prefab is kept
        /// only when its shaders are supported; otherwise every later call returns null.
        /// </summary>
        internal static GameObject GetGuardPrefab()
        {
            if (!_tried)
            {
                Load();
            }
            if (_bundle == null)
            {
                return null;
            }
            if (!_guardTried)
            {
                _guardTried = true;
                try
                {
                    GameObject prefab = _bundle.LoadAsset<GameObject>(GuardPrefabName);
                    if (prefab != null && ShadersSupported(prefab, out var _))
                    {
                        _guardPrefab = prefab;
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
        /// Triggers the one-time load on first use; kind must be 0..3.
        /// </summary>
        private static GameObject GetPrefab(int kind)
        {
            if (!_tried)
            {
                Load();
            }
            return Prefabs[kind];
        }

        /// <summary>
        /// Reads the embedded resource into memory and loads the four prefabs, skipping any that
        /// are missing or fail the shader check. An exception clears every slot, so no kind can
        /// spawn.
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
                        Plugin.Log.LogWarning("[PaladinJudgmentFx] paladinjudgment embedded resource not found - fallback to vanilla effects");
                        return;
                    }
                    MemoryStream memoryStream = new MemoryStream();
                    stream.CopyTo(memoryStream);
                    _bundle = AssetBundle.LoadFromMemory(memoryStream.ToArray());
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[PaladinJudgmentFx] paladinjudgment bundle load failed - fallback to vanilla effects");
                    return;
                }
                int loaded = 0;
                for (int i = 0; i < PrefabNames.Length; i++)
                {
                    GameObject prefab = _bundle.LoadAsset<GameObject>(PrefabNames[i]);
                    if (prefab == null)
                    {
                        Plugin.Log.LogWarning("[PaladinJudgmentFx] prefab not found in bundle: " + PrefabNames[i]);
                        continue;
                    }
                    if (!ShadersSupported(prefab, out var badShader))
                    {
                        Plugin.Log.LogWarning($"[PaladinJudgmentFx] shader {badShader} unsupported on {SystemInfo.graphicsDeviceType} ({PrefabNames[i]})");
                        continue;
                    }
                    Prefabs[i] = prefab;
                    loaded++;
                }
                Plugin.Log.LogInfo($"[PaladinJudgmentFx] bundle loaded ({loaded}/{PrefabNames.Length} prefabs), graphics API={SystemInfo.graphicsDeviceType}");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[PaladinJudgmentFx] bundle load exception: " + ex.Message + " - fallback to vanilla effects");
                Array.Clear(Prefabs, 0, Prefabs.Length);
            }
        }

        /// <summary>
        /// Checks every renderer's shared materials and, for particle renderers, the trail material
        /// as well. Reports the first failing shader's name, or (null) when the shader is missing.
        /// </summary>
        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material != null && (material.shader == null || !material.shader.isSupported))
                    {
                        badShader = ((material.shader != null) ? material.shader.name : "(null)");
                        return false;
                    }
                }
                ParticleSystemRenderer particleSystemRenderer = renderer as ParticleSystemRenderer;
                Material trailMaterial = ((particleSystemRenderer != null) ? particleSystemRenderer.trailMaterial : null);
                if (trailMaterial != null && (trailMaterial.shader == null || !trailMaterial.shader.isSupported))
                {
                    badShader = ((trailMaterial.shader != null) ? trailMaterial.shader.name : "(null)");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same 22/22/20-bit split as in PaladinHealFx, so the id fits exactly in three floats.
        /// </summary>
        private static Vector3 EncodeUid(long uid)
        {
            ulong bits = (ulong)uid;
            return new Vector3((float)(bits & 0x3FFFFF), (float)((bits >> 22) & 0x3FFFFF), (float)(bits >> 44));
        }

        /// <summary>
        /// Inverse of EncodeUid: each component is cast back to an integer and shifted into place.
        /// </summary>
        private static long DecodeUid(Vector3 v)
        {
            ulong bits = (ulong)(long)v.x | ((ulong)(long)v.y << 22) | ((ulong)(long)v.z << 44);
            return (long)bits;
        }

        /// <summary>
        /// Owner id of the player's network object, or 0 when it has no valid one.
        /// </summary>
        private static long OwnerOf(Player p)
        {
            ZNetView nview = p.GetComponent<ZNetView>();
            ZDO zdo = ((nview != null && nview.IsValid()) ? nview.GetZDO() : null);
            return (zdo != null) ? zdo.GetOwner() : 0;
        }

        /// <summary>
        /// First loaded player whose owner matches, or null.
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
    }
}

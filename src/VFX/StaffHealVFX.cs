/*
 * Plays the healing-staff visuals and sounds on this client, then sends the same event as a routed
 * RPC so that nearby clients replay it. Prefabs come from an asset bundle embedded in the
 * assembly. The bundle is loaded once, on the first prefab request, into a static cache, and every
 * spawn helper returns false when its prefab is absent. The Nova ring is fitted to the ground with
 * a least-squares plane built from raycasts, scaled by the cast range and hue-shifted. On receipt,
 * the code drops its own echoes and distant events, then reuses the same spawn helpers, attaching
 * to a matched player when it finds one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JaldaRel.Audio;
using UnityEngine;

namespace JaldaRel.VFX
{
    // 지팡이 힐 전용 비주얼 이펙트. 임베디드 리소스의 staffheal 번들을 메모리에서 로드해 쓴다.
    //
    //   Heal_Nova   : 시전 지점 지면 링 (시전 범위에 비례한 크기, 지면 평면에 맞춰 기울임)
    //   Heal_Caster : 시전자에게 부착되는 이펙트
    //   Heal_Target : 치유 대상에게 부착되는 이펙트
    //   Heal_Bolt   : 타격 지점 이펙트
    //
    // 각 연출은 RPC로 브로드캐스트되어 근처 다른 플레이어에게서도 재생된다.
    internal static class StaffHealVFX
    {
        private const string ResourceName = "JaldaRel.asset.Resources.staffheal";
        private const string NovaPrefab = "Heal_Nova";
        private const string CasterPrefab = "Heal_Caster";
        private const string TargetPrefab = "Heal_Target";
        private const string BoltPrefab = "Heal_Bolt";

        /// <summary>
        /// Only Load fills this cache, and only with prefabs whose shaders pass ShadersSupported. A
        /// name missing from it means that effect is unavailable for the whole session.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static AssetBundle _bundle;
        /// <summary>
        /// Load sets this flag first, so a load is attempted at most once even when it fails. Later
        /// GetPrefab calls only read the cache, which may be empty.
        /// </summary>
        private static bool _tried;

        // 수신측에서 연출을 재생할 최대 거리.
        private const float ReceiveMaxDistance = 90f;

        // Nova는 시전 범위에 비례해 키운다(기준 12m = 번들 원본 크기).
        private const float NovaBaseRadius = 12f;
        /// <summary>
        /// The receiver attaches the target effect to a player within this distance of the
        /// broadcast position. The check uses the squared distance, which is 2.25.
        /// </summary>
        private const float TargetMatchDistance = 1.5f; // 수신측 대상 매칭 반경
        private const int NovaSampleCount = 8;
        /// <summary>
        /// Ring samples sit at this fraction of the range, so a range of 12 gives a sampling ring
        /// of 7.2 m.
        /// </summary>
        private const float NovaSampleRatio = 0.6f; // 지면 평면 추정용 샘플 링 비율
        /// <summary>
        /// Maximum ring tilt, in degrees. NovaLift then raises the ring along its tilted normal.
        /// </summary>
        private const float MaxNovaTilt = 30f;
        private const float NovaLift = 0.5f;
        private const float NovaLifetime = 2f;
        /// <summary>
        /// Lifetimes are in seconds and are handed to Object.Destroy as a delay.
        /// </summary>
        private const float CasterLifetime = 2.3f;
        private const float TargetLifetime = 2.8f;
        private const float BoltLifetime = 0.8f;

        // Heal_Nova 색을 파랑~초록 범위로 재투영한다. 채도가 낮은 색은 그대로 둔다.
        private const float NovaTintHue = 0.44f;
        /// <summary>
        /// Colors with a saturation below 0.15 keep their original hue.
        /// </summary>
        private const float NovaTintMinSaturation = 0.15f;

        // 송신 종류
        private const int KindCast = 0;
        /// <summary>
        /// These kind values travel as the first RPC argument, and OnReceive switches on them. Any
        /// other value is ignored.
        /// </summary>
        private const int KindTarget = 1;
        private const int KindBolt = 2;
        /// <summary>
        /// The payload order is kind, position, data, and OnReceive's parameters after the sender
        /// follow the same order.
        /// </summary>
        internal const string RpcName = "CaptainVFX_StaffHeal";

        // ---- 연출 ---------------------------------------------------------

        // 시전 연출: 지면 Nova + 시전자에게 부착되는 이펙트. 반환 = 성공 여부.
        internal static bool PlayCast(Player caster, float range)
        {
            if (caster == null) return false;
            var pos = caster.transform.position;
            // The cast counts as a success if either the Nova or the caster effect spawned. The
            // sound and the broadcast run regardless, with the range carried in data.x.
            bool ok = SpawnNova(pos, range);
            ok |= SpawnAttached(CasterPrefab, caster.transform, CasterLifetime);
            PlayCastSound(pos);
            Broadcast(KindCast, pos, new Vector3(range, 0f, 0f));
            return ok;
        }

        // 치유가 닿은 대상에게 부착되는 이펙트.
        internal static bool PlayHealTarget(Player target)
        {
            if (target == null) return false;
            // Unlike the cast and bolt paths, a failed attach here also suppresses the broadcast.
            if (!SpawnAttached(TargetPrefab, target.transform, TargetLifetime)) return false;
            Broadcast(KindTarget, target.transform.position, Vector3.zero);
            return true;
        }

        // 타격 지점 이펙트.
        internal static bool PlayBolt(Vector3 pos)
        {
            // The bolt sound and broadcast run even when the prefab is missing, so remote clients
            // can still show it.
            bool ok = SpawnAt(BoltPrefab, pos, BoltLifetime);
            PlayBoltSound(pos);
            Broadcast(KindBolt, pos, Vector3.zero);
            return ok;
        }

        // ---- 효과음 --------------------------------------------------------

        private const string CastSound = "staff_heal_cast";
        private const string BoltSound = "staff_heal_bolt";
        private const float BoltSoundWindow = 0.4f;
        /// <summary>
        /// At most four bolt sounds play per 0.4 s window. Local plays and received plays share
        /// this budget.
        /// </summary>
        private const int BoltSoundMaxPerWindow = 4;
        private static int _boltWindowCount;
        /// <summary>
        /// Starting at -10 guarantees that the first call opens a fresh window.
        /// </summary>
        private static float _boltWindowStart = -10f;

        private static void PlayCastSound(Vector3 pos)
        {
            try { StaffFanCastAudio.PlayAt(CastSound, pos, 1f, 8f, 60f); }
            catch (Exception e) { Plugin.Log.LogWarning($"[staff heal] cast sound failed: {e.Message}"); }
        }

        private static void PlayBoltSound(Vector3 pos)
        {
            try
            {
                float now = Time.time;
                // Example: a window opens at t=1.0. Calls at 1.1, 1.2 and 1.3 play, for a count of
                // 4, and a call at 1.35 is skipped. At 1.41 the elapsed time of 0.41 exceeds 0.4,
                // so the window resets.
                if (now - _boltWindowStart > BoltSoundWindow) { _boltWindowStart = now; _boltWindowCount = 0; }
                if (_boltWindowCount >= BoltSoundMaxPerWindow) return;
                _boltWindowCount++;
                StaffFanCastAudio.PlayAt(BoltSound, pos, BoltLifetime, 6f, 45f);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[staff heal] bolt sound failed: {e.Message}"); }
        }

        // 시전 평면은 여기서 지면에 맞춘다. 샘플이 부족하면 수평 원으로 남는다.
        private static bool SpawnNova(Vector3 pos, float range)
        {
            var prefab = GetPrefab(NovaPrefab);
            if (prefab == null) return false;
            try
            {
                // These start as the raw position and the identity rotation. FitGroundPlane leaves
                // them unchanged when it finds too few hits or a degenerate fit.
                var at = pos;
                var rot = Quaternion.identity;
                FitGroundPlane(pos, range, ref at, ref rot);
                // The lift follows the fitted normal, not world up, so the ring floats evenly
                // above sloped ground.
                at += (rot * Vector3.up) * NovaLift;
                var go = UnityEngine.Object.Instantiate(prefab, at, rot);
                // The scale is range / 12, clamped to 0.1–6. A range of 18 gives 1.5, a range of
                // 100 is capped at 6, and a range of 0.6 is raised to 0.1.
                go.transform.localScale = Vector3.one * Mathf.Clamp(range / NovaBaseRadius, 0.1f, 6f);
                TintNovaBlueGreen(go);
                UnityEngine.Object.Destroy(go, NovaLifetime);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[지팡이 힐] Nova 이펙트 실패: {e.Message}");
                return false;
            }
        }

        // 색도만 파랑~초록(NovaTintHue)으로 재투영한다. 채도가 낮은 색은 H 변경이 의미 없으므로 그대로 둔다.
        private static Color ShiftHue(Color c)
        {
            // The original hue is discarded; only saturation and value carry over.
            Color.RGBToHSV(c, out float _, out float s, out float v);
            if (s < NovaTintMinSaturation) return c;
            var outColor = Color.HSVToRGB(NovaTintHue, s, v);
            // HSVToRGB returns an opaque color, so the source alpha is restored here.
            outColor.a = c.a;
            return outColor;
        }

        private static Gradient ShiftHue(Gradient g)
        {
            // The shifted color keys are combined with the untouched alpha keys into a new
            // Gradient.
            var keys = g.colorKeys;
            for (int k = 0; k < keys.Length; k++) keys[k].color = ShiftHue(keys[k].color);
            var o = new Gradient();
            o.SetKeys(keys, g.alphaKeys);
            return o;
        }

        private static ParticleSystem.MinMaxGradient ShiftHue(ParticleSystem.MinMaxGradient m)
        {
            // Each gradient mode is rebuilt with shifted colors. RandomColor is rebuilt from its
            // gradient and then has its mode set back explicitly. Unlisted modes pass through
            // unchanged.
            switch (m.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(ShiftHue(m.color));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(ShiftHue(m.colorMin), ShiftHue(m.colorMax));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(ShiftHue(m.gradient));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(ShiftHue(m.gradientMin), ShiftHue(m.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                {
                    var o = new ParticleSystem.MinMaxGradient(ShiftHue(m.gradient));
                    o.mode = ParticleSystemGradientMode.RandomColor;
                    return o;
                }
                default: return m;
            }
        }

        // Nova 자식 파티클 색과 마테리얼 _Color를 파랑~초록으로 맞춘다.
        private static void TintNovaBlueGreen(GameObject go)
        {
            // The true argument includes inactive children. Particle module structs write through
            // to their system, so assigning via the local copies takes effect.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = ShiftHue(main.startColor);
                var col = ps.colorOverLifetime;
                // Color over lifetime is shifted only when that module is enabled.
                if (col.enabled) col.color = ShiftHue(col.color);
            }

            // One property block is reused. GetPropertyBlock first pulls in any existing
            // overrides, and the per-renderer block recolors this instance without editing the
            // shared material.
            var mpb = new MaterialPropertyBlock();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mat = r.sharedMaterial;
                if (mat == null || !mat.HasProperty("_Color")) continue;
                r.GetPropertyBlock(mpb);
                mpb.SetColor("_Color", ShiftHue(mat.GetColor("_Color")));
                r.SetPropertyBlock(mpb);
            }
        }

        // 시전 지점 주변 링 샘플의 지면 높이로 최소자승 평면을 추정한다(기울기 제한).
        // 높이는 중심 (x,z)에서의 평면 값. 샘플이 3개 미만이면 입력값을 그대로 둔다.
        private static readonly int GroundMask =
            LayerMask.GetMask("terrain", "Default", "static_solid", "piece");

        private static void FitGroundPlane(Vector3 pos, float range, ref Vector3 outPos, ref Quaternion outRot)
        {
            var mask = GroundMask;
            float anchorRatio = NovaSampleRatio;
            int n = 0;
            double sx = 0, sz = 0, sh = 0;
            // The arrays hold nine slots: the center plus eight ring points. The variable n counts
            // the accepted hits, which are stored as offsets from pos.
            var px = new float[NovaSampleCount + 1];
            var pyy = new float[NovaSampleCount + 1];
            var ph = new float[NovaSampleCount + 1];
            for (int i = 0; i <= NovaSampleCount; i++)
            {
                float dx = 0f, dz = 0f;
                if (i > 0)
                {
                    // Ring angles step by 45°, so i=1 lies at 0° on +x and i=3 at 90° on +z.
                    float a = (i - 1) * Mathf.PI * 2f / NovaSampleCount;
                    dx = Mathf.Cos(a) * range * anchorRatio;
                    dz = Mathf.Sin(a) * range * anchorRatio;
                }
                // Each ray starts 20 m above the sample and travels 40 m, reaching 20 m below the
                // cast height.
                var ro = new Vector3(pos.x + dx, pos.y + 20f, pos.z + dz);
                if (!Physics.Raycast(ro, Vector3.down, out var hit, 40f, mask)) continue;
                // 시전 지점보다 너무 높은 피격점은 제외.
                if (hit.point.y > pos.y + 2.5f) continue;
                px[n] = dx; pyy[n] = dz; ph[n] = hit.point.y;
                sx += dx; sz += dz; sh += hit.point.y;
                n++;
            }
            // A plane needs at least three points.
            if (n < 3) return;
            // Centering on the means lets the fit h = a1·x + a2·z + c be solved from the 2×2
            // normal equations. The sums sxy and syz pair the x and z offsets with height.
            double ax = sx / n, az = sz / n, ah = sh / n;
            double sxx = 0, szz = 0, sxz = 0, sxy = 0, syz = 0;
            for (int i = 0; i < n; i++)
            {
                double dx = px[i] - ax, dy = pyy[i] - az, dz = ph[i] - ah;
                sxx += dx * dx; szz += dy * dy; sxz += dx * dy; sxy += dx * dz; syz += dy * dz;
            }
            double det = sxx * szz - sxz * sxz;
            // The determinant is near zero when the samples are collinear, for example when only
            // the center and two opposite ring points hit. In that case the ring stays flat.
            if (System.Math.Abs(det) < 1e-6) return;
            double a1 = (sxy * szz - sxz * syz) / det, a2 = (sxx * syz - sxz * sxy) / det;
            // Because the offsets are relative to pos, the intercept is the plane height directly
            // under the cast point.
            double restH = ah - a1 * ax - a2 * az;
            // The normal of h = a1·x + a2·z is (-a1, 1, -a2). Example: a1=0.5 tilts it by
            // atan(0.5) ≈ 26.6°, which is kept, while a1=1 would tilt it by 45°.
            var n3 = new Vector3((float)(-a1), 1f, (float)(-a2)).normalized;
            // This caps the tilt at 30°; with a zero magnitude delta the vector stays unit length.
            // The 45° case from the example ends up at 30°.
            n3 = Vector3.RotateTowards(Vector3.up, n3, MaxNovaTilt * Mathf.Deg2Rad, 0f);
            outRot = Quaternion.FromToRotation(Vector3.up, n3);
            outPos = new Vector3(pos.x, (float)restH, pos.z);
        }

        private static bool SpawnAt(string name, Vector3 pos, float lifetime)
        {
            var prefab = GetPrefab(name);
            if (prefab == null) return false;
            try
            {
                // This spawns in world space with no rotation and no parent.
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                UnityEngine.Object.Destroy(go, lifetime);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[지팡이 힐] {name} 이펙트 실패: {e.Message}");
                return false;
            }
        }

        private static bool SpawnAttached(string name, Transform parent, float lifetime)
        {
            var prefab = GetPrefab(name);
            if (prefab == null || parent == null) return false;
            try
            {
                var go = UnityEngine.Object.Instantiate(prefab, parent.position, Quaternion.identity);
                // Parenting and then zeroing the local position pins the effect to the parent's
                // pivot, so it follows the parent until the delayed destroy.
                go.transform.SetParent(parent, true);
                go.transform.localPosition = Vector3.zero;
                UnityEngine.Object.Destroy(go, lifetime);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[지팡이 힐] {name} 부착 이펙트 실패: {e.Message}");
                return false;
            }
        }

        // ---- 네트워크 -------------------------------------------------------

        private static void Broadcast(int kind, Vector3 pos, Vector3 data)
        {
            // Without a routed RPC instance the broadcast is skipped silently; local playback has
            // already happened.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // The event is sent with receiver 0. The sender's own copy is filtered out in
                // OnReceive by comparing the sender UID.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, new object[] { kind, pos, data });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[지팡이 힐] 브로드캐스트 실패: {e.Message}");
            }
        }

        internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
        {
            try
            {
                // The sender already played this event locally, so its echo is ignored.
                if (sender == ZNet.GetUID()) return;
                var local = Player.m_localPlayer;
                if (local == null) return;
                // Events more than 90 m away are dropped; the squared comparison is against 8100.
                if ((local.transform.position - pos).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
                switch (kind)
                {
                    case KindCast:
                    {
                        PlayCastSound(pos);
                        // The range is clamped to 1–60 before the Nova is scaled. A received 100
                        // therefore shows at a scale of 5, not 6.
                        SpawnNova(pos, Mathf.Clamp(data.x, 1f, 60f));
                        // If the caster cannot be matched to a player, the effect plays at the
                        // broadcast position without following anyone.
                        var caster = FindPlayerBySender(sender);
                        if (caster != null) SpawnAttached(CasterPrefab, caster.transform, CasterLifetime);
                        else SpawnAt(CasterPrefab, pos, CasterLifetime);
                        break;
                    }
                    case KindTarget:
                    {
                        // The target is matched by proximity and may be the local player.
                        var target = FindNearestPlayer(pos, TargetMatchDistance);
                        if (target != null) SpawnAttached(TargetPrefab, target.transform, TargetLifetime);
                        else SpawnAt(TargetPrefab, pos, TargetLifetime);
                        break;
                    }
                    case KindBolt:
                        PlayBoltSound(pos);
                        SpawnAt(BoltPrefab, pos, BoltLifetime);
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[지팡이 힐] RPC 수신 처리 실패: {e.Message}");
            }
        }

        private static Player FindPlayerBySender(long sender)
        {
            foreach (var p in Player.GetAllPlayers())
            {
                // A player is matched when its ZDO owner equals the sender UID. The local player
                // and players without a valid view are skipped.
                if (p == null || p == Player.m_localPlayer) continue;
                var nview = p.GetComponent<ZNetView>();
                var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                if (zdo != null && zdo.GetOwner() == sender) return p;
            }
            return null;
        }

        private static Player FindNearestPlayer(Vector3 pos, float maxDist)
        {
            Player best = null;
            // The search radius shrinks to each closer match. Because of <=, ties go to the player
            // iterated later.
            float bestSqr = maxDist * maxDist;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                float sqr = (p.transform.position - pos).sqrMagnitude;
                if (sqr <= bestSqr)
                {
                    bestSqr = sqr;
                    best = p;
                }
            }
            return best;
        }

        // ---- 번들 로드 -----------------------------------------------------

        private static GameObject GetPrefab(string name)
        {
            // The first request triggers the one-time Load.
            if (!_tried) Load();
            Prefabs.TryGetValue(name, out var prefab);
            return prefab;
        }

        private static void Load()
        {
            _tried = true;
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogWarning("[지팡이 힐] staffheal 임베디드 리소스를 찾지 못함 - 기존 연출로 폴백");
                        return;
                    }
                    // The resource stream is buffered into memory because LoadFromMemory takes a
                    // byte array.
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                }
                // A null bundle leaves the cache empty, so every spawn helper returns false.
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("[지팡이 힐] staffheal 번들 로드 실패(이미 로드됐거나 버전 불일치) - 기존 연출로 폴백");
                    return;
                }
                foreach (var name in new[] { NovaPrefab, CasterPrefab, TargetPrefab, BoltPrefab })
                {
                    var prefab = _bundle.LoadAsset<GameObject>(name);
                    if (prefab == null)
                    {
                        Plugin.Log.LogWarning($"[지팡이 힐] 번들에 프리팹이 없음: {name}");
                        continue;
                    }
                    // A prefab with an unsupported shader is left out of the cache, so its spawn
                    // calls fail and the caller falls back.
                    if (!ShadersSupported(prefab, out var badShader))
                    {
                        Plugin.Log.LogWarning($"[지팡이 힐] 셰이더 {badShader}가 이 그래픽 API({SystemInfo.graphicsDeviceType})에서 지원되지 않음: {name}");
                        continue;
                    }
                    Prefabs[name] = prefab;
                }
                Plugin.Log.LogInfo($"[지팡이 힐] 번들 로드: 프리팹 {Prefabs.Count}개, 그래픽 API={SystemInfo.graphicsDeviceType}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[지팡이 힐] 번들 로드 예외: {e.Message} - 기존 연출로 폴백");
                // Clearing the cache drops any prefabs added before the exception.
                Prefabs.Clear();
            }
        }

        private static bool ShadersSupported(GameObject prefab, out string badShader)
        {
            badShader = null;
            // Every material slot on every renderer, including inactive ones, is checked, along
            // with any particle trail material. Empty slots are ignored, a null shader counts as
            // unsupported, and the first failure is reported.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var mat in r.sharedMaterials)
                {
                    if (mat == null) continue;
                    if (mat.shader == null || !mat.shader.isSupported)
                    {
                        badShader = mat.shader != null ? mat.shader.name : "(null)";
                        return false;
                    }
                }
                var psr = r as ParticleSystemRenderer;
                var trail = psr != null ? psr.trailMaterial : null;
                if (trail != null && (trail.shader == null || !trail.shader.isSupported))
                {
                    badShader = trail.shader != null ? trail.shader.name : "(null)";
                    return false;
                }
            }
            return true;
        }
    }
}

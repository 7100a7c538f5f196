/*
 * Plays the fire rain spell's effects from prefabs in an asset bundle embedded in the assembly,
 * loaded on the first prefab request. Cast, cloud and warning-circle calls spawn the effect
 * locally, play sound through FireRainAudio, then send one routed RPC carrying a kind, a position
 * and a packed vector so nearby clients replay it with clamped values. Meteors are attached to
 * projectiles as children after the stock visuals are hidden, and a ZDO flag lets other clients
 * attach the same look from the Projectile Awake patch. On those clients an impact is inferred
 * from the ball coming to rest.
 */
using HarmonyLib;
using UnityEngine;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using JaldaRel.Audio;

namespace JaldaRel.VFX
{
  internal static class FireRainVFX
  {
    /// <summary>
    /// Manifest resource name read by Load; if it is not found, no prefab is registered and every
    /// spawn method returns false.
    /// </summary>
    private const string ResourceName = "JaldaRel.asset.Resources.firerain";
    private const string CastPrefab = "FireRain_Cast";
    private const string CloudPrefab = "FireRain_Cloud";
    private const string WarnPrefab = "FireRain_Warn";
    private const string MeteorPrefab = "FireRain_Meteor";
    private const string ImpactPrefab = "FireRain_Impact";
    private const string BurnPrefab = "FireRain_Burn";
    /// <summary>
    /// Receive limits are compared as squared distances in OnReceive; the cloud gets the wider
    /// limit, 120 versus 90 units.
    /// </summary>
    private const float ReceiveMaxDistance = 90f;
    private const float CloudReceiveMaxDistance = 120f;
    /// <summary>
    /// Warning prefab radius at scale 1: a requested radius of 16 gives scale 16 / 8 = 2, clamped
    /// to 0.1..6.
    /// </summary>
    private const float WarnBaseRadius = 8f;
    /// <summary>
    /// Impact prefab radius at scale 1: an impact radius of 2 gives scale 2 / 4 = 0.5, clamped to
    /// 0.25..4.
    /// </summary>
    private const float ImpactBaseRadius = 4f;
    private const float CastLifetime = 2.5f;
    private const float WarnFadeIn = 0.3f;
    private const float WarnFadeOut = 0.6f;
    private const float CloudFadeOut = 1f;
    private const float CloudDestroyAfterEnd = 2.5f;
    private const float MeteorDetachLifetime = 1.2f;
    private const float ImpactLifetime = 2.5f;
    private const float BurnLifetime = 3.2f;
    /// <summary>
    /// Remote impact detection ignores a ball younger than 0.15 s or less than 1 unit from where
    /// its handle was added.
    /// </summary>
    private const float RemoteMinTravelTime = 0.15f;
    private const float RemoteMinTravelDist = 1f;
    /// <summary>
    /// Cadences for the static counters, which are shared by every cast: every third impact adds a
    /// burn, every second plays the impact sound, every fourth meteor plays the fall sound.
    /// </summary>
    private const int BurnEvery = 3;
    private const int ImpactSoundEvery = 2;
    private const int FallSoundEvery = 4;
    /// <summary>
    /// Kind codes sent in the RPC; OnReceive ignores any other value once its distance check
    /// passes.
    /// </summary>
    private const int KindCast = 0;
    private const int KindCloud = 1;
    private const int KindWarn = 2;
    internal const string RpcName = "CaptainVFX_FireRain";
    /// <summary>
    /// ZDO key the owner sets to 1 on a meteor ball; ApplyRemote attaches effects only when it
    /// reads a value above 0.
    /// </summary>
    internal static readonly int MeteorHash = "CST_FireRainMeteor".GetStableHashCode();
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int FogBaseY = Shader.PropertyToID("_FogBaseY");
    private static AssetBundle _bundle;
    private static bool _tried;
    private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    /// <summary>
    /// -1 means the layer mask has not been computed yet; GetWorldMask fills and caches it.
    /// </summary>
    private static int _worldMask = -1;
    /// <summary>
    /// Rain length in seconds from the burst size: 10 per burst gives 10 * 3 * 0.05 + 3 = 4.5.
    /// </summary>
    internal static float RainDuration(int countPerBurst) => ((float)countPerBurst * 3 * 0.05f) + 3f;

    // ===================== 시전 / 구름 =====================

    internal static bool PlayCast(Vector3 pos, out bool soundPlayed)
    {
      // The effect result is returned and the sound result goes out separately, so callers can
      // fall back on either one alone.
      bool effectSpawned = SpawnCast(pos);
      soundPlayed = FireRainAudio.PlayAt("firerain_cast", pos, 1f, 5f, 50f);
      // The broadcast goes out when either part worked, so remote clients still hear the cast if
      // only the sound played here.
      if (effectSpawned || soundPlayed) Broadcast(KindCast, pos, Vector3.zero);
      return effectSpawned;
    }

    private static bool SpawnCast(Vector3 pos)
    {
      GameObject prefab = GetPrefab(CastPrefab);
      if (prefab == null) return false;

      try
      {
        GameObject fx = Object.Instantiate(prefab, pos, Quaternion.identity);
        Object.Destroy(fx, CastLifetime);
        return true;
      }
      catch (System.Exception e)
      {
        Plugin.Log.LogWarning($"[불의 비] 시전 이펙트 실패: {e.Message}");
        return false;
      }
    }

    internal static void PlayCloud(Vector3 spawnOrigin, Vector3 mainDir, float duration)
    {
      bool effectSpawned = SpawnCloud(spawnOrigin, mainDir, duration);
      bool soundPlayed = PlayCloudSound(spawnOrigin, duration);
      // Direction and duration share one vector: a unit direction times the duration, so (0,0,1)
      // over 6 s is sent as (0,0,6) and read back as direction and magnitude; a zero direction
      // arrives as duration 0 and is clamped to 0.5.
      if (effectSpawned || soundPlayed) Broadcast(KindCloud, spawnOrigin, mainDir.normalized * duration);
    }

    // 구름 소리는 구름이 시작되는 위치에서, 구름이 지속되는 시간만큼 재생한다.
    private static bool PlayCloudSound(Vector3 pos, float duration)
    {
      return FireRainAudio.PlayAt("firerain_cloud", pos, 0.8f, 30f, 130f, duration);
    }

    private static bool SpawnCloud(Vector3 pos, Vector3 dir, float duration)
    {
      GameObject prefab = GetPrefab(CloudPrefab);
      if (prefab == null) return false;

      try
      {
        // A near-zero direction would be a zero look vector, so the prefab's own orientation is
        // kept instead.
        Quaternion rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir) : Quaternion.identity;
        GameObject fx = Object.Instantiate(prefab, pos, rot);

        // Fields are set before Init because Init applies the starting alpha from FadeIn; the
        // cloud appears at full alpha, holds for at least 0.5 s, then stops embers, fades over 1 s
        // and is destroyed 2.5 s after the hold.
        FireRainFader fader = fx.AddComponent<FireRainFader>();
        fader.FadeIn = 0f;
        fader.HoldUntil = Time.time + Mathf.Max(0.5f, duration);
        fader.FadeOut = CloudFadeOut;
        fader.DestroyAfterHold = CloudDestroyAfterEnd;
        fader.StopEmbersAtEnd = true;
        fader.Init(fx);
        return true;
      }
      catch (System.Exception e)
      {
        Plugin.Log.LogWarning($"[불의 비] 구름 이펙트 실패: {e.Message}");
        return false;
      }
    }

    // ===================== 경고 원 =====================

    internal static bool PlayWarn(Vector3 pos, float radius, float duration)
    {
      // Unlike cast and cloud there is no sound here, so nothing is broadcast unless the circle
      // spawned locally.
      if (!SpawnWarn(pos, radius, duration)) return false;
      // Radius and duration travel in x and y of the data vector; z is unused.
      Broadcast(KindWarn, pos, new Vector3(radius, duration, 0f));
      return true;
    }

    private static bool SpawnWarn(Vector3 pos, float radius, float duration)
    {
      GameObject prefab = GetPrefab(WarnPrefab);
      if (prefab == null) return false;

      try
      {
        GameObject fx = Object.Instantiate(prefab, pos, Quaternion.identity);
        // Radius 8 gives scale 1, radius 4 gives 0.5.
        fx.transform.localScale = Vector3.one * Mathf.Clamp(radius / WarnBaseRadius, 0.1f, 6f);

        FireRainFader fader = fx.AddComponent<FireRainFader>();
        fader.FadeIn = WarnFadeIn;
        // Warning timeline for duration 2 started at time T: fade in to T + 0.3, hold to T + 2,
        // fade out and destroy at T + 2.6.
        fader.HoldUntil = Time.time + Mathf.Max(0.5f, duration);
        fader.FadeOut = WarnFadeOut;
        fader.DestroyAfterHold = WarnFadeOut;
        fader.Init(fx);
        return true;
      }
      catch (System.Exception e)
      {
        Plugin.Log.LogWarning($"[불의 비] 경고 이펙트 실패: {e.Message}");
        return false;
      }
    }

    // ===================== 운석 =====================

    /// <summary>
    /// 발사된 FireballProjectile에 운석 이펙트를 입힌다. 이펙트는 공의 자식이라
    /// 공이 움직이면 함께 따라간다.
    /// </summary>
    internal static bool PrepareMeteor(GameObject ball, Projectile proj, Vector3 dir)
    {
      // The prefab is checked before anything is changed, so a missing bundle leaves the stock
      // fireball visuals and hit effects intact.
      if (ball == null || GetPrefab(MeteorPrefab) == null) return false;

      try
      {
        DisableVanillaVisuals(ball);

        // 바닐라 착탄 이펙트(불꽃 폭발)를 빈 리스트로 막는다 - 우리 낙하물은 직접 그린다.
        if (proj != null)
        {
          // Empty effect lists make the projectile's own hit and water-hit effects spawn nothing.
          proj.m_hitEffects = new EffectList();
          proj.m_hitWaterEffects = new EffectList();
        }

        AttachMeteor(ball, dir, remote: false);

        // 다른 클라이언트도 이 운석이 "불의 비"임을 알 수 있게 표식을 남긴다.
        ZNetView zNet = ball.GetComponent<ZNetView>();
        // The flag is written only when the view already has a valid ZDO; without it other clients
        // see the stock fireball look.
        if (zNet != null && zNet.IsValid()) zNet.GetZDO().Set(MeteorHash, 1);
        return true;
      }
      catch (System.Exception e)
      {
        Plugin.Log.LogWarning($"[불의 비] 운석 준비 실패: {e.Message}");
        return false;
      }
    }

    /// <summary>바닐라 불덩이의 파티클·빛·궤적·메시 표시를 모두 꺼 둔다.</summary>
    private static void DisableVanillaVisuals(GameObject ball)
    {
      // Inactive children are included so nothing hidden here can reappear when a child is
      // activated later.
      foreach (ParticleSystem ps in ball.GetComponentsInChildren<ParticleSystem>(true))
      {
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var emission = ps.emission;
        emission.enabled = false;
        ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
        if (psr != null) psr.enabled = false;
      }

      foreach (Light light in ball.GetComponentsInChildren<Light>(true)) light.enabled = false;
      foreach (TrailRenderer tr in ball.GetComponentsInChildren<TrailRenderer>(true))
      {
        tr.emitting = false;
        tr.Clear();
        tr.enabled = false;
      }

      foreach (LineRenderer lr in ball.GetComponentsInChildren<LineRenderer>(true)) lr.enabled = false;
      foreach (MeshRenderer mr in ball.GetComponentsInChildren<MeshRenderer>(true)) mr.enabled = false;
      foreach (SkinnedMeshRenderer smr in ball.GetComponentsInChildren<SkinnedMeshRenderer>(true)) smr.enabled = false;
    }

    private static void AttachMeteor(GameObject ball, Vector3 dir, bool remote)
    {
      GameObject prefab = GetPrefab(MeteorPrefab);
      if (prefab == null) return;

      // Without a usable direction, the meteor takes the ball's current rotation.
      Quaternion rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir) : ball.transform.rotation;
      GameObject fx = Object.Instantiate(prefab, ball.transform.position, rot);
      // World pose is kept while parenting, then the local position is zeroed to center the meteor
      // on the ball while keeping the chosen rotation.
      fx.transform.SetParent(ball.transform, true);
      fx.transform.localPosition = Vector3.zero;

      // The handle lets ReleaseMeteor and the ball's destruction detach the meteor, and in remote
      // mode it watches for the ball coming to rest.
      MeteorHandle handle = ball.AddComponent<MeteorHandle>();
      handle.Fx = fx;
      handle.Remote = remote;
      handle.BornTime = Time.time;
      handle.BornPos = ball.transform.position;

      // Counted before the modulo, so the 4th, 8th, 12th meteor play the fall sound, whether local
      // or remote.
      if (++_meteorCount % FallSoundEvery == 0)
      {
        // 낙하음은 FireRainAudio 전용 플레이어로 수명과 3D 감쇠를 직접 제어한다.
        var s = FireRainAudio.CreateSource("firerain_fall", ball.transform, ball.transform.position, WarnFadeOut, 5f, 60f, false);
        if (s != null) s.Play();
      }
    }

    /// <summary>
    /// 운석에서 이펙트를 분리해 잠시 남긴다. 불덩이가 사라져도 궤적이 바로 끊기지 않게 한다.
    /// </summary>
    internal static void ReleaseMeteor(Projectile projectile)
    {
      if (projectile == null) return;
      // Projectiles without a handle are ignored, so this can be called for any projectile.
      MeteorHandle handle = projectile.GetComponent<MeteorHandle>();
      if (handle != null) handle.Release();
    }

    // ===================== 착탄 =====================

    internal static bool PlayImpact(Vector3 pos, float impactRadius)
    {
      GameObject prefab = GetPrefab(ImpactPrefab);
      if (prefab == null) return false;

      try
      {
        // Counted before spawning, so the burn and sound cadence includes attempts that throw
        // afterwards.
        _impactCount++;
        GameObject fx = Object.Instantiate(prefab, pos, Quaternion.identity);
        fx.transform.localScale = Vector3.one * Mathf.Clamp(impactRadius / ImpactBaseRadius, 0.25f, 4f);
        // The ground-fade height is the impact's own y, so fading is measured from the hit point.
        SetGroundFade(fx, pos.y);

        // 잔해 방울은 땅에 닿으면 사라진다.
        Transform debris = fx.transform.Find("Debris");
        ParticleSystem debrisSystem = debris != null ? debris.GetComponent<ParticleSystem>() : null;
        if (debrisSystem != null)
        {
          var col = debrisSystem.collision;
          // Debris collides only with world layers, so it disappears on terrain and buildings
          // instead of bouncing off characters.
          col.collidesWith = GetWorldMask();
        }

        Object.Destroy(fx, ImpactLifetime);
        // With counts 1, 2, 3, 4, 5, 6 a burn appears at 3 and 6, and sound plays at 2, 4 and 6.
        if (_impactCount % BurnEvery == 0) PlayBurn(pos);
        if (_impactCount % ImpactSoundEvery == 0) FireRainAudio.PlayAt("firerain_impact", pos, 1f, 6f, 70f);
        // Only the first successful impact is logged, to keep the log short during a rain.
        if (!_impactLogged) { _impactLogged = true; Plugin.Log.LogInfo("[불의 비] 착탄 이펙트 재생"); }
        return true;
      }
      catch (System.Exception e)
      {
        Plugin.Log.LogWarning($"[불의 비] 착탄 이펙트 실패: {e.Message}");
        return false;
      }
    }

    private static bool _impactLogged;
    private static int _impactCount;
    private static int _meteorCount;

    private static void PlayBurn(Vector3 pos)
    {
      GameObject prefab = GetPrefab(BurnPrefab);
      if (prefab == null) return;

      // No try block here; an exception ends up in PlayImpact's catch, after the impact itself was
      // created.
      GameObject fx = Object.Instantiate(prefab, pos, Quaternion.identity);
      SetGroundFade(fx, pos.y);
      Object.Destroy(fx, BurnLifetime);
    }

    /// <summary>지면을 향해 내려갈수록 알파가 줄어드는 효과의 기준 높이를 잡는다.</summary>
    private static void SetGroundFade(GameObject go, float y)
    {
      // A fresh block holding only the fade height is set on every renderer, replacing any
      // property block they had.
      var block = new MaterialPropertyBlock();
      block.SetFloat(FogBaseY, y);
      foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.SetPropertyBlock(block);
    }

    /// <summary>잔해가 부딪히는 면만 남긴다(플레이어·몬스터·투명한 셀렉트 모델 제외).</summary>
    private static int GetWorldMask()
    {
      // Computed once on first use; layer names missing at that time are skipped, and if none
      // resolve the mask stays 0 and debris collides with nothing.
      if (_worldMask >= 0) return _worldMask;
      int mask = 0;
      foreach (string layerName in new string[] { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" })
      {
        int layer = LayerMask.NameToLayer(layerName);
        // Each found layer index sets its bit, so layer 9 adds 1 << 9 = 512.
        if (layer >= 0) mask |= 1 << layer;
      }

      _worldMask = mask;
      return mask;
    }

    // ===================== 원격 브로드캐스트 =====================
    // 연출 값만 패킷에 실어 보낸다. 수신 측은 값을 clamp로 범위 제한한다.

    private static void Broadcast(int kind, Vector3 pos, Vector3 data)
    {
      // Without a routed RPC instance, such as before a network session exists, the local effect
      // still stands but nothing is sent.
      if (ZRoutedRpc.instance == null) return;
      // Sent to target 0; OnReceive drops the sender's own copy, since that client already played
      // it.
      try { ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcName, kind, pos, data); }
      catch (System.Exception e)
      {
        Plugin.Log.LogWarning($"[불의 비] 브로드캐스트 실패: {e.Message}");
      }
    }

    internal static void OnReceive(long sender, int kind, Vector3 pos, Vector3 data)
    {
      try
      {
        if (sender == ZNet.GetUID()) return; // 내가 보낸 건 로컬에서 이미 재생했다.

        Player local = Player.m_localPlayer;
        if (local == null) return;

        // Cloud example: 120 units becomes a squared limit of 14400, compared against the squared
        // distance to the local player.
        float maxDist = kind == KindCloud ? CloudReceiveMaxDistance : ReceiveMaxDistance;
        if ((local.transform.position - pos).sqrMagnitude > maxDist * maxDist) return;

        switch (kind)
        {
          case KindCast:
            SpawnCast(pos);
            FireRainAudio.PlayAt("firerain_cast", pos, 1f, 5f, 50f);
            break;
          case KindCloud:
            // The packed vector's length is the duration; a vector of length 45 is limited to 30
            // s.
            float cloudDuration = Mathf.Clamp(data.magnitude, 0.5f, 30f);
            // The packed vector also serves as the look direction; its length does not affect the
            // rotation.
            SpawnCloud(pos, data, cloudDuration);
            PlayCloudSound(pos, cloudDuration);
            break;
          case KindWarn:
            // Received radius is held to 1..30 and duration to 0.5..30.
            SpawnWarn(pos, Mathf.Clamp(data.x, 1f, 30f), Mathf.Clamp(data.y, 0.5f, 30f));
            break;
        }
      }
      catch (System.Exception e)
      {
        Plugin.Log.LogWarning($"[불의 비] RPC 수신 처리 실패: {e.Message}");
      }
    }

    /// <summary>원격 클라이언트에서 운석 ZDO를 받으면 이펙트를 붙인다.</summary>
    internal static void ApplyRemote(Projectile proj)
    {
      ZNetView zNet = proj.GetComponent<ZNetView>();
      // The owner attached its meteor in PrepareMeteor, so only non-owning clients with a valid
      // view continue.
      if (zNet == null || !zNet.IsValid() || zNet.IsOwner()) return; // 소유자는 발사 직후 직접 붙였다.
      if (zNet.GetZDO().GetInt(MeteorHash, 0) <= 0 || GetPrefab(MeteorPrefab) == null) return;
      // A second call for the same projectile finds the existing handle and adds nothing more.
      if (proj.GetComponent<MeteorHandle>() != null) return;

      DisableVanillaVisuals(proj.gameObject);
      proj.m_hitEffects = new EffectList();
      proj.m_hitWaterEffects = new EffectList();
      // The launch direction is not sent, so the projectile's current forward vector orients the
      // meteor.
      AttachMeteor(proj.gameObject, proj.transform.forward, remote: true);
    }

    // ===================== 번들 로드 =====================

    private static GameObject GetPrefab(string name)
    {
      // Load runs at most once; after a failed load every lookup returns null.
      if (!_tried) Load();
      Prefabs.TryGetValue(name, out GameObject go);
      return go;
    }

    private static void Load()
    {
      // Set before anything can fail, so an exception or missing resource is not retried on later
      // calls.
      _tried = true;
      try
      {
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream stream = asm.GetManifestResourceStream(ResourceName))
        {
          if (stream == null)
          {
            Plugin.Log.LogWarning("[불의 비] firerain 임베디드 리소스를 찾지 못함 - 기존 연출로 폴백");
            return;
          }

          // The resource stream is copied into memory because the bundle is loaded from a byte
          // array.
          var ms = new MemoryStream();
          stream.CopyTo(ms);
          _bundle = AssetBundle.LoadFromMemory(ms.ToArray());
        }

        if (_bundle == null)
        {
          Plugin.Log.LogWarning("[불의 비] firerain 번들 로드 실패(이미 로드됐거나 버전 불일치) - 기존 연출로 폴백");
          return;
        }

        foreach (string name in new[] { CastPrefab, CloudPrefab, WarnPrefab, MeteorPrefab, ImpactPrefab, BurnPrefab })
        {
          GameObject p = _bundle.LoadAsset<GameObject>(name);
          // A missing prefab only disables that effect; the others are still registered.
          if (p == null)
          {
            Plugin.Log.LogWarning($"[불의 비] 번들에 프리팹이 없음: {name}");
            continue;
          }

          // 기기가 지원하지 않는 셰이더를 쓰는 프리팹은 쓰지 않는다. 예외로 터지지 않고
          // 분홍색 머티리얼만 남는 경우까지 걸러 폴백 경고 한 줄에 이유가 남게 한다.
          if (!ShadersSupported(p, out string badShader))
          {
            Plugin.Log.LogWarning($"[불의 비] 셰이더 {badShader}가 이 그래픽 API({SystemInfo.graphicsDeviceType})에서 지원되지 않음: {name}");
            continue;
          }

          // Only prefabs whose shaders all passed are registered.
          Prefabs[name] = p;
        }

        Plugin.Log.LogInfo($"[불의 비] 번들 로드: 프리팹 {Prefabs.Count}개, 그래픽 API={SystemInfo.graphicsDeviceType}");
      }
      catch (System.Exception e)
      {
        Plugin.Log.LogWarning($"[불의 비] 번들 로드 예외: {e.Message} - 기존 연출로 폴백");
        // After an exception no prefab is kept, so a partly loaded set is never used.
        Prefabs.Clear();
      }
    }

    /// <summary>프리팹의 모든 렌더 머티리얼(트레일 머티리얼 포함)이 지원 셰이더인지 확인한다.</summary>
    private static bool ShadersSupported(GameObject prefab, out string badShader)
    {
      badShader = null;
      // Inactive children are included, and the first unsupported shader found ends the check and
      // names it.
      foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
      {
        foreach (Material m in r.sharedMaterials)
        {
          // Empty material slots are skipped; a material with no shader counts as unsupported and
          // is reported as "(null)".
          if (m == null) continue;
          if (m.shader == null || !m.shader.isSupported)
          {
            badShader = m.shader != null ? m.shader.name : "(null)";
            return false;
          }
        }

        // The particle trail material is checked as well.
        if (r is ParticleSystemRenderer psr && psr.trailMaterial != null
            && (psr.trailMaterial.shader == null || !psr.trailMaterial.shader.isSupported))
        {
          badShader = psr.trailMaterial.shader != null ? psr.trailMaterial.shader.name : "(null)";
          return false;
        }
      }

      return true;
    }

    /// <summary>페이드인 - 유지 - 페이드아웃 - 파괴.</summary>
    internal class FireRainFader : MonoBehaviour
    {
      /// <summary>
      /// One block per fader is reused on every frame, and only the color is set on it.
      /// </summary>
      private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
      private float _start;
      /// <summary>
      /// -1 marks that the hold has not ended yet; it becomes the time the fade-out began.
      /// </summary>
      private float _endStart = -1f;
      private Renderer[] _renderers;

      internal float FadeIn;
      internal float HoldUntil;
      internal float FadeOut;
      internal float DestroyAfterHold;
      internal bool StopEmbersAtEnd;

      internal void Init(GameObject go)
      {
        _start = Time.time;
        _renderers = go.GetComponentsInChildren<Renderer>(true);
        // Starts fully transparent when a fade-in follows, otherwise fully visible.
        Apply(FadeIn > 0f ? 0f : 1f);
      }

      private void Apply(float alpha)
      {
        _block.SetColor(ColorId, new Color(1f, 1f, 1f, alpha));
        foreach (Renderer r in _renderers) if (r != null) r.SetPropertyBlock(_block);
      }

      private void Update()
      {
        float now = Time.time;

        if (now < HoldUntil)
        {
          // FadeIn 0.3 at 0.15 s after Init gives alpha 0.5; past 0.3 s it stays at 1 until
          // HoldUntil.
          float alpha = FadeIn > 0f ? Mathf.Clamp01((now - _start) / FadeIn) : 1f;
          Apply(alpha);
          return;
        }

        // Runs on the first frame past HoldUntil, so embers are stopped only once.
        if (_endStart < 0f)
        {
          _endStart = now;
          if (StopEmbersAtEnd) StopEmbers();
        }

        // Destruction is checked before fading; for the cloud alpha reaches 0 after 1 s and the
        // object remains until 2.5 s.
        if (now - _endStart >= DestroyAfterHold)
        {
          Destroy(gameObject);
          return;
        }

        // With FadeOut 0.6, 0.3 s after the hold gives alpha 1 - 0.5 = 0.5; a FadeOut of 0 drops
        // alpha straight to 0.
        float t = FadeOut > 0f ? (now - _endStart) / FadeOut : 1f;
        Apply(Mathf.Clamp01(1f - t));
      }

      private void StopEmbers()
      {
        // Only a direct child named "Embers" is searched; its emission stops but live particles
        // play out.
        Transform embers = transform.Find("Embers");
        ParticleSystem ps = embers != null ? embers.GetComponent<ParticleSystem>() : null;
        if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
      }
    }

    /// <summary>운석 이펙트를 공에서 뗀다. 이펙트 자체는 잠시 더 흘러 궤적이 남는다.</summary>
    internal class MeteorHandle : MonoBehaviour
    {
      internal GameObject Fx;
      internal bool Remote;
      internal float BornTime;
      internal Vector3 BornPos;

      private Vector3 _lastPos;
      private int _stillFrames;
      private bool _impactPlayed;
      private bool _moved;

      private void LateUpdate()
      {
        // Only remote meteors detect their own impact, and only once.
        if (!Remote || _impactPlayed) return;

        // 원격 클라이언트에는 Terminal/OnDestroy가 신뢰성 있게 전달되지 않는다. 공이 움직이기 시작한 뒤
        // 2프레임 연속 거의 멈추면 지면 착탄으로 본다.
        Vector3 p = transform.position;
        // A zero last position is read as not yet set, so the first step is measured from the
        // birth position.
        if (_lastPos == Vector3.zero) _lastPos = BornPos;
        float step = (p - _lastPos).magnitude;
        _lastPos = p;
        // Stopping is not checked until the ball has gone at least 1 unit from where it was born,
        // so a ball that has not started moving is not taken as landed.
        if (!_moved)
        {
          if ((p - BornPos).sqrMagnitude >= RemoteMinTravelDist * RemoteMinTravelDist) _moved = true;
          return;
        }

        // A frame moving less than 0.05 units counts as still; two still frames in a row trigger
        // the impact, and any larger step resets the count.
        _stillFrames = step < 0.05f ? _stillFrames + 1 : 0;
        if (_stillFrames >= 2) TryPlayRemoteImpact();
      }

      private void TryPlayRemoteImpact()
      {
        // Marked first so there is one attempt per meteor, even when a check below returns early.
        _impactPlayed = true;
        try
        {
          if (ZNetScene.instance == null || ZoneSystem.instance == null) return;

          Player local = Player.m_localPlayer;
          if (local == null) return;

          Vector3 p = transform.position;

          // 발사 직후이거나 발사 지점 근처면 착탄으로 보지 않는다.
          if (Time.time - BornTime < RemoteMinTravelTime) return;
          if ((p - BornPos).sqrMagnitude < RemoteMinTravelDist * RemoteMinTravelDist) return;

          // 물 위가 아니고 수신 거리 안일 때만 재생한다.
          if (p.y <= ZoneSystem.instance.m_waterLevel) return;
          if ((local.transform.position - p).sqrMagnitude > ReceiveMaxDistance * ReceiveMaxDistance) return;
          // The impact radius comes from the mage configuration value, the same on every client.
          PlayImpact(p, JaldaRel.SkillTree.Mage_Config.MageFireRainImpactRadiusValue);
        }
        catch { /* 원격 이펙트는 보너스 연출 - 실패해도 무방하다. */ }
      }

      internal void Release()
      {
        // Fx is cleared before detaching, so a second call, for example from OnDestroy after
        // ReleaseMeteor, does nothing.
        GameObject fx = Fx;
        Fx = null;
        if (fx == null) return;

        try
        {
          // Detached with its world pose kept, so the trail stays where the ball was.
          fx.transform.SetParent(null, true);

          // 바위 모델은 바로 숨기고 궤적과 파티클만 잠시 남긴다.
          Transform rock = fx.transform.Find("Rock");
          if (rock != null) rock.gameObject.SetActive(false);

          // Trails and particles stop emitting but keep what they already drew until the meteor is
          // destroyed 1.2 s later.
          foreach (TrailRenderer tr in fx.GetComponentsInChildren<TrailRenderer>(true)) tr.emitting = false;
          foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);

          Object.Destroy(fx, MeteorDetachLifetime);
        }
        catch (System.Exception e)
        {
          Plugin.Log.LogWarning($"[불의 비] 운석 정리 실패: {e.Message}");
          // If cleanup throws, the meteor is destroyed at once so it is not left on screen.
          Object.Destroy(fx);
        }
      }

      private void OnDestroy()
      {
        // Release runs first so the meteor survives the ball for its short lifetime.
        Release();
        // Terminal이 호출되지 않는 원격 모드에서도 파괴 시점에 착탄 연출을 보장한다.
        if (Remote && !_impactPlayed) TryPlayRemoteImpact();
      }
    }

    /// <summary>원격에서 ZDO가 늦게 들어올 수 있으니 Awake 직후만이 아니라 Start에서도 확인한다.</summary>
    internal class MeteorRemoteCheck : MonoBehaviour
    {
      /// <summary>
      /// Runs once at Start, when the ZDO may have arrived since Awake, then removes itself.
      /// </summary>
      private void Start()
      {
        try
        {
          Projectile proj = GetComponent<Projectile>();
          if (proj != null) FireRainVFX.ApplyRemote(proj);
        }
        catch (System.Exception e)
        {
          Plugin.Log.LogWarning($"[불의 비] 원격 운석 처리 실패: {e.Message}");
        }
        Destroy(this);
      }
    }

    /// <summary>
    /// Postfix on every Projectile Awake; projectiles without a ZNetView are ignored, and a view
    /// that is not yet valid gets a Start-time check instead.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Awake")]
    internal static class FireRainRemote_ProjectileAwake_Patch
    {
      // 다른 플레이어가 쏜 불덩이에도 운석 이펙트를 붙인다.
      [HarmonyPostfix]
      private static void Postfix(Projectile __instance)
      {
        try
        {
          ZNetView zn = __instance.GetComponent<ZNetView>();
          if (zn == null) return;
          if (zn.IsValid()) FireRainVFX.ApplyRemote(__instance);
          else __instance.gameObject.AddComponent<MeteorRemoteCheck>(); // ZDO 수신이 늦으면 Start에서 다시 본다.
        }
        catch { }
      }
    }
  }
}

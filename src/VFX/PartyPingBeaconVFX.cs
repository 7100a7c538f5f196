/*
 * Shows temporary beacons at pinged positions: a tall pillar, three expanding rings, and an arrow
 * with a distance label at the screen edge when a beacon is off screen. Play checks the config
 * toggle, ensures the persistent controller exists and calls Spawn. Spawn removes nearby beacons,
 * caps the count at five and builds the LineRenderers under one material per beacon. Each frame
 * Update expires beacons, retries the ground height until it resolves, and computes Distance and
 * Alpha. UpdateBeacon uses these values to size and color the geometry, and OnGUI reuses them for
 * the arrows. Harmony postfixes on ZNet.Awake and Game.Shutdown create and destroy the controller.
 */
using System.Collections.Generic;
using JaldaRel.SkillTree;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.VFX;

/// <summary>
/// パーティマップのピン置き（<see cref="T:JaldaRel.MMO_System.PartyMapPingOverlay"/>）で
/// 置いた位置に、地面から高く伸びる光の柱 + 地面に広がる波紋リングを一定時間表示する。
///
/// 遠くにある目印のピンは地図上では小さすぎて「どこか分からない」ため、
/// 地面レベルで大きく光らせて地点を特定しやすくする。遠いほど柱とリングを大きくして
/// カメラからの見かけサイズが極端に小さくならないようにしている。
///
/// コントローラは <see cref="T:JaldaRel.VFX.PartyColorRingVFX"/> と同じ初期化契機
/// （<c>ZNet.Awake</c> / <c>Game.Shutdown</c>）に揃えている。
/// </summary>
internal sealed class PartyPingBeaconVFX : MonoBehaviour
{
    // コントローラのライフサイクルにぶら下げて、シーン切り替えで確実に片付ける。
    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class Patch_ZNet_Awake_StartBeaconVFX
    {
        private static void Postfix() => EnsureRunning();
    }

    [HarmonyPatch(typeof(Game), "Shutdown")]
    private static class Patch_Game_Shutdown_ClearBeaconVFX
    {
        private static void Postfix()
        {
            // Destroying the object runs OnDestroy, which frees all beacons and the arrow texture
            // and clears s_instance.
            if (s_instance != null) Destroy(s_instance.gameObject);
        }
    }

    private const int RingCount = 3;
    private const int RingSegments = 40;
    private const float RingPeriod = 1.0f;
    /// <summary>
    /// Ring phases are offset by 1 s and each ring takes 3 s to expand, so with three rings a new
    /// one starts every second.
    /// </summary>
    private const float RingLifetime = 3.0f;
    /// <summary>柱の基本の高さ（m）。距離に応じてさらに伸ばす。</summary>
    private const float PillarHeight = 150f;
    /// <summary>
    /// Acts as a floor for GroundY, so the pillar and rings never start below y = 30.
    /// </summary>
    private const float WaterLevel = 30f;
    /// <summary>地面高さの再取得間隔。地点のロード待ちで未確定でも柱を出すため、確定まで定期的に試す。</summary>
    private const float GroundRetryInterval = 1f;
    /// <summary>この距離以内で再度ピンを置かれたら古い柱を消して置き直す（連打で積もらないように）。</summary>
    private const float DedupeDistance = 3f;

    /// <summary>画面内の柱数の上限。上限を超えたら最も古いものから消す。</summary>
    private const int MaxBeacons = 5;

    private const float FadeIn = 0.4f;
    private const float FadeOut = 1.5f;
    private const float ArrowMargin = 40f;
    private const float ArrowSize = 28f;

    private static PartyPingBeaconVFX s_instance;
    /// <summary>
    /// Shared by the pillar, the rings and the arrow texture; WithAlpha varies only alpha.
    /// </summary>
    private static readonly Color BeaconColor = new Color(0.25f, 0.55f, 1.0f, 1f);

    private sealed class Beacon
    {
        public GameObject Root;
        public Material Mat;
        public LineRenderer Pillar;
        public LineRenderer[] Rings;
        public Vector3 Pos;
        /// <summary>ピン位置の地面高さ。水面より下にならないよう水面高度でクランプする。</summary>
        public float GroundY;
        public bool GroundResolved;
        /// <summary>
        /// Time of the next ResolveGround retry; used only while GroundResolved is false.
        /// </summary>
        public float NextGroundCheck;
        public float StartTime;
        public float Duration;
        /// <summary>フェードイン/アウトを折り込んだ現在の濃さ 0..1。OnGUI の矢印にも使う。</summary>
        public float Alpha;
        /// <summary>カメラからの距離。矢印の距離表示に使う。</summary>
        public float Distance;
    }

    private readonly List<Beacon> _beacons = new List<Beacon>();

    private Texture2D _arrowTex;
    private GUIStyle _distStyle;

    /// <summary>
    /// Scratch arrays shared by all beacons; each SetPositions call consumes them before the next
    /// beacon overwrites them.
    /// </summary>
    private readonly Vector3[] _ringBuffer = new Vector3[RingSegments];
    private readonly Vector3[] _pillarBuffer = new Vector3[2];

    private static Shader s_shader;
    /// <summary>
    /// A separate flag keeps a failed (null) lookup from being repeated on every spawn.
    /// </summary>
    private static bool s_shaderSearched;

    private static void EnsureRunning()
    {
        if (s_instance != null) return;
        var go = new GameObject("CST_PartyPingBeaconVFX");
        DontDestroyOnLoad(go);
        s_instance = go.AddComponent<PartyPingBeaconVFX>();
    }

    /// <summary>指定位置に光の柱と波紋リングを表示する。</summary>
    internal static void Play(Vector3 pos)
    {
        if (!(SkillTreeConfig.PartyMapPingBeaconEnabled?.Value ?? true)) return;
        // Guarantees s_instance is set for the Spawn call below.
        EnsureRunning();
        s_instance.Spawn(pos);
    }

    private void Spawn(Vector3 pos)
    {
        // 近すぎる古い柱は消して、同じ場所への連打で積もらないようにする。
        for (int i = _beacons.Count - 1; i >= 0; i--)
        {
            var p = _beacons[i].Pos;
            float dx = p.x - pos.x;
            float dz = p.z - pos.z;
            // Only horizontal distance counts, compared squared: a pin 2 m away and 50 m higher (4
            // < 9) still replaces the old beacon.
            if (dx * dx + dz * dz < DedupeDistance * DedupeDistance)
                RemoveAt(i);
        }

        // 上限を超えたら最も古いものから消す
        while (_beacons.Count >= MaxBeacons) RemoveAt(0);

        int duration = SkillTreeConfig.PartyMapPingBeaconSeconds?.Value ?? 10;
        var beacon = new Beacon
        {
            Pos = pos,
            StartTime = Time.time,
            Duration = Mathf.Clamp(duration, 3, 30),
            Rings = new LineRenderer[RingCount],
        };
        beacon.Root = new GameObject("CST_PartyPingBeacon");
        // Parenting under the controller means destroying the controller also destroys the beacon
        // roots.
        beacon.Root.transform.SetParent(transform, false);

        var shader = FindShader();
        // All lines of a beacon share this material through sharedMaterial, so DestroyBeacon frees
        // it once.
        if (shader != null) beacon.Mat = new Material(shader);

        beacon.Pillar = CreateLine(beacon, "Pillar", 2, false);
        for (int i = 0; i < RingCount; i++)
            beacon.Rings[i] = CreateLine(beacon, "Ring" + i, RingSegments, true);

        // 地点がまだロードされていない場合は確定まで再試行する。
        ResolveGround(beacon);
        // The retry is scheduled even after a successful lookup; Update ignores it once
        // GroundResolved is true.
        beacon.NextGroundCheck = Time.time + GroundRetryInterval;

        _beacons.Add(beacon);
    }

    private static LineRenderer CreateLine(Beacon b, string name, int count, bool loop)
    {
        var go = new GameObject(name);
        go.transform.SetParent(b.Root.transform, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = true;
        lr.loop = loop;
        lr.positionCount = count;
        lr.numCapVertices = 2;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        if (b.Mat != null) lr.sharedMaterial = b.Mat;
        return lr;
    }

    private static Shader FindShader()
    {
        if (!s_shaderSearched)
        {
            s_shaderSearched = true;
            s_shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
        }
        return s_shader;
    }

    private void RemoveAt(int index)
    {
        DestroyBeacon(_beacons[index]);
        _beacons.RemoveAt(index);
    }

    private static void DestroyBeacon(Beacon b)
    {
        if (b.Mat != null) Destroy(b.Mat);
        if (b.Root != null) Destroy(b.Root);
    }

    private void OnDestroy()
    {
        for (int i = 0; i < _beacons.Count; i++) DestroyBeacon(_beacons[i]);
        _beacons.Clear();
        if (_arrowTex != null) Destroy(_arrowTex);
        if (s_instance == this) s_instance = null;
    }

    /// <summary>指定位置の地面高さ。地点がロード済みのときだけ確定させ、未ロード時は概算のまま未確定にする。
    /// 水面より下にならないよう水面高度でクランプする。</summary>
    private static void ResolveGround(Beacon b)
    {
        float h;
        var zs = ZoneSystem.instance;
        if (zs != null && zs.GetGroundHeight(b.Pos, out h))
        {
            // A loaded height below the floor is raised: h = 12 gives GroundY = 30.
            b.GroundY = Mathf.Max(h, WaterLevel);
            b.GroundResolved = true;
            return;
        }
        // ロード済み地点が無い環境でも柱を出せるよう、地形から概算する。
        var wg = WorldGenerator.instance;
        // This estimate leaves GroundResolved false, so Update retries every second; without a
        // WorldGenerator the pin's own y is used.
        h = wg != null ? wg.GetHeight(b.Pos.x, b.Pos.z) : b.Pos.y;
        b.GroundY = Mathf.Max(h, WaterLevel);
    }

    private void Update()
    {
        if (_beacons.Count == 0) return;

        var cam = global::Utils.GetMainCamera();
        // Without a camera, Distance is 0, so scale stays 1 and the pillar keeps its base height.
        var camPos = cam != null ? cam.transform.position : Vector3.zero;
        float now = Time.time;

        for (int bi = _beacons.Count - 1; bi >= 0; bi--)
        {
            var b = _beacons[bi];
            float elapsed = now - b.StartTime;
            // A null Root catches roots destroyed outside this class.
            if (elapsed >= b.Duration || b.Root == null)
            {
                RemoveAt(bi);
                continue;
            }

            if (!b.GroundResolved && now >= b.NextGroundCheck)
            {
                b.NextGroundCheck = now + GroundRetryInterval;
                ResolveGround(b);
            }

            b.Distance = cam != null ? Vector3.Distance(camPos, new Vector3(b.Pos.x, b.GroundY, b.Pos.z)) : 0f;
            // Fade-in times fade-out; with a 10 s duration, elapsed 0.2 gives 0.5 × 1 = 0.5, and
            // elapsed 9.25 gives 1 × 0.75/1.5 = 0.5.
            b.Alpha = Mathf.Clamp01(elapsed / FadeIn) * Mathf.Clamp01((b.Duration - elapsed) / FadeOut);

            UpdateBeacon(b, elapsed);
        }
    }

    private void UpdateBeacon(Beacon b, float t)
    {
        // 遠いピンほど小さく見えるため、カメラからの距離に応じて膨らませる。
        // 25m ごとに 1 倍ずつ大きくし、1〜14 倍に収める。
        float scale = Mathf.Clamp(b.Distance / 25f, 1f, 14f);

        float baseY = b.GroundY;
        // Pulses between 0.7 and 1.0 with a period of 2π/4 ≈ 1.57 s.
        float pulse = 0.85f + 0.15f * Mathf.Sin(t * 4f);

        // 柱：根元は濃く、上に向かってだんだん薄くなる。
        _pillarBuffer[0] = new Vector3(b.Pos.x, baseY, b.Pos.z);
        // Height grows with distance: at 200 m the top is 150 + 60 = 210 m above ground.
        _pillarBuffer[1] = new Vector3(b.Pos.x, baseY + PillarHeight + b.Distance * 0.3f, b.Pos.z);
        b.Pillar.SetPositions(_pillarBuffer);
        float pillarWidth = 0.5f * scale;
        b.Pillar.startWidth = pillarWidth;
        b.Pillar.endWidth = pillarWidth * 0.5f;
        b.Pillar.startColor = WithAlpha(0.6f * pulse * b.Alpha);
        b.Pillar.endColor = WithAlpha(0.04f * b.Alpha);

        // The radius uses scale capped at 8, so it tops out at 48 m, while ring width keeps the
        // full scale up to 14.
        float maxRadius = 6f * Mathf.Clamp(scale, 1f, 8f);
        float ringWidth = 0.18f * scale;
        for (int i = 0; i < RingCount; i++)
        {
            var ring = b.Rings[i];
            // For t = 2.5 and ring 1: (2.5 + 1) % 3 = 0.5, so lt ≈ 0.167; the offsets stagger the
            // rings by a third of the cycle.
            float lt = ((t + i * RingPeriod) % RingLifetime) / RingLifetime; // 0..1
            float r = Mathf.Lerp(0.5f, maxRadius, lt);
            float falloff = 1f - lt;
            // The quadratic falloff fades rings as they grow: at lt = 0.5 alpha is 0.25 × Alpha ×
            // 0.9.
            float alpha = falloff * falloff * b.Alpha * 0.9f;
            float y = baseY + 0.3f;
            for (int s = 0; s < RingSegments; s++)
            {
                float a = s / (float)RingSegments * Mathf.PI * 2f;
                _ringBuffer[s] = new Vector3(b.Pos.x + Mathf.Cos(a) * r, y, b.Pos.z + Mathf.Sin(a) * r);
            }
            ring.SetPositions(_ringBuffer);
            ring.startWidth = ringWidth;
            ring.endWidth = ringWidth;
            ring.startColor = WithAlpha(alpha);
            ring.endColor = WithAlpha(alpha);
        }
    }

    private static Color WithAlpha(float a)
    {
        var c = BeaconColor;
        c.a = Mathf.Clamp01(a);
        return c;
    }

    /// <summary>柱の位置が画面外のときに向きを矢印で示す（方角が一目で分かるように）。
    /// LineRendererの柱は角度で見えなくなることがあるため、画面端に矢印を出して補う。</summary>
    private void OnGUI()
    {
        // Other event types are ignored so each arrow is drawn once per repaint.
        if (_beacons.Count == 0 || Event.current.type != EventType.Repaint) return;

        var cam = global::Utils.GetMainCamera();
        if (cam == null) return;
        EnsureArrowResources();

        float sw = Screen.width;
        float sh = Screen.height;
        var center = new Vector2(sw * 0.5f, sh * 0.5f);

        var prevMatrix = GUI.matrix;
        var prevColor = GUI.color;

        for (int i = 0; i < _beacons.Count; i++)
        {
            var b = _beacons[i];

            // 柱の根元（地面高さ + 2m）を画面座標へ
            var sp = cam.WorldToScreenPoint(new Vector3(b.Pos.x, b.GroundY + 2f, b.Pos.z));
            // Points behind the camera (z ≤ 0) never count as on screen, even when x and y fall
            // inside.
            bool onScreen = sp.z > 0f && sp.x >= 0f && sp.x <= sw && sp.y >= 0f && sp.y <= sh;
            if (onScreen) continue;

            // カメラ背面にあるときは screen 座標が反転するので、向きだけ正しくなるよう補正する
            float x = sp.x;
            float y = sp.y;
            // Behind the camera the projection is mirrored, so x and y are flipped through the
            // screen center to restore the direction.
            if (sp.z < 0f)
            {
                x = sw - x;
                y = sh - y;
            }

            // Screen y grows upward and GUI y grows downward, so y is negated to get a GUI-space
            // direction.
            var dir = new Vector2(x - center.x, -(y - center.y));
            // A near-zero direction defaults to straight down in GUI space, which places the arrow
            // at the bottom edge.
            if (dir.sqrMagnitude < 1f) dir = new Vector2(0f, 1f);

            // 画面中央から向きに沿って画面端 ArrowMargin の内側に置く
            float kx = Mathf.Abs(dir.x) > 0.001f ? (sw * 0.5f - ArrowMargin) / Mathf.Abs(dir.x) : float.MaxValue;
            float ky = Mathf.Abs(dir.y) > 0.001f ? (sh * 0.5f - ArrowMargin) / Mathf.Abs(dir.y) : float.MaxValue;
            // The smaller factor picks the edge reached first: on 1920×1080 with dir (800, 100),
            // kx = 1.15 and ky = 5, so pos = (1880, 655), 40 px inside the right edge.
            var pos = center + dir * Mathf.Min(kx, ky);

            // 矢印テクスチャは上向き（先端が上）なので、向きだけぴったり合わせて回す。
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + 90f;

            GUI.color = new Color(1f, 1f, 1f, b.Alpha);
            GUIUtility.RotateAroundPivot(angle, pos);
            GUI.DrawTexture(new Rect(pos.x - ArrowSize * 0.5f, pos.y - ArrowSize * 0.5f, ArrowSize, ArrowSize), _arrowTex);
            // Restoring the matrix keeps the label below unrotated.
            GUI.matrix = prevMatrix;

            // 矢印の内側（画面中央寄り）に距離ラベル
            var labelCenter = pos - dir.normalized * 34f;
            var rectPos = new Rect(labelCenter.x - 30f, labelCenter.y - 9f, 60f, 18f);
            // GUI.color still holds the beacon's Alpha here, so the label fades with its arrow.
            GUI.Label(rectPos, Mathf.RoundToInt(b.Distance) + "m", _distStyle);
        }

        GUI.matrix = prevMatrix;
        GUI.color = prevColor;
    }

    private void EnsureArrowResources()
    {
        if (_arrowTex == null)
        {
            _arrowTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            var clear = new Color(0f, 0f, 0f, 0f);
            var px = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                // 下が広く上が細い二等辺三角形。矢印テクスチャの先端は上を向く。
                float half = (32 - 1 - y) / 31f * 15f;
                for (int x = 0; x < 32; x++)
                {
                    bool inside = Mathf.Abs(x - 15.5f) <= half && y >= 2;
                    px[y * 32 + x] = inside ? BeaconColor : clear;
                }
            }
            _arrowTex.SetPixels(px);
            // No mipmaps are generated, and the pixel copy is released because the texture is
            // marked no longer readable.
            _arrowTex.Apply(false, true);
        }

        if (_distStyle == null)
        {
            _distStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 13, fontStyle = FontStyle.Bold };
            _distStyle.normal.textColor = new Color(0.6f, 0.8f, 1f, 1f);
        }
    }
}

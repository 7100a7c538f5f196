/*
 * Shows a draggable on-screen panel with one row per party member, each holding a portrait, a job
 * badge, a level, a name and an HP bar that pulses red when HP is low. A single persistent
 * instance builds its canvas in Awake and stays hidden until PartyManager.OnPartyChanged triggers
 * RebuildRows while the local player is in a party. Update then broadcasts the local player's
 * vitals every second and refreshes the rows every 0.2 seconds. Sprites come from AssetBundles
 * embedded in the plugin assembly, or are generated in code. Every sprite is cached in static
 * fields shared by all rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using JaldaRel.MMO_System;
using JaldaRel.SkillTree;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaRel.Gui
{
    /// <summary>
    /// 파티 멤버 HP 바 HUD.
    /// - 얼굴 + 직업 뱃지 + 액자, Lv. 표시, 이름, HP 바.
    /// - 파티장: 전용 바 프레임/액자.
    /// </summary>
    public class PartyHUD : MonoBehaviour
    {
        /// <summary>
        /// Singleton guard: Awake destroys any later copy whose GameObject differs from this one.
        /// </summary>
        private static PartyHUD _instance;

        /// <summary>
        /// Screen-space overlay canvas that is enabled or disabled every frame in Update; disabling
        /// it hides the panel without destroying the rows.
        /// </summary>
        private Canvas _canvas;
        /// <summary>
        /// Top-left-anchored container that holds the rows; it is the rectangle tested and moved by
        /// dragging and positioned from config.
        /// </summary>
        private RectTransform _containerRt;

        /// <summary>
        /// True from a left-click inside the container until the button is released; while it is
        /// set, ApplyConfiguredPosition does not move the panel.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// Mouse position in canvas-local units from the previous drag frame, so each frame moves
        /// the panel only by the change since then.
        /// </summary>
        private Vector2 _lastDragCanvasPos;

        /// <summary>
        /// Accumulates frame time toward UpdateInterval; RebuildRows presets it to the interval so
        /// new rows are filled on the next Update.
        /// </summary>
        private float _updateTimer = 0f;
        private const float UpdateInterval = 0.2f;

        /// <summary>
        /// Separate timer so vitals are still broadcast while the panel is hidden for screenshots
        /// or by config.
        /// </summary>
        private float _hpBroadcastTimer = 0f;
        private const float HpBroadcastInterval = 1f;

        private static Font _hudFont;

        // ── 위험 표시: HP가 최대치의 30% 미만이면 빨간 발광 맥박 ──
        private const float DangerHpRatio = 0.3f;
        /// <summary>
        /// Pulse cycles per second; at 2 Hz the glow peaks twice each second.
        /// </summary>
        private const float DangerBlinkHz = 2f;

        // 발광은 이미지 가장자리 안쪽(피처)부터 부드럽게 사라진다.
        private static Sprite _barGlowSprite;      // HP바를 감싸는 가로 막대형
        /// <summary>
        /// Glow textures are built once on first row creation and reused by every row.
        /// </summary>
        private static Sprite _portraitGlowSprite; // 사람 주변을 감싸는 타원형
        private static Sprite _crownSprite;
        private static Sprite _barFillSprite;

        /// <summary>
        /// Tint applied only to the generated white fill sprite; a bundle fill sprite keeps its own
        /// colours.
        /// </summary>
        private static readonly Color HpColor = new Color(0.85f, 0.16f, 0.16f, 1f);

        /// party 번들에서 왕관 스프라이트를 로드(첫 스프라이트, 없으면 첫 텍스처로 생성).
        internal static Sprite GetCrownSprite()
        {
            // Once the party bundle has been tried, a failed or sprite-less load returns null on
            // every later call without reloading.
            if (_crownSprite != null) return _crownSprite;
            if (_partyBundleLoadAttempted) return null;
            _partyBundleLoadAttempted = true;
            var b = LoadEmbeddedBundle("party");
            if (b == null) return null;
            var sprites = b.LoadAllAssets<Sprite>();
            // The first Sprite asset is preferred; only if the bundle has none is a centred-pivot
            // sprite wrapped around the first texture.
            if (sprites.Length > 0) { _crownSprite = sprites[0]; return _crownSprite; }
            var texs = b.LoadAllAssets<Texture2D>();
            if (texs.Length > 0)
                _crownSprite = Sprite.Create(texs[0],
                    new Rect(0, 0, texs[0].width, texs[0].height), new Vector2(0.5f, 0.5f));
            else
                Plugin.Log.LogWarning("[파티HUD] party 번들에서 왕관 스프라이트/텍스처를 찾지 못함");
            return _crownSprite;
        }
        private static bool _partyBundleLoadAttempted;

        /// .dll에 임베디드된 AssetBundle 리소스를 메모리에서 동기 로드.
        private static AssetBundle LoadEmbeddedBundle(string bundleName)
        {
            try
            {
                // Resources are searched in the plugin assembly; a name ending in "." plus the
                // bundle name matches, so "party" does not match a resource ending in ".partyhud".
                var asm = typeof(Plugin).Assembly;
                string match = null;
                foreach (var n in asm.GetManifestResourceNames())
                {
                    // Only the first match in resource-name order is used.
                    if (n.EndsWith("." + bundleName)) { match = n; break; }
                }
                if (match == null)
                {
                    Plugin.Log.LogWarning($"[파티HUD] '{bundleName}' 임베디드 리소스를 찾을 수 없음");
                    return null;
                }
                byte[] data;
                using (var s = asm.GetManifestResourceStream(match))
                {
                    if (s == null) return null;
                    // The resource stream is copied into a byte array because
                    // AssetBundle.LoadFromMemory takes the whole bundle as bytes.
                    using (var ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
                }
                var bundle = AssetBundle.LoadFromMemory(data);
                if (bundle == null) Plugin.Log.LogWarning($"[파티HUD] {bundleName} AssetBundle 로드 실패");
                return bundle;
            }
            catch (Exception e)
            {
                // Any exception is logged and turned into null, so callers only need a null check.
                Plugin.Log.LogWarning($"[파티HUD] {bundleName} 번들 로드 실패: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Rows in display order, with the local player first; they are destroyed and rebuilt on
        /// each party change.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();

        // 아이콘 스프라이트 캐시: partyhud AssetBundle에서 로드 (없으면 null)
        private static readonly Dictionary<string, Sprite> _hudSprites = new Dictionary<string, Sprite>();
        private static AssetBundle _hudBundle;
        private static bool _hudBundleLoadAttempted;
        private static bool _hudSpriteWarned;

        /// <summary>
        /// 파티HUD 전용 AssetBundle(partyhud)에서 스프라이트 로드.
        /// </summary>
        private static Sprite GetHudSprite(string name)
        {
            // Misses are cached as null too, so a missing sprite name is looked up in the bundle
            // only once.
            if (_hudSprites.TryGetValue(name, out var cached)) return cached;
            if (!_hudBundleLoadAttempted)
            {
                _hudBundleLoadAttempted = true;
                // The bundle is loaded at most once; if it fails, _hudBundle stays null and every
                // name resolves to null, which hides the image.
                _hudBundle = LoadEmbeddedBundle("partyhud");
            }
            Sprite sprite = null;
            if (_hudBundle != null)
            {
                sprite = _hudBundle.LoadAsset<Sprite>(name);
                // Only the first missing sprite is logged, whatever its name, to avoid one warning
                // per row and per job.
                if (sprite == null && !_hudSpriteWarned)
                { _hudSpriteWarned = true; Plugin.Log.LogWarning("[파티HUD] partyhud 번들에 스프라이트 없음: " + name); }
            }
            _hudSprites[name] = sprite;
            return sprite;
        }

        // ============================================================
        // 초기화
        // ============================================================

        // 폰트: OS 폰트, 없으면 빌트인 폰트 사용.
        private static Font GetHudFont()
        {
            if (_hudFont != null) return _hudFont;
            // A dynamic OS font is tried first; the built-in Arial resource is the fallback when
            // that returns null.
            _hudFont = Font.CreateDynamicFontFromOSFont("Arial", 14);
            if (_hudFont == null) _hudFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            return _hudFont;
        }

        private void Awake()
        {
            // A second instance destroys its own GameObject and returns before subscribing, so
            // only one panel ever listens to party changes.
            if (_instance != null && _instance != this) { Destroy(gameObject); return; }
            _instance = this;
            DontDestroyOnLoad(gameObject);
            // BuildHUD ends by deactivating this GameObject; Update does not run until RebuildRows
            // activates it after joining a party.
            BuildHUD();
            TankerGuardHUD.EnsureCreated();
            // The event handler still fires while the object is inactive, and that is how
            // RebuildRows shows the panel again.
            PartyManager.OnPartyChanged += RebuildRows;
            // Config edits to either coordinate reapply the position through
            // ApplyConfiguredPosition.
            ConfigEventHelper.RegisterIntEntries(ApplyConfiguredPosition,
                SkillTreeConfig.PartyHudPosX, SkillTreeConfig.PartyHudPosY);
        }

        /// <summary>
        /// 설정창에서 좌표 변경 시 즉시 반영(드래그 중이 아닐 때만).
        /// </summary>
        private void ApplyConfiguredPosition()
        {
            if (_isDragging || _containerRt == null) return;
            // Defaults match BuildHUD: (40, -180) means 40 units right of and 180 units below the
            // canvas's top-left corner.
            float x = SkillTreeConfig.PartyHudPosX?.Value ?? 40f;
            float y = SkillTreeConfig.PartyHudPosY?.Value ?? -180f;
            _containerRt.anchoredPosition = new Vector2(x, y);
        }

        private void OnDestroy()
        {
            // Unsubscribing prevents the static event from calling RebuildRows on a destroyed
            // component.
            PartyManager.OnPartyChanged -= RebuildRows;
            if (_instance == this) _instance = null;
        }

        private void BuildHUD()
        {
            var canvasGO = new GameObject("PartyHUDCanvas");
            canvasGO.transform.SetParent(transform, false);

            _canvas = canvasGO.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases with a higher sorting order draw above lower ones, so 190 places
            // this panel over overlays with a lower order.
            _canvas.sortingOrder = 190;

            var scaler = canvasGO.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // With 0.5 the scale blends the width and height ratios against 1920x1080, so the
            // layout keeps its proportions across aspect ratios.
            scaler.matchWidthOrHeight = 0.5f;

            canvasGO.AddComponent<GraphicRaycaster>();

            // 원점은 왼쪽 위 모서리. 행은 위에서 아래로 쌓인다.
            var containerGO = new GameObject("PartyHudContainer");
            containerGO.transform.SetParent(canvasGO.transform, false);
            _containerRt = containerGO.AddComponent<RectTransform>();
            _containerRt.anchorMin = new Vector2(0f, 1f);
            _containerRt.anchorMax = new Vector2(0f, 1f);
            // Anchor and pivot at the top-left make anchoredPosition the offset of the container's
            // top-left corner; negative y moves it down the screen.
            _containerRt.pivot = new Vector2(0f, 1f);
            float configX = SkillTreeConfig.PartyHudPosX?.Value ?? 40f;
            float configY = SkillTreeConfig.PartyHudPosY?.Value ?? -180f;
            _containerRt.anchoredPosition = new Vector2(configX, configY);

            var vlg = containerGO.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 14f;
            vlg.childForceExpandWidth = false;
            vlg.childForceExpandHeight = false;
            // The layout group stacks rows top to bottom with 14 units between them, using each
            // row's LayoutElement size of 340x84.
            vlg.childAlignment = TextAnchor.UpperLeft;

            var csf = containerGO.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            // The fitter sizes the container to its rows, so the draggable rectangle grows and
            // shrinks with the party size.
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // 거의 투명한 배경(드래그 영역)
            var bg = containerGO.AddComponent<Image>();
            // The background is almost invisible and not a raycast target; dragging uses a
            // rectangle test in HandleDrag instead of UI events.
            bg.color = new Color(0f, 0f, 0f, 0.001f);
            bg.raycastTarget = false;

            // 파티 참여 전에는 숨김
            gameObject.SetActive(false);
        }

        // ============================================================
        // 행(Row) 생성 / 파괴
        // ============================================================

        // 파티장 감지: PartyManager.LeaderId 비교.
        private PartyHUD.Row CreateRow(long memberId, string playerName)
        {
            // Leader status is read only here, so a row keeps its leader or normal frames until
            // the rows are rebuilt.
            bool leader = (memberId == PartyManager.LeaderId);

            var go = new GameObject("Row_" + memberId, typeof(RectTransform));
            go.transform.SetParent(_containerRt, false);
            var goRt = go.GetComponent<RectTransform>();
            goRt.sizeDelta = new Vector2(340f, 84f);
            var le = go.AddComponent<LayoutElement>();
            le.preferredWidth = 340f;
            le.preferredHeight = 84f;

            // 발광 스프라이트 준비
            if (_barGlowSprite == null) _barGlowSprite = CreateGlowSprite(280, 60, 14f, 16f);
            if (_portraitGlowSprite == null) _portraitGlowSprite = CreateGlowSprite(120, 120, 60f, 24f);

            // 발광 레이어(대기 시 숨김)
            var barGlow = CreateImage(go, "BarGlow", _barGlowSprite, 74f, 20f, 280f, 60f);
            var portraitGlow = CreateImage(go, "PortraitGlow", _portraitGlowSprite, -12f, -18f, 120f, 120f);
            // Glows stay disabled until SetDanger turns them on for a low-HP row.
            barGlow.enabled = portraitGlow.enabled = false;

            // 바 프레임(파티장 전용 / 일반)
            var barFrame = leader
                ? CreateImage(go, "BarFrame", GetHudSprite("ph_bar_frame_leader"), 76f, 22f, 276f, 56f)
                : CreateImage(go, "BarFrame", GetHudSprite("ph_bar_frame"), 84f, 32f, 256f, 36f);

            // HP 바: 번들 스프라이트가 없으면 흰 1x1 스프라이트에 HP 색
            var barFillSprite = GetHudSprite("ph_bar_fill");
            // A bundle fill sprite is used as is; otherwise the generated 1x1 white sprite is
            // tinted with HpColor.
            var barFill = CreateImage(go, "HpFill", barFillSprite != null ? barFillSprite : GetBarFillSprite(),
                122f, 41f, 206f, 18f);
            if (barFillSprite == null) barFill.color = HpColor;
            // A filled, left-origin horizontal image shows HP by fillAmount alone, so the bar rect
            // never changes size.
            barFill.type = Image.Type.Filled;
            barFill.fillMethod = Image.FillMethod.Horizontal;
            barFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            barFill.fillAmount = 0f;

            CreateImage(go, "Heart", GetHudSprite("ph_heart"), 96f, 40f, 20f, 20f);

            // 얼굴 배경 + 얼굴
            CreateImage(go, "PortraitBack", GetHudSprite("ph_portrait_back"), 0f, 0f, 96f, 84f);
            // Face and badge start with no sprite and are therefore hidden until ApplyJob sets
            // them for a known job.
            var faceImg = CreateImage(go, "Face", null, 0f, 0f, 96f, 84f);

            // 얼굴 액자(파티장 전용 / 일반)
            var frame = leader
                ? CreateImage(go, "PortraitFrame", GetHudSprite("ph_portrait_frame_leader"), -16f, -18f, 128f, 120f)
                : CreateImage(go, "PortraitFrame", GetHudSprite("ph_portrait_frame"), 0f, 0f, 96f, 84f);

            // 직업 뱃지
            var badge = CreateImage(go, "Badge", null, 2f, 50f, 32f, 32f);

            // Name and level share the same start; RefreshBars later moves the name to the right
            // of the measured level text.
            var levelText = CreateText(go, "Level", 100f, 6f, 56f, 24f, 15, TextAnchor.MiddleLeft);
            levelText.color = new Color(0.95f, 0.76f, 0.35f, 1f);
            levelText.horizontalOverflow = HorizontalWrapMode.Overflow;

            // 이름이 길면 글씨를 줄인다
            var nameText = CreateText(go, "Name", 100f, 6f, 236f, 24f, 15, TextAnchor.MiddleLeft);
            // Rich text is off so player names are shown literally instead of being read as markup
            // tags.
            nameText.supportRichText = false;
            nameText.resizeTextForBestFit = true;
            // Best fit shrinks long names from 15 down to 10 points to fit the 24-unit-high box.
            nameText.resizeTextMinSize = 10;
            nameText.resizeTextMaxSize = 15;

            // HP 수치
            var hpText = CreateText(go, "Hp", 122f, 41f, 182f, 18f, 13, TextAnchor.MiddleRight);
            hpText.horizontalOverflow = HorizontalWrapMode.Overflow;
            hpText.verticalOverflow = VerticalWrapMode.Overflow;

            return new Row
            {
                MemberId   = memberId,
                PlayerName = playerName,
                Root       = go,
                LevelText  = levelText,
                NameText   = nameText,
                Face       = faceImg,
                Badge      = badge,
                BarFill    = barFill,
                HpText     = hpText,
                BarFrame   = barFrame,
                Frame      = frame,
                BarGlow    = barGlow,
                PortraitGlow = portraitGlow,
            };
        }

        // 좌상단 기준 배치(y는 아래 방향 양수)
        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // Everything uses a top-left anchor and pivot; y is negated so callers pass
            // downward-positive offsets, e.g. Place(rt, 74, 20, ...) gives anchoredPosition (74,
            // -20).
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        private static Image CreateImage(GameObject rowGO, string name, Sprite sprite,
                                         float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(rowGO.transform, false);
            var rt = go.GetComponent<RectTransform>();
            Place(rt, x, y, w, h);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            // Creating an image with a null sprite leaves it disabled, because SetSprite ties
            // enabled to the sprite being present.
            SetSprite(img, sprite);
            return img;
        }

        // 스프라이트가 null이면 숨김
        private static void SetSprite(Image img, Sprite sprite)
        {
            img.sprite = sprite;
            // Disabling instead of drawing a blank image keeps a missing bundle sprite from
            // showing as a solid white rectangle.
            img.enabled = sprite != null;
        }

        private static Text CreateText(GameObject rowGO, string name, float x, float y,
                                       float w, float h, int fontSize, TextAnchor alignment)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(rowGO.transform, false);
            var rt = go.GetComponent<RectTransform>();
            Place(rt, x, y, w, h);

            var txt = go.AddComponent<Text>();
            txt.font = GetHudFont();
            txt.fontSize = fontSize;
            txt.fontStyle = FontStyle.Bold;
            txt.color = Color.white;
            txt.alignment = alignment;
            txt.raycastTarget = false;

            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            // A near-opaque black outline offset by (1, -1) keeps the white text readable over
            // bright scenery.
            outline.effectDistance = new Vector2(1f, -1f);

            return txt;
        }

        private static void SetBarValue(Image barFill, Text valueText, float current, float max)
        {
            // A negative current value or a non-positive max shows an empty bar and "?" instead of
            // dividing by zero.
            if (current < 0f || max <= 0f)
            {
                barFill.fillAmount = 0f;
                valueText.text = "?";
            }
            else
            {
                // Example: current 45 and max 150 give fillAmount 0.3 and the text "45 / 150";
                // Clamp01 caps overheal at a full bar.
                barFill.fillAmount = Mathf.Clamp01(current / max);
                valueText.text = $"{Mathf.RoundToInt(current)} / {Mathf.RoundToInt(max)}";
            }
        }

        // ============================================================
        // 보조 이미지 스프라이트
        // ============================================================

        // HP 바 기본 채움용 흰색 1x1 스프라이트
        private static Sprite GetBarFillSprite()
        {
            if (_barFillSprite != null) return _barFillSprite;
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            // White is used so that Image.color alone decides the bar colour.
            tex.SetPixel(0, 0, Color.white);
            tex.Apply();
            _barFillSprite = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            return _barFillSprite;
        }

        /// <summary>
        /// 가장자리(피처 구간)로 갈수록 알파가 0으로 부드럽게 줄어드는 빨간 발광 스프라이트.
        /// 내부는 완전 불투명, 바깥은 투명(둥근 사각 거리 기반, 제곱 감쇠).
        /// </summary>
        private static Sprite CreateGlowSprite(int w, int h, float radius, float feather)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            var colors = new Color[w * h];
            // ext is the half-size of the inner rectangle before rounding; for 280x60 with radius
            // 14 and feather 16 it is (110, 0), clamped so it is never negative.
            var ext = new Vector2(w * 0.5f - feather - radius, h * 0.5f - feather - radius);
            if (ext.x < 0f) ext.x = 0f;
            if (ext.y < 0f) ext.y = 0f;
            // The radius is limited so radius plus feather fits within half the shorter side; for
            // 120x120 with radius 60 and feather 24 it becomes 36.
            float r = Mathf.Min(radius, Mathf.Min(w, h) * 0.5f - feather);
            for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // 이미지 중심 기준 둥근 사각까지의 거리
                var p = new Vector2(Mathf.Abs(x + 0.5f - w * 0.5f), Mathf.Abs(y + 0.5f - h * 0.5f)) - ext;
                // d is the signed distance from the rounded rectangle: zero or below inside,
                // rising outward.
                var d = Vector2.Max(p, Vector2.zero).magnitude - r;
                // 내부(d<=0)=불투명 → 피처 밖(d>=feather)=0 으로 부드럽게, 제곱 감쇠
                var a = 1f - Mathf.Clamp01(d / feather);
                // Squaring the alpha makes the glow fade faster near the edge than a linear ramp
                // would.
                colors[y * w + x] = new Color(1f, 0.08f, 0.04f, a * a);
            }
            tex.SetPixels(colors);
            tex.Apply(false);
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        }

        // ============================================================
        // 위험 표시
        // ============================================================

        private void AnimateDanger()
        {
            // The sine term maps to 0..1, so pulse swings between 0.25 and 1.0; unscaled time
            // keeps it moving even while the game's time scale is zero.
            float pulse = 0.25f + 0.75f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * DangerBlinkHz * 2f * Mathf.PI));
            foreach (var row in _rows)
                if (row.Danger) ApplyDangerColors(row, pulse);
        }

        private static void ApplyDangerColors(Row row, float pulse)
        {
            // The glow sprites already hold the red, so only the alpha is animated here.
            var glowColor = new Color(1f, 1f, 1f, pulse);
            row.PortraitGlow.color = glowColor;
            row.BarGlow.color = glowColor;
            var frameColor = Color.Lerp(Color.white, new Color(1f, 0.3f, 0.25f, 1f), pulse);
            row.Frame.color = frameColor;
            row.BarFrame.color = frameColor;
            row.HpText.color = Color.Lerp(Color.white, new Color(1f, 0.92f, 0.2f, 1f), pulse);
        }

        private static void SetDanger(Row row, bool danger)
        {
            // Only a real change takes effect, so repeated refreshes do not reset colours
            // mid-pulse.
            if (row.Danger == danger) return;
            row.Danger = danger;
            row.BarGlow.enabled = row.PortraitGlow.enabled = danger;
            if (!danger)
            {
                // Leaving danger restores white frames and text; the glow colours stay as they
                // were because the glows are disabled.
                row.Frame.color = row.HpText.color = Color.white;
                row.BarFrame.color = Color.white;
            }
        }

        private void RebuildRows()
        {
            // Rows are always rebuilt from scratch, which also picks up new leaders and names.
            foreach (var row in _rows) Destroy(row.Root);
            _rows.Clear();

            if (!PartyManager.IsInParty)
            {
                // Leaving the party deactivates the whole object, stopping Update until the next
                // party change.
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);
            var localPlayer = Player.m_localPlayer;
            // The self row is added first, keyed by PartyManager.SelfId, only when a local player
            // exists.
            if (localPlayer != null)
                _rows.Add(CreateRow(PartyManager.SelfId, localPlayer.GetPlayerName()));

            foreach (var member in PartyManager.GetOtherMembers())
                _rows.Add(CreateRow(member.Key, member.Value));

            // 다음 Update에서 바로 갱신
            _updateTimer = UpdateInterval;
        }

        // ============================================================
        // 갱신
        // ============================================================

        private void Update()
        {
            // The canvas is hidden during screenshots, when disabled in config, or outside a
            // party, and is re-evaluated every frame.
            bool screenshotHidden = ScreenshotHideState.IsHidden;
            bool hudEnabled = SkillTreeConfig.PartyHudEnabled?.Value ?? true;
            if (_canvas != null)
                _canvas.enabled = !screenshotHidden && hudEnabled && PartyManager.IsInParty;

            // Dragging is handled before the party check, so a release is still caught if the
            // canvas was just hidden.
            HandleDrag();

            if (!PartyManager.IsInParty || Player.m_localPlayer == null) return;

            // 1초마다 내 HP/스태미나/에이트르/위치/직업/레벨을 파티에 브로드캐스트
            _hpBroadcastTimer += Time.deltaTime;
            // The timer is reset to zero rather than reduced by the interval, so a long frame
            // delays the next broadcast instead of sending two.
            if (_hpBroadcastTimer >= HpBroadcastInterval)
            {
                _hpBroadcastTimer = 0f;
                var p = Player.m_localPlayer;
                PartyManager.BroadcastMyVitals(
                    p.GetHealth(), p.GetMaxHealth(),
                    p.GetStamina(), p.GetMaxStamina(),
                    p.GetEitr(), p.GetMaxEitr(),
                    p.transform.position,
                    CaptainJobNameHud.GetLocalJobId(p),
                    CaptainMMOBridge.GetLevel());
            }

            // The broadcast above still runs while the panel is hidden; only animation and row
            // refresh stop.
            if (screenshotHidden || !hudEnabled) return;

            AnimateDanger();

            _updateTimer += Time.deltaTime;
            if (_updateTimer >= UpdateInterval)
            {
                _updateTimer = 0f;
                RefreshBars();
            }
        }

        private void RefreshBars()
        {
            var localPlayer = Player.m_localPlayer;
            long selfId = PartyManager.SelfId;

            foreach (var row in _rows)
            {
                // Only the local player's row reads live values; other rows use PartyManager's
                // cached values from broadcasts.
                bool isSelf = row.MemberId == selfId && localPlayer != null;

                int level = isSelf ? CaptainMMOBridge.GetLevel() : PartyManager.GetCachedLevel(row.MemberId);
                row.LevelText.text = level > 0 ? "Lv. " + level : "";

                // 이름은 레벨 글씨 바로 오른쪽에 배치
                float lvW = level > 0 ? row.LevelText.preferredWidth + 10f : 0f;
                Place(row.NameText.rectTransform, 100f + lvW, 6f, 236f - lvW, 24f);

                row.NameText.text = row.PlayerName;

                // 직업이 바뀌었을 때만 얼굴/뱃지 교체
                string jobId = isSelf ? CaptainJobNameHud.GetLocalJobId(localPlayer) : PartyManager.GetCachedJobId(row.MemberId);
                // Row.JobId starts null, so the first refresh with a known job applies it; later
                // calls swap sprites only on change.
                if (jobId != row.JobId) ApplyJob(row, jobId);

                float hp = isSelf ? localPlayer.GetHealth()    : PartyManager.GetCachedHp(row.MemberId);
                float hpMax = isSelf ? localPlayer.GetMaxHealth() : PartyManager.GetCachedMaxHp(row.MemberId);

                SetBarValue(row.BarFill, row.HpText, hp, hpMax);
                // 빨간 발광: HP가 30% 미만일 때만
                SetDanger(row, hp > 0f && hpMax > 0f && hp < hpMax * DangerHpRatio);
            }
        }

        /// <summary>
        /// 직업 얼굴/뱃지 스프라이트 교체(알 수 없는 직업이면 숨김).
        /// </summary>
        private static void ApplyJob(Row row, string jobId)
        {
            row.JobId = jobId;
            // A job is treated as known only if CaptainJobNameHud has a colour for it; otherwise
            // the face and badge are hidden.
            bool has = CaptainJobNameHud.TryGetJobColor(jobId, out _);
            // Sprite names are built from the job id, and GetHudSprite caches each result,
            // including misses.
            SetSprite(row.Face, has ? GetHudSprite("ph_face_" + jobId) : null);
            SetSprite(row.Badge, has ? GetHudSprite("ph_badge_" + jobId) : null);
        }

        private void HandleDrag()
        {
            if (_containerRt == null || _canvas == null) return;

            var canvasRt = _canvas.transform as RectTransform;
            if (canvasRt == null) return;

            // Screen-space overlay canvases convert screen points with a null camera; other render
            // modes need the canvas's world camera.
            Camera cam = (_canvas.renderMode == RenderMode.ScreenSpaceOverlay) ? null : _canvas.worldCamera;

            if (Input.GetMouseButtonDown(0))
            {
                // A drag starts only when the left click lands inside the container's rectangle.
                if (RectTransformUtility.RectangleContainsScreenPoint(_containerRt, Input.mousePosition, cam))
                {
                    _isDragging = true;
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        canvasRt, Input.mousePosition, cam, out _lastDragCanvasPos);
                }
            }

            if (_isDragging)
            {
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                        canvasRt, Input.mousePosition, cam, out var currentPos))
                {
                    // Moving by the change in canvas-local position keeps the grab point under the
                    // cursor at any canvas scale.
                    _containerRt.anchoredPosition += (currentPos - _lastDragCanvasPos);
                    _lastDragCanvasPos = currentPos;
                }

                // On release the position is truncated to whole units and written to both config
                // entries so it persists.
                if (Input.GetMouseButtonUp(0))
                {
                    _isDragging = false;
                    Vector2 finalPos = _containerRt.anchoredPosition;
                    if (SkillTreeConfig.PartyHudPosX != null)
                        SkillTreeConfig.PartyHudPosX.Value = (int)finalPos.x;
                    if (SkillTreeConfig.PartyHudPosY != null)
                        SkillTreeConfig.PartyHudPosY.Value = (int)finalPos.y;
                }
            }
        }

        /// <summary>
        /// Per-member references to the row's UI parts, plus the last applied job and danger state
        /// used to skip redundant updates.
        /// </summary>
        private class Row
        {
            public long MemberId;
            public string PlayerName;
            public string JobId;
            public GameObject Root;
            public Text LevelText;
            public Text NameText;
            public Image Face;
            public Image Badge;
            public Image BarFill;
            public Text HpText;
            public Image BarFrame;
            public Image Frame;
            public Image BarGlow;
            public Image PortraitGlow;
            public bool Danger;
        }
    }
}

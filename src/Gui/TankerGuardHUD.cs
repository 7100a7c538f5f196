/*
 * Draws a guard HUD on its own screen-space canvas: a countdown ring at the top right and a banner
 * at the top left that stays for five seconds and then fades over half a second. One instance is
 * kept through a static field. EnsureCreated spawns it, and Awake builds the UI and its
 * procedurally drawn textures before subscribing to TankerGuardLink.OnGuardChanged. OnGuardChanged
 * chooses visibility from the local role and re-arms the banner only when the role leaves None.
 * Update then drives the ring and banner each frame on unscaled time and switches the component
 * off once the role is None again. OnDestroy unsubscribes and destroys every generated sprite and
 * texture.
 */
using JaldaRel.Localization;
using JaldaRel.MMO_System;
using JaldaRel.SkillTree;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaRel.Gui;

/// <summary>
/// 탱커 가드 HUD: 우측 상단에 원형 타이머 링을, 적용 직후 5초간 좌측 상단에
/// 가드 생성 배너를 표시한다. 가드 상태가 없으면 꺼진다.
/// </summary>
public class TankerGuardHUD : MonoBehaviour
{
	/// <summary>
	/// Single live HUD. It is cleared in OnDestroy, so a later EnsureCreated can build a fresh one.
	/// </summary>
	private static TankerGuardHUD _instance;

	/// <summary>
	/// Together with BannerFadeSeconds, the banner is visible for 5.5 seconds in total: 5 at full
	/// alpha, then 0.5 fading.
	/// </summary>
	private const float BannerShowSeconds = 5f; // 적용 배너 표시 시간 (~5초)

	private const float BannerFadeSeconds = 0.5f; // 배너 페이드

	private const float BlinkThreshold = 5f; // 잔여 5초 이하 점멸

	// 우측 상단 타이머 링. 체력바(~360x70, 캔버스 우상단 기준)와 겹치지 않게 좌측으로 내림.
	private static readonly Vector2 RingOffset = new Vector2(-300f, -20f);

	private static readonly Color Gold = new Color(1f, 0.784f, 0.227f, 1f);

	private static readonly Color AmberDark = new Color(0.45f, 0.28f, 0.05f, 1f);

	private static readonly Color Cream = new Color(1f, 0.96f, 0.82f, 1f);

	private const float RingSize = 150f;

	/// <summary>
	/// Previous role, so the banner restarts only on a transition from None to a guard role, not on
	/// every guard event.
	/// </summary>
	private TankerGuardLink.Role _lastRole = TankerGuardLink.Role.None;

	private GameObject _root;

	private CanvasGroup _ringGroup;

	private Image _ringFill;

	private Text _timeText;

	private GameObject _bannerGO;

	private CanvasGroup _bannerGroup;

	private Text _bannerTitle;

	private Text _bannerDesc;

	private Texture2D _ringTex;

	private Texture2D _thinRingTex;

	private Texture2D _discTex;

	private Texture2D _shieldTex;

	private Sprite _ringSprite;

	private Sprite _thinRingSprite;

	private Sprite _discSprite;

	private Sprite _shieldSprite;

	/// <summary>
	/// Seconds the banner has been up. Once it reaches 5.5, the banner stays hidden until the role
	/// drops to None and comes back.
	/// </summary>
	private float _bannerElapsed;

	/// <summary>
	/// AddComponent runs Awake at once, so the instance is registered, the UI is built and the
	/// event is hooked before this returns.
	/// </summary>
	public static void EnsureCreated()
	{
		if (_instance == null)
		{
			GameObject hudObject = new GameObject("TankerGuardHUD");
			hudObject.AddComponent<TankerGuardHUD>();
			Object.DontDestroyOnLoad(hudObject);
		}
	}

	private void Awake()
	{
		// A second copy destroys its whole GameObject and never builds UI or subscribes.
		if (_instance != null && _instance != this)
		{
			Object.Destroy(base.gameObject);
			return;
		}
		_instance = this;
		BuildHUD();
		TankerGuardLink.OnGuardChanged += OnGuardChanged;
		// Syncs to the current guard state right away instead of waiting for the first event.
		OnGuardChanged();
	}

	private void OnDestroy()
	{
		TankerGuardLink.OnGuardChanged -= OnGuardChanged;
		if (_instance == this)
		{
			_instance = null;
		}
		// Sprites are destroyed before the textures they were created from.
		DestroyAsset(_ringSprite);
		DestroyAsset(_thinRingSprite);
		DestroyAsset(_discSprite);
		DestroyAsset(_shieldSprite);
		DestroyAsset(_ringTex);
		DestroyAsset(_thinRingTex);
		DestroyAsset(_discTex);
		DestroyAsset(_shieldTex);
	}

	private static void DestroyAsset(Object o)
	{
		if (o != null)
		{
			Object.Destroy(o);
		}
	}

	private void OnGuardChanged()
	{
		TankerGuardLink.Role localRole = TankerGuardLink.LocalRole;
		// With no role, the HUD hides and disables itself so Update stops. Only a later
		// OnGuardChanged turns it back on.
		if (localRole == TankerGuardLink.Role.None)
		{
			_lastRole = localRole;
			if (_root != null)
			{
				_root.SetActive(false);
			}
			base.enabled = false;
			return;
		}
		// Switching between Tanker and protected keeps the elapsed time, so an already faded
		// banner does not reappear.
		if (_lastRole == TankerGuardLink.Role.None)
		{
			_bannerElapsed = 0f;
		}
		_lastRole = localRole;
		RefreshBannerText();
		_root.SetActive(true);
		// Shows the banner only while it has not fully faded, e.g. hidden at 6 seconds elapsed.
		_bannerGO.SetActive(_bannerElapsed < BannerShowSeconds + BannerFadeSeconds);
		base.enabled = true;
		UpdateTimer();
	}

	private void RefreshBannerText()
	{
		// The configured percent is rounded to a whole number for display, e.g. 34.6 becomes 35.
		int percent = Mathf.RoundToInt(Tanker_Config.TankerGuardRedirectPercentValue);
		_bannerTitle.text = L.Get("tanker_guard_hud_title");
		_bannerDesc.text = ((TankerGuardLink.LocalRole == TankerGuardLink.Role.Tanker) ? L.Get("tanker_guard_hud_desc_tanker", percent) : L.Get("tanker_guard_hud_desc_protected", TankerGuardLink.OtherName, percent));
	}

	private void Update()
	{
		// Checked every frame, so the HUD also shuts off if the role becomes None without the
		// event firing.
		if (TankerGuardLink.LocalRole == TankerGuardLink.Role.None)
		{
			OnGuardChanged();
			return;
		}
		UpdateTimer();
		UpdateBanner();
	}

	private void UpdateTimer()
	{
		float remaining = Mathf.Max(0f, TankerGuardLink.RemainingSeconds);
		float totalSeconds = TankerGuardLink.TotalSeconds;
		// Guards against dividing by a zero total. For example, 12 seconds left of 30 gives a fill
		// of 0.4.
		_ringFill.fillAmount = ((totalSeconds > 0.01f) ? Mathf.Clamp01(remaining / totalSeconds) : 0f);
		// Rounding up keeps 0.2 seconds showing as 00:01. For example, 75.3 becomes 76, which
		// prints as 01:16.
		int wholeSeconds = Mathf.CeilToInt(remaining);
		_timeText.text = $"{wholeSeconds / 60:00}:{wholeSeconds % 60:00}";
		// At five seconds or less, alpha oscillates between 0.6 and 1.0 at 9 radians per second,
		// roughly 1.4 pulses a second.
		_ringGroup.alpha = ((remaining <= BlinkThreshold) ? (0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * 9f)) : 1f);
	}

	private void UpdateBanner()
	{
		if (_bannerGO.activeSelf)
		{
			_bannerElapsed += Time.unscaledDeltaTime;
			if (_bannerElapsed >= BannerShowSeconds + BannerFadeSeconds)
			{
				_bannerGO.SetActive(false);
				return;
			}
			// Alpha is linear during the fade. For example, at 5.25 seconds it is 1 - 0.25/0.5 =
			// 0.5.
			_bannerGroup.alpha = ((_bannerElapsed <= BannerShowSeconds) ? 1f : (1f - (_bannerElapsed - BannerShowSeconds) / BannerFadeSeconds));
		}
	}

	// ---------- HUD 구성 ----------
	private void BuildHUD()
	{
		CreateSprites();
		_root = new GameObject("TankerGuardCanvas");
		_root.transform.SetParent(base.transform, worldPositionStays: false);
		Canvas canvas = _root.AddComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		// Overlay canvases with a higher sorting order draw on top, so 210 places this above
		// lower-ordered overlays.
		canvas.sortingOrder = 210;
		CanvasScaler canvasScaler = _root.AddComponent<CanvasScaler>();
		// Scales the layout from a 1080p reference, weighting width and height equally, so pixel
		// offsets hold across resolutions.
		canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		canvasScaler.referenceResolution = new Vector2(1920f, 1080f);
		canvasScaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
		canvasScaler.matchWidthOrHeight = 0.5f;
		BuildRing(_root.transform);
		BuildBanner(_root.transform);
		// Starts hidden. OnGuardChanged activates the root when a role is present.
		_root.SetActive(false);
	}

	private void BuildRing(Transform parent)
	{
		GameObject ring = new GameObject("Ring", typeof(RectTransform), typeof(CanvasGroup));
		ring.transform.SetParent(parent, worldPositionStays: false);
		RectTransform rect = ring.GetComponent<RectTransform>();
		// Anchor and pivot sit at the top-right corner, so RingOffset moves the ring 300 left and
		// 20 down from that corner.
		rect.anchorMin = (rect.anchorMax = new Vector2(1f, 1f));
		rect.pivot = new Vector2(1f, 1f);
		rect.anchoredPosition = RingOffset;
		rect.sizeDelta = new Vector2(160f, 160f);
		_ringGroup = ring.GetComponent<CanvasGroup>();
		_ringGroup.blocksRaycasts = false;
		_ringGroup.interactable = false;
		// 항상 표시되는 정적 레이어(외곽선 → 반투명 디스크). 시간은 링 중앙에 표시한다.
		CreateImage(ring.transform, "Outline", _thinRingSprite, AmberDark, 160f);
		// Children draw in creation order, so the fill covers the disc, which covers the outline.
		CreateImage(ring.transform, "Disc", _discSprite, new Color(0.04f, 0.04f, 0.05f, 0.6f), 150f);
		Image fill = CreateImage(ring.transform, "Fill", _ringSprite, Gold, 136f);
		fill.type = Image.Type.Filled;
		fill.fillMethod = Image.FillMethod.Radial360;
		// For Radial360, origin 2 is the top. The ring drains counter-clockwise from 12 o'clock as
		// the remaining fraction drops.
		fill.fillOrigin = 2;
		fill.fillClockwise = false;
		fill.fillAmount = 1f;
		_ringFill = fill;
		// The placeholder is overwritten by UpdateTimer on the first refresh.
		_timeText = CreateText(ring.transform, "Time", "00:30", 40, FontStyle.Bold, Cream, new Vector2(0f, 8f), new Vector2(140f, 50f), TextAnchor.MiddleCenter);
		_timeText.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.9f);
		Text label = CreateText(ring.transform, "Label", L.Get("tanker_guard_hud_remaining"), 14, FontStyle.Normal, Cream, new Vector2(0f, -26f), new Vector2(130f, 22f), TextAnchor.MiddleCenter);
		label.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.8f);
	}

	private void BuildBanner(Transform parent)
	{
		_bannerGO = new GameObject("Banner", typeof(RectTransform), typeof(CanvasGroup));
		_bannerGO.transform.SetParent(parent, worldPositionStays: false);
		RectTransform bannerRect = _bannerGO.GetComponent<RectTransform>();
		bannerRect.anchorMin = (bannerRect.anchorMax = new Vector2(0f, 1f));
		bannerRect.pivot = new Vector2(0f, 1f);
		bannerRect.anchoredPosition = new Vector2(40f, -40f);
		bannerRect.sizeDelta = new Vector2(560f, 86f);
		_bannerGroup = _bannerGO.GetComponent<CanvasGroup>();
		_bannerGroup.blocksRaycasts = false;
		_bannerGroup.interactable = false;
		Stretch(CreateImage(_bannerGO.transform, "Bg", null, new Color(0f, 0f, 0f, 0.55f)).rectTransform);
		// A 5-unit-wide gold strip. Its vertical anchors span 0 to 1 with a height delta of 0, so
		// it runs the full banner height on the left edge.
		Image goldBar = CreateImage(_bannerGO.transform, "GoldBar", null, Gold);
		RectTransform goldBarRect = goldBar.rectTransform;
		goldBarRect.anchorMin = new Vector2(0f, 0f);
		goldBarRect.anchorMax = new Vector2(0f, 1f);
		goldBarRect.pivot = new Vector2(0f, 0.5f);
		goldBarRect.anchoredPosition = Vector2.zero;
		goldBarRect.sizeDelta = new Vector2(5f, 0f);
		Image icon = CreateImage(_bannerGO.transform, "Icon", _shieldSprite, Color.white, 54f);
		icon.rectTransform.anchorMin = (icon.rectTransform.anchorMax = new Vector2(0f, 0.5f));
		icon.rectTransform.pivot = new Vector2(0f, 0.5f);
		icon.rectTransform.anchoredPosition = new Vector2(18f, 0f);
		_bannerTitle = CreateText(_bannerGO.transform, "Title", "", 24, FontStyle.Bold, Gold, new Vector2(88f, -10f), new Vector2(460f, 30f), TextAnchor.MiddleLeft);
		_bannerDesc = CreateText(_bannerGO.transform, "Desc", "", 17, FontStyle.Normal, Cream, new Vector2(88f, -42f), new Vector2(460f, 34f), TextAnchor.UpperLeft);
		// CreateText centres anchors and pivot. Re-anchoring title and description to the top left
		// makes their positions, e.g. (88, -10), count from the banner's top-left corner.
		Text[] texts = new Text[2] { _bannerTitle, _bannerDesc };
		for (int i = 0; i < texts.Length; i++)
		{
			RectTransform textRect = texts[i].rectTransform;
			textRect.anchorMin = (textRect.anchorMax = new Vector2(0f, 1f));
			textRect.pivot = new Vector2(0f, 1f);
		}
		_bannerGO.SetActive(value: false);
	}

	/// <summary>
	/// Makes the rect exactly cover its parent, with no inset.
	/// </summary>
	private static void Stretch(RectTransform rt)
	{
		rt.anchorMin = Vector2.zero;
		rt.anchorMax = Vector2.one;
		rt.offsetMin = Vector2.zero;
		rt.offsetMax = Vector2.zero;
	}

	/// <summary>
	/// The result is centred in its parent, and size 0 yields a zero rect unless the caller
	/// re-anchors it, as Bg and GoldBar do. Raycasts are off so the HUD never eats clicks.
	/// </summary>
	private static Image CreateImage(Transform parent, string name, Sprite sprite, Color color, float size = 0f)
	{
		GameObject imageObject = new GameObject(name, typeof(RectTransform), typeof(Image));
		imageObject.transform.SetParent(parent, worldPositionStays: false);
		RectTransform rectTransform = imageObject.GetComponent<RectTransform>();
		Vector2 center = (rectTransform.pivot = new Vector2(0.5f, 0.5f));
		rectTransform.anchorMax = (rectTransform.anchorMin = center);
		rectTransform.anchoredPosition = Vector2.zero;
		rectTransform.sizeDelta = new Vector2(size, size);
		Image image = imageObject.GetComponent<Image>();
		image.sprite = sprite;
		image.color = color;
		image.raycastTarget = false;
		return image;
	}

	private static Text CreateText(Transform parent, string name, string content, int fontSize, FontStyle style, Color color, Vector2 pos, Vector2 size, TextAnchor align)
	{
		GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(Text));
		textObject.transform.SetParent(parent, worldPositionStays: false);
		RectTransform rectTransform = textObject.GetComponent<RectTransform>();
		Vector2 center = (rectTransform.pivot = new Vector2(0.5f, 0.5f));
		rectTransform.anchorMax = (rectTransform.anchorMin = center);
		rectTransform.anchoredPosition = pos;
		rectTransform.sizeDelta = size;
		Text text = textObject.GetComponent<Text>();
		text.raycastTarget = false;
		text.text = content;
		text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
		text.fontSize = fontSize;
		text.fontStyle = style;
		text.color = color;
		text.alignment = align;
		// Lines wrap at the box width, while vertical overflow lets long localized text spill
		// below the box instead of being cut off.
		text.horizontalOverflow = HorizontalWrapMode.Wrap;
		text.verticalOverflow = VerticalWrapMode.Overflow;
		return text;
	}

	private void CreateSprites()
	{
		// All three textures are 256 pixels with outer radius 127. Inner radius 103 gives a
		// 24-pixel band, 119 gives an 8-pixel outline, and 0 gives a solid disc.
		_ringTex = MakeRingTexture(256, 127f, 103f);
		_thinRingTex = MakeRingTexture(256, 127f, 119f);
		_discTex = MakeRingTexture(256, 127f, 0f);
		_shieldTex = MakeShieldTexture(64);
		_ringSprite = ToSprite(_ringTex);
		_thinRingSprite = ToSprite(_thinRingTex);
		_discSprite = ToSprite(_discTex);
		_shieldSprite = ToSprite(_shieldTex);
	}

	private static Sprite ToSprite(Texture2D tex)
	{
		// Pivot is centred at 100 pixels per unit. On-screen size comes from each Image's
		// sizeDelta.
		return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
	}

	// rInner <= 0 이면 디스크, 아니면 두께 (rOuter-rInner) 만큼의 부드러운 링.
	private static Texture2D MakeRingTexture(int size, float rOuter, float rInner)
	{
		Texture2D texture2D = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false);
		texture2D.wrapMode = TextureWrapMode.Clamp;
		Color32[] pixels = new Color32[size * size];
		// The pixel-centre midpoint, 127.5 for a 256 texture, keeps the circle symmetric.
		float center = (size - 1) * 0.5f;
		for (int i = 0; i < size; i++)
		{
			for (int j = 0; j < size; j++)
			{
				float distance = Mathf.Sqrt((j - center) * (j - center) + (i - center) * (i - center));
				// A one-pixel anti-aliased edge: alpha is 1 at distance 126.5, 0.5 at 127 and 0 at
				// 127.5.
				float alpha = Mathf.Clamp01(rOuter - distance + 0.5f);
				if (rInner > 0f)
				{
					// The inner edge ramps the same way in reverse, and taking the minimum keeps
					// only the band between both radii.
					alpha = Mathf.Min(alpha, Mathf.Clamp01(distance - rInner + 0.5f));
				}
				// Pixels are white with only alpha varying, so the Image colour alone sets the
				// tint.
				pixels[i * size + j] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)Mathf.RoundToInt(alpha * 255f));
			}
		}
		texture2D.SetPixels32(pixels);
		// Drops the CPU-side copy after upload, so these pixels cannot be read back later.
		texture2D.Apply(updateMipmaps: false, makeNoLongerReadable: true);
		return texture2D;
	}

	// 방패 실루엣을 2x2 슈퍼샘플링으로 그린다.
	// 안쪽은 금색, 가장자리는 어두운 앰버 테두리.
	private static Texture2D MakeShieldTexture(int size)
	{
		Texture2D texture2D = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false);
		texture2D.wrapMode = TextureWrapMode.Clamp;
		Color32[] pixels = new Color32[size * size];
		for (int i = 0; i < size; i++)
		{
			for (int j = 0; j < size; j++)
			{
				float outerCoverage = 0f;
				float innerCoverage = 0f;
				for (int k = 0; k < 2; k++)
				{
					for (int l = 0; l < 2; l++)
					{
						// Each pixel samples four sub-points at quarter offsets. u maps columns to
						// [-1, 1], and v runs from about 1 at row 0, the texture bottom, to about
						// 0 at the top.
						float u = (j + 0.25f + l * 0.5f) / size * 2f - 1f;
						float v = 1f - (i + 0.25f + k * 0.5f) / size;
						// Outer coverage becomes alpha in quarter steps, e.g. 2 of 4 samples gives
						// 0.5. The smaller inner shape, nudged by 0.02, blends amber toward gold,
						// so pixels outside it form the dark border.
						if (InShield(u, v, 0.92f))
						{
							outerCoverage += 0.25f;
						}
						if (InShield(u, v - 0.02f, 0.68f))
						{
							innerCoverage += 0.25f;
						}
					}
				}
				Color color = Color.Lerp(AmberDark, Gold, innerCoverage);
				// The byte casts truncate rather than round.
				pixels[i * size + j] = new Color32((byte)(color.r * 255f), (byte)(color.g * 255f), (byte)(color.b * 255f), (byte)(outerCoverage * 255f));
			}
		}
		texture2D.SetPixels32(pixels);
		texture2D.Apply(updateMipmaps: false, makeNoLongerReadable: true);
		return texture2D;
	}

	private static bool InShield(float u, float v, float scale)
	{
		// The shape occupies v from 0.05 to 0.97 and is empty outside it.
		if (v < 0.05f || v > 0.97f)
		{
			return false;
		}
		// Half-width is full for v below 0.5, then narrows to a point at 0.97. For example, at v =
		// 0.735 the half-width is 1 - 0.5^1.6 ≈ 0.67.
		float halfWidth = ((v < 0.5f) ? 1f : (1f - Mathf.Pow((v - 0.5f) / 0.47f, 1.6f)));
		return Mathf.Abs(u) <= halfWidth * scale;
	}
}

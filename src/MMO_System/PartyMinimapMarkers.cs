using System.Collections.Generic;
using JaldaRel.SkillTree;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaRel.MMO_System;

/// <summary>
/// 거리/지형 안개에 가리지 않는 파티원 표시.
/// 바닐라 플레이어 핀은 조건에 따라 숨겨지므로 멀리 있는 파티원이 사라질 수 있다.
/// 그래서 파티원에 PinType.Icon3 핀을 직접 만들어 표시한다(바닐라 사람 아이콘 복사본 + 직업 색 틴트).
/// 추가로 화면 밖 파티원은 가장자리에 방향 표시(직업 색 화살표)를 띄운다.
/// </summary>
[HarmonyPatch]
internal static class PartyMinimapMarkers
{
    // peerId → 파티원 전용 핀
    private static readonly Dictionary<long, Minimap.PinData> s_pins = new Dictionary<long, Minimap.PinData>();
    /// <summary>
    /// A cached position older than this removes both the member's pin and the member's arrow.
    /// </summary>
    private const float StaleSeconds = 10f; // 이 시간 넘게 동기화 없으면 핀 제거

    // 화면 밖 파티원 방향 표시 (현재 모드의 핀 루트에 자식으로 붙는다)
    private static readonly Dictionary<long, RectTransform> s_arrowRects = new Dictionary<long, RectTransform>();
    private static readonly Dictionary<long, Image> s_arrowImages = new Dictionary<long, Image>();
    private const float ArrowSize = 18f;
    private const float EdgeMargin = 10f;

    static PartyMinimapMarkers()
    {
        // A static constructor runs once, on first use of the class, so this handler is added only
        // once.
        PartyManager.OnPartyChanged += CleanupRemovedMembers;
    }

    /// <summary>탈퇴한 파티원의 핀/화살표를 제거.</summary>
    private static void CleanupRemovedMembers()
    {
        // When not in a party, every pin and arrow is dropped.
        if (!PartyManager.IsInParty)
        {
            RemoveAllPins();
            RemoveAllArrows();
            return;
        }

        HashSet<long> current = new HashSet<long>();
        foreach (KeyValuePair<long, string> kv in PartyManager.GetOtherMembers()) current.Add(kv.Key);

        // Ids are collected first, because RemovePin and RemoveArrow change the dictionaries being
        // enumerated.
        List<long> toRemove = null;
        foreach (long id in s_pins.Keys)
            if (!current.Contains(id)) (toRemove ?? (toRemove = new List<long>())).Add(id);
        if (toRemove != null)
            foreach (long id in toRemove) RemovePin(id);

        List<long> arrowRemove = null;
        foreach (long id in s_arrowRects.Keys)
            if (!current.Contains(id)) (arrowRemove ?? (arrowRemove = new List<long>())).Add(id);
        if (arrowRemove != null)
            foreach (long id in arrowRemove) RemoveArrow(id);
    }

    /// <summary>이름이 같은 바닐라 플레이어 핀</summary>
    private static Minimap.PinData FindVanillaPin(string playerName)
    {
        // Members are matched to vanilla pins by display name. A null or empty name never matches.
        if (Minimap.instance == null || string.IsNullOrEmpty(playerName)) return null;
        foreach (Minimap.PinData pin in Minimap.instance.m_playerPins)
            if (pin != null && pin.m_name == playerName) return pin;
        return null;
    }

    /// <summary>화면 밖 파티원을 미니맵 가장자리에 방향 표시한다(직업 색으로 틴트). 화면에 보이면 숨김.</summary>
    private static void UpdateOffscreenArrows()
    {
        if (!PartyManager.IsInParty) return;

        // Arrows are placed in whichever map is showing, either large or small.
        bool large = Minimap.instance.m_mode == Minimap.MapMode.Large;
        RawImage mapImage = large ? Minimap.instance.m_mapImageLarge : Minimap.instance.m_mapImageSmall;
        RectTransform pinRoot = large ? Minimap.instance.m_pinRootLarge : Minimap.instance.m_pinRootSmall;
        if (mapImage == null || pinRoot == null) return;

        Rect mapRect = mapImage.rectTransform.rect;
        // Arrow anchors sit at the parent's lower-left corner, so center and edge positions are
        // measured from that corner.
        Vector2 center = new Vector2(mapRect.width * 0.5f, mapRect.height * 0.5f);
        // Arrows sit on a circle. For example, a 200×150 map gives a radius of 75 − 10 = 65 from
        // the center.
        float radius = Mathf.Min(mapRect.width, mapRect.height) * 0.5f - EdgeMargin;

        foreach (KeyValuePair<long, string> kv in PartyManager.GetOtherMembers())
        {
            long peerId = kv.Key;
            if (!PartyManager.TryGetCachedPosition(peerId, out Vector3 worldPos, out float age) || age > StaleSeconds)
            {
                RemoveArrow(peerId);
                continue;
            }
            // A member the map can already show has a pin, so no arrow is needed.
            if (Minimap.instance.IsPointVisible(worldPos, mapImage))
            {
                RemoveArrow(peerId); // 미니맵 범위 안이면 핀이 보이므로 화살표 불필요
                continue;
            }

            // 미니맵 밖: map point → 로컬 GUI 좌표 → 중심 기준 방향 → 가장자리
            Minimap.instance.WorldToMapPoint(worldPos, out float mapX, out float mapY);
            Vector2 guiPos = Minimap.instance.MapPointToLocalGuiPos(mapX, mapY, mapImage.uvRect, mapRect);
            Vector2 dir = guiPos - center;
            // Normalizing a zero vector gives zero, which would put the arrow at the center.
            // Pointing it up avoids that.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector2.up;
            Vector2 edgePos = center + dir.normalized * radius;
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;

            RectTransform arrow = GetOrCreateArrow(peerId, pinRoot);
            arrow.anchoredPosition = edgePos;
            // Atan2 measures from +x, but the sprite points along +y. For example, dir (1,0) gives
            // 0°, and −90° turns the triangle to point right.
            arrow.localRotation = Quaternion.Euler(0f, 0f, angle - 90f); // 화살 그림은 ▲(위) 기준
            // GetOrCreateArrow always fills s_arrowImages together with s_arrowRects, so this key
            // exists.
            s_arrowImages[peerId].color = GetMemberColor(peerId);
        }
    }

    private static RectTransform GetOrCreateArrow(long peerId, RectTransform parent)
    {
        // Unity's null check treats a destroyed object as null, so a destroyed arrow is rebuilt.
        if (s_arrowRects.TryGetValue(peerId, out RectTransform existing) && existing != null)
        {
            // Switching between small and large mode changes the pin root. Passing false keeps the
            // local size and rotation.
            if (existing.parent != parent) existing.SetParent(parent, false);
            return existing;
        }
        GameObject go = new GameObject("PartyArrow_" + peerId, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        RectTransform rect = go.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.sizeDelta = new Vector2(ArrowSize, ArrowSize);
        rect.pivot = new Vector2(0.5f, 0.5f);
        // Last sibling draws above the other pins.
        rect.SetAsLastSibling();
        Image img = go.GetComponent<Image>();
        img.sprite = GetArrowSprite();
        // The arrow does not catch clicks meant for the map.
        img.raycastTarget = false;
        s_arrowRects[peerId] = rect;
        s_arrowImages[peerId] = img;
        return rect;
    }

    private static void RemovePin(long peerId)
    {
        if (s_pins.TryGetValue(peerId, out Minimap.PinData pin) && pin != null && Minimap.instance != null)
        {
            // Exceptions are swallowed, and the entry is dropped either way.
            try { Minimap.instance.RemovePin(pin); } catch { }
        }
        s_pins.Remove(peerId);
    }

    private static void RemoveAllPins()
    {
        if (Minimap.instance != null)
        {
            foreach (Minimap.PinData pin in s_pins.Values)
                if (pin != null)
                {
                    try { Minimap.instance.RemovePin(pin); } catch { }
                }
        }
        s_pins.Clear();
    }

    private static void RemoveArrow(long peerId)
    {
        if (s_arrowRects.TryGetValue(peerId, out RectTransform arrow) && arrow != null)
            UnityEngine.Object.Destroy(arrow.gameObject);
        s_arrowRects.Remove(peerId);
        s_arrowImages.Remove(peerId);
    }

    private static void RemoveAllArrows()
    {
        foreach (RectTransform arrow in s_arrowRects.Values)
            if (arrow != null) UnityEngine.Object.Destroy(arrow.gameObject);
        s_arrowRects.Clear();
        s_arrowImages.Clear();
    }

    /// <summary>파티원 직업색(없으면 파티 파랑). 미니맵 핀과 화살표 공용.</summary>
    private static Color GetMemberColor(long peerId)
    {
        string jobId = PartyManager.GetCachedJobId(peerId);
        // An unknown or missing job id uses the fallback blue.
        return CaptainJobNameHud.TryGetJobColor(jobId, out Color c) ? c : s_fallbackColor;
    }

    /// <summary>직업색이 없을 때의 색(파랑).</summary>
    private static readonly Color s_fallbackColor = new Color(0.25f, 0.55f, 1f, 1f);

    /// <summary>
    /// 바닐라 플레이어 핀(PinType.Player) 아이콘을 틴트 가능한 밝은 회색조로 복사해 쓴다
    /// (원본 텍스처는 건드리지 않도록 별도 Texture2D). 실패 시 마름모로 폴백.
    /// </summary>
    private static Sprite _markerSprite;
    private static Sprite GetMarkerSprite()
    {
        // A failed copy is not cached. The copy is retried, and the warning logged, on every call
        // until it succeeds.
        if (_markerSprite != null) return _markerSprite;
        Sprite vanilla = Minimap.instance != null ? Minimap.instance.GetSprite(Minimap.PinType.Player) : null;
        if (vanilla != null)
        {
            _markerSprite = MakeTintableCopy(vanilla);
            if (_markerSprite != null) return _markerSprite;
        }
        return GetDiamondSprite();
    }

    /// <summary>
    /// 바닐라 핀 픽셀을 밝기 기반 회색조로 복사한 새 sprite. src.texture가 IsReadable=false인
    /// 경우가 있어 RenderTexture 경유로 읽는다. 흰색에 가까운 회색조라 Image.color로 틴트된다.
    /// 원본 alpha는 유지하며 원본 바닐라 텍스처는 변경 안 함.
    /// </summary>
    private static Sprite MakeTintableCopy(Sprite src)
    {
        try
        {
            Rect tr = src.textureRect;
            // The whole texture is blitted, since the sprite may occupy only part of it.
            // ReadPixels then takes just textureRect from the active render texture.
            RenderTexture rt = RenderTexture.GetTemporary(src.texture.width, src.texture.height, 0);
            Graphics.Blit(src.texture, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D tex = new Texture2D((int)tr.width, (int)tr.height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            tex.ReadPixels(tr, 0, 0);
            // The previous active target is restored before the temporary texture is released.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            // 밝기를 0.45~1.0 범위 회색으로 올려 어두운 아이콘도 틴트 후 식별되게 한다.
            Color[] px = tex.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                // For a luminance of 0 the grey is 0.45, for 0.5 it is 0.725, and for 1 it is 1.0.
                // Alpha is kept.
                float lum = px[i].r * 0.299f + px[i].g * 0.587f + px[i].b * 0.114f;
                float t = 0.45f + 0.55f * lum; // 밝을수록 흰색에 가까움
                px[i] = new Color(t, t, t, px[i].a);
            }
            tex.SetPixels(px);
            tex.Apply();

            // The source pixelsPerUnit is kept so the copy draws at the vanilla icon's size.
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[파티미니맵] 바닐라 사람 아이콘 복사 실패, 마름모로 대체: {e.Message}");
            return null;
        }
    }

    private static Sprite _diamondSprite;
    private static Sprite _arrowSprite;

    private static Sprite GetDiamondSprite()
    {
        if (_diamondSprite != null) return _diamondSprite;
        const int size = 20;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        Color clear = new Color(0f, 0f, 0f, 0f);
        float r = size * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres are offset by 0.5. A pixel is filled when dx + dy ≤ 10, which
                // gives a 20-pixel diamond.
                float dx = Mathf.Abs(x + 0.5f - r);
                float dy = Mathf.Abs(y + 0.5f - r);
                tex.SetPixel(x, y, dx + dy <= r ? Color.white : clear);
            }
        }
        tex.Apply();
        _diamondSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        return _diamondSprite;
    }

    /// <summary>
    /// 위쪽을 향한 삼각형(회전 전 기준). 흰 픽셀이라 Image.color로 틴트됨.
    /// 위로 갈수록 폭을 줄여 화살머리 느낌을 낸다.
    /// </summary>
    private static Sprite GetArrowSprite()
    {
        if (_arrowSprite != null) return _arrowSprite;
        const int size = 20;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        Color clear = new Color(0f, 0f, 0f, 0f);
        float mid = size * 0.5f;
        for (int y = 0; y < size; y++) // y = 0(아래) ~ size-1(위)
        {
            // Width falls linearly up the texture. Row 0 has a half-width of 10 (full width) and
            // row 19 has 0, which gives the tip.
            float halfWidth = mid * (1f - y / (size - 1f)); // 위로 갈수록 좁아짐
            for (int x = 0; x < size; x++)
            {
                float dx = Mathf.Abs(x + 0.5f - mid);
                tex.SetPixel(x, y, dx <= halfWidth ? Color.white : clear);
            }
        }
        tex.Apply();
        _arrowSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        return _arrowSprite;
    }

    /// <summary>
    /// 바닐라 UpdatePins 전에 파티원 핀을 준비한다.
    /// 같은 이름의 바닐라 핀이 있으면 중복되므로 파티 핀을 만들지 않고 기존 파티 핀은 제거한다.
    /// Postfix에서 색을 입히고, 화면 밖 파티원은 방향 표시한다.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
    private static class Patch_Minimap_UpdatePins
    {
        private static void Prefix()
        {
            if (!PartyManager.IsInParty || Minimap.instance == null) return;

            foreach (KeyValuePair<long, string> kv in PartyManager.GetOtherMembers())
            {
                long peerId = kv.Key;

                // 같은 이름의 바닐라 핀이 있으면 파티 핀은 만들지 않는다(중복 방지). 기존 파티 핀이 있었다면 제거.
                if (FindVanillaPin(kv.Value) != null)
                {
                    // The vanilla pin already shows this member, so any party pin is dropped to
                    // avoid two icons.
                    RemovePin(peerId);
                    continue;
                }

                // This runs in the prefix so that UpdatePins handles new or moved pins in this
                // same call.
                if (!PartyManager.TryGetCachedPosition(peerId, out Vector3 worldPos, out float age) || age > StaleSeconds)
                {
                    RemovePin(peerId);
                    continue;
                }

                if (!s_pins.TryGetValue(peerId, out Minimap.PinData pin) || pin == null)
                {
                    pin = Minimap.instance.AddPin(worldPos, Minimap.PinType.Icon3, "", false, false, 0L, default);
                    if (pin == null) continue;

                    // The default Icon3 sprite is replaced with the tintable copy, or with the
                    // diamond.
                    pin.m_icon = GetMarkerSprite();
                    s_pins[peerId] = pin;
                }

                // The position is refreshed on every call so the pin follows the cached position.
                pin.m_pos = worldPos; // 갱신된 위치
            }
        }

        private static void Postfix()
        {
            // When the map is fully off, arrows are destroyed rather than left on screen.
            if (Minimap.instance == null || Minimap.instance.m_mode == Minimap.MapMode.None)
            {
                if (s_arrowRects.Count > 0) RemoveAllArrows();
                return; // 미니맵이 완전히 꺼져 있으면 숨김
            }

            // 파티 핀 아이콘에 직업 색을 입힌다.
            foreach (KeyValuePair<long, Minimap.PinData> pkv in s_pins)
            {
                Minimap.PinData pin = pkv.Value;
                if (pin?.m_iconElement == null) continue;
                pin.m_iconElement.color = GetMemberColor(pkv.Key);
            }

            // 중복일 때는 바닐라 핀으로 그리되 마커 모양과 직업 색으로 덮어쓴다.
            if (PartyManager.IsInParty)
            {
                foreach (KeyValuePair<long, string> kv in PartyManager.GetOtherMembers())
                {
                    Minimap.PinData pin = FindVanillaPin(kv.Value);
                    if (pin?.m_iconElement == null) continue;
                    // This is reapplied after every UpdatePins, so vanilla pins keep the marker
                    // shape and the class colour.
                    pin.m_iconElement.sprite = GetMarkerSprite(); // 바닐라 핀을 마커 모양으로
                    pin.m_iconElement.color = GetMemberColor(kv.Key);
                }
            }

            UpdateOffscreenArrows();
        }
    }
}

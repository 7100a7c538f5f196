/*
 * Shows a short gold text banner on screen that fades in and out. Show builds a fresh overlay
 * canvas with one text object, replacing any banner still showing, and places it vertically from
 * the local player's head position. Update then drives the canvas group alpha and destroys the
 * object once the given seconds are over.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// 화면 오버레이 메시지를 잠시 표시(페이드 인/아웃).
    /// CanvasScaler ScaleWithScreenSize 1920x1080 MatchWidthOrHeight 0.5, 폰트 48/bold/center/금색/2px outline.
    /// 세로 앵커는 로컬 플레이어 머리 위치를 화면에 투영한 값으로 정하고 범위로 클램프.
    /// </summary>
    public class RiftCoinMessage : MonoBehaviour
    {
        private const float FadeIn = 0.3f;
        private const float FadeOut = 0.8f;
        private const float FallbackAnchorY = 0.75f;  // 카메라/머리 위치를 못 잡을 때
        private const float MinAnchorY = 0.55f;       // 투영 위치 클램프 하한
        private const float MaxAnchorY = 0.92f;       // 투영 위치 클램프 상한
        private static RiftCoinMessage _current;

        private CanvasGroup _group;
        private float _duration;
        private float _elapsed;

        public static void Show(string text, float seconds)
        {
            // Only one banner exists at a time; a new one removes the old at once.
            if (_current != null) Object.Destroy(_current.gameObject);
            GameObject go = new GameObject("JaldaRel_RiftCoinMessage");
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            GameObject textGo = new GameObject("Text");
            textGo.transform.SetParent(go.transform, false);
            float anchorY = ComputeAnchorY();
            RectTransform rect = textGo.AddComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, anchorY);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(1400f, 120f);

            Text label = textGo.AddComponent<Text>();
            label.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            label.fontSize = 48;
            label.fontStyle = FontStyle.Bold;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = new Color(1f, 0.88f, 0.35f, 1f);
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.text = text;

            Outline outline = textGo.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(2f, -2f);

            RiftCoinMessage msg = go.AddComponent<RiftCoinMessage>();
            // Alpha starts at zero so the first frame does not flash at full opacity; raycasts are
            // off so the banner never blocks clicks.
            msg._group = go.AddComponent<CanvasGroup>();
            msg._group.alpha = 0f;
            msg._group.blocksRaycasts = false;
            msg._group.interactable = false;
            msg._duration = seconds;
            _current = msg;
        }

        private static float ComputeAnchorY()
        {
            try
            {
                Player p = Player.m_localPlayer;
                Camera cam = Camera.main;
                if (p == null || cam == null || Screen.height <= 0) return FallbackAnchorY;
                Vector3 head = p.GetHeadPoint(); // 눈/머리 근처 월드 위치
                Vector3 sp = cam.WorldToScreenPoint(head);
                // A non-positive depth means the head is behind the camera, so the fallback is
                // used.
                if (sp.z <= 0f) return FallbackAnchorY;
                float sy = Mathf.Clamp01(sp.y / Screen.height);
                // Places the text halfway between the head and the screen top: a head at
                // mid-screen (0.5) gives 0.75, a head at the bottom gives 0.5, clamped to 0.55.
                return Mathf.Clamp((sy + 1f) * 0.5f, MinAnchorY, MaxAnchorY);
            }
            catch { return FallbackAnchorY; }
        }

        private void Update()
        {
            _elapsed += Time.unscaledDeltaTime;
            // Unscaled time lets the banner expire while paused; seconds of zero or less remove it
            // on the first frame.
            if (_elapsed >= _duration)
            {
                Object.Destroy(gameObject);
                return;
            }
            float a = 1f;
            // With 3 seconds, alpha is 0.5 at 0.15 seconds and again at 2.6; under 1.1 seconds the
            // fade-in branch wins while it applies.
            if (_elapsed < FadeIn) a = _elapsed / FadeIn;
            else if (_elapsed > _duration - FadeOut) a = (_duration - _elapsed) / FadeOut;
            _group.alpha = Mathf.Clamp01(a);
        }

        /// <summary>
        /// Clears the shared reference only if it still points here, so destroying an old banner
        /// does not forget a newer one.
        /// </summary>
        private void OnDestroy() { if (_current == this) _current = null; }
    }
}

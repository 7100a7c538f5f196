/*
 * Shows one accept/reject prompt built entirely in code and reports the player's choice through
 * one of two callbacks. Show replaces any prompt already on screen, and Init builds the canvas and
 * opens the inventory so the cursor appears. Update then counts down each frame. Button clicks,
 * Escape and the timeout all pass through the _resolved guard, so at most one callback runs. Close
 * then hides the inventory this prompt opened and destroys the object.
 */
using UnityEngine;
using UnityEngine.UI;
using JaldaRel.Localization;

namespace JaldaRel.Gui
{
    /// <summary>
    /// 길드 초대 수락/거절 팝업 — 코드로 UI 생성.
    /// 화면 중앙 위쪽에 표시되고 20초 내 응답이 없으면 자동 거절.
    ///
    /// 팝업을 띄울 때 마우스 커서 표시를 위해 인벤토리를 열고,
    /// 팝업이 닫히면 이 클래스가 연 인벤토리만 닫아 원상복구한다.
    /// </summary>
    public class GuildInvitePromptUI : MonoBehaviour
    {
        /// <summary>
        /// Points at the prompt currently on screen, and Close clears it only if it still points at
        /// the closing prompt.
        /// </summary>
        private static GuildInvitePromptUI _instance;

        // 팝업 표시 시간(초)
        private const float TimeoutSeconds = 20f;
        private float _remaining;

        private Text _countdownText;
        private System.Action _onAccept;
        private System.Action _onReject;
        /// <summary>
        /// Set when the first callback fires, so a later path in the same or next frame (a click,
        /// Escape or the timeout) cannot fire another callback or close again.
        /// </summary>
        private bool _resolved;
        // 이 팝업이 연 인벤토리(없으면 false) — 닫힐 때 원래 상태로 복구
        private bool _openedInventory;

        public static void Show(string text, System.Action onAccept, System.Action onReject)
        {
            // 인벤토리가 이미 우리가 연 것으로 켜져 있으면 유지(재호출 시 깜빡임 방지)
            bool prevOpened = _instance != null && _instance._openedInventory;

            // Destroying the old prompt directly skips its Close, so its reject callback never
            // runs and it does not hide the inventory it opened.
            if (_instance != null) Object.Destroy(_instance.gameObject);

            var go = new GameObject("GuildInvitePromptUI");
            Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<GuildInvitePromptUI>();
            _instance.Init(text, onAccept, onReject);
            // The new prompt finds the inventory already visible and so would not claim it.
            // Copying the flag lets this prompt hide that inventory when it closes.
            if (prevOpened) _instance._openedInventory = true;
        }

        private void Init(string text, System.Action onAccept, System.Action onReject)
        {
            _instance = this;
            _onAccept = onAccept;
            _onReject = onReject;
            _remaining = TimeoutSeconds;
            BuildUI(text);
            OpenInventoryForMouse();
        }

        /// <summary>
        /// 마우스 커서 표시를 위해 인벤토리를 연다.
        /// 인벤토리가 이미 열려 있으면 건드리지 않는다(닫을 때도 닫지 않음).
        /// </summary>
        private void OpenInventoryForMouse()
        {
            try
            {
                var gui = InventoryGui.instance;
                if (gui == null || InventoryGui.IsVisible()) return;
                gui.Show(null, 1);  // 1 = character 탭 (인벤토리)
                _openedInventory = true;
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogWarning("[Guild] 초대 팝업: 인벤토리 자동 열기 실패 (팝업은 그대로 표시됨): " + e.Message);
            }
        }

        /// <summary>이 팝업이 연 인벤토리만 닫는다(복구).</summary>
        private void CloseInventoryIfOpenedByUs()
        {
            if (!_openedInventory) return;
            // The flag is cleared before hiding, so a Hide that throws is not retried on a later
            // call.
            _openedInventory = false;
            try
            {
                if (InventoryGui.instance != null && InventoryGui.IsVisible())
                    InventoryGui.instance.Hide();
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogWarning("[Guild] 초대 팝업: 인벤토리 닫기 실패: " + e.Message);
            }
        }

        private void BuildUI(string text)
        {
            var rootGo = new GameObject("GuildInviteCanvas");
            rootGo.transform.SetParent(transform, false);
            var canvas = rootGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws this overlay above overlay canvases with lower orders.
            canvas.sortingOrder = 1000;

            var scaler = rootGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // The layout scales from a 1920x1080 reference, weighting width and height equally,
            // and all sizes below are in those reference units.
            scaler.matchWidthOrHeight = 0.5f;

            rootGo.AddComponent<GraphicRaycaster>();

            var box = new GameObject("Box");
            box.transform.SetParent(rootGo.transform, false);
            var boxRt = box.AddComponent<RectTransform>();
            boxRt.anchorMin = new Vector2(0.5f, 0.5f);
            boxRt.anchorMax = new Vector2(0.5f, 0.5f);
            boxRt.pivot = new Vector2(0.5f, 0.5f);
            // The box is lifted 120 units above the screen centre. The message sits at +55, the
            // countdown at +12 and the buttons at -50 inside the 170-unit box.
            boxRt.anchoredPosition = new Vector2(0, 120);
            boxRt.sizeDelta = new Vector2(560, 170);
            var boxImg = box.AddComponent<Image>();
            boxImg.color = new Color(0f, 0f, 0f, 0.85f);

            CreateText(box.transform, text, new Vector2(0, 55), new Vector2(520, 60), 18, Color.white);

            _countdownText = CreateText(box.transform,
                Mathf.CeilToInt(_remaining).ToString(),
                new Vector2(0, 12), new Vector2(520, 26), 15, Color.yellow);

            CreateButton(box.transform, L.Get("guild_accept"), new Vector2(-130, -50),
                new Color(0.15f, 0.45f, 0.15f), OnAccept);
            CreateButton(box.transform, L.Get("guild_reject"), new Vector2(130, -50),
                new Color(0.45f, 0.15f, 0.15f), OnReject);
        }

        private static Text CreateText(Transform parent, string content, Vector2 pos, Vector2 size, int fontSize, Color color)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            // A new RectTransform is anchored at its parent's centre, so positions are offsets
            // from the box centre.
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var t = go.AddComponent<Text>();
            t.text = content;
            t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = fontSize;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = color;
            return t;
        }

        // 공용 팬시 버튼으로 위임. Esc=거절 단축키로도 조작 가능.
        private void CreateButton(Transform parent, string label, Vector2 pos, Color bg, UnityEngine.Events.UnityAction onClick)
        {
            GuildFancyButton.Create(parent, "Btn_" + label, label, pos, new Vector2(190, 52),
                bg, this, onClick, 17, new Vector2(0.5f, 0.5f));
        }

        private void Update()
        {
            if (_resolved) return;

            // Escape counts as a reject and is checked before the timer, so it takes effect on the
            // frame it is pressed.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Reject();
                return;
            }

            // With 0.4 s left the text shows 1. Once the value reaches zero or below, the text
            // shows 0 and the prompt rejects in that same frame.
            _remaining -= Time.deltaTime;
            if (_countdownText != null)
                _countdownText.text = Mathf.CeilToInt(Mathf.Max(0f, _remaining)).ToString();

            if (_remaining <= 0f) Reject();
        }

        private void OnAccept()
        {
            if (_resolved) return;
            _resolved = true;
            _onAccept?.Invoke();
            Close();
        }

        private void OnReject() { Reject(); }

        private void Reject()
        {
            if (_resolved) return;
            _resolved = true;
            _onReject?.Invoke();
            Close();
        }

        private void Close()
        {
            if (_instance == this) _instance = null;
            // The inventory is restored before the object is destroyed. It is hidden only if this
            // prompt opened it or took it over in Show.
            CloseInventoryIfOpenedByUs();
            Destroy(gameObject);
        }
    }
}

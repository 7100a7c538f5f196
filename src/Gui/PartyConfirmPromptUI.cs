/*
 * Shows a modal OK/Cancel prompt for party actions and runs a caller-supplied action only when the
 * player confirms. Show builds a fresh overlay under a persistent object and, if the game's
 * inventory screen is not already visible, opens it so the mouse can reach the buttons. The
 * confirm button, the cancel button and ESC all go through the _resolved guard and then Close.
 * Close clears the static instance, stamps ClosedFrame, hides the inventory only if this prompt
 * opened it, and destroys the object.
 */
using JaldaRel.Localization;
using JaldaRel.SkillTree;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaRel.Gui
{
    // 파티 기능용 확인창(OK/Cancel).
    public class PartyConfirmPromptUI : MonoBehaviour
    {
        /// <summary>
        /// The single live prompt; IsOpen is true exactly while this is set, and Close clears it.
        /// </summary>
        private static PartyConfirmPromptUI _instance;
        public static bool IsOpen { get => _instance != null; }
        // 확인창이 닫힌 프레임. -1 = 한 번도 안 닫힘.
        public static int ClosedFrame { get; private set; } = -1;

        private Action _onConfirm;
        /// <summary>
        /// Set by the first of confirm, cancel or ESC, so later inputs in the same frame are
        /// ignored while Destroy is still pending.
        /// </summary>
        private bool _resolved;
        /// <summary>
        /// True only when OpenInventoryForMouse opened the inventory itself, so closing never hides
        /// an inventory the player had open already.
        /// </summary>
        private bool _openedInventory;

        public static void Show(string text, Action onConfirm)
        {
            // A second Show replaces the current prompt; the replaced prompt's action never runs
            // and its Close steps (ClosedFrame, inventory hide) are skipped.
            if (_instance != null) Destroy(_instance.gameObject);
            var go = new GameObject("PartyConfirmPromptUI");
            DontDestroyOnLoad(go);
            var ui = go.AddComponent<PartyConfirmPromptUI>();
            ui._onConfirm = onConfirm;
            _instance = ui;
            ui.BuildUI(text);
            // Called after BuildUI, so the prompt is fully built even when opening the inventory
            // throws and only a warning is logged.
            ui.OpenInventoryForMouse();
        }

        // 마우스로 버튼을 누를 수 있도록 게임 자체 UI(InventoryGui)를 연다.
        // 닫을 때는 우리가 연 경우에만 직접 닫는다.
        private void OpenInventoryForMouse()
        {
            try
            {
                var invGui = InventoryGui.instance;
                // When the inventory is already visible the flag stays false, which leaves the
                // inventory open after the prompt closes.
                if (invGui == null || InventoryGui.IsVisible()) return;
                invGui.Show(null, 1);
                _openedInventory = true;
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"[Party] 확인창: 인벤토리 자동 열기 실패 (확인창은 그대로 표시됨): {e.Message}"); }
        }

        private void CloseInventoryIfOpenedByUs()
        {
            if (!_openedInventory) return;
            // Cleared before Hide, so a repeated call does nothing even if Hide throws.
            _openedInventory = false;
            try { if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide(); }
            catch (Exception e) { Plugin.Log?.LogWarning($"[Party] 확인창: 인벤토리 닫기 실패: {e.Message}"); }
        }

        private void BuildUI(string text)
        {
            var canvasGo = new GameObject("PartyConfirmCanvas");
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A higher sorting order than the summon prompt's 500, so this prompt draws on top
            // when both are on screen.
            canvas.sortingOrder = 1100;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Weight 0.5 blends width and height scaling: at 3840x2160 both ratios are 2, so the
            // 560x190 box becomes 1120x380 pixels.
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();

            // 전체 화면 클릭 차단(외부 클릭 무시), 반투명 배경
            var blocker = new GameObject("Blocker", typeof(RectTransform), typeof(Image));
            blocker.transform.SetParent(canvasGo.transform, false);
            var blockerRt = blocker.GetComponent<RectTransform>();
            blockerRt.anchorMin = Vector2.zero; blockerRt.anchorMax = Vector2.one;
            blockerRt.offsetMin = Vector2.zero; blockerRt.offsetMax = Vector2.zero;
            blocker.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.3f);

            // 중앙 큰 박스
            var box = new GameObject("Box");
            box.transform.SetParent(canvasGo.transform, false);
            var boxRt = box.AddComponent<RectTransform>();
            boxRt.anchorMin = new Vector2(0.5f, 0.5f);
            boxRt.anchorMax = new Vector2(0.5f, 0.5f);
            boxRt.pivot = new Vector2(0.5f, 0.5f);
            boxRt.anchoredPosition = Vector2.zero;
            boxRt.sizeDelta = new Vector2(560, 190);
            var img = box.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.92f);

            // Offsets are from the box centre: the text sits 45 units up, and the two buttons sit
            // 130 units left and right at 58 units down, inside the 190-high box.
            CreateText(box.transform, text, new Vector2(0, 45), new Vector2(520, 80), 18, Color.white);
            CreateButton(box.transform, L.Get("party_confirm_yes"), new Vector2(-130, -58), new Color(0.15f, 0.45f, 0.15f), OnConfirm);
            CreateButton(box.transform, L.Get("party_confirm_no"), new Vector2(130, -58), new Color(0.45f, 0.15f, 0.15f), Cancel);
        }

        // 내장 기본 폰트(Arial) 사용
        private static void CreateText(Transform parent, string content, Vector2 pos, Vector2 size, int fontSize, Color color)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var t = go.AddComponent<Text>();
            t.text = content;
            t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = fontSize;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = color;
        }

        private void CreateButton(Transform parent, string label, Vector2 pos, Color bg, UnityEngine.Events.UnityAction onClick)
        {
            GuildFancyButton.Create(parent, "Btn_" + label, label, pos, new Vector2(190, 52), bg, this, onClick, 17, new Vector2(0.5f, 0.5f));
        }

        // 확인창이 보이는 동안 ESC는 취소로 처리한다.
        private void Update()
        {
            if (!_resolved && Input.GetKeyDown(KeyCode.Escape)) Cancel();
        }

        private void OnConfirm()
        {
            if (_resolved) return;
            _resolved = true;
            // The action is copied before Close so it still runs after this prompt is cleared;
            // during the call IsOpen is already false, and a Show inside the action builds a new
            // prompt.
            var cb = _onConfirm;
            Close();
            cb?.Invoke();
        }

        private void Cancel()
        {
            if (_resolved) return;
            _resolved = true;
            Close();
        }

        private void Close()
        {
            // Guarded so that a prompt that has already been replaced does not clear the newer
            // instance.
            if (_instance == this) _instance = null;
            // Set before the inventory is hidden and the object destroyed, so it holds the frame
            // in which the player answered.
            ClosedFrame = Time.frameCount;
            CloseInventoryIfOpenedByUs();
            Destroy(gameObject);
        }
    }
}

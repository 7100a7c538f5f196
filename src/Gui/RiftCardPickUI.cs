/*
 * Shows the rift card pick screen as one live instance, tracked in a static field so that a second
 * Open call is ignored. Open builds a RiftCardStage that renders the cards into a texture, then
 * builds an overlay canvas with a dim layer, that texture, a title banner and two hidden buttons.
 * It also opens the inventory so a cursor is available. Update runs a state machine: in Choosing,
 * keys or the mouse move focus over three cards. Selecting one lets the stage animate (Spinning)
 * until OnCardSettled switches to Confirming. Confirm reports the card and closes; cancel plays
 * the stage's cancel animation and goes back to Choosing.
 */
using System;
using JaldaRel.Localization;
using JaldaRel.SkillTree;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace JaldaRel.Gui
{
    /// <summary>차원의 틈 카드 뽑기 화면. 마우스를 쓸 수 있도록 열어 둔 인벤토리 위에 그림.</summary>
    internal class RiftCardPickUI : MonoBehaviour
    {
        // ---- 상태 ----
        private enum State { Choosing, Spinning, Confirming, Cancelling, Closing }
        /// <summary>
        /// Only Update, BeginSelect, OnCardSettled, OnCancelClicked, the cancel callback and Close
        /// change this; once it is Closing, Update does nothing and Close will not run again.
        /// </summary>
        private State _state = State.Choosing;

        /// <summary>
        /// Stays true from Open until Close or OnDestroy clears _instance.
        /// </summary>
        internal static bool IsOpen => _instance != null;
        private static RiftCardPickUI _instance;

        /// <summary>
        /// _onConfirm receives the chosen kind. _onClose runs only when the screen closes without a
        /// confirm (Esc while choosing, or a failed build). _onSettled runs when a card lands, and
        /// _onReturn runs when cancel is pressed.
        /// </summary>
        private System.Action<RiftCardKind> _onConfirm;
        private System.Action _onClose;
        private System.Action _onSettled;
        private System.Action _onReturn;

        private RiftCardStage _stage;
        /// <summary>
        /// Set only when this screen showed the inventory itself, so closing never hides an
        /// inventory the player already had open.
        /// </summary>
        private bool _openedInventory;
        private float _nextInventoryCheck;

        private CanvasGroup _buttonsGroup;
        private RectTransform _buttonsRect;
        /// <summary>
        /// Progress of the button fade-in, from 0 to 1; 1 means finished.
        /// </summary>
        private float _buttonsT;
        private const float ButtonAppearSeconds = 0.25f;
        private RiftCardButtonFx[] _buttons = new RiftCardButtonFx[2];

        /// <summary>
        /// Starts at 1, the middle of the three card indices 0 to 2.
        /// </summary>
        private int _cardFocus = 1;
        private int _buttonFocus = -1;     // -1: 선택 전, 0: 확정, 1: 취소
        private Vector3 _lastMouse;

        private static readonly Color Gold = new Color(1f, 0.88f, 0.45f, 1f);

        // ---- 공개 진입점 ----

        internal static void Open(Action<RiftCardKind> onConfirm, Action onClose, Func<RiftCardKind, float> valueOf,
            Action onSettled = null, Action onReturn = null)
        {
            // A second Open while one is showing returns at once, and its callbacks are never
            // stored or called.
            if (_instance != null) return;
            var go = new GameObject("JaldaRel_RiftCardPickUI");
            DontDestroyOnLoad(go);
            var ui = go.AddComponent<RiftCardPickUI>();
            ui._onConfirm = onConfirm;
            ui._onClose = onClose;
            ui._onSettled = onSettled;
            ui._onReturn = onReturn;
            // Set before the try block so that Close in the catch can clear it again.
            _instance = ui;

            try
            {
                ui._stage = RiftCardStage.Create(Screen.width, Screen.height);
                ui._stage.RefreshAllNumbers(valueOf);
                ui.BuildUI();
                ui.OpenInventoryForMouse();
                ui._lastMouse = Input.mousePosition;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[RiftCard] 카드 화면 생성 실패: {ex.Message}");
                // On a failed build, closing with invokeClose true still lets the caller run its
                // onClose and tears down the stage and object.
                ui.Close(invokeClose: true);
            }
        }

        // ---- UI 구성 ----

        private void BuildUI()
        {
            var canvasGo = new GameObject("RiftCardCanvas");
            canvasGo.transform.SetParent(transform, worldPositionStays: false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with lower orders.
            canvas.sortingOrder = 1000;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();

            // 어두운 보조막(클릭 차단용) 위에 3D 카드 뷰 RawImage, 그 위에 배너/버튼을 그린다.
            var dim = NewStretched("Dim", canvasGo.transform).gameObject.AddComponent<Image>();
            // The dim Image keeps the default raycast target, so it absorbs clicks meant for the
            // UI below.
            dim.color = new Color(0f, 0f, 0f, 0.68f);

            var cards = NewStretched("Cards", canvasGo.transform).gameObject.AddComponent<RawImage>();
            cards.texture = _stage.Texture;
            // Card hits are not UI events; Update asks _stage.PickIndex with the raw mouse
            // position instead.
            cards.raycastTarget = false;

            BuildTitle(canvasGo.transform);
            BuildButtons(canvasGo.transform);
        }

        private static void BuildTitle(Transform parent)
        {
            var text = L.Get("rift_card_title");
            var go = new GameObject("TitleBanner");
            go.transform.SetParent(parent, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.945f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(1100f, 104f);

            var img = go.AddComponent<Image>();
            var sprite = RiftCardBundle.GetSprite("riftcard_banner");
            img.sprite = sprite;
            // Without the banner sprite, the banner falls back to a plain translucent black box.
            img.type = sprite != null ? Image.Type.Sliced : Image.Type.Simple;
            img.color = sprite != null ? Color.white : new Color(0f, 0f, 0f, 0.6f);
            img.raycastTarget = false;

            var title = CreateLabel(go.transform, text, 44, Gold);
            title.fontStyle = FontStyle.Bold;
        }

        private void BuildButtons(Transform parent)
        {
            var buttons = new GameObject("Buttons");
            buttons.transform.SetParent(parent, false);
            _buttonsRect = buttons.AddComponent<RectTransform>();
            _buttonsRect.anchorMin = _buttonsRect.anchorMax = new Vector2(0.5f, 0.115f);
            _buttonsRect.pivot = new Vector2(0.5f, 0.5f);
            _buttonsRect.sizeDelta = new Vector2(760f, 100f);
            _buttonsGroup = buttons.AddComponent<CanvasGroup>();

            _buttons[0] = CreateButton(buttons.transform, L.Get("rift_card_confirm"), "riftcard_btn_confirm",
                new Vector2(-170f, 0f), new Color(1f, 0.93f, 0.66f), new Color(1f, 0.82f, 0.4f), OnConfirmClicked);
            _buttons[1] = CreateButton(buttons.transform, L.Get("rift_card_cancel"), "riftcard_btn_cancel",
                new Vector2(170f, 0f), new Color(1f, 0.84f, 0.78f), new Color(1f, 0.55f, 0.4f), OnCancelClicked);
            // Buttons stay inactive until OnCardSettled shows them and starts the fade-in.
            buttons.SetActive(false);
        }

        private static RectTransform NewStretched(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return rect;
        }

        private static Text CreateLabel(Transform parent, string content, int size, Color color)
        {
            var go = new GameObject("Label");
            go.transform.SetParent(parent, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;

            var text = go.AddComponent<Text>();
            text.text = content;
            text.font = RiftCardFont.Get(content);
            text.fontSize = size;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = color;
            text.raycastTarget = false;
            // Overflow keeps long localized labels on one line instead of wrapping them.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            shadow.effectDistance = new Vector2(2f, -2f);
            return text;
        }

        private static RiftCardButtonFx CreateButton(Transform parent, string label, string spriteName,
            Vector2 pos, Color textColor, Color glowColor, UnityAction onClick)
        {
            var go = new GameObject("Btn_" + spriteName);
            go.transform.SetParent(parent, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchoredPosition = pos;
            rect.sizeDelta = new Vector2(300f, 84f);

            var glowGo = new GameObject("Glow");
            glowGo.transform.SetParent(go.transform, false);
            var glowRect = glowGo.AddComponent<RectTransform>();
            glowRect.anchorMin = Vector2.zero;
            glowRect.anchorMax = Vector2.one;
            // The glow reaches 24 units past the plate on every side.
            glowRect.offsetMin = new Vector2(-24f, -24f);
            glowRect.offsetMax = new Vector2(24f, 24f);
            var glow = glowGo.AddComponent<Image>();
            var glowSprite = RiftCardBundle.GetSprite("riftcard_btn_glow");
            glow.sprite = glowSprite;
            glow.type = glowSprite != null ? Image.Type.Sliced : Image.Type.Simple;
            // The glow starts fully transparent, and its full color is handed to fx.GlowColor.
            glow.color = new Color(glowColor.r, glowColor.g, glowColor.b, 0f);
            glow.raycastTarget = false;

            var plate = go.AddComponent<Image>();
            var plateSprite = RiftCardBundle.GetSprite(spriteName);
            plate.sprite = plateSprite;
            plate.type = plateSprite != null ? Image.Type.Sliced : Image.Type.Simple;
            // Without a plate sprite, a solid dark brown plate stands in.
            if (plateSprite == null) plate.color = new Color(0.2f, 0.14f, 0.07f, 0.95f);

            var button = go.AddComponent<Button>();
            button.targetGraphic = plate;
            // The built-in color tint is turned off, so pressing the button does not change the
            // plate's look.
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(onClick);

            var text = CreateLabel(go.transform, label, 36, textColor);
            text.fontStyle = FontStyle.Bold;

            var fx = go.AddComponent<RiftCardButtonFx>();
            // Plate is passed to the effect only when a real sprite was loaded; otherwise it gets
            // null.
            fx.Plate = plateSprite != null ? plate : null;
            fx.Glow = glow;
            fx.GlowColor = glowColor;
            return fx;
        }

        // ---- 인벤토리 자동 열기 ----

        private void OpenInventoryForMouse()
        {
            try
            {
                var inv = InventoryGui.instance;
                // If the inventory is missing or already visible, the flag stays false and closing
                // leaves it alone.
                if (inv == null || InventoryGui.IsVisible()) return;
                // The cast to Container picks the Show overload that takes a container, passing
                // none.
                inv.Show((Container)null);
                _openedInventory = true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[RiftCard] 인벤토리 자동 열기 실패 (카드 화면은 그대로 표시됨): {ex.Message}");
            }
        }

        private void CloseInventoryIfOpenedByUs()
        {
            if (!_openedInventory) return;
            // The flag is cleared before hiding, so later calls return early even if Hide throws.
            _openedInventory = false;
            try
            {
                if (InventoryGui.instance != null && InventoryGui.IsVisible())
                    InventoryGui.instance.Hide();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[RiftCard] 인벤토리 닫기 실패: {ex.Message}");
            }
        }

        // ---- 매 프레임 ----

        private void Update()
        {
            if (_state == State.Closing || _stage == null) return;

            // Only when this screen opened the inventory, it re-shows it at most every 0.25 s if
            // something hid it, so the cursor stays usable.
            if (_openedInventory && Time.unscaledTime >= _nextInventoryCheck)
            {
                _nextInventoryCheck = Time.unscaledTime + 0.25f;
                if (InventoryGui.instance != null && !InventoryGui.IsVisible())
                    InventoryGui.instance.Show((Container)null);
            }

            Vector3 mouse = Input.mousePosition;
            // A squared distance above 4 means the mouse moved more than 2 pixels since the last
            // frame.
            bool mouseMoved = (mouse - _lastMouse).sqrMagnitude > 4f;
            _lastMouse = mouse;

            bool toRight = Pressed(KeyCode.RightArrow) || Pressed(KeyCode.D);
            bool toLeft = Pressed(KeyCode.LeftArrow) || Pressed(KeyCode.A);
            // Gives +1, -1, or 0 when both or neither direction is pressed.
            int move = (toRight ? 1 : 0) - (toLeft ? 1 : 0);
            bool submit = Pressed(KeyCode.Return) || Pressed(KeyCode.KeypadEnter) || Pressed(KeyCode.Space)
                || Pressed(KeyCode.JoystickButton0);
            bool back = Pressed(KeyCode.Escape) || Pressed(KeyCode.JoystickButton1);

            UpdateButtonsAppear();

            switch (_state)
            {
                case State.Choosing:
                    UpdateChoosing(mouse, mouseMoved, move, submit, back);
                    break;
                case State.Confirming:
                    _stage.SetHover(-1);
                    // Moving the mouse drops keyboard focus, so neither button is highlighted.
                    if (mouseMoved) _buttonFocus = -1;
                    if (move != 0)
                        _buttonFocus = _buttonFocus < 0 ? (move > 0 ? 0 : 1) : Mathf.Clamp(_buttonFocus + move, 0, 1);
                    for (int i = 0; i < _buttons.Length; i++) _buttons[i].SetFocused(i == _buttonFocus);
                    // Submit acts only when a button has focus; Esc or joystick button 1 always
                    // cancels.
                    if (submit && _buttonFocus >= 0) (_buttonFocus == 0 ? new Action(OnConfirmClicked) : OnCancelClicked)();
                    else if (back) OnCancelClicked();   // 선택 해제로 돌아감
                    break;
                default:       // Spinning / Cancelling
                    _stage.SetHover(-1);
                    break;
            }
        }

        private static bool Pressed(KeyCode key) => Input.GetKeyDown(key);

        private void UpdateChoosing(Vector3 mouse, bool mouseMoved, int move, bool submit, bool back)
        {
            // PickIndex gives -1 when the cursor is over no card.
            int mouseHit = _stage.PickIndex(mouse);
            if (move != 0)
                _cardFocus = (_cardFocus + move + 3) % 3;
            else if (mouseMoved && mouseHit >= 0)
                _cardFocus = mouseHit;
            _stage.SetHover(_cardFocus);

            if (back)
            {
                // 카드 선택 전 Esc = 틈 카드 사용 포기
                Close(invokeClose: true);
            }
            else if (submit) BeginSelect(_cardFocus);
            else if (mouseHit >= 0 && Input.GetMouseButtonDown(0)) BeginSelect(mouseHit);
        }

        private void BeginSelect(int index)
        {
            _state = State.Spinning;
            // The stage calls OnCardSettled when its selection animation ends, which moves on to
            // Confirming.
            _stage.Select(index, OnCardSettled);
        }

        private void OnCardSettled()
        {
            _state = State.Confirming;
            _buttonFocus = -1;
            // Progress and alpha are reset so the fade replays every time a card settles,
            // including after a cancel.
            _buttonsT = 0f;
            _buttonsGroup.alpha = 0f;
            _buttonsGroup.gameObject.SetActive(true);
            _onSettled?.Invoke();
        }

        private void UpdateButtonsAppear()
        {
            if (_buttonsGroup == null || !_buttonsGroup.gameObject.activeSelf || _buttonsT >= 1f) return;
            _buttonsT = Mathf.Min(1f, _buttonsT + Time.unscaledDeltaTime / ButtonAppearSeconds);
            // Ease-out cubic: at t = 0.5, eased = 1 - 0.125 = 0.875.
            float eased = 1f - Mathf.Pow(1f - _buttonsT, 3f);
            _buttonsGroup.alpha = eased;
            // The button row slides up from 26 units below to its anchored place as it fades in.
            _buttonsRect.anchoredPosition = new Vector2(0f, Mathf.Lerp(-26f, 0f, eased));
        }

        // ---- 버튼 처리 ----

        private void OnConfirmClicked()
        {
            if (_state != State.Confirming) return;
            var kind = _stage.SelectedKind;          // Close가 스테이지를 파기하기 전에 읽는다
            _onConfirm?.Invoke(kind);
            Close(invokeClose: false);               // 그 뒤 인벤토리를 닫는다
        }

        private void OnCancelClicked()
        {
            if (_state != State.Confirming) return;
            _state = State.Cancelling;
            // Buttons vanish at once; the state returns to Choosing only when the stage's cancel
            // animation calls back.
            _buttonsGroup.gameObject.SetActive(false);
            _onReturn?.Invoke();
            _stage.Cancel(() => _state = State.Choosing);
        }

        // ---- 닫기 / 정리 ----

        private void Close(bool invokeClose)
        {
            // Guards against running twice, for example a confirm and a destroy in the same frame.
            if (_state == State.Closing) return;
            _state = State.Closing;
            if (_instance == this) _instance = null;
            CloseInventoryIfOpenedByUs();
            // The stage is destroyed here directly, apart from this object.
            if (_stage != null) Destroy(_stage.gameObject);
            // onClose is skipped after a confirm, so the caller gets only one of the two outcomes.
            if (invokeClose) _onClose?.Invoke();
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Covers destruction that does not go through Close, so IsOpen turns false and the
            // stage does not outlive the screen.
            if (_instance == this) _instance = null;
            if (_stage != null) Destroy(_stage.gameObject);
        }
    }
}

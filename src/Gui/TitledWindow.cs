using JaldaRel.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaRel.Gui
{
    /// <summary>
    /// A party or guild window: a panel with its title, rows of text that the window fills, and a
    /// Close button; Escape closes it too. T is the window, so each kind has its own IsOpen, Show
    /// and Close.
    /// </summary>
    public abstract class TitledWindow<T> : MonoBehaviour where T : TitledWindow<T>
    {
        private static T _instance;

        private RectTransform _rows;
        private float _nextRowY;

        /// <summary>The localization key of the window's title.</summary>
        protected abstract string TitleKey { get; }

        public static bool IsOpen { get; private set; }

        /// <summary>Shows the window, building it on first use.</summary>
        public static void Show()
        {
            if (IsOpen) return;
            if (_instance == null)
            {
                var go = new GameObject(typeof(T).Name);
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<T>();
                _instance.BuildUI();
            }
            _instance.gameObject.SetActive(true);
            IsOpen = true;
            GuildUIState.NotifyOpened();
            _instance.OnShown();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            if (_instance != null)
            {
                _instance.OnClosed();
                _instance.gameObject.SetActive(false);
            }
            GuildUIState.NotifyClosed();
        }

        /// <summary>Called each time the window opens: fill the rows, follow what they show.</summary>
        protected virtual void OnShown()
        {
        }

        /// <summary>Called each time the window closes, before it is hidden.</summary>
        protected virtual void OnClosed()
        {
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        protected void ClearRows()
        {
            foreach (Transform row in _rows)
            {
                // Hidden at once, as Destroy waits for the end of the frame.
                row.gameObject.SetActive(false);
                Destroy(row.gameObject);
            }
            _nextRowY = 0f;
        }

        /// <summary>A line of text below the last row; the row is given back for a button.</summary>
        protected RectTransform AddRow(string content)
        {
            var row = new GameObject("Row", typeof(RectTransform));
            row.transform.SetParent(_rows, false);
            var rowRt = row.GetComponent<RectTransform>();
            rowRt.anchorMin = rowRt.anchorMax = rowRt.pivot = new Vector2(0.5f, 1f);
            rowRt.anchoredPosition = new Vector2(0, _nextRowY);
            rowRt.sizeDelta = new Vector2(660, 30);
            _nextRowY -= 34f;
            CreateText(row.transform, "Text", content, 18, TextAnchor.MiddleLeft);
            return rowRt;
        }

        // A window destroyed while open still counts as closed in GuildUIState.
        private void OnDestroy()
        {
            if (_instance != this) return;
            _instance = null;
            Close();
        }

        private void BuildUI()
        {
            var canvasGo = new GameObject(typeof(T).Name + "Canvas");
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Below the confirm prompt (1100), so a prompt opened from this window shows on top.
            canvas.sortingOrder = 1000;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();

            var panel = new GameObject("Panel");
            panel.transform.SetParent(canvasGo.transform, false);
            var panelRt = panel.AddComponent<RectTransform>();
            panelRt.anchorMin = panelRt.anchorMax = panelRt.pivot = new Vector2(0.5f, 0.5f);
            panelRt.sizeDelta = new Vector2(720, 560);
            panel.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);

            // The title runs along the top of the panel.
            var titleRt = CreateText(panel.transform, "Title", L.Get(TitleKey), 26, TextAnchor.MiddleCenter).rectTransform;
            titleRt.anchorMin = titleRt.anchorMax = titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.anchoredPosition = new Vector2(0, -16);
            titleRt.sizeDelta = new Vector2(680, 48);

            // The rows fill the panel between the title and the Close button.
            var rows = new GameObject("Rows", typeof(RectTransform));
            rows.transform.SetParent(panel.transform, false);
            _rows = rows.GetComponent<RectTransform>();
            _rows.anchorMin = _rows.anchorMax = _rows.pivot = new Vector2(0.5f, 1f);
            _rows.anchoredPosition = new Vector2(0, -80);
            _rows.sizeDelta = new Vector2(660, 380);

            GuildFancyButton.Create(panel.transform, "Btn_" + L.Get("guild_close"), L.Get("guild_close"), new Vector2(0, 46),
                new Vector2(190, 52), new Color(0.45f, 0.15f, 0.15f), this, () => Close(), 17, new Vector2(0.5f, 0f));
        }

        private static Text CreateText(Transform parent, string name, string content, int fontSize, TextAnchor alignment)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var text = go.AddComponent<Text>();
            text.text = content;
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = fontSize;
            text.alignment = alignment;
            text.color = Color.white;
            return text;
        }
    }
}

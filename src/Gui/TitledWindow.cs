using JaldaRel.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaRel.Gui
{
    /// <summary>
    /// A party or guild window: for now a panel with its title; its contents come later. T is the
    /// window, so each kind has its own IsOpen, Show and Close.
    /// </summary>
    public abstract class TitledWindow<T> : MonoBehaviour where T : TitledWindow<T>
    {
        private static T _instance;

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
        }

        public static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            if (_instance != null) _instance.gameObject.SetActive(false);
            GuildUIState.NotifyClosed();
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
            var title = new GameObject("Title");
            title.transform.SetParent(panel.transform, false);
            var titleRt = title.AddComponent<RectTransform>();
            titleRt.anchorMin = titleRt.anchorMax = titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.anchoredPosition = new Vector2(0, -16);
            titleRt.sizeDelta = new Vector2(680, 48);
            var text = title.AddComponent<Text>();
            text.text = L.Get(TitleKey);
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = 26;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
        }
    }
}

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace JaldaRel.Gui
{
    /// <summary>The framed, rounded button of the guild and party prompts.</summary>
    public static class GuildFancyButton
    {
        /// <summary>
        /// A button under parent at anchoredPos (anchored at anchor), size by size, with the label
        /// in white. host is the window it belongs to.
        /// </summary>
        public static Button Create(Transform parent, string name, string label, Vector2 anchoredPos, Vector2 size, Color bgColor,
            MonoBehaviour host, UnityAction onClick, int fontSize, Vector2 anchor)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = anchoredPos;
            rect.sizeDelta = size;

            Image bg = go.AddComponent<Image>();
            bg.color = bgColor;
            Outline frame = go.AddComponent<Outline>();
            frame.effectColor = new Color(1f, 0.85f, 0.45f, 0.9f);
            frame.effectDistance = new Vector2(2f, -2f);

            Button button = go.AddComponent<Button>();
            button.targetGraphic = bg;
            if (onClick != null) button.onClick.AddListener(onClick);

            GameObject textGo = new GameObject("Label", typeof(RectTransform));
            textGo.transform.SetParent(go.transform, false);
            RectTransform textRect = textGo.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            Text text = textGo.AddComponent<Text>();
            text.text = label;
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = fontSize;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            return button;
        }
    }
}

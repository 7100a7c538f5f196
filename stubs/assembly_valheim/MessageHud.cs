// Stand-in for the game's MessageHud: keeps every message shown on screen and prints it.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public List<ShownMessage> m_shownMessages = new List<ShownMessage>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFirst = false, bool onlyIfNew = false)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        string shown = amount > 1 ? text + " x" + amount : text;
        if (onlyIfNew && m_shownMessages.Count > 0 && m_shownMessages[m_shownMessages.Count - 1].type == type && m_shownMessages[m_shownMessages.Count - 1].text == shown)
        {
            return;
        }
        // Messages are only recorded and printed here, while the game draws them on screen.
        m_shownMessages.Add(new ShownMessage { type = type, text = shown });
        System.Console.WriteLine("[hud:" + type + "] " + shown);
    }

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public struct ShownMessage
    {
        public MessageType type;
        public string text;
    }
}

public class DamageText : MonoBehaviour
{
    public static DamageText instance;

    private readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate()
    {
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            m_worldTexts[i].m_timer += Time.deltaTime;
            if (m_worldTexts[i].m_timer > 1.5f)
            {
                m_worldTexts.RemoveAt(i);
            }
        }
    }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        string text = dmg < 0f ? "+" + Mathf.Abs(dmg).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : dmg.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        m_worldTexts.Add(new WorldTextInstance { m_text = text, m_position = pos, m_type = type });
        System.Console.WriteLine("[damage] " + text + " at " + pos);
    }

    public enum TextType
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Heal,
        TooHard,
        Blocked,
        Bonus
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        // The type and player arguments are ignored here.
        m_worldTexts.Add(new WorldTextInstance { m_text = text, m_position = pos });
        System.Console.WriteLine("[text] " + text + " at " + pos);
    }

    private class WorldTextInstance
    {
        public string m_text;
        public Vector3 m_position;
        public HitData.DamageModifier m_type;
        public float m_timer;
    }
}

// Stand-in for the game's Hud, EnemyHud and InventoryGui: the on-screen HUD, the name plates over characters and the inventory window.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    private static Hud m_instance;

    private bool m_userHidden;

    private void Awake()
    {
        m_instance = this;
        if (InventoryGui.instance == null)
        {
            GameObject inventory = new GameObject("InventoryGui");
            inventory.transform.SetParent(transform, false);
            inventory.AddComponent<InventoryGui>();
        }
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    private void Update()
    {
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        if (ctrl && Input.GetKeyDown(KeyCode.F3))
        {
            m_userHidden = !m_userHidden;
        }
    }

    public static bool IsUserHidden()
    {
        return m_instance != null && m_instance.m_userHidden;
    }
}

public class EnemyHud : MonoBehaviour
{
    private static EnemyHud m_instance;

    internal float m_maxShowDistance = 10f;
    internal float m_hoverShowDuration = 1f;

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    private void LateUpdate()
    {
        Player local = Player.m_localPlayer;
        if (local != null && !local.IsDead())
        {
            Vector3 origin = local.transform.position;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == local || c.IsDead())
                {
                    continue;
                }
                if (c.IsBoss() || Vector3.Distance(origin, c.transform.position) <= m_maxShowDistance)
                {
                    ShowHud(c, false);
                }
            }
        }
        UpdateHuds(local);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount)
    {
        if (m_huds.TryGetValue(c, out HudData existing))
        {
            existing.m_hoverTimer = 0f;
            return;
        }
        GameObject gui = new GameObject(c.IsPlayer() ? "PlayerHud" : (c.IsBoss() ? "BossHud" : "EnemyHud"), typeof(RectTransform));
        gui.transform.SetParent(transform, false);
        GameObject nameObject = new GameObject("Name", typeof(RectTransform));
        nameObject.transform.SetParent(gui.transform, false);
        TextMeshProUGUI nameText = nameObject.AddComponent<TextMeshProUGUI>();
        Player player = c as Player;
        nameText.text = player != null ? player.GetPlayerName() : c.m_name;
        GameObject healthObject = new GameObject("Health", typeof(RectTransform));
        healthObject.transform.SetParent(gui.transform, false);
        TextMeshProUGUI healthText = healthObject.AddComponent<TextMeshProUGUI>();
        HudData hud = new HudData
        {
            m_character = c,
            m_gui = gui,
            m_name = nameText,
            m_health = healthText
        };
        m_huds[c] = hud;
        UpdateHudText(hud);
    }

    private void UpdateHuds(Player local)
    {
        List<Character> remove = null;
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            HudData hud = kv.Value;
            Character c = hud.m_character;
            hud.m_hoverTimer += Time.deltaTime;
            if (c == null || c.IsDead() || hud.m_hoverTimer > m_hoverShowDuration)
            {
                (remove ?? (remove = new List<Character>())).Add(kv.Key);
                continue;
            }
            UpdateHudText(hud);
            hud.m_gui.transform.position = c.GetHeadPoint() + Vector3.up * 0.5f;
        }
        if (remove == null)
        {
            return;
        }
        foreach (Character c in remove)
        {
            if (m_huds.TryGetValue(c, out HudData hud) && hud.m_gui != null)
            {
                Object.Destroy(hud.m_gui);
            }
            m_huds.Remove(c);
        }
    }

    private static void UpdateHudText(HudData hud)
    {
        if (hud.m_character == null || hud.m_health == null)
        {
            return;
        }
        // Health shows as rounded-up current/max text, so 12.1 of 100 reads 13/100, where the
        // game's enemy HUD draws a health bar instead.
        hud.m_health.text = Mathf.CeilToInt(hud.m_character.GetHealth()) + "/" + Mathf.CeilToInt(hud.m_character.GetMaxHealth());
    }

    public class HudData
    {
        public GameObject m_gui;

        internal Character m_character;
        internal TextMeshProUGUI m_name;
        internal TextMeshProUGUI m_health;
        internal float m_hoverTimer;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    private bool m_visible;
    private Container m_currentContainer;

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

    private void Update()
    {
        if (Chat.instance != null && Chat.instance.HasFocus())
        {
            return;
        }
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            if (m_visible)
            {
                Hide();
            }
            else
            {
                Show(null);
            }
        }
        else if (m_visible && Input.GetKeyDown(KeyCode.Escape))
        {
            Hide();
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    /// <summary>
    /// Only sets the visible flag and keeps the container; activeGroup is ignored and no window is
    /// built, unlike the game's InventoryGui.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }
}

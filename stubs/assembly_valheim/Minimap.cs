// Stand-in for the game's Minimap: the small and large map views centred on the player, their pins and pings.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public MapMode m_mode = MapMode.Small;
    public List<PinData> m_playerPins = new List<PinData>();
    internal float m_pixelSize = 12f;
    internal int m_textureSize = 2048;
    internal float m_smallZoom = 0.01f;
    internal float m_largeZoom = 0.1f;
    internal float m_pingDuration = 8f;

    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly Dictionary<PinType, Sprite> m_icons = new Dictionary<PinType, Sprite>();
    private readonly Dictionary<PinData, float> m_pingTimes = new Dictionary<PinData, float>();
    private GameObject m_smallRoot;
    private GameObject m_largeRoot;

    /// <summary>
    /// Neither map image is given a texture here, so both maps stay blank, while the game draws the
    /// world map into them.
    /// </summary>
    private void Awake()
    {
        instance = this;
        m_smallRoot = CreateMap("small", 200f, out m_mapImageSmall, out m_pinRootSmall);
        m_largeRoot = CreateMap("large", 800f, out m_mapImageLarge, out m_pinRootLarge);
        foreach (PinType type in System.Enum.GetValues(typeof(PinType)))
        {
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            sprite.name = "mapicon_" + type.ToString().ToLowerInvariant();
            m_icons[type] = sprite;
        }
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private GameObject CreateMap(string name, float size, out RawImage image, out RectTransform pinRoot)
    {
        GameObject root = new GameObject(name, typeof(RectTransform));
        root.transform.SetParent(transform, false);
        GameObject map = new GameObject("map", typeof(RectTransform), typeof(RawImage));
        map.transform.SetParent(root.transform, false);
        image = map.GetComponent<RawImage>();
        image.rectTransform.sizeDelta = new Vector2(size, size);
        GameObject pins = new GameObject("pin_root", typeof(RectTransform));
        pins.transform.SetParent(map.transform, false);
        pinRoot = (RectTransform)pins.transform;
        pinRoot.sizeDelta = new Vector2(size, size);
        return root;
    }

    private void Update()
    {
        bool typing = Chat.instance != null && Chat.instance.HasFocus();
        if (!typing && Input.GetKeyDown(KeyCode.M))
        {
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        }
        else if (m_mode == MapMode.Large && Input.GetKeyDown(KeyCode.Escape))
        {
            SetMapMode(MapMode.Small);
        }
        if (m_mode == MapMode.Large && !typing && Input.GetMouseButtonDown(2) && Chat.instance != null)
        {
            Chat.instance.SendPing(ScreenToWorldPoint(Input.mousePosition));
        }
        UpdateMap();
        UpdatePlayerPins();
        UpdatePingPins();
        UpdatePins();
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    private void UpdateMap()
    {
        Player player = Player.m_localPlayer;
        Vector3 center = player != null ? player.transform.position : Vector3.zero;
        WorldToMapPoint(center, out float mx, out float my);
        m_mapImageSmall.uvRect = new Rect(mx - m_smallZoom * 0.5f, my - m_smallZoom * 0.5f, m_smallZoom, m_smallZoom);
        m_mapImageLarge.uvRect = new Rect(mx - m_largeZoom * 0.5f, my - m_largeZoom * 0.5f, m_largeZoom, m_largeZoom);
    }

    private void UpdatePlayerPins()
    {
        List<Player> others = new List<Player>();
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p != null && p != Player.m_localPlayer && !p.IsDead())
            {
                others.Add(p);
            }
        }
        while (m_playerPins.Count > others.Count)
        {
            PinData last = m_playerPins[m_playerPins.Count - 1];
            DestroyPinMarker(last);
            m_playerPins.RemoveAt(m_playerPins.Count - 1);
        }
        while (m_playerPins.Count < others.Count)
        {
            m_playerPins.Add(new PinData { m_type = PinType.Player, m_icon = GetSprite(PinType.Player) });
        }
        for (int i = 0; i < others.Count; i++)
        {
            m_playerPins[i].m_name = others[i].GetPlayerName();
            m_playerPins[i].m_pos = others[i].transform.position;
        }
    }

    private void UpdatePingPins()
    {
        List<PinData> expired = null;
        foreach (KeyValuePair<PinData, float> kv in m_pingTimes)
        {
            if (Time.time - kv.Value > m_pingDuration)
            {
                (expired ?? (expired = new List<PinData>())).Add(kv.Key);
            }
        }
        if (expired == null)
        {
            return;
        }
        foreach (PinData pin in expired)
        {
            m_pingTimes.Remove(pin);
            RemovePin(pin);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        RawImage map = m_mode == MapMode.Large ? m_mapImageLarge : m_mapImageSmall;
        RectTransform root = m_mode == MapMode.Large ? m_pinRootLarge : m_pinRootSmall;
        List<PinData> all = new List<PinData>(m_pins);
        all.AddRange(m_playerPins);
        foreach (PinData pin in all)
        {
            bool visible = m_mode != MapMode.None && IsPointVisible(pin.m_pos, map);
            if (!visible)
            {
                DestroyPinMarker(pin);
                continue;
            }
            if (pin.m_uiElement == null || pin.m_uiElement.parent != root)
            {
                DestroyPinMarker(pin);
                GameObject marker = new GameObject("pin_" + pin.m_type, typeof(RectTransform), typeof(Image));
                marker.transform.SetParent(root, false);
                pin.m_uiElement = (RectTransform)marker.transform;
                pin.m_iconElement = marker.GetComponent<Image>();
            }
            pin.m_iconElement.sprite = pin.m_icon;
            WorldToMapPoint(pin.m_pos, out float mx, out float my);
            pin.m_uiElement.anchoredPosition = MapPointToLocalGuiPos(mx, my, map.uvRect, map.rectTransform.rect);
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = null)
    {
        PinData pin = new PinData
        {
            m_type = type,
            m_name = name,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_icon = GetSprite(type)
        };
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        if (pin == null)
        {
            return;
        }
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
        m_pingTimes.Remove(pin);
    }

    internal void ShowPing(long senderID, Vector3 position, string name)
    {
        PinData pin = AddPin(position, PinType.Ping, name, false, false, senderID);
        m_pingTimes[pin] = Time.time;
    }

    internal List<PinData> GetPins()
    {
        return m_pins;
    }

    public Sprite GetSprite(PinType type)
    {
        return m_icons.TryGetValue(type, out Sprite sprite) ? sprite : null;
    }

    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        int half = m_textureSize / 2;
        mx = (p.x / m_pixelSize + half) / m_textureSize;
        my = (p.z / m_pixelSize + half) / m_textureSize;
    }

    public bool IsPointVisible(Vector3 p, RawImage map)
    {
        WorldToMapPoint(p, out float mx, out float my);
        Rect uv = map.uvRect;
        return mx > uv.xMin && mx < uv.xMax && my > uv.yMin && my < uv.yMax;
    }

    public Vector2 MapPointToLocalGuiPos(float mx, float my, Rect uvRect, Rect mapRect)
    {
        float x = (mx - uvRect.xMin) / uvRect.width * mapRect.width;
        float y = (my - uvRect.yMin) / uvRect.height * mapRect.height;
        return new Vector2(x, y);
    }

    private Vector3 ScreenToWorldPoint(Vector3 screen)
    {
        Rect uv = m_mapImageLarge.uvRect;
        float size = m_mapImageLarge.rectTransform.rect.width;
        float lx = (screen.x - (Screen.width - size) * 0.5f) / size;
        float ly = (screen.y - (Screen.height - size) * 0.5f) / size;
        float mx = uv.xMin + lx * uv.width;
        float my = uv.yMin + ly * uv.height;
        int half = m_textureSize / 2;
        return new Vector3((mx * m_textureSize - half) * m_pixelSize, ZoneSystem.GroundHeight, (my * m_textureSize - half) * m_pixelSize);
    }

    private static void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null)
        {
            Object.Destroy(pin.m_uiElement.gameObject);
        }
        pin.m_uiElement = null;
        pin.m_iconElement = null;
    }

    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
        Hildir1,
        Hildir2,
        Hildir3
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public Image m_iconElement;

        internal bool m_save;
        internal bool m_checked;
        internal long m_ownerID;
        internal RectTransform m_uiElement;
    }
}

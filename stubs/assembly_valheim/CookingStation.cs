// Stand-in for the game's CookingStation: slots that cook items over time and hand the done ones to the player who interacts.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    public string m_name = "$piece_cookingstation";
    internal float m_cookTime = 25f;
    internal int m_slotCount = 4;

    private ZNetView m_nview;
    private string[] m_slotItems;
    private float[] m_slotTimes;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_slotItems = new string[m_slotCount];
        m_slotTimes = new float[m_slotCount];
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner())
        {
            return;
        }
        for (int i = 0; i < m_slotItems.Length; i++)
        {
            if (!string.IsNullOrEmpty(m_slotItems[i]))
            {
                m_slotTimes[i] += Time.deltaTime;
            }
        }
    }

    /// <summary>
    /// The name stored here is the same name handed back when cooking is done. In the game, the raw
    /// item turns into its cooked form, and it can also burn if left too long.
    /// </summary>
    internal bool AddItem(string itemName)
    {
        for (int i = 0; i < m_slotItems.Length; i++)
        {
            if (string.IsNullOrEmpty(m_slotItems[i]))
            {
                m_slotItems[i] = itemName;
                m_slotTimes[i] = 0f;
                return true;
            }
        }
        return false;
    }

    internal bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && OnInteract(user);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnInteract(Humanoid user)
    {
        if (!HaveDoneItem())
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_RemoveDoneItem", user.transform.position, 1);
        return true;
    }

    private bool HaveDoneItem()
    {
        return FindDoneSlot() >= 0;
    }

    private int FindDoneSlot()
    {
        for (int i = 0; i < m_slotItems.Length; i++)
        {
            // A slot past m_cookTime stays done forever here, because nothing overcooks.
            if (!string.IsNullOrEmpty(m_slotItems[i]) && m_slotTimes[i] >= m_cookTime)
            {
                return i;
            }
        }
        return -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        int slot = FindDoneSlot();
        if (slot < 0)
        {
            return;
        }
        string item = m_slotItems[slot];
        m_slotItems[slot] = null;
        m_slotTimes[slot] = 0f;
        SpawnItem(item, amount, userPoint);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnItem(string name, int stack, Vector3 userPoint)
    {
        Vector3 pos = transform.position + Vector3.up * 1.2f;
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        GameObject go;
        if (prefab != null)
        {
            go = Object.Instantiate(prefab, pos, Quaternion.identity);
        }
        else
        {
            go = new GameObject(name);
            go.transform.position = pos;
            go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
        }
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.m_itemData.m_stack = stack;
        }
    }
}

public class Smelter : MonoBehaviour
{
    internal string m_name = "$piece_smelter";
    public float m_secPerProduct = 30f;
    internal int m_maxOre = 10;

    private ZNetView m_nview;
    private readonly System.Collections.Generic.List<string> m_queue = new System.Collections.Generic.List<string>();
    private float m_bakeTimer;
    private float m_lastUpdate = -1f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    /// <summary>
    /// The product name is queued as given, with no conversion from an ore item. Unlike the game's
    /// smelter, no fuel is needed or spent, so the queue keeps baking while the object's owner is
    /// present.
    /// </summary>
    internal bool AddOre(string product)
    {
        if (m_queue.Count >= m_maxOre)
        {
            return false;
        }
        m_queue.Add(product);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSmelter()
    {
        float now = Time.time;
        float dt = m_lastUpdate < 0f ? 0f : now - m_lastUpdate;
        m_lastUpdate = now;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_queue.Count == 0)
        {
            return;
        }
        m_bakeTimer += dt;
        while (m_queue.Count > 0 && m_bakeTimer >= m_secPerProduct)
        {
            m_bakeTimer -= m_secPerProduct;
            string product = m_queue[0];
            m_queue.RemoveAt(0);
            GameObject go = new GameObject(product);
            go.transform.position = transform.position + transform.forward;
            go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = product;
        }
        if (m_queue.Count == 0)
        {
            m_bakeTimer = 0f;
        }
    }
}

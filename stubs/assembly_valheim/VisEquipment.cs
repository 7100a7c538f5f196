// Stand-in for the game's VisEquipment: the hand transforms and the item objects shown in them.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    internal Transform m_leftHand;
    public Transform m_rightHand;

    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;
    private string m_leftItem = "";
    private string m_rightItem = "";

    private void Awake()
    {
        if (m_rightHand == null)
        {
            m_rightHand = CreateHand("RightHand", 0.3f);
        }
        if (m_leftHand == null)
        {
            m_leftHand = CreateHand("LeftHand", -0.3f);
        }
    }

    private Transform CreateHand(string name, float side)
    {
        GameObject hand = new GameObject(name);
        hand.transform.SetParent(transform, false);
        hand.transform.localPosition = new Vector3(side, 1.1f, 0.2f);
        return hand.transform;
    }

    internal void SetItems(ItemDrop.ItemData right, ItemDrop.ItemData left)
    {
        SetItem(ref m_rightItem, ref m_rightItemInstance, m_rightHand, right);
        SetItem(ref m_leftItem, ref m_leftItemInstance, m_leftHand, left);
    }

    private static void SetItem(ref string current, ref GameObject instance, Transform hand, ItemDrop.ItemData item)
    {
        string name = item != null ? item.m_shared.m_name : "";
        if (name == current)
        {
            return;
        }
        if (instance != null)
        {
            Object.Destroy(instance);
            instance = null;
        }
        current = name;
        if (item != null && hand != null)
        {
            instance = new GameObject(name);
            instance.transform.SetParent(hand, false);
        }
    }
}

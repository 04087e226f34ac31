// Stand-in for the game's visual parts (equipping and dropping items, equipment visuals, particle
// intensity, item and armour stands, the inventory grid and the hotbar): they place the item
// visuals in the hierarchy and keep the values the plugin reads; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ParticleIntensityScaler : MonoBehaviour
{
    public int maxQuality = 5;
    public float intensity = 1f;
    private int lastItemDropLevel;
    private float m_originalEmission = -1f;

    public void CacheOriginalValues()
    {
        ParticleSystem system = GetComponentInChildren<ParticleSystem>(true);
        if (system != null) m_originalEmission = system.emissionRate;
    }

    public void SetQuality(int quality)
    {
        lastItemDropLevel = quality;
        intensity = Mathf.Clamp(quality / (float)maxQuality, 0f, 1f);
        ApplyIntensity();
    }

    private void ApplyIntensity()
    {
        if (m_originalEmission < 0f) CacheOriginalValues();
        Color color = EvaluateIntensityColor();
        foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true))
        {
            system.startColor = color;
            system.emissionRate = m_originalEmission * intensity;
        }
    }

    /// <summary>The native shade: white, fading with intensity.</summary>
    private Color EvaluateIntensityColor() => new Color(1f, 1f, 1f, intensity);
}

public class VisEquipment : MonoBehaviour
{
    private ZNetView m_nview;
    private SkinnedMeshRenderer m_bodyModel;
    private Dictionary<string, Transform> m_boneMap = new Dictionary<string, Transform>();
    public Transform m_leftHand;
    public Transform m_rightHand;
    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;
    private int m_leftItem;
    private int m_rightItem;
    private int m_leftItemQuality;
    private int m_rightItemQuality;
    private readonly ArmorSlot m_chest = new ArmorSlot(), m_legs = new ArmorSlot(), m_shoulder = new ArmorSlot(), m_utility = new ArmorSlot();

    /// <summary>An armour slot's item hash and the visuals AttachArmor made for it.</summary>
    private class ArmorSlot
    {
        public int m_hash;
        public List<GameObject> m_instances = new List<GameObject>();
    }

    /// <summary>Finds its ZNetView and the body model below, and maps the body's bones by name.</summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_bodyModel = GetComponentInChildren<SkinnedMeshRenderer>();
        foreach (Transform bone in m_bodyModel.bones) m_boneMap[bone.name] = bone;
    }

    /// <summary>The owner writes a slot's item hash, and its quality where the game keeps one, into the ZDO.</summary>
    internal void SetItem(int itemKey, ItemDrop.ItemData item, int qualityKey = 0)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(itemKey, item?.m_dropPrefab == null ? 0 : item.m_dropPrefab.name.GetStableHashCode());
        if (qualityKey != 0) m_nview.GetZDO().Set(qualityKey, item?.m_quality ?? 0);
    }

    /// <summary>A copy of the item prefab's "attach" visual under a parent, named after the item, its scalers at the quality.</summary>
    internal static GameObject Attach(int itemHash, Transform parent, int quality)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        Transform attach = prefab == null ? null : prefab.transform.Find("attach");
        if (attach == null) return null;
        GameObject visual = Instantiate(attach.gameObject, parent, false);
        visual.name = prefab.name;
        foreach (ParticleIntensityScaler scaler in visual.GetComponentsInChildren<ParticleIntensityScaler>(true))
            scaler.SetQuality(quality);
        return visual;
    }

    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects, bool backAttach, int quality)
    {
        return Attach(itemHash, joint, quality);
    }

    /// <summary>Armour is drawn beside the body model.</summary>
    private List<GameObject> AttachArmor(int itemHash, int variant, int quality)
    {
        GameObject visual = Attach(itemHash, m_bodyModel.transform.parent, quality);
        return visual == null ? new List<GameObject>() : new List<GameObject> { visual };
    }

    /// <summary>Shows what the ZDO holds: hand items under the hands, armour through the slot setters.</summary>
    private void UpdateEquipmentVisuals()
    {
        ZDO zdo = m_nview.GetZDO();
        SetHandEquipped(ref m_leftItem, ref m_leftItemQuality, ref m_leftItemInstance, m_leftHand,
            zdo.GetInt(ZDOVars.s_leftItem), zdo.GetInt(ZDOVars.s_leftItemQuality));
        SetHandEquipped(ref m_rightItem, ref m_rightItemQuality, ref m_rightItemInstance, m_rightHand,
            zdo.GetInt(ZDOVars.s_rightItem), zdo.GetInt(ZDOVars.s_rightItemQuality));
        SetChestEquipped(zdo.GetInt(ZDOVars.s_chestItem));
        SetLegEquipped(zdo.GetInt(ZDOVars.s_legItem));
        SetShoulderEquipped(zdo.GetInt(ZDOVars.s_shoulderItem), 0);
        SetUtilityEquipped(zdo.GetInt(ZDOVars.s_utilityItem));
    }

    /// <summary>A frame of the game for this character's equipment.</summary>
    public void CustomUpdate(float deltaTime, float time) => UpdateEquipmentVisuals();

    /// <summary>Replaces a hand's visual when its item or quality changed.</summary>
    private void SetHandEquipped(ref int current, ref int currentQuality, ref GameObject instance, Transform hand, int hash, int quality)
    {
        if (current == hash && currentQuality == quality) return;
        Destroy(instance);
        current = hash;
        currentQuality = quality;
        instance = hash == 0 ? null : AttachItem(hash, 0, hand, true, false, quality);
    }

    private bool SetChestEquipped(int hash) => SetArmorEquipped(m_chest, hash, 0, 1);
    private bool SetLegEquipped(int hash) => SetArmorEquipped(m_legs, hash, 0, 1);
    private bool SetShoulderEquipped(int hash, int variant) =>
        SetArmorEquipped(m_shoulder, hash, variant, m_nview.GetZDO().GetInt(ZDOVars.s_shoulderItemQuality));
    private bool SetUtilityEquipped(int hash) => SetArmorEquipped(m_utility, hash, 0, 1);

    /// <summary>Replaces an armour slot's visuals when its item changed (the game keeps no quality for most slots: 1).</summary>
    private bool SetArmorEquipped(ArmorSlot slot, int hash, int variant, int quality)
    {
        if (slot.m_hash == hash) return false;
        foreach (GameObject instance in slot.m_instances) Destroy(instance);
        slot.m_hash = hash;
        slot.m_instances = hash == 0 ? new List<GameObject>() : AttachArmor(hash, variant, quality);
        return true;
    }
}

public partial class Humanoid
{
    /// <summary>Wears the item in its type's slot, in place of what was there; false for items that are not worn.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        return item.m_shared.m_itemType > ItemDrop.ItemData.ItemType.Consumable && Wear(item, item);
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (Slot(item) == item) Wear(item, null);
    }

    /// <summary>Fills (or empties) the item's slot, then the VisEquipment shows it as the next frame would.</summary>
    private bool Wear(ItemDrop.ItemData item, ItemDrop.ItemData worn)
    {
        ref ItemDrop.ItemData slot = ref Slot(item);
        if (slot != null) slot.m_equipped = false;
        slot = worn;
        item.m_equipped = worn != null;
        VisEquipment visEquipment = GetComponent<VisEquipment>();
        SetupVisEquipment(visEquipment, false);
        visEquipment.CustomUpdate(0f, Time.time);
        return true;
    }

    /// <summary>The slot an item's type is worn in: the left hand for shields, the right for other weapons.</summary>
    private ref ItemDrop.ItemData Slot(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: return ref m_leftItem;
            case ItemDrop.ItemData.ItemType.Chest: return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs: return ref m_legItem;
            case ItemDrop.ItemData.ItemType.Shoulder: return ref m_shoulderItem;
            case ItemDrop.ItemData.ItemType.Utility: return ref m_utilityItem;
            default: return ref m_rightItem;
        }
    }
}

public partial class ItemDrop
{
    /// <summary>A copy of the item's prefab in the world holding the item, started as its first frame would.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab).GetComponent<ItemDrop>();
        drop.transform.position = position;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Start();
        return drop;
    }
}

public class ItemStand : MonoBehaviour
{
    private GameObject m_visualItem;

    /// <summary>Hangs an item (its owner gives it up first) and shows it.</summary>
    public void SetItem(ItemDrop.ItemData item) =>
        SetVisualItem(item.m_dropPrefab.name.GetStableHashCode(), item.m_variant, item.m_quality);

    private void SetVisualItem(int itemHash, int variant, int quality)
    {
        Destroy(m_visualItem);
        m_visualItem = VisEquipment.Attach(itemHash, transform, quality);
    }
}

public class ArmorStand : MonoBehaviour
{
    private ZNetView m_nview;
    private readonly Dictionary<int, GameObject> m_visuals = new Dictionary<int, GameObject>();

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Stores an item (its owner gives it up first) in the ZDO slot its type wears, and shows it.</summary>
    public void SetItem(ItemDrop.ItemData item)
    {
        int index = (int)item.m_shared.m_itemType, hash = item.m_dropPrefab.name.GetStableHashCode();
        m_nview.GetZDO().Set(index + "_item", hash);
        m_nview.GetZDO().Set(index + "_quality", item.m_quality);
        SetVisualItem(index, hash, item.m_variant);
    }

    /// <summary>Draws a slot from the shared prefab, whose item data gives the quality.</summary>
    private void SetVisualItem(int index, int itemHash, int variant)
    {
        Destroy(m_visuals.GetValueOrDefault(index));
        int quality = ObjectDB.instance.GetItemPrefab(itemHash).GetComponent<ItemDrop>().m_itemData.m_quality;
        m_visuals[index] = VisEquipment.Attach(itemHash, transform, quality);
    }
}

public class InventoryElement
{
    private Button m_button;
    public Vector2i Position { get; set; }

    internal InventoryElement(Button button, Vector2i position)
    {
        m_button = button;
        Position = position;
    }
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    /// <summary>Shows an inventory, as the inventory screen does each frame it is open.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>Makes a slot for each grid position not yet shown.</summary>
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth();
        for (int i = m_elements.Count; i < width * m_inventory.GetHeight(); i++)
            m_elements.Add(new InventoryElement(Slot(transform, i % width, i / width), new Vector2i(i % width, i / width)));
    }

    /// <summary>A slot under a parent: a Button named "x,y" after the grid position it shows.</summary>
    internal static Button Slot(Transform parent, int x, int y)
    {
        var slot = new GameObject(x + "," + y, typeof(RectTransform), typeof(Button));
        slot.transform.SetParent(parent, false);
        return slot.GetComponent<Button>();
    }
}

public class HotkeyBar : MonoBehaviour
{
    private class ElementData
    {
        public GameObject m_go;
    }

    private List<ElementData> m_elements = new List<ElementData>();
    private List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    /// <summary>A frame of the bar.</summary>
    public void Update() => UpdateIcons(Player.m_localPlayer);

    /// <summary>Eight slots showing the inventory's first row, one item (or none) per slot.</summary>
    private void UpdateIcons(Player player)
    {
        m_items.Clear();
        for (int x = 0; x < 8; x++)
        {
            m_items.Add(player.GetInventory().GetItemAt(x, 0));
            if (m_elements.Count == x) m_elements.Add(new ElementData { m_go = InventoryGrid.Slot(transform, x, 0).gameObject });
        }
    }
}

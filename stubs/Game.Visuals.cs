// Stand-in for the game's visual parts (equipment visuals, particle intensity, item and armour
// stands, the inventory grid and the hotbar): they place the item visuals in the hierarchy and
// keep the values the plugin reads; nothing is drawn.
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

    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects, bool backAttach, int quality)
    {
        return null;
    }

    private List<GameObject> AttachArmor(int itemHash, int variant, int quality)
    {
        return new List<GameObject>();
    }

    private void UpdateEquipmentVisuals() { }

    public void CustomUpdate(float deltaTime, float time) { }

    private bool SetChestEquipped(int hash) => false;
    private bool SetLegEquipped(int hash) => false;
    private bool SetShoulderEquipped(int hash, int variant) => false;
    private bool SetUtilityEquipped(int hash) => false;
}

public class ItemStand : MonoBehaviour
{
    private GameObject m_visualItem;

    private void SetVisualItem(int itemHash, int variant, int quality) { }
}

public class ArmorStand : MonoBehaviour
{
    private ZNetView m_nview;

    private void SetVisualItem(int index, int itemHash, int variant) { }
}

public class InventoryElement
{
    private Button m_button;
    public Vector2i Position { get; set; }
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    private void UpdateGui(Player player, ItemDrop.ItemData dragItem) { }
}

public class HotkeyBar : MonoBehaviour
{
    private class ElementData
    {
        public GameObject m_go;
    }

    private List<ElementData> m_elements = new List<ElementData>();
    private List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    private void UpdateIcons(Player player) { }
}

// Stand-in for the host game's own classes that the plug-in names (global namespace): items,
// recipes, stations, the player with inventory and skills, text, popups and the crafting panel
// (InventoryGui) in its plain working form, so the plug-in's patches have a real panel to shape.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ItemDrop : MonoBehaviour
{
    /// <summary>What lies on the ground.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    /// <summary>Puts a copy of the item, with this many in its stack, on the ground.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab ? Instantiate(item.m_dropPrefab, null) : new GameObject(item.m_shared.m_name);
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        go.transform.position = position;
        go.transform.rotation = rotation;
        s_instances.Add(drop);
        return drop;
    }

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield, Helmet,
            Chest, Legs, Shoulder, Utility, Tool, Torch, Trinket, Misc, Ammo, AmmoNonEquipable,
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public int m_worldLevel;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        public float GetMaxDurability() => m_shared.m_maxDurability + (Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel);

        public float GetDurabilityPercentage() => m_durability / GetMaxDurability();

        /// <summary>The item's description, then its quality and durability where it has them.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel, int stackOverride, bool isPreview)
        {
            string text = item.m_shared.m_description;
            if (item.m_shared.m_maxQuality > 1) text += "\nQuality: " + qualityLevel;
            if (item.m_shared.m_useDurability)
            {
                float max = item.m_shared.m_maxDurability + (Math.Max(0, qualityLevel - 1) * item.m_shared.m_durabilityPerLevel);
                text += crafting ? $"\nDurability: {max:0}" : $"\nDurability: {item.m_durability:0}/{max:0}";
            }
            return text;
        }
    }
}

/// <summary>Merges stacks of the same item and quality; a full bag takes what fits.</summary>
public class Inventory
{
    /// <summary>
    /// Items are kept in a plain list with no grid positions; width × height only caps the number
    /// of stacks (32 for the player's 8 × 4), unlike the game's grid inventory.
    /// </summary>
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>Takes whole stacks of this name, oldest first.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
            if (amount <= 0) return;
        }
    }

    /// <summary>True when all of it was taken; when the bag is full, what is left stays in m_stack.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack <= 0) return true;
            if (max <= 1 || stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality) continue;
            int moved = Math.Min(max - stack.m_stack, item.m_stack);
            if (moved <= 0) continue;
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        while (item.m_stack > 0 && m_inventory.Count < m_width * m_height)
        {
            if (item.m_stack <= max)
            {
                m_inventory.Add(item);
                return true;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            item.m_stack -= max;
            m_inventory.Add(part);
        }
        return item.m_stack <= 0;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>Level 1 costs m_amount; each later level costs m_amountPerLevel.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;

    /// <summary>Each quality level past the first needs one station level more.</summary>
    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + Math.Max(0, quality - 1);
}

public class EffectList
{
    public List<GameObject> m_effectPrefabs = new List<GameObject>();

    /// <summary>Places a copy of each effect at the point.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        return m_effectPrefabs.Select(prefab =>
        {
            GameObject effect = UnityEngine.Object.Instantiate(prefab, null);
            effect.transform.position = basePos;
            effect.transform.rotation = baseRot;
            return effect;
        }).ToArray();
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_hasCraftTab = true;
    public bool m_upgrader;
    public EffectList m_craftItemEffects = new EffectList();

    /// <summary>The station's level, which extensions around it would raise.</summary>
    public int m_level = 1;

    /// <summary>
    /// The argument is ignored and the level is whatever m_level is set to; the game counts the
    /// extensions near the station instead.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;

    /// <summary>Usable by the player standing at it.</summary>
    public bool CheckUsable(Player player, bool showMessage)
    {
        // Only asks whether this is the player's current station; the game also checks the
        // player's distance and, where the station needs them, a roof and a fire.
        if (player.GetCurrentCraftingStation() == this) return true;
        if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
        return false;
    }
}

public class Fermenter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 1;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class CookingStation : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
}

public class Skills
{
    public enum SkillType { None = 0 }

    public class SkillDef
    {
        public SkillType m_skill;
        public string m_name;
        public string m_description;
        public Sprite m_icon;
        public float m_increseStep = 1f;
    }

    private static readonly Dictionary<SkillType, SkillDef> s_defs = new Dictionary<SkillType, SkillDef>();

    public static void Register(SkillDef def) => s_defs[def.m_skill] = def;

    public static IEnumerable<SkillDef> Registered => s_defs.Values;

    public static SkillDef GetSkillDef(SkillType type) => s_defs.TryGetValue(type, out SkillDef def) ? def : null;
}

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
#pragma warning disable CS0169 // the hand items put away, read through reflection
    private ItemDrop.ItemData m_hiddenLeftItem;
    private ItemDrop.ItemData m_hiddenRightItem;
#pragma warning restore CS0169

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    /// <summary>Shared names of the items whose recipes the player knows.</summary>
    public HashSet<string> m_knownRecipes = new HashSet<string>();

    /// <summary>The messages shown on screen, in order.</summary>
    public readonly List<string> m_messages = new List<string>();

    private readonly Dictionary<Skills.SkillType, (float Level, float Accumulator)> m_skills =
        new Dictionary<Skills.SkillType, (float, float)>();

    private CraftingStation m_currentStation;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    private void AddKnownRecipe(Recipe recipe) => m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // The text is only stored in m_messages and the icon is ignored, whereas the game's
        // Player.Message shows it on the message HUD.
        string text = Localization.instance.Localize(msg) + (amount > 1 ? " x" + amount : "");
        m_messages.Add($"[{type}] {text}");
    }

    /// <summary>Adds experience; each level needs ten points more than the one before, up to 100.</summary>
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        Skills.SkillDef def = Skills.GetSkillDef(skill);
        if (def == null) return;
        (float level, float accumulator) = m_skills.TryGetValue(skill, out var s) ? s : (0f, 0f);
        accumulator += value * def.m_increseStep;
        while (level < 100f && accumulator >= 10f * (level + 1f))
        {
            accumulator -= 10f * (level + 1f);
            level++;
        }
        m_skills[skill] = (level, accumulator);
    }

    public float GetSkillLevel(Skills.SkillType skill) => m_skills.TryGetValue(skill, out var s) ? s.Level : 0f;

    public float GetSkillFactor(Skills.SkillType skill) => GetSkillLevel(skill) / 100f;

    public void SetSkillLevel(Skills.SkillType skill, float level) => m_skills[skill] = (Mathf.Clamp(level, 0f, 100f), 0f);
}

/// <summary>Turns $tokens into the player's language.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text) => text == null ? null
        : Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class Localize : MonoBehaviour { }

public class UIGamePad : MonoBehaviour { }

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

public class UIGroupHandler : MonoBehaviour { }

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class Game
{
    public static int m_worldLevel;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static class ZInput
{
    /// <summary>Gamepad buttons held down.</summary>
    public static readonly HashSet<string> s_held = new HashSet<string>();

    /// <summary>
    /// Reads only s_held, which code fills by hand, whereas the game's ZInput reads the bound keys
    /// and the gamepad.
    /// </summary>
    public static bool GetButton(string name) => s_held.Contains(name);
}

public class PopupBase
{
    public string m_header;
    public string m_text;
}

public class YesNoPopup : PopupBase
{
    public readonly Action m_yes;
    public readonly Action m_no;

    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeText = true, bool pauseGame = false)
    {
        m_header = localizeText ? Localization.instance.Localize(header) : header;
        m_text = localizeText ? Localization.instance.Localize(text) : text;
        m_yes = yesCallback;
        m_no = noCallback;
    }
}

/// <summary>The game's one popup window: a stack of popups, the top one shown.</summary>
public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    private readonly Stack<PopupBase> m_popups = new Stack<PopupBase>();

    private void Awake() => instance = this;

    public static bool IsAvailable() => instance != null;

    public static PopupBase Current => IsAvailable() && instance.m_popups.Count > 0 ? instance.m_popups.Peek() : null;

    public static void Push(PopupBase popup) => instance.m_popups.Push(popup);

    public static void Pop()
    {
        if (IsAvailable() && instance.m_popups.Count > 0) instance.m_popups.Pop();
    }
}

/// <summary>
/// The inventory's crafting panel: the craft and upgrade tabs, the list of recipes (or of items to
/// upgrade), the selected recipe's description with its requirement slots, and the craft button,
/// whose craft takes the resources when its timer runs out.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public Button m_craftButton;
    public Button m_variantButton;
    public RectTransform m_qualityPanel;
    public UIGroupHandler[] m_uiGroups;
    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 32f;
    public GameObject m_recipeElementPrefab;
    public Image m_recipeIcon;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_itemCraftType;
    public Image m_minStationLevelIcon;
    public TMP_Text m_minStationLevelText;
    public GameObject[] m_recipeRequirementList;
    public float m_craftDuration = 2f;

    private Color m_minStationLevelBasecolor = new Color(1f, 0.85f, 0.5f);
    private float m_recipeListBaseSize = 320f;
    private float m_craftTimer = -1f;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private int m_activeGroup;
    private bool m_visible;
    private static readonly string[] RequirementParts = { "res_icon", "res_name", "res_amount" };
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;

    private readonly struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = data;
            InterfaceElement = element;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    public int ActiveGroup => m_activeGroup;

    public bool IsCrafting => m_craftTimer >= 0f;

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Builds the panel's widgets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        // Builds every widget in code, whereas the game's InventoryGui gets them from fields set
        // on its prefab.
        instance = this;
        m_uiGroups = Enumerable.Range(0, 4).Select(i => Child(transform, "group" + i).AddComponent<UIGroupHandler>()).ToArray();
        Transform tabs = Child(transform, "Tabs").transform;
        m_tabCraft = MakeButton(tabs, "TabCraft", "Craft", new Vector2(0f, 0f), OnTabCraftPressed);
        m_tabUpgrade = MakeButton(tabs, "TabUpgrade", "Upgrade", new Vector2(120f, 0f), OnTabUpgradePressed);
        m_tabCraft.interactable = false;

        Transform description = Child(transform, "Decription").transform;
        m_recipeIcon = Child(description, "icon").AddComponent<Image>();
        m_recipeName = Child(description, "name").AddComponent<TMP_Text>();
        m_recipeDecription = Child(description, "description").AddComponent<TMP_Text>();
        m_itemCraftType = Child(description, "craftType").AddComponent<TMP_Text>();
        m_minStationLevelIcon = Child(description, "minLevel").AddComponent<Image>();
        m_minStationLevelText = Child(m_minStationLevelIcon.transform, "level").AddComponent<TMP_Text>();
        m_minStationLevelText.color = m_minStationLevelBasecolor;
        m_qualityPanel = (RectTransform)Child(description, "QualityPanel").transform;
        m_recipeRequirementList = Enumerable.Range(0, 4).Select(i =>
        {
            GameObject slot = Child(description, "res" + i);
            slot.AddComponent<UITooltip>();
            Child(slot.transform, "res_icon").AddComponent<Image>();
            Child(slot.transform, "res_name").AddComponent<TMP_Text>();
            Child(slot.transform, "res_amount").AddComponent<TMP_Text>();
            return slot;
        }).ToArray();
        m_craftButton = MakeButton(description, "craftButton", "Craft", new Vector2(0f, -400f), OnCraftPressed);
        m_craftButton.gameObject.AddComponent<UITooltip>();
        m_variantButton = MakeButton(description, "variantButton", "Style", new Vector2(120f, -400f), () => { });

        m_recipeListRoot = (RectTransform)Child(transform, "RecipeList").transform;
        m_recipeElementPrefab = new GameObject("RecipeElement", typeof(RectTransform));
        m_recipeElementPrefab.AddComponent<Button>();
        Child(m_recipeElementPrefab.transform, "icon").AddComponent<Image>();
        Child(m_recipeElementPrefab.transform, "name").AddComponent<TMP_Text>();
        Child(m_recipeElementPrefab.transform, "QualityLevel").AddComponent<TMP_Text>();
        Child(m_recipeElementPrefab.transform, "selected");
    }

    private static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent);
        return go;
    }

    private static Button MakeButton(Transform parent, string name, string label, Vector2 position, Action onClick)
    {
        GameObject go = Child(parent, name);
        ((RectTransform)go.transform).anchoredPosition = position;
        go.AddComponent<UIGamePad>();
        Button button = go.AddComponent<Button>();
        button.onClick.AddListener(() => onClick());
        GameObject text = Child(go.transform, "Text");
        text.AddComponent<TMP_Text>().text = label;
        text.AddComponent<Localize>();
        return button;
    }

    /// <summary>Opens the panel at the player's station.</summary>
    public void Show()
    {
        m_visible = true;
        UpdateCraftingPanel(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() => m_visible = false;

    /// <summary>One frame: the panel follows the station and inventory, then the description and the craft timer.</summary>
    public void Update()
    {
        if (!m_visible || Player.m_localPlayer == null) return;
        UpdateCraftingPanel();
        UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel();
    }

    private bool InCraftTab() => !m_tabCraft.interactable;

    private void SetActiveGroup(UIGroupHandler group, bool toggleSelected) => m_activeGroup = Array.IndexOf(m_uiGroups, group);

    /// <summary>Rebuilds the list, keeps the selected row by its index, then shows its description.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        int selected = m_availableRecipes.FindIndex(p => ReferenceEquals(p.InterfaceElement, m_selectedRecipe.InterfaceElement));
        UpdateRecipeList();
        m_selectedRecipe = m_availableRecipes.Count == 0 ? default
            : m_availableRecipes[Mathf.Clamp(selected, 0, m_availableRecipes.Count - 1)];
        UpdateRecipe(player, 0f);
    }

    /// <summary>The craft tab lists the known recipes this station makes; the upgrade tab the items
    /// this station can take a level further.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList()
    {
        foreach (RecipeDataPair pair in m_availableRecipes) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        CraftingStation station = player.GetCurrentCraftingStation();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            string name = recipe.m_item.m_itemData.m_shared.m_name;
            if (!recipe.m_enabled || !player.IsRecipeKnown(name)) continue;
            if (InCraftTab())
            {
                if (StationFits(recipe, station, 1)) AddRecipeToList(player, recipe, null, CanCraft(player, recipe, 1));
                continue;
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name == name && item.m_quality < item.m_shared.m_maxQuality && StationFits(recipe, station, item.m_quality + 1))
                    AddRecipeToList(player, recipe, item, CanCraft(player, recipe, item.m_quality + 1));
            }
        }
        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            Mathf.Max(m_recipeListBaseSize, m_availableRecipes.Count * m_recipeListSpace));
    }

    private static bool StationFits(Recipe recipe, CraftingStation station, int quality)
    {
        CraftingStation needed = recipe.GetRequiredStation(quality);
        return needed == null || (station != null && station.m_name == needed.m_name);
    }

    private static bool CanCraft(Player player, Recipe recipe, int quality)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        if (recipe.GetRequiredStation(quality) != null && (station == null || station.GetLevel() < recipe.GetRequiredStationLevel(quality)))
            return false;
        return recipe.m_resources.All(r => player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(quality));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
        ItemDrop.ItemData shown = item ?? recipe.m_item.m_itemData;
        Image icon = element.transform.Find("icon").GetComponent<Image>();
        icon.sprite = shown.GetIcon();
        icon.color = canCraft ? Color.white : new Color(1f, 1f, 1f, 0.5f);
        TMP_Text name = element.transform.Find("name").GetComponent<TMP_Text>();
        name.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
        name.color = canCraft ? Color.white : Color.grey;
        Transform quality = element.transform.Find("QualityLevel");
        quality.gameObject.SetActive(item != null && shown.m_shared.m_maxQuality > 1);
        quality.GetComponent<TMP_Text>().text = shown.m_quality.ToString();
        element.GetComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(element));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element, canCraft));
    }

    private void OnSelectedRecipe(GameObject element)
    {
        m_selectedRecipe = m_availableRecipes.FirstOrDefault(p => ReferenceEquals(p.InterfaceElement, element));
        UpdateRecipe(Player.m_localPlayer, 0f);
    }

    /// <summary>Runs the craft timer, then shows the selected recipe: name, description, what it
    /// needs and whether the craft button may start it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer >= 0f)
        {
            m_craftTimer += dt;
            if (m_craftTimer >= m_craftDuration)
            {
                m_craftTimer = -1f;
                DoCrafting(player);
            }
        }
        foreach (RecipeDataPair pair in m_availableRecipes)
            pair.InterfaceElement.transform.Find("selected").gameObject.SetActive(ReferenceEquals(pair.InterfaceElement, m_selectedRecipe.InterfaceElement));

        Recipe recipe = m_selectedRecipe.Recipe;
        m_variantButton.gameObject.SetActive(false);
        if (recipe == null)
        {
            m_recipeIcon.enabled = false;
            m_recipeName.enabled = false;
            m_recipeDecription.text = "";
            m_itemCraftType.gameObject.SetActive(false);
            m_minStationLevelIcon.gameObject.SetActive(false);
            m_qualityPanel.gameObject.SetActive(false);
            foreach (GameObject slot in m_recipeRequirementList) HideRequirement(slot.transform);
            m_craftButton.interactable = false;
            return;
        }
        ItemDrop.ItemData item = m_selectedRecipe.ItemData ?? recipe.m_item.m_itemData;
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        m_recipeIcon.enabled = true;
        m_recipeIcon.sprite = item.GetIcon();
        m_recipeName.enabled = true;
        m_recipeName.text = Localization.instance.Localize(item.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
        m_recipeDecription.enabled = true;
        m_recipeDecription.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, quality, true, Game.m_worldLevel, -1, false));
        m_itemCraftType.gameObject.SetActive(true);
        m_itemCraftType.text = m_selectedRecipe.ItemData != null ? "Upgrade to level " + quality : "Craft";
        m_qualityPanel.gameObject.SetActive(item.m_shared.m_maxQuality > 1);

        Piece.Requirement[] needs = recipe.m_resources.Where(r => r.GetAmount(quality) > 0).ToArray();
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            Transform slot = m_recipeRequirementList[i].transform;
            if (i >= needs.Length)
            {
                HideRequirement(slot);
                continue;
            }
            ItemDrop.ItemData res = needs[i].m_resItem.m_itemData;
            int amount = needs[i].GetAmount(quality);
            foreach (string part in RequirementParts) slot.Find(part).gameObject.SetActive(true);
            slot.Find("res_icon").GetComponent<Image>().sprite = res.GetIcon();
            slot.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(res.m_shared.m_name);
            TMP_Text amountText = slot.Find("res_amount").GetComponent<TMP_Text>();
            amountText.text = amount.ToString();
            amountText.color = player.GetInventory().CountItems(res.m_shared.m_name) >= amount ? Color.white : Color.red;
            slot.GetComponent<UITooltip>().m_text = Localization.instance.Localize(res.m_shared.m_name);
        }

        CraftingStation needed = recipe.GetRequiredStation(quality);
        m_minStationLevelIcon.gameObject.SetActive(needed != null);
        if (needed != null)
        {
            int level = recipe.GetRequiredStationLevel(quality);
            CraftingStation station = player.GetCurrentCraftingStation();
            m_minStationLevelText.text = level.ToString();
            m_minStationLevelText.color = station != null && station.GetLevel() >= level ? m_minStationLevelBasecolor : Color.red;
        }
        m_craftButton.interactable = m_craftTimer < 0f && CanCraft(player, recipe, quality);
    }

    /// <summary>Starts the craft of the selected recipe (or the upgrade of the selected item).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null || m_craftTimer >= 0f) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    private void DoCrafting(Player player)
    {
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        Inventory inventory = player.GetInventory();
        if (!StationFits(m_craftRecipe, player.GetCurrentCraftingStation(), quality) || !CanCraft(player, m_craftRecipe, quality)
            || (m_craftUpgradeItem != null && !inventory.ContainsItem(m_craftUpgradeItem)))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        foreach (Piece.Requirement req in m_craftRecipe.m_resources)
            inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality));
        ItemDrop.ItemData made = m_craftUpgradeItem;
        if (made != null)
        {
            made.m_quality = quality;
            made.m_durability = made.GetMaxDurability();
        }
        else
        {
            made = m_craftRecipe.m_item.m_itemData.Clone();
            made.m_stack = m_craftRecipe.m_amount;
            made.m_dropPrefab = m_craftRecipe.m_item.gameObject;
            made.m_durability = made.GetMaxDurability();
            if (!inventory.AddItem(made)) ItemDrop.DropItem(made, made.m_stack, player.transform.position, Quaternion.identity);
        }
        player.Message(MessageHud.MessageType.Center, "$msg_crafted " + made.m_shared.m_name, m_craftUpgradeItem == null ? m_craftRecipe.m_amount : 0);
    }

    /// <summary>Empties a requirement slot.</summary>
    public static void HideRequirement(Transform elementRoot)
    {
        foreach (string part in RequirementParts) elementRoot.Find(part).gameObject.SetActive(false);
        UITooltip tooltip = elementRoot.GetComponent<UITooltip>();
        if (tooltip != null) tooltip.m_text = "";
    }
}

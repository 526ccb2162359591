/*
 * Adds Recycle and Research views to the game's crafting panel through Harmony patches on
 * InventoryGui. The Awake postfix clones the upgrade tab twice and the craft button once. Around
 * UpdateCraftingPanel, the prefix closes a view the current station no longer allows and the
 * postfix shows or hides the tabs. While a mode is open, the UpdateRecipeList prefix fills the
 * list with inventory rows built by the game's own AddRecipeToList, and the UpdateRecipe postfix
 * rewrites the description pane and drives the cloned button. A click goes through Run, which may
 * ask first, then calls Recycling or Research and repaints; all state is static and shared, with
 * mode deciding whether each patch acts.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CysaLia.Recycler;

/// <summary>
/// Turns the crafting panel into the Recycle and Research tabs: two extra tabs beside the upgrade
/// tab, a main list of the player's items instead of recipes, and a button on the description pane.
/// The list slots are built by the game itself and then relabelled.
/// </summary>
[HarmonyPatch(typeof(InventoryGui))]
internal static class RecycleTab
{
    /// <summary>
    /// The open view; while it is Mode.None every patch below returns early or lets the stock
    /// method run, so the panel behaves as the game's own.
    /// </summary>
    private static Mode mode = Mode.None;
    /// <summary>
    /// Left null when CreateUi fails, and ShowTabs then does nothing, so no half-built tab is ever
    /// shown.
    /// </summary>
    private static Button recycleTab;
    private static Button researchTab;

    // The tab slots: the first one step past the upgrade tab, the next one a further step on.
    private static Vector2 firstSlot;
    /// <summary>
    /// Taken from the stock tabs: with the craft tab at (0,0) and the upgrade tab at (120,0),
    /// slotStep is (120,0), firstSlot is (240,0) and the second slot is (360,0).
    /// </summary>
    private static Vector2 slotStep;

    // The button on the description pane, a copy of the craft button, with its text and tooltip.
    private static Button button;
    /// <summary>
    /// Both found on the cloned button in CreateButton; the tooltip may be null, which SetTooltip
    /// checks.
    /// </summary>
    private static TMP_Text buttonText;
    private static UITooltip buttonTooltip;

    /// <summary>
    /// The game's private row type, reached by reflection: m_availableRecipes holds a list of these
    /// pairs, one per list row, and m_selectedRecipe holds the selected pair, so the selected item
    /// is read as pairItem of that value.
    /// </summary>
    private static readonly Type pairType = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
    private static readonly PropertyInfo pairItem = AccessTools.Property(pairType, "ItemData");
    private static readonly PropertyInfo pairElement = AccessTools.Property(pairType, "InterfaceElement");
    private static readonly FieldInfo availableRecipes = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    private static readonly FieldInfo selectedRecipe = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    /// <summary>
    /// The code reads a value of zero or more as a craft in progress; the button hides, and a
    /// confirmed action stands down, while it is.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, float> craftTimer =
        AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
    /// <summary>
    /// The list's minimum height, used by FillList as a floor so a short list of our rows does not
    /// shrink the scroll area below the stock size.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, float> listBaseSize =
        AccessTools.FieldRefAccess<InventoryGui, float>("m_recipeListBaseSize");
    /// <summary>
    /// The level number's normal colour, restored when the station level is met; otherwise it turns
    /// red.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, Color> levelBaseColor =
        AccessTools.FieldRefAccess<InventoryGui, Color>("m_minStationLevelBasecolor");
    private static readonly MethodInfo updateCraftingPanel =
        AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");
    /// <summary>
    /// FillList relies on each call appending one pair to the end of m_availableRecipes, reading
    /// the new row back as the last element.
    /// </summary>
    private static readonly MethodInfo addRecipeToList =
        AccessTools.Method(typeof(InventoryGui), "AddRecipeToList");
    /// <summary>
    /// Looked up with explicit parameter types so that the (UIGroupHandler, bool) overload is the
    /// one bound.
    /// </summary>
    private static readonly MethodInfo setActiveGroup =
        AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new[] { typeof(UIGroupHandler), typeof(bool) });

    /// <summary>
    /// Settings version the cached catalogue entry was built against; Open and Run set it to -1 so
    /// the next Info call sees a mismatch and evaluates afresh.
    /// </summary>
    private static int cachedVersion = -1;

    // The description repaints often, so the catalogue is looked up once per item.
    private static ItemDrop.ItemData cachedItem;
    /// <summary>
    /// Together with cachedItem, cachedQuality and cachedVersion this forms the cache key;
    /// cachedInfo is only valid while all four match.
    /// </summary>
    private static CraftingStation cachedStation;
    private static int cachedQuality;
    private static RecycleInfo cachedInfo;

    // One click shows what is about to happen, the second one does it - when no popup is
    // available to ask properly.
    private static ItemDrop.ItemData pendingItem;
    /// <summary>
    /// Time.time of the first click; a second click on the same item less than four seconds later
    /// confirms.
    /// </summary>
    private static float pendingSince;

    /// <summary>
    /// Keyed by place, exception type and message, so an error repeated on every repaint is logged
    /// once, while a different error in the same place is still reported.
    /// </summary>
    private static readonly HashSet<string> loggedErrors = new HashSet<string>();

    /// <summary>
    /// Adds the Recycle and Research tabs and the button once the panel is built.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch("Awake")]
    private static void CreateUi(InventoryGui __instance)
    {
        // Any failure here leaves all three clones null, which turns off ShowTabs and ShowDetails,
        // so the stock panel keeps working without our additions.
        try
        {
            RectTransform craftTab = (RectTransform)__instance.m_tabCraft.transform;
            RectTransform upgradeTab = (RectTransform)__instance.m_tabUpgrade.transform;
            // The step between the stock tabs is reused, so the new tabs continue the row at the
            // same spacing.
            slotStep = upgradeTab.anchoredPosition - craftTab.anchoredPosition;
            firstSlot = upgradeTab.anchoredPosition + slotStep;

            // Both start at the first slot; ShowTabs moves Research one step on whenever Recycle
            // is also visible.
            recycleTab = CreateTab(__instance, "GarlaLorTab", "Recycle", Mode.Recycle);
            researchTab = CreateTab(__instance, "ShackResearchTab", "Research", Mode.Research);
            CreateButton(__instance);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Could not add the Recycle and Research tabs: " + ex);
            researchTab = null;
            recycleTab = null;
            button = null;
        }
    }

    /// <summary>
    /// One tab: a copy of the game's upgrade tab, with its click handler replaced by one that
    /// opens the given mode.
    /// </summary>
    private static Button CreateTab(InventoryGui gui, string objectName, string label, Mode opens)
    {
        // Parented beside the upgrade tab so the clone shares its layout, look and sizing.
        GameObject copy = UnityEngine.Object.Instantiate(gui.m_tabUpgrade.gameObject, gui.m_tabUpgrade.transform.parent);
        copy.name = objectName;
        StripCopy(copy, keepGamepad: false);
        ((RectTransform)copy.transform).anchoredPosition = firstSlot;

        // A fresh event drops the persistent listeners Instantiate copied from the upgrade tab, so
        // a click opens only our mode and does not also run the stock upgrade action.
        Button tab = copy.GetComponent<Button>();
        tab.onClick = new Button.ButtonClickedEvent();
        tab.onClick.AddListener(() => Open(gui, opens));
        // The clone carries the upgrade tab's state at copy time, which may be the
        // non-interactable look the game uses for its selected tab.
        tab.interactable = true;
        // Searches inactive children too; a tab without a text child keeps its copied label.
        TMP_Text text = copy.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            text.text = label;
        }
        // Hidden until ShowTabs decides.
        copy.SetActive(false);
        return tab;
    }

    /// <summary>
    /// The button on the description pane: a copy of the craft button, placed right after it,
    /// with its click handler, text and tooltip taken over.
    /// </summary>
    private static void CreateButton(InventoryGui gui)
    {
        Transform parent = gui.m_craftButton.transform.parent;
        // Cloned from the craft button so it matches its size, style and sprites.
        GameObject copy = UnityEngine.Object.Instantiate(gui.m_craftButton.gameObject, parent);
        copy.name = "GarlaLorButton";
        // One past the craft button in the parent's child order, so it sits immediately after it.
        copy.transform.SetSiblingIndex(gui.m_craftButton.transform.GetSiblingIndex() + 1);
        // The gamepad hint components are kept here, while the tab clones lose theirs.
        StripCopy(copy, keepGamepad: true);

        button = copy.GetComponent<Button>();
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => OnButtonClicked(gui));

        buttonText = copy.GetComponentInChildren<TMP_Text>(true);
        buttonTooltip = copy.GetComponent<UITooltip>();
        // Kept hidden until ShowDetails runs with one of our modes open.
        copy.SetActive(false);
    }

    /// <summary>Copies lose their Localize components so our own labels stay; unless asked to
    /// keep them, their gamepad hints go too.
    /// </summary>
    private static void StripCopy(GameObject copy, bool keepGamepad)
    {
        // DestroyImmediate removes the components at once; Destroy would wait until the end of the
        // frame, leaving them alive while the new labels are set.
        foreach (Localize localize in copy.GetComponentsInChildren<Localize>(true))
        {
            UnityEngine.Object.DestroyImmediate(localize);
        }
        if (!keepGamepad)
        {
            foreach (UIGamePad pad in copy.GetComponentsInChildren<UIGamePad>(true))
            {
                UnityEngine.Object.DestroyImmediate(pad);
            }
        }
    }

    /// <summary>
    /// Recycle and Research each have their own station test in Settings; any other mode, Mode.None
    /// included, is never allowed.
    /// </summary>
    private static bool Allowed(Mode m, CraftingStation station)
    {
        return (m == Mode.Recycle && Settings.IsStationAllowed(station))
            || (m == Mode.Research && Settings.IsResearchStation(station));
    }

    private static void Open(InventoryGui gui, Mode opening)
    {
        // Clicking the tab of the view already open does nothing, and so does a tab whose mode the
        // current station does not allow.
        if (mode == opening || !Allowed(opening, Player.m_localPlayer?.GetCurrentCraftingStation()))
        {
            return;
        }
        mode = opening;
        // A click still waiting for its confirmation was asked in the other view, so it confirms
        // nothing here.
        pendingItem = null;
        // Activates the UI group at index 3 of m_uiGroups through the game's private
        // SetActiveGroup, passing true.
        setActiveGroup.Invoke(gui, new object[] { gui.m_uiGroups[3], true });
        // Both stock tabs are made interactable so neither shows the selected look while one of
        // ours is selected.
        gui.m_tabCraft.interactable = true;
        gui.m_tabUpgrade.interactable = true;
        SetTabStates();
        // Forces Info to re-evaluate on the next repaint, then repaints the panel, which rebuilds
        // the list through BuildList.
        cachedVersion = -1;
        updateCraftingPanel.Invoke(gui, new object[] { true });
    }

    /// <summary>
    /// With selectCraftTab the craft tab takes the selected look; the tab-press prefixes pass false
    /// and leave the tab states to the game's own handler.
    /// </summary>
    private static void Close(InventoryGui gui, bool selectCraftTab)
    {
        mode = Mode.None;
        if (selectCraftTab)
        {
            gui.m_tabCraft.interactable = false;
            gui.m_tabUpgrade.interactable = true;
        }
        SetTabStates();
        if (button != null)
        {
            // Hidden here as well as in ShowDetails, so the button disappears even if UpdateRecipe
            // does not run again.
            button.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The highlight: a tab is not interactable while its own mode is open, the way the game
    /// marks its selected tab.
    /// </summary>
    private static void SetTabStates()
    {
        if (recycleTab != null)
        {
            recycleTab.interactable = mode != Mode.Recycle;
        }
        if (researchTab != null)
        {
            researchTab.interactable = mode != Mode.Research;
        }
    }

    /// <summary>
    /// Runs before the game's handler, so mode is already None when the stock list rebuilds and the
    /// game's recipes come back.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("OnTabCraftPressed")]
    private static void OnCraftTab(InventoryGui __instance)
    {
        if (mode != Mode.None)
        {
            Close(__instance, false);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch("OnTabUpgradePressed")]
    private static void OnUpgradeTab(InventoryGui __instance)
    {
        if (mode != Mode.None)
        {
            Close(__instance, false);
        }
    }

    /// <summary>Hiding the panel leaves our view and selects the crafting tab.</summary>
    [HarmonyPostfix]
    [HarmonyPatch("Hide")]
    private static void OnHide(InventoryGui __instance)
    {
        if (mode != Mode.None)
        {
            Close(__instance, true);
        }
    }

    /// <summary>The game's craft action does nothing while our view is open.</summary>
    [HarmonyPrefix]
    [HarmonyPatch("OnCraftPressed")]
    [HarmonyPriority(Priority.First)]
    private static bool BlockCraftWhileOpen()
    {
        // Returning false skips the original method, so the stock craft action cannot act on the
        // stock selection while our rows fill the list.
        return mode == Mode.None;
    }

    /// <summary>
    /// The station may have been left (walked away, or the level dropped) with our view still up:
    /// fall back to the panel's own crafting view then.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("UpdateCraftingPanel")]
    private static void LeaveIfNotAllowed(InventoryGui __instance)
    {
        // Runs before the panel repaints, so the repaint that follows already draws the stock
        // crafting view.
        if (mode != Mode.None && !Allowed(mode, Player.m_localPlayer?.GetCurrentCraftingStation()))
        {
            Close(__instance, true);
        }
    }

    /// <summary>
    /// Shows each tab where its mode is allowed at the current station - Research takes the first
    /// slot when Recycle is hidden - and sets the highlights from our state.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch("UpdateCraftingPanel")]
    private static void ShowTabs()
    {
        // Both tabs must exist; a failed CreateUi leaves them null.
        if (recycleTab == null || researchTab == null)
        {
            return;
        }
        CraftingStation station = Player.m_localPlayer?.GetCurrentCraftingStation();
        bool canRecycle = Settings.IsStationAllowed(station);
        bool canResearch = Settings.IsResearchStation(station);
        // Example: at a station that allows both, Recycle sits at firstSlot and Research one step
        // on; where only Research is allowed, Research moves to firstSlot.
        recycleTab.gameObject.SetActive(canRecycle);
        researchTab.gameObject.SetActive(canResearch);
        ((RectTransform)recycleTab.transform).anchoredPosition = firstSlot;
        ((RectTransform)researchTab.transform).anchoredPosition = canRecycle ? firstSlot + slotStep : firstSlot;
        SetTabStates();
    }

    /// <summary>
    /// While one of our modes is open, the main list is filled with our entries instead of the
    /// game's recipes; the slots' own click handling stays the game's.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("UpdateRecipeList")]
    private static bool BuildList(InventoryGui __instance)
    {
        // With no mode open the stock recipe list is built as usual.
        if (mode == Mode.None)
        {
            return true;
        }
        try
        {
            // Failures are logged once and the original is still skipped, so stock recipes are not
            // mixed into our rows.
            FillList(__instance);
        }
        catch (Exception ex)
        {
            LogOnce("list", ex);
        }
        return false;
    }

    private static void FillList(InventoryGui gui)
    {
        // Old rows are destroyed and the list emptied first, so the appends below start from an
        // empty list and the last pair is always the row just added.
        System.Collections.IList pairs = (System.Collections.IList)availableRecipes.GetValue(gui);
        foreach (object pair in pairs)
        {
            GameObject element = (GameObject)pairElement.GetValue(pair);
            if (element != null)
            {
                UnityEngine.Object.Destroy(element);
            }
        }
        pairs.Clear();

        Player player = Player.m_localPlayer;
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        // Without a player or a station the list stays empty and the pane falls back to
        // DescribeNothing.
        List<Entry> entries = station == null
            ? new List<Entry>()
            : mode == Mode.Recycle ? RecycleEntries(player, station) : ResearchEntries(player);
        // Order: Rank first (0 ready, 1 blocked here, 2 elsewhere), then name ignoring case, then
        // higher quality first, then bigger stack first; so two "Bronze" stacks of 20 and 5 list
        // the 20 first.
        entries.Sort((a, b) =>
        {
            int c = a.Rank.CompareTo(b.Rank);
            if (c == 0)
            {
                c = string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            }
            if (c == 0)
            {
                c = b.Item.m_quality.CompareTo(a.Item.m_quality);
            }
            if (c == 0)
            {
                c = b.Item.m_stack.CompareTo(a.Item.m_stack);
            }
            return c;
        });
        foreach (Entry entry in entries)
        {
            // The game builds the slot and its selection handling from the entry's recipe and
            // item; Dress then relabels the new row.
            addRecipeToList.Invoke(gui, new object[] { player, entry.Recipe, entry.Item, entry.Can });
            // The row just appended is the last pair in the list.
            Dress((GameObject)pairElement.GetValue(pairs[pairs.Count - 1]), entry);
        }

        // Sized for our rows, never below the game's base size.
        gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            Mathf.Max(listBaseSize(gui), pairs.Count * gui.m_recipeListSpace));
    }

    /// <summary>
    /// Every inventory item that Recycling.EvaluateAnywhere can place at some station gets its own
    /// row, stackable or not.
    /// </summary>
    private static List<Entry> RecycleEntries(Player player, CraftingStation station)
    {
        var result = new List<Entry>();
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            RecycleInfo info = Recycling.EvaluateAnywhere(item, station);
            // A null evaluation means the item cannot be recycled anywhere, so it gets no row.
            if (info == null)
            {
                continue;
            }
            bool known = Recycling.RecipeAllowed(player, item);
            // A row is ready only when the item is recyclable at this station, its recipe is
            // known, it is not in use and the station level passes.
            bool can = info.Elsewhere == null && known && !Recycling.IsInUse(player, item) && LevelOk(station, info);
            result.Add(new Entry
            {
                Item = item,
                Recipe = info.Recipe,
                Can = can,
                Rank = can ? 0 : info.Elsewhere == null ? 1 : 2,
                Name = Localization.instance.Localize(item.m_shared.m_name),
                Note = !known ? "not known"
                     : info.Elsewhere != null ? Localization.instance.Localize(info.Elsewhere.m_name)
                     : null,
            });
        }
        return result;
    }

    /// <summary>
    /// Each evaluated item becomes a row whose note shows research progress as done over needed.
    /// </summary>
    private static List<Entry> ResearchEntries(Player player)
    {
        var result = new List<Entry>();
        // Stackable items get one row per kind; stacks in use are left out.
        var seen = new HashSet<string>();
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            // For stackable items an in-use stack is skipped before its name is recorded, thanks
            // to short-circuiting, so a later stack of the same kind can still get the row; gear
            // items each get their own row.
            if (item.m_shared.m_maxStackSize > 1 && (Recycling.IsInUse(player, item) || !seen.Add(item.m_shared.m_name)))
            {
                continue;
            }
            ResearchInfo info = Research.Evaluate(player, item);
            if (info == null)
            {
                continue;
            }
            // Ready when the unequipped amount covers one research; with Batch 5 and 3 available,
            // the row is blocked and ranked 1.
            bool can = Research.Available(player, info) >= info.Batch;
            result.Add(new Entry
            {
                Item = item,
                Recipe = info.Recipe,
                Can = can,
                Rank = can ? 0 : 1,
                Name = Localization.instance.Localize(item.m_shared.m_name),
                Note = $"{info.Done}/{info.Needed}",
            });
        }
        return result;
    }

    /// <summary>The row as the game built it, relabelled with our icon, name, stack and note;
    /// anything already there is replaced.</summary>
    private static void Dress(GameObject element, Entry entry)
    {
        // Each child is looked up by name and skipped when missing, so a row laid out differently
        // only loses that part.
        Image icon = element.transform.Find("icon")?.GetComponent<Image>();
        if (icon != null)
        {
            icon.sprite = entry.Item.GetIcon();
            // Blocked rows keep their icon but at 40% opacity.
            icon.color = entry.Can ? Color.white : new Color(1f, 1f, 1f, 0.4f);
        }
        TMP_Text label = element.transform.Find("name")?.GetComponent<TMP_Text>();
        if (label != null)
        {
            // A stack of 30 reads "Wood x30"; the invariant culture keeps the number free of
            // locale formatting.
            label.text = entry.Item.m_stack > 1
                ? string.Format(CultureInfo.InvariantCulture, "{0} x{1}", entry.Name, entry.Item.m_stack)
                : entry.Name;
            if (entry.Note != null)
            {
                // The note is appended in TextMeshPro rich text at 80% size, e.g. "Sword (not
                // known)".
                label.text += " <size=80%>(" + entry.Note + ")</size>";
            }
        }
        Transform quality = element.transform.Find("QualityLevel");
        if (quality != null)
        {
            // The quality marker is shown only for items that have more than one level.
            quality.gameObject.SetActive(entry.Item.m_shared.m_maxQuality > 1);
        }
    }

    /// <summary>
    /// Runs last, so while one of our modes is open the description pane shows our selection
    /// and our button instead of the craft ones.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch("UpdateRecipe")]
    private static void ShowDetails(InventoryGui __instance, Player player)
    {
        // A null button means CreateUi failed, so nothing of ours is drawn.
        if (button == null)
        {
            return;
        }
        if (mode == Mode.None)
        {
            // Checked first so the button's active state is only changed when it is actually
            // shown.
            if (button.gameObject.activeSelf)
            {
                button.gameObject.SetActive(false);
            }
            return;
        }
        try
        {
            // During a craft our button hides; the stock craft button, variant button and quality
            // panel are turned off whenever a mode is open.
            bool crafting = craftTimer(__instance) >= 0f;
            button.gameObject.SetActive(!crafting);
            __instance.m_craftButton.interactable = false;
            __instance.m_variantButton.gameObject.SetActive(false);
            __instance.m_qualityPanel.gameObject.SetActive(false);

            ItemDrop.ItemData item = (ItemDrop.ItemData)pairItem.GetValue(selectedRecipe.GetValue(__instance));
            CraftingStation station = player.GetCurrentCraftingStation();
            // The selected item may have left the inventory since the list was built (recycled,
            // dropped), so it is then described as nothing.
            if (item == null || station == null || !player.GetInventory().ContainsItem(item))
            {
                DescribeNothing(__instance);
            }
            else if (mode == Mode.Recycle)
            {
                DescribeRecycle(__instance, player, station, item, crafting);
            }
            else
            {
                DescribeResearch(__instance, player, station, item, crafting);
            }
        }
        catch (Exception ex)
        {
            LogOnce("describe", ex);
        }
    }

    private static void DescribeRecycle(InventoryGui gui, Player player, CraftingStation station,
        ItemDrop.ItemData item, bool crafting)
    {
        // Cached by Info, since this runs on every repaint.
        RecycleInfo info = Info(item, station);
        if (info == null)
        {
            DescribeNothing(gui);
            return;
        }
        string name = Localization.instance.Localize(item.m_shared.m_name);
        // Read on every repaint, so holding Shift updates the counts, amounts and button text at
        // once.
        int count = Count(item, info.Batch);
        double durability = Recycling.DurabilityFactor(item);
        bool luck = Settings.Mode.Value == ReturnMode.Luck;
        bool inUse = Recycling.IsInUse(player, item);
        bool known = Recycling.RecipeAllowed(player, item);
        bool levelOk = LevelOk(station, info);
        bool atStation = station.CheckUsable(player, false);
        bool elsewhere = info.Elsewhere != null;

        ShowItem(gui, item, name, "Recycle " + name, count);
        gui.m_recipeDecription.text = Tooltip(item) + "\n\n"
            + RecycleSummary(player, item, info, durability, luck, inUse, known);

        GameObject[] slots = gui.m_recipeRequirementList;
        // One requirement slot per yield, in order; slots past the yields are hidden, and yields
        // past the last slot are not shown.
        for (int i = 0; i < slots.Length; i++)
        {
            if (i < info.Yields.Count)
            {
                Yield y = info.Yields[i];
                int back = y.Max(count);
                // In luck mode the slot shows a range from the yield's maximum, e.g. a maximum of
                // 4 reads "0-4" and 0 reads "0"; otherwise the flat amount for this count and
                // wear.
                ShowSlot(slots[i].transform, y.Resource.m_itemData,
                    luck ? (back > 0 ? "0-" + back : "0") : Recycling.FlatAmount(y, count, durability).ToString());
            }
            else
            {
                InventoryGui.HideRequirement(slots[i].transform);
            }
        }

        // The level icon shows only when the item is recycled here and a level is required.
        gui.m_minStationLevelIcon.gameObject.SetActive(!elsewhere && info.RequiredLevel > 0);
        if (!elsewhere && info.RequiredLevel > 0)
        {
            gui.m_minStationLevelText.text = info.RequiredLevel.ToString();
            gui.m_minStationLevelText.color = levelOk ? levelBaseColor(gui) : Color.red;
        }
        // Every blocking condition disables the button; the tooltip below names the first that
        // applies, in the order elsewhere, unknown recipe, in use, station level, station not
        // usable.
        button.interactable = !elsewhere && known && !crafting && !inUse && levelOk && atStation;
        // For example, Shift held over a stack of 12 reads "Recycle x12".
        buttonText.text = count > 1 ? "Recycle x" + count : "Recycle";
        SetTooltip(elsewhere ? "Recycle this at the " + Localization.instance.Localize(info.Elsewhere.m_name) + "."
            : !known ? "You don't know how to craft this yet."
            : inUse ? "Unequip it first."
            : !levelOk ? Localization.instance.Localize("$msg_missingrequirement")
            : !atStation ? Localization.instance.Localize("$msg_missingstation")
            : "");
    }

    private static void DescribeResearch(InventoryGui gui, Player player, CraftingStation station,
        ItemDrop.ItemData item, bool crafting)
    {
        // Evaluated afresh on each repaint; unlike recycling this is not cached.
        ResearchInfo info = Research.Evaluate(player, item);
        if (info == null)
        {
            DescribeNothing(gui);
            return;
        }
        string name = Localization.instance.Localize(item.m_shared.m_name);
        int available = Research.Available(player, info);
        bool enough = available >= info.Batch;
        bool atStation = station.CheckUsable(player, false);

        // Count 1 is passed, so the corner shows only the name and progress, or the level for
        // items with levels.
        ShowItem(gui, item, name, $"Research {name} ({info.Done}/{info.Needed})", 1);
        gui.m_recipeDecription.text = Tooltip(item) + "\n\n" + ResearchSummary(info, name, available);

        GameObject[] slots = gui.m_recipeRequirementList;
        for (int i = 0; i < slots.Length; i++)
        {
            // Only the first slot is used: the item itself, with the amount one research takes, in
            // red when the unequipped amount falls short.
            if (i == 0)
            {
                // The amount shown is what one research uses.
                ShowSlot(slots[i].transform, item, info.Batch.ToString(),
                    enough ? Color.white : Color.red);
            }
            else
            {
                InventoryGui.HideRequirement(slots[i].transform);
            }
        }

        gui.m_minStationLevelIcon.gameObject.SetActive(false);
        button.interactable = enough && !crafting && atStation;
        buttonText.text = "Research";
        // With Batch above 1 the hint states how many are needed; with a single item the shortfall
        // can only come from it being equipped.
        SetTooltip(!enough ? (info.Batch > 1
                ? $"One research needs {info.Batch} (unequipped)."
                : "Unequip it first.")
            : !atStation ? Localization.instance.Localize("$msg_missingstation")
            : "");
    }

    /// <summary>
    /// Used when nothing is selected, the item is gone, no station is near, or the evaluation
    /// returns null; the pane then explains the mode instead of an item.
    /// </summary>
    private static void DescribeNothing(InventoryGui gui)
    {
        gui.m_recipeIcon.enabled = false;
        gui.m_recipeName.enabled = false;
        gui.m_recipeDecription.enabled = true;
        // Math.Max(1, ...) makes a research count of zero or below read as 1.
        gui.m_recipeDecription.text = mode == Mode.Research
            ? "Nothing in your inventory to research.\n\nResearch things you can't craft yet. Each research uses one up "
              + $"(nothing comes back); after {Math.Max(1, Settings.ResearchCount.Value)} you learn to craft it."
            : "Nothing in your inventory can be recycled here.\n\nThis station recycles what it crafts"
              + (Settings.StationFreeItems.Value ? ", and things that need no station (hammer, torch...)." : ".");
        gui.m_itemCraftType.gameObject.SetActive(false);
        gui.m_minStationLevelIcon.gameObject.SetActive(false);
        foreach (GameObject slot in gui.m_recipeRequirementList)
        {
            InventoryGui.HideRequirement(slot.transform);
        }
        button.interactable = false;
        buttonText.text = mode == Mode.Research ? "Research" : "Recycle";
        SetTooltip("");
    }

    /// <summary>The name panel as the stock panel does it: icon and name, the item's tooltip in
    /// the description, kind and level in the corner.</summary>
    private static void ShowItem(InventoryGui gui, ItemDrop.ItemData item, string name, string craftType, int count)
    {
        // The corner shows the level for items with levels, otherwise "x count" when more than
        // one: five wood read "Recycle Wood x5".
        gui.m_recipeIcon.enabled = true;
        gui.m_recipeIcon.sprite = item.GetIcon();
        gui.m_recipeName.enabled = true;
        gui.m_recipeName.text = item.m_stack > 1
            ? string.Format(CultureInfo.InvariantCulture, "{0} x{1}", name, item.m_stack) : name;
        gui.m_recipeDecription.enabled = true;
        gui.m_itemCraftType.gameObject.SetActive(true);
        gui.m_itemCraftType.text = item.m_shared.m_maxQuality > 1
            ? string.Format(CultureInfo.InvariantCulture, "{0} (level {1})", craftType, item.m_quality)
            : count > 1
                ? string.Format(CultureInfo.InvariantCulture, "{0} x{1}", craftType, count)
                : craftType;
    }

    private static string Tooltip(ItemDrop.ItemData item)
    {
        // The game's own item tooltip at the item's quality and the world level, localised, as the
        // stock pane shows it.
        return Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, Game.m_worldLevel, -1, false));
    }

    /// <summary>A requirement slot, filled with an item's icon and name, the amount text and
    /// the name as its tooltip.</summary>
    private static void ShowSlot(Transform slot, ItemDrop.ItemData shown, string amountText, Color? amountColor = null)
    {
        // The slot must have res_icon, res_name and res_amount children; a missing child throws,
        // and ShowDetails logs it once.
        Image icon = slot.Find("res_icon").GetComponent<Image>();
        TMP_Text name = slot.Find("res_name").GetComponent<TMP_Text>();
        TMP_Text amount = slot.Find("res_amount").GetComponent<TMP_Text>();
        icon.gameObject.SetActive(true);
        name.gameObject.SetActive(true);
        amount.gameObject.SetActive(true);
        icon.sprite = shown.GetIcon();
        icon.color = Color.white;
        name.text = Localization.instance.Localize(shown.m_shared.m_name);
        amount.text = amountText;
        // Without a colour the amount is white.
        amount.color = amountColor ?? Color.white;
        UITooltip tooltip = slot.GetComponent<UITooltip>();
        if (tooltip != null)
        {
            tooltip.m_text = name.text;
        }
    }

    private static void SetTooltip(string text)
    {
        if (buttonTooltip != null)
        {
            buttonTooltip.m_text = text;
        }
    }

    private static string RecycleSummary(Player player, ItemDrop.ItemData item, RecycleInfo info,
        double durability, bool luck, bool inUse, bool known)
    {
        // Built in order: where to recycle, whether the recipe is known, the return rule,
        // upgrades, wear, stack handling and in-use warning.
        StringBuilder text = new StringBuilder();
        if (info.Elsewhere != null)
        {
            text.Append("<color=yellow>Recycle this at the " + Localization.instance.Localize(info.Elsewhere.m_name) + ".</color>\n");
        }
        if (!known)
        {
            // The colour tag stays open until the research hint, if any, is appended, and is
            // closed below.
            text.Append("<color=yellow>You don't know how to craft this yet, so it can't be recycled.");
            if (Settings.ResearchEnabled.Value)
            {
                ResearchInfo research = Research.Evaluate(player, item);
                if (research != null)
                {
                    text.Append($" Research it to learn it ({research.Done}/{research.Needed}).");
                }
            }
            text.Append("</color>\n");
        }
        if (luck)
        {
            float[] weights = Recycling.LuckWeights(player);
            // The floor keeps all-zero weights from dividing by zero; weights 1, 2, 4, 2, 1 give
            // 10%, 20%, 40%, 20%, 10%, each rounded on its own so the sum may differ from 100.
            float total = Mathf.Max(0.0001f, weights[0] + weights[1] + weights[2] + weights[3] + weights[4]);
            string Pct(int i) => Mathf.RoundToInt(100f * weights[i] / total) + "%";
            text.Append("<color=orange>Recycling (luck):</color> each material rolls " + Pct(0) + " crumbled, " + Pct(1)
                + " poor, " + Pct(2) + " normal, " + Pct(3) + " good, " + Pct(4) + " jackpot.");
            if (Settings.SkillEnabled.Value && Plugin.RecyclingSkill != Skills.SkillType.None)
            {
                text.Append($" Recycling skill: {Mathf.FloorToInt(player.GetSkillLevel(Plugin.RecyclingSkill))}.");
            }
        }
        else
        {
            // The setting is clamped to 0-100 for display, so 150 reads as 100%.
            text.Append($"<color=orange>Recycling:</color> gives back {Mathf.Clamp(Settings.FlatPercent.Value, 0, 100)}% of what it cost to make.");
        }
        if (item.m_quality > 1)
        {
            text.Append(Settings.IncludeUpgrades.Value ? " Upgrades included." : " Upgrade materials are not given back.");
        }
        if (durability < 1.0)
        {
            // A durability factor of 0.75 reads "Worn: 75% of that."
            text.Append($" Worn: {Mathf.RoundToInt((float)durability * 100f)}% of that.");
        }
        if (item.m_shared.m_maxStackSize > 1)
        {
            // With a stack of 3 and a craft of 5, a click recycles 3.
            text.Append($"\nClick recycles {Math.Min(item.m_stack, info.Batch)} (one craft makes {info.Batch}); hold Shift to recycle all {item.m_stack}.");
            if (info.Batch > 1)
            {
                text.Append(" Less than a full craft gives back its share, rounded down.");
            }
        }
        if (inUse)
        {
            text.Append("\n<color=red>Equipped: unequip it first.</color>");
        }
        return text.ToString();
    }

    private static string ResearchSummary(ResearchInfo info, string name, int available)
    {
        StringBuilder text = new StringBuilder();
        // Uses the same ResearchInfo fields as the list note and the confirmation text.
        text.Append($"<color=orange>Research:</color> {info.Done} of {info.Needed} done. Each research uses up ");
        text.Append(info.Batch > 1 ? $"{info.Batch} (one craft's worth)" : "the item");
        text.Append("; nothing comes back.");
        text.Append($" After {info.Needed} you can craft {info.LearnsName}");
        text.Append(info.CraftedAt != null ? " at the " + Localization.instance.Localize(info.CraftedAt.m_name) : "");
        // MadeIn is written as it stands, unlike CraftedAt, whose station name is localised.
        text.Append(info.MadeIn != null ? "; it becomes " + name + " in the " + info.MadeIn + "." : ".");
        if (available < info.Batch)
        {
            // With Batch 1 the only shortfall shown is the item being equipped.
            text.Append(info.Batch > 1
                ? $"\n<color=red>You have {available} unequipped; one research needs {info.Batch}.</color>"
                : "\n<color=red>Equipped: unequip it first.</color>");
        }
        return text.ToString();
    }

    private static void OnButtonClicked(InventoryGui gui)
    {
        Player player = Player.m_localPlayer;
        // Nothing happens with no mode open, no player, or a craft running.
        if (mode == Mode.None || player == null || craftTimer(gui) >= 0f)
        {
            return;
        }
        ItemDrop.ItemData item = (ItemDrop.ItemData)pairItem.GetValue(selectedRecipe.GetValue(gui));
        CraftingStation station = player.GetCurrentCraftingStation();
        if (item == null || station == null)
        {
            return;
        }
        string name = Localization.instance.Localize(item.m_shared.m_name);
        // Stackable items count as non-gear, so ConfirmMode.Gear asks only for single items.
        bool gearItem = item.m_shared.m_maxStackSize <= 1;
        ConfirmMode confirm = Settings.Confirm.Value;
        bool ask = confirm == ConfirmMode.Everything || (confirm == ConfirmMode.Gear && gearItem);
        // Captured so a confirmation that arrives later acts only if the same view is still open.
        Mode clickedIn = mode;

        if (mode == Mode.Recycle)
        {
            RecycleInfo info = Info(item, station);
            // Items recycled at another station cannot be recycled from this one.
            if (info == null || info.Elsewhere != null)
            {
                return;
            }
            // The count is fixed at click time, so releasing Shift before confirming does not
            // change it.
            int count = Count(item, info.Batch);
            string described = item.m_shared.m_maxQuality > 1
                ? $"{name} (level {item.m_quality})" : count > 1 ? $"{name} x{count}" : name;
            Run(gui, ask, "Recycle?", "Recycle " + described + "?\n\n" + RecycleBack(info, item, count), described,
                clickedIn, () => Recycling.Recycle(player, player.GetCurrentCraftingStation(), item, count));
        }
        else
        {
            ResearchInfo info = Research.Evaluate(player, item);
            if (info == null)
            {
                return;
            }
            string described = item.m_shared.m_maxQuality > 1
                ? $"{name} (level {item.m_quality})" : info.Batch > 1 ? $"{name} x{info.Batch}" : name;
            Run(gui, ask, "Research?",
                "Research " + described + "? It will be used up, and nothing comes back.\n\n"
                    + $"Research {info.Done + 1} of {info.Needed}.",
                described, clickedIn, () => Research.DoResearch(player, player.GetCurrentCraftingStation(), item));
        }
    }

    /// <summary>
    /// Lists what one recycle gives back, leaving out materials whose amount is zero.
    /// </summary>
    private static string RecycleBack(RecycleInfo info, ItemDrop.ItemData item, int count)
    {
        bool luck = Settings.Mode.Value == ReturnMode.Luck;
        double durability = Recycling.DurabilityFactor(item);
        var lines = new List<string>();
        foreach (Yield y in info.Yields)
        {
            // In luck mode the shown figure is the maximum, hence "up to"; otherwise the flat
            // amount after wear.
            int amount = luck ? y.Max(count) : Recycling.FlatAmount(y, count, durability);
            if (amount > 0)
            {
                lines.Add($"{amount} {Localization.instance.Localize(y.Resource.m_itemData.m_shared.m_name)}");
            }
        }
        return lines.Count > 0 ? (luck ? "You get back up to: " : "You get back: ") + string.Join(", ", lines)
                               : "You get nothing back.";
    }

    /// <summary>Asks first when the configuration says so, through a yes/no popup; where no popup
    /// is available, a second click on the same item within four seconds confirms instead.</summary>
    private static void Run(InventoryGui gui, bool ask, string header, string text, string what, Mode clickedIn,
        Func<bool> action)
    {
        // Checked again at run time because a popup can be answered later: the view may have
        // changed, the panel closed, or a craft started.
        void Do()
        {
            if (mode != clickedIn || Player.m_localPlayer == null || !InventoryGui.IsVisible() || craftTimer(gui) >= 0f)
            {
                return;
            }
            try
            {
                // Only a true result invalidates the cache and repaints; a false one leaves the
                // panel as it is.
                if (action())
                {
                    cachedVersion = -1;
                    updateCraftingPanel.Invoke(gui, new object[] { false });
                }
            }
            catch (Exception ex)
            {
                LogOnce("action", ex);
            }
        }
        if (!ask)
        {
            Do();
            return;
        }
        if (!UnifiedPopup.IsAvailable())
        {
            ItemDrop.ItemData item = (ItemDrop.ItemData)pairItem.GetValue(selectedRecipe.GetValue(gui));
            // The pending item is compared by reference, so a second click on another stack of the
            // same kind starts over instead of confirming.
            if (pendingItem == item && Time.time - pendingSince < 4f)
            {
                pendingItem = null;
                Do();
            }
            else
            {
                // The first click only arms the confirmation and shows a message in the centre of
                // the screen.
                pendingItem = item;
                pendingSince = Time.time;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Click again to confirm: " + what);
            }
            return;
        }
        // Both answers close the popup first; yes then runs the action.
        UnifiedPopup.Push(new YesNoPopup(header, text, () => { UnifiedPopup.Pop(); Do(); }, () => UnifiedPopup.Pop(), false, true));
    }

    /// <summary>
    /// How many to recycle at once: one craft's worth (or what is left of the stack); with Shift
    /// held, or the left stick pressed, the whole stack.
    /// </summary>
    private static int Count(ItemDrop.ItemData item, int batch)
    {
        // Any of the two Shift keys or the left stick button selects the whole stack.
        bool all = BepInEx.UnityInput.Current.GetKey(KeyCode.LeftShift)
            || BepInEx.UnityInput.Current.GetKey(KeyCode.RightShift)
            || ZInput.GetButton("JoyLStick");
        // With a stack of 7 and a craft of 5, a click takes 5; with Shift held, 7.
        return all ? item.m_stack : Math.Min(item.m_stack, batch);
    }

    private static bool LevelOk(CraftingStation station, RecycleInfo info)
    {
        // With the level rule turned off any station level passes.
        return !Settings.RequireStationLevel.Value || station.GetLevel(true) >= info.RequiredLevel;
    }

    /// <summary>
    /// The catalogue, evaluated again only when the item, station, quality or settings version
    /// changes - the panel asks on every repaint.
    /// </summary>
    private static RecycleInfo Info(ItemDrop.ItemData item, CraftingStation station)
    {
        // Items and stations are compared by reference; quality is part of the key because the
        // same item object can be upgraded in place.
        if (item != cachedItem || station != cachedStation || item.m_quality != cachedQuality || cachedVersion != Settings.Version)
        {
            cachedItem = item;
            cachedStation = station;
            cachedQuality = item.m_quality;
            cachedVersion = Settings.Version;
            cachedInfo = Recycling.EvaluateAnywhere(item, station);
        }
        return cachedInfo;
    }

    private static void LogOnce(string where, Exception e)
    {
        // Add returns false for a key already seen, so only the first occurrence is written to the
        // log.
        if (loggedErrors.Add(where + e.GetType().Name + e.Message))
        {
            Plugin.Log.LogError($"[{where}] {e}");
        }
    }

    /// <summary>
    /// One list row: the item, the recipe handed to the game, whether it is ready, its sort rank,
    /// localised name and optional note.
    /// </summary>
    private struct Entry
    {
        public ItemDrop.ItemData Item;
        public Recipe Recipe;
        public bool Can;
        public int Rank;
        public string Name;
        public string Note;
    }
}

// The host program: plays BepInEx's part (loads the plug-in) and the game's (a small world, a
// player, the crafting panel and a popup), then takes typed commands and prints what the game shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using CysaLia.Recycler;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RecyclerHost
{
    /// <summary>
    /// Builds the world once in its constructor, then drives it one command at a time through Run.
    /// Every command ends with a zero-length frame, so the panel redraws before the new messages
    /// and any new popup are read back into the returned text.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>
        /// Keyed by the station's English name in lower case, which is what the "at" command looks
        /// up, so "at Forge" and "at forge" find the same station.
        /// </summary>
        private readonly Dictionary<string, CraftingStation> stations = new Dictionary<string, CraftingStation>();
        /// <summary>
        /// The popup window made by SetPopup, kept so that "popup off" can destroy it; null until
        /// one is made.
        /// </summary>
        private GameObject popupObject;
        /// <summary>
        /// The popup last reported, so Run prints a popup only the first time it shows up on top,
        /// not after every later command.
        /// </summary>
        private PopupBase shownPopup;

        /// <summary>
        /// Order matters here: StartingKit looks items up in Db through Prefab, so BuildWorld must
        /// run first, and the panel reads the player through Player.m_localPlayer, so that is set
        /// before the panel exists.
        /// </summary>
        public GameHost()
        {
            // The chainloader: a manager object gets the plug-in component, so its Awake runs.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            BuildWorld();
            Player = new GameObject("Player").AddComponent<Player>();
            // The panel and the crafting code reach the player through this static field, not
            // through the Player property.
            Player.m_localPlayer = Player;
            StartingKit();
            Gui = new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
            // Starts with a popup window present; "popup off" removes it later.
            SetPopup(true);
        }

        public Plugin Plugin { get; }
        public Player Player { get; }
        public InventoryGui Gui { get; }
        public ObjectDB Db { get; private set; }

        /// <summary>
        /// Items are made first, because Recipe and the two converters resolve item names through
        /// Prefab, which throws for any name not yet in Db. Stations come next, then recipes, and
        /// finally every prefab is registered with the scene.
        /// </summary>
        private void BuildWorld()
        {
            Db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            ZNetScene scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            // Message tokens that Player.Message turns into text when the panel or a station sends
            // "$msg_...".
            Localization.instance.AddWord("msg_added", "Added");
            Localization.instance.AddWord("msg_crafted", "Crafted");
            Localization.instance.AddWord("msg_missingrequirement", "Missing requirements");
            Localization.instance.AddWord("msg_missingstation", "You need to be at the crafting station");

            var itemType = ItemDrop.ItemData.ItemType.Material;
            // An entry "Prefab:English" gives the prefab name before the colon and the display
            // name after it; without a colon one name serves for both, e.g. "RawMeat:Raw meat"
            // shows as "Raw meat", while "Wood" is both prefab and display name.
            foreach (string raw in new[] { "Wood", "Stone", "Flint", "Resin", "LeatherScraps:Leather scraps", "Copper", "Tin", "Bronze", "Iron", "Honey", "Raspberry", "RawMeat:Raw meat" })
            {
                string[] names = raw.Split(':');
                Item(names[0], names.Length > 1 ? names[1] : names[0], itemType, 50);
            }
            Item("MeadBaseTasty", "Mead base: Tasty", itemType, 10);
            Item("CookedMeat", "Cooked meat", ItemDrop.ItemData.ItemType.Consumable, 20);
            Item("MeadTasty", "Tasty mead", ItemDrop.ItemData.ItemType.Consumable, 10);
            Item("ArrowWood", "Wood arrow", ItemDrop.ItemData.ItemType.Ammo, 100);
            // Tools, weapons and armour stack to 1 and use durability; the fifth argument is the
            // highest quality, so the knife, shield, tunic, axe and sword can be upgraded (up to 3
            // or 4) and the hammer, torch and club cannot.
            Item("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 1, true);
            Item("Torch", "Torch", ItemDrop.ItemData.ItemType.Torch, 1, 1, true);
            Item("Club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 1, true);
            Item("KnifeFlint", "Flint knife", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 3, true);
            Item("ShieldWood", "Wood shield", ItemDrop.ItemData.ItemType.Shield, 1, 3, true);
            Item("ArmorLeatherChest", "Leather tunic", ItemDrop.ItemData.ItemType.Chest, 1, 4, true);
            Item("AxeBronze", "Bronze axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, true);
            Item("SwordIron", "Iron sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, true);

            CraftingStation workbench = Station("piece_workbench", "Workbench");
            // The forge's name token is "piece_forge" rather than its prefab name "forge", so its
            // m_name reads "$piece_forge".
            CraftingStation forge = Station("forge", "Forge", "piece_forge");
            Station("piece_stonecutter", "Stonecutter");
            CraftingStation cauldron = Station("piece_cauldron", "Cauldron");

            // A null station means the recipe can be made anywhere, since StationFits accepts a
            // recipe with no required station. Each tuple is (item, amount at quality 1, amount
            // per later level); the knife at quality 2 needs 1 Wood and 2 Flint.
            Recipe(null, "Hammer", 1, 1, ("Wood", 3, 0), ("Stone", 2, 0));
            Recipe(null, "Torch", 1, 1, ("Wood", 1, 0), ("Resin", 1, 0));
            Recipe(null, "Club", 1, 1, ("Wood", 6, 0));
            Recipe(workbench, "KnifeFlint", 1, 1, ("Wood", 2, 1), ("Flint", 4, 2));
            Recipe(workbench, "ShieldWood", 1, 1, ("Wood", 10, 5), ("Resin", 4, 2));
            // This craft yields 20 arrows, which the list shows as "Wood arrow x20".
            Recipe(workbench, "ArrowWood", 20, 1, ("Wood", 8, 0), ("Flint", 8, 0));
            Recipe(workbench, "ArmorLeatherChest", 1, 1, ("LeatherScraps", 6, 6));
            Recipe(forge, "AxeBronze", 1, 1, ("Wood", 4, 2), ("Bronze", 8, 4));
            // Needs a level 2 forge for quality 1; GetRequiredStationLevel adds one level per
            // quality past the first, so upgrading it to quality 2 needs level 3.
            Recipe(forge, "SwordIron", 1, 2, ("Wood", 2, 0), ("Iron", 20, 10), ("LeatherScraps", 3, 1));
            Recipe(cauldron, "MeadBaseTasty", 1, 1, ("Honey", 10, 0), ("Raspberry", 10, 0));

            // The fermenter and cooking station are not CraftingStations and are not put in
            // stations, so "at" cannot reach them; they exist only as scene prefabs carrying their
            // conversions.
            GameObject fermenter = new GameObject("fermenter");
            fermenter.AddComponent<Piece>().m_name = Word("piece_fermenter", "Fermenter");
            fermenter.AddComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion
                { m_from = Prefab("MeadBaseTasty"), m_to = Prefab("MeadTasty"), m_producedItems = 6 });
            GameObject cooker = new GameObject("piece_cookingstation");
            cooker.AddComponent<Piece>().m_name = Word("piece_cookingstation", "Cooking station");
            cooker.AddComponent<CookingStation>().m_conversion.Add(new CookingStation.ItemConversion
                { m_from = Prefab("RawMeat"), m_to = Prefab("CookedMeat") });
            // The scene gets every item, every station and both converters, each object once.
            scene.m_prefabs.AddRange(Db.m_items);
            scene.m_prefabs.AddRange(stations.Values.Select(s => s.gameObject));
            scene.m_prefabs.Add(fermenter);
            scene.m_prefabs.Add(cooker);
        }

        /// <summary>
        /// Registers the English text under the token and returns the "$token" form that
        /// Localization.Localize later replaces; Word("piece_workbench", "Workbench") returns
        /// "$piece_workbench".
        /// </summary>
        private static string Word(string token, string english)
        {
            Localization.instance.AddWord(token, english);
            return "$" + token;
        }

        /// <summary>
        /// The name token is "item_" plus the lower-cased prefab name, so "KnifeFlint" gets
        /// "$item_knifeflint" and the description "A flint knife.". Each item gets its own blank
        /// 64×64 icon.
        /// </summary>
        private void Item(string prefab, string english, ItemDrop.ItemData.ItemType type, int stack, int maxQuality = 1, bool durability = false)
        {
            var go = new GameObject(prefab);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = Word("item_" + prefab.ToLowerInvariant(), english),
                m_description = "A " + english.ToLowerInvariant() + ".",
                m_itemType = type,
                m_maxStackSize = stack,
                m_maxQuality = maxQuality,
                m_useDurability = durability,
                m_icons = new[] { Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) },
            };
            // The item data points back at its own prefab, which DropItem copies from and which
            // "equip" matches by name.
            drop.m_itemData.m_dropPrefab = go;
            // Set after m_shared so that durability starts full for the item's quality: 100 at
            // quality 1 with SharedData's defaults.
            drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
            // Only from this point can Prefab find the item.
            Db.m_items.Add(go);
        }

        /// <summary>
        /// The name token defaults to the prefab name. A second station with the same English name
        /// would replace the first in stations. The Piece carries the same m_name as the station.
        /// </summary>
        private CraftingStation Station(string prefab, string english, string token = null)
        {
            var go = new GameObject(prefab);
            CraftingStation station = go.AddComponent<CraftingStation>();
            station.m_name = Word(token ?? prefab, english);
            go.AddComponent<Piece>().m_name = station.m_name;
            stations[english.ToLowerInvariant()] = station;
            return station;
        }

        /// <summary>
        /// Each tuple becomes a Piece.Requirement. Prefab throws ArgumentException for an unknown
        /// item, so a misspelt ingredient stops construction of the host.
        /// </summary>
        private void Recipe(CraftingStation station, string item, int amount, int level, params (string Item, int Amount, int PerLevel)[] needs)
        {
            Recipe recipe = new Recipe
            {
                name = "Recipe_" + item,
                m_item = Prefab(item),
                m_amount = amount,
                m_craftingStation = station,
                m_minStationLevel = level,
                m_resources = needs.Select(n => new Piece.Requirement { m_resItem = Prefab(n.Item), m_amount = n.Amount, m_amountPerLevel = n.PerLevel }).ToArray(),
            };
            Db.m_recipes.Add(recipe);
        }

        /// <summary>
        /// Looks items up by prefab (object) name, not by display name; a missing name, or an
        /// object without an ItemDrop, throws an ArgumentException that Run reports as "? No item
        /// called ...".
        /// </summary>
        private ItemDrop Prefab(string name) =>
            Db.GetItemPrefab(name)?.GetComponent<ItemDrop>() ?? throw new ArgumentException("No item called " + name + ".");

        /// <summary>
        /// Known recipes are stored as shared name tokens such as "$item_hammer", which is what
        /// IsRecipeKnown compares. SwordIron is given but its recipe is not known, so it never
        /// shows in either tab.
        /// </summary>
        private void StartingKit()
        {
            foreach (string known in new[] { "Hammer", "Torch", "Club", "KnifeFlint", "ShieldWood", "ArrowWood", "AxeBronze" })
                Player.m_knownRecipes.Add(Prefab(known).m_itemData.m_shared.m_name);
            // Each entry is split on spaces and read like a give command: "AxeBronze 1 2 60" gives
            // one axe at quality 2 with 60% durability, that is 0.6 × 150 = 90.
            foreach (string give in new[] { "Wood 20", "Resin 10", "Hammer", "Torch", "Club", "KnifeFlint", "ArrowWood 50", "AxeBronze 1 2 60", "SwordIron", "MeadTasty 12" })
                Give(give.Split(' '));
        }

        /// <summary>Runs one command line and returns what the game shows afterwards.</summary>
        public string Run(string line)
        {
            var output = new StringBuilder();
            // Runs of spaces collapse into one separator. A blank line or a "#" line returns at
            // once, with no frame and no messages read.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return "";
            try
            {
                // Only the verb is lower-cased; arguments keep their case, so prefab names in give
                // and equip must match exactly. The whole trimmed line is passed as well, so that
                // set can keep the spaces inside its key.
                output.Append(Command(words[0].ToLowerInvariant(), words.Skip(1).ToArray(), line.Trim()));
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                output.AppendLine("? " + e.Message);
            }
            // A zero-length frame redraws the panel after the command without advancing the craft
            // timer.
            Frame(0f);
            // Messages gathered during the command and the frame are printed once, then cleared.
            foreach (string message in Player.m_messages) output.AppendLine(message);
            Player.m_messages.Clear();
            PopupBase popup = UnifiedPopup.Current;
            // A popup is printed only when it differs from the one last seen, so one still open
            // after later commands is not repeated; newlines in its text become " / ".
            if (popup != null && popup != shownPopup) output.AppendLine($"popup: {popup.m_header} | {popup.m_text.Replace("\n", " / ")} [yes/no]");
            shownPopup = popup;
            return output.ToString();
        }

        /// <summary>
        /// The panel's craft timer adds deltaTime on each update, so a craft finishes once the
        /// deltas passed here add up to m_craftDuration.
        /// </summary>
        private void Frame(float seconds)
        {
            Time.time += seconds;
            Time.deltaTime = seconds;
            Gui.Update();
        }

        private string Command(string verb, string[] args, string line)
        {
            // The popup is modal: the panel under it takes no clicks until it is answered.
            if (UnifiedPopup.Current != null && new[] { "tab", "pick", "press", "craft" }.Contains(verb))
                throw new ArgumentException("A popup is open: answer yes or no first.");
            switch (verb)
            {
                case "at":
                    // "at none" leaves the station but keeps the panel open.
                    if (args[0] == "none")
                    {
                        Player.SetCraftingStation(null);
                        return "You walk away from the station.\n";
                    }
                    if (!stations.TryGetValue(args[0].ToLowerInvariant(), out CraftingStation station)) throw new ArgumentException("No station called " + args[0] + ".");
                    // The optional level stays on the station for later visits.
                    if (args.Length > 1) station.m_level = int.Parse(args[1], CultureInfo.InvariantCulture);
                    Player.SetCraftingStation(station);
                    // Show only opens a closed panel; an open panel is refreshed by the frame that
                    // follows the command.
                    if (!InventoryGui.IsVisible()) Gui.Show();
                    return $"At the {Localization.instance.Localize(station.m_name)} (level {station.GetLevel()}).\n";
                case "tab":
                    // Tabs are matched by their visible label with markup removed, ignoring case;
                    // a false result from Click is reported as the tab already being open.
                    Button tab = Tabs().FirstOrDefault(b => Label(b.gameObject).Equals(args[0], StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException("No " + args[0] + " tab here.");
                    return tab.Click() ? "" : "That tab is already open.\n";
                case "pick":
                    Transform[] rows = Rows();
                    // Rows are numbered from 1, as show prints them; 0 or a number past the end
                    // throws.
                    int row = int.Parse(args[0], CultureInfo.InvariantCulture);
                    if (row < 1 || row > rows.Length) throw new ArgumentException($"No row {row}; the list has {rows.Length}.");
                    // The row's click listener selects its recipe in the panel.
                    rows[row - 1].GetComponent<Button>().Click();
                    return "";
                case "press":
                    Button button = PluginButton() ?? throw new ArgumentException("No such button here.");
                    return button.Click() ? "" : "The button is greyed out.\n";
                case "craft":
                    // A press only starts the craft timer; the craft lands after m_craftDuration
                    // of waiting, e.g. "craft" followed by "wait 2".
                    return Gui.m_craftButton.Click() ? "" : "The craft button is greyed out.\n";
                case "yes":
                case "no":
                    if (!(UnifiedPopup.Current is YesNoPopup popup)) throw new ArgumentException("No popup is open.");
                    (verb == "yes" ? popup.m_yes : popup.m_no)();
                    return "";
                case "shift":
                    // "shift on" holds LeftShift; any other word releases it.
                    UnityInput.Current.SetKey(KeyCode.LeftShift, args[0] == "on");
                    return "";
                case "wait":
                    // Waits in steps of at most half a second, so the panel updates at least every
                    // 0.5 s: "wait 1.2" runs frames of 0.5, 0.5 and 0.2 seconds. Zero or a
                    // negative time runs no frame.
                    for (float left = float.Parse(args[0], CultureInfo.InvariantCulture); left > 0f; left -= 0.5f) Frame(Math.Min(0.5f, left));
                    return "";
                case "give":
                    Give(args);
                    return "";
                case "equip":
                    // Matches on the prefab name, such as "Club", and takes the first copy not yet
                    // equipped, so repeated commands equip copies one by one. Equipping only sets
                    // the flag.
                    ItemDrop.ItemData item = Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == args[0] && !i.m_equipped)
                        ?? throw new ArgumentException("No unequipped " + args[0] + ".");
                    item.m_equipped = true;
                    return "";
                case "skill":
                    // Gives every registered skill the same level; SetSkillLevel clamps it to
                    // 0–100.
                    foreach (Skills.SkillDef def in Skills.Registered) Player.SetSkillLevel(def.m_skill, float.Parse(args[0], CultureInfo.InvariantCulture));
                    return "";
                case "set":
                    // Passes everything after the first space of the trimmed line.
                    return Set(line.Substring(line.IndexOf(' ') + 1));
                case "popup":
                    // "popup on" makes a window if there is none; any other word destroys it.
                    SetPopup(args[0] == "on");
                    return "";
                case "close":
                    Gui.Hide();
                    return "";
                case "show":
                    return Show();
                case "inv":
                    return Inventory();
                default:
                    throw new ArgumentException("Commands: at, tab, pick, press, craft, yes, no, shift, wait, give, equip, skill, set, popup, close, show, inv.");
            }
        }

        /// <summary>"give prefab [count] [quality] [durability%]"; what does not fit lies on the ground.</summary>
        private void Give(string[] args)
        {
            ItemDrop prefab = Prefab(args[0]);
            int count = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 1;
            // A stackable item is given as one item holding the whole count, which AddItem splits
            // into full stacks ("give Wood 120" gives stacks of 50, 50 and 20); other items are
            // given as separate copies ("give Club 3" gives three clubs).
            bool stacks = prefab.m_itemData.m_shared.m_maxStackSize > 1;
            for (int i = 0; i < (stacks ? 1 : count); i++)
            {
                ItemDrop.ItemData item = prefab.m_itemData.Clone();
                item.m_stack = stacks ? count : 1;
                item.m_quality = args.Length > 2 ? int.Parse(args[2], CultureInfo.InvariantCulture) : 1;
                // The fourth argument is a percentage of the maximum at the given quality: quality
                // 2 with 60 gives 150 × 0.6 = 90.
                item.m_durability = item.GetMaxDurability() * (args.Length > 3 ? float.Parse(args[3], CultureInfo.InvariantCulture) / 100f : 1f);
                // AddItem leaves what did not fit in m_stack, so only that remainder is dropped.
                if (!Player.GetInventory().AddItem(item)) ItemDrop.DropItem(item, item.m_stack, Player.transform.position, Quaternion.identity);
            }
        }

        /// <summary>"set section/key value": the key is the longest one bound in that section.</summary>
        private string Set(string text)
        {
            int slash = text.IndexOf('/');
            if (slash < 0) throw new ArgumentException("Use: set <section>/<key> <value>");
            string section = text.Substring(0, slash).Trim();
            string[] rest = text.Substring(slash + 1).Split(' ');
            // Tries the longest key first and always leaves at least one word for the value: "set
            // General/A B 5" tries key "A B" with value "5", then key "A" with value "B 5".
            for (int i = rest.Length - 1; i > 0; i--)
            {
                ConfigEntryBase entry = Plugin.Config[section, string.Join(" ", rest.Take(i))];
                // A key with no bound entry comes back as null, so the next shorter key is tried.
                if (entry == null) continue;
                string value = string.Join(" ", rest.Skip(i));
                if (!entry.SetSerializedValue(value)) throw new ArgumentException($"'{value}' is not a {entry.SettingType.Name}.");
                // Prints the value as stored after the set, so a value clamped to its acceptable
                // range shows clamped.
                return $"{section} / {entry.Definition.Key} = {entry.BoxedValue}\n";
            }
            throw new ArgumentException("No such setting.");
        }

        private void SetPopup(bool available)
        {
            // At most one window is made; asking for one while a window exists does nothing.
            if (available && !UnifiedPopup.IsAvailable()) popupObject = new GameObject("UnifiedPopup").AddComponent<UnifiedPopup>().gameObject;
            else if (!available) UnityEngine.Object.Destroy(popupObject);
        }

        /// <summary>
        /// Every active child with a Button under the craft tab's parent counts as a tab, so any
        /// button added beside the game's two tabs is listed as well.
        /// </summary>
        private IEnumerable<Button> Tabs() =>
            Enumerable.Range(0, Gui.m_tabCraft.transform.parent.childCount)
                .Select(i => Gui.m_tabCraft.transform.parent.GetChild(i).GetComponent<Button>())
                .Where(b => b != null && b.gameObject.activeSelf);

        /// <summary>
        /// Only active rows count, in child order, which is the order that pick and show number
        /// them.
        /// </summary>
        public Transform[] Rows() =>
            Enumerable.Range(0, Gui.m_recipeListRoot.childCount).Select(i => Gui.m_recipeListRoot.GetChild(i))
                .Where(t => t.gameObject.activeSelf).ToArray();

        /// <summary>Any button the plug-in put beside the game's craft and style buttons.</summary>
        public Button PluginButton()
        {
            // The first active button under the craft button's parent that is neither the craft
            // nor the style button; null when there is none.
            Transform parent = Gui.m_craftButton.transform.parent;
            return Enumerable.Range(0, parent.childCount).Select(i => parent.GetChild(i).GetComponent<Button>())
                .FirstOrDefault(b => b != null && b != Gui.m_craftButton && b != Gui.m_variantButton && b.gameObject.activeSelf);
        }

        /// <summary>
        /// Reads the first text in the children, inactive ones included, with markup removed; an
        /// object with no text gives "".
        /// </summary>
        private static string Label(GameObject go) => Plain(go.GetComponentInChildren<TMP_Text>(true)?.text);

        /// <summary>
        /// Removes anything in angle brackets, so "&lt;b&gt;Craft&lt;/b&gt;" becomes "Craft"; null
        /// gives "".
        /// </summary>
        private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]+>", "");

        /// <summary>
        /// Any colour with alpha or green below 1 counts as dimmed, which covers the panel's
        /// half-transparent icons, grey names and red amounts, while white passes.
        /// </summary>
        private static bool Dim(Color c) => c.a < 1f || c.g < 1f;

        /// <summary>The panel as it stands.</summary>
        public string Show()
        {
            if (!InventoryGui.IsVisible()) return "The panel is closed.\n";
            var text = new StringBuilder();
            // The open tab is the one that is not interactable, so it is the one printed in
            // brackets; each tab's position follows its label.
            text.AppendLine("tabs: " + string.Join(" | ", Tabs().Select(b =>
                (b.interactable ? Label(b.gameObject) : "[" + Label(b.gameObject) + "]") + " " + ((RectTransform)b.transform).anchoredPosition)));
            Transform[] rows = Rows();
            for (int i = 0; i < rows.Length; i++)
            {
                // ">" marks the selected row.
                bool selected = rows[i].Find("selected").gameObject.activeSelf;
                bool dim = Dim(rows[i].Find("icon").GetComponent<Image>().color) || Dim(rows[i].Find("name").GetComponent<TMP_Text>().color);
                Transform quality = rows[i].Find("QualityLevel");
                text.AppendLine($"{(selected ? ">" : " ")}{i + 1,2}. {Label(rows[i].Find("name").gameObject)}"
                    + (quality.gameObject.activeSelf ? " [q" + quality.GetComponent<TMP_Text>().text + "]" : "") + (dim ? "  (dimmed)" : ""));
            }
            if (rows.Length == 0) text.AppendLine("  (no rows)");
            if (Gui.m_recipeName.enabled) text.AppendLine("== " + Plain(Gui.m_recipeName.text) + " ==");
            if (Gui.m_itemCraftType.gameObject.activeSelf) text.AppendLine(Plain(Gui.m_itemCraftType.text));
            if (Gui.m_recipeDecription.enabled && Gui.m_recipeDecription.text.Length > 0) text.AppendLine(Plain(Gui.m_recipeDecription.text));
            var slots = Gui.m_recipeRequirementList.Where(s => s.transform.Find("res_name").gameObject.activeSelf).Select(s =>
            {
                TMP_Text amount = s.transform.Find("res_amount").GetComponent<TMP_Text>();
                return $"{s.transform.Find("res_name").GetComponent<TMP_Text>().text} {amount.text}" + (Dim(amount.color) ? " (red)" : "");
            }).ToList();
            if (slots.Count > 0) text.AppendLine("slots: " + string.Join(" | ", slots));
            // Red has green 0 and the base colour has green 0.85, so a threshold of 0.5 tells them
            // apart.
            if (Gui.m_minStationLevelIcon.gameObject.activeSelf)
                text.AppendLine("station level: " + Gui.m_minStationLevelText.text + (Gui.m_minStationLevelText.color.g < 0.5f ? " (red)" : ""));
            // "(crafting...)" shows while the craft timer runs.
            if (Gui.m_craftButton.gameObject.activeSelf) text.AppendLine("craft button: " + (Gui.m_craftButton.interactable ? "on" : "off") + (Gui.IsCrafting ? " (crafting...)" : ""));
            Button button = PluginButton();
            if (button != null)
            {
                string tip = button.GetComponent<UITooltip>()?.m_text;
                text.AppendLine($"button: {Label(button.gameObject)} ({(button.interactable ? "on" : "off")})" + (string.IsNullOrEmpty(tip) ? "" : " tooltip: " + tip));
            }
            return text.ToString();
        }

        public string Inventory()
        {
            var text = new StringBuilder("inventory: ");
            text.AppendLine(string.Join(", ", Player.GetInventory().GetAllItems().Select(Describe)));
            // Skill levels are printed rounded, with no decimals.
            foreach (Skills.SkillDef def in Skills.Registered) text.AppendLine($"skill {def.m_name}: {Player.GetSkillLevel(def.m_skill):0}");
            foreach (KeyValuePair<string, string> data in Player.m_customData) text.AppendLine($"data {data.Key} = {data.Value}");
            // Drops whose objects were destroyed compare equal to null under Unity's equality and
            // are left out.
            ItemDrop[] ground = ItemDrop.s_instances.Where(d => d != null).ToArray();
            if (ground.Length > 0) text.AppendLine("on the ground: " + string.Join(", ", ground.Select(d => Describe(d.m_itemData))));
            return text.ToString();
        }

        /// <summary>
        /// An axe at quality 2 with 90 of 150 durability reads "Bronze axe q2 60%": the count shows
        /// only above 1, quality only for items that can be upgraded, and durability only when
        /// below its maximum.
        /// </summary>
        private static string Describe(ItemDrop.ItemData item) =>
            Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "")
            + (item.m_shared.m_maxQuality > 1 ? " q" + item.m_quality : "")
            + (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability() ? $" {100f * item.GetDurabilityPercentage():0}%" : "")
            + (item.m_equipped ? " (equipped)" : "");
    }
}

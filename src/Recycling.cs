using System;
using System.Collections.Generic;

using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaLia.Recycler
{
    /// <summary>What a recycler would give back for one item - the same logic feeds both the confirm window and the actual return.</summary>
    internal sealed class RecycleInfo
    {
        /// <summary>
        /// The item being evaluated; the confirm window and the return both read the same instance.
        /// </summary>
        public ItemDrop.ItemData Item;
        public Recipe Recipe;

        /// <summary>Items one crafting cycle produces (stacks).</summary>
        public int Batch;

        public readonly List<Yield> Yields = new List<Yield>();

        /// <summary>
        /// Station level the chosen recipe needs at this item's quality, or 0 when the recipe needs
        /// no station.
        /// </summary>
        public int RequiredLevel;

        /// <summary>
        /// Set only by EvaluateAnywhere, when the figures come from another station the item is
        /// made at.
        /// </summary>
        public CraftingStation Elsewhere;
    }

    /// <summary>
    /// One resource the item can give back; PerUnit may be fractional when a recipe makes several
    /// per craft.
    /// </summary>
    internal sealed class Yield
    {
        /// <summary>
        /// The object stacks are cloned from when handing the resource back.
        /// </summary>
        public ItemDrop Resource;
        /// <summary>
        /// Name of the resource's object, used to merge duplicate requirements and to match block
        /// lists.
        /// </summary>
        public string Prefab;

        /// <summary>Recoverable units per crafted item.</summary>
        public double PerUnit;

        /// <summary>The most the recipe's own requirements paid, so odd upgrade data can't return more than was ever spent.</summary>
        public int Max(int count) => (int)Math.Floor((PerUnit * count) + 1e-6);
    }

    internal static class Recycling
    {
        /// <summary>
        /// Hidden hand items still count as in use, so they are read straight from these fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> hiddenLeft
            = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> hiddenRight
            = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

        // Recipes indexed by the shared name of the item they make, rebuilt whenever
        // the ObjectDB or its recipe count changes.
        private static readonly Dictionary<string, List<Recipe>> recipesByItem = new();
        /// <summary>
        /// -1 means never built, so the first lookup always fills the index.
        /// </summary>
        private static int recipesCount = -1;
        private static ObjectDB recipesFrom;

        /// <summary>
        /// True for equipped items and for items put away in either hidden hand slot, compared by
        /// reference.
        /// </summary>
        public static bool IsInUse(Player player, ItemDrop.ItemData item)
        {
            // A second copy of something you're wearing/holding is still fine to turn
            // in - only the very item you're using right now is off-limits.
            return item.m_equipped || ReferenceEquals(item, hiddenLeft(player))
                || ReferenceEquals(item, hiddenRight(player));
        }

        /// <summary>With the known-recipes setting on, only items whose recipe the player knows may be recycled.</summary>
        public static bool RecipeAllowed(Player player, ItemDrop.ItemData item)
        {
            // With the setting off, every item passes whether or not the recipe is known.
            return !Settings.OnlyKnownRecipes.Value || player.IsRecipeKnown(item.m_shared.m_name);
        }

        /// <summary>What this station would give back for the item, or null when it won't be accepted.</summary>
        public static RecycleInfo Evaluate(ItemDrop.ItemData item, CraftingStation station)
        {
            // Excluded item types never reach the recipe lookup.
            if (item == null || station == null || Settings.IsExcludedType(item.m_shared.m_itemType)) return null;

            // Null when no enabled recipe makes an item with this shared name.
            List<Recipe> crafts = RecipesFor(item);
            if (crafts == null) return null;

            // Quality 0 is treated as 1 so per-level lookups start at the first level.
            int quality = Math.Max(1, item.m_quality);

            Recipe basic = null, free = null;
            foreach (Recipe r in crafts)
            {
                // A recipe that takes any one of its ingredients has no fixed cost, so the whole
                // item is refused.
                if (r.m_requireOnlyOneIngredient) return null;

                CraftingStation made = r.GetRequiredStation(quality);
                // The first recipe with no station is kept as a fallback.
                if (made == null) { free = free ?? r; continue; }
                // Among recipes at this station, the one making the fewest per craft wins; on a
                // tie the first one found stays.
                if (made.m_name == station.m_name && (basic == null || r.m_amount < basic.m_amount))
                    basic = r;
            }

            // A station-free recipe counts only when the setting allows recycling such items
            // anywhere.
            Recipe chosen = basic ?? (Settings.StationFreeItems.Value ? free : null);
            if (chosen == null || Settings.IsBlockedItem(chosen.m_item.name)) return null;

            // Batch: with a stackable item whose recipe makes 5 per craft, Batch is 5; gear is
            // always 1.
            var info = new RecycleInfo
            {
                Item = item,
                Recipe = chosen,
                Batch = item.m_shared.m_maxStackSize > 1 ? Math.Max(1, chosen.m_amount) : 1,
                // The requirement is read at this item's quality, not just the recipe's base.
                RequiredLevel = chosen.GetRequiredStation(quality) != null
                    ? chosen.GetRequiredStationLevel(quality) : 0,
            };

            // Must run after Recipe is set, since AddYields reads info.Recipe.
            AddYields(info, crafts, quality);
            // Runs after the recipe yields so kit materials merge into matching entries.
            AddPackedStonecutter(info, item);

            // An item with nothing recoverable is refused outright.
            return info.Yields.Count > 0 ? info : null;
        }

        // An item marked as holding a packed stonecutter also returns the stonecutter kit's materials.
        private const string BenchCutterData = "cysalia.bench.stonecutter";
        /// <summary>
        /// Object name of the kit whose recipe supplies the extra materials.
        /// </summary>
        private const string BenchCutterItem = "ShackBenchStonecutter";

        private static void AddPackedStonecutter(RecycleInfo info, ItemDrop.ItemData item)
        {
            // Only the exact value "1" marks a packed cutter.
            if (item.m_customData == null
                || !item.m_customData.TryGetValue(BenchCutterData, out string packed) || packed != "1"
                || ObjectDB.instance == null) return;

            // When no kit recipe exists, the loop below walks an empty array and nothing is added.
            Recipe kit = ObjectDB.instance.m_recipes.Find(
                r => r && r.m_item && r.m_item.name == BenchCutterItem);
            foreach (Piece.Requirement req in kit ? kit.m_resources ?? Array.Empty<Piece.Requirement>() : Array.Empty<Piece.Requirement>())
            {
                if (req?.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
                if (Settings.IsBlockedMaterial(req.m_resItem.name)) continue;

                Yield existing = info.Yields.Find(y => y.Prefab == req.m_resItem.name);
                // Kit amounts are per item, so they add straight onto PerUnit.
                if (existing != null) existing.PerUnit += req.m_amount;
                else info.Yields.Add(new Yield
                {
                    Resource = req.m_resItem,
                    Prefab = req.m_resItem.name,
                    PerUnit = req.m_amount,
                });
            }
        }

        /// <summary>Like Evaluate, but falls back to another allowed station the item is made at, marked as Elsewhere.</summary>
        public static RecycleInfo EvaluateAnywhere(ItemDrop.ItemData item, CraftingStation station)
        {
            // A result at the current station always wins over any other.
            RecycleInfo info = Evaluate(item, station);
            if (info != null || item == null || station == null) return info;

            List<Recipe> crafts = RecipesFor(item);
            if (crafts == null) return null;

            foreach (Recipe r in crafts)
            {
                // Same quality floor as Evaluate so both read the same station.
                CraftingStation made = r.GetRequiredStation(Math.Max(1, item.m_quality));
                // Skips the current station, already tried, and stations the settings forbid.
                if (made == null || made.m_name == station.m_name || !Settings.IsStationAllowed(made)) continue;

                info = Evaluate(item, made);
                if (info != null)
                {
                    // The first allowed station found is used; recipe order decides which.
                    info.Elsewhere = made;
                    return info;
                }
            }

            return null;
        }

        /// <summary>
        /// Resources the item could still have yielded: only those every one of its
        /// recipes uses, each at the smallest amount any of them takes.
        /// </summary>
        private static void AddYields(RecycleInfo info, List<Recipe> recipes, int quality)
        {
            // Null until the first recipe is read, then narrowed by each later one.
            Dictionary<string, Yield> common = null;

            foreach (Recipe r in recipes)
            {
                var cut = new Dictionary<string, Yield>();

                foreach (Piece.Requirement req in r.m_resources ?? Array.Empty<Piece.Requirement>())
                {
                    // Non-recoverable and upgrade-only requirements never come back.
                    if (req == null || req.m_resItem == null || !req.m_recover || req.m_upgraderResource) continue;

                    // GetAmount returns only what one level costs, so the levels are summed.
                    int cost = 0, top = Settings.IncludeUpgrades.Value ? quality : 1;
                    // Example: costs 10 at level 1 and 5 per later level give 20 at quality 3.
                    for (int lvl = 1; lvl <= top; lvl++) cost += req.GetAmount(lvl);
                    // A resource costing nothing at these levels is left out.
                    if (cost <= 0) continue;

                    string prefab = req.m_resItem.name;
                    // Example: a cost of 20 for a batch of 4 gives PerUnit 5.
                    double perUnit = (double)cost / Math.Max(1, r.m_amount);

                    // A resource listed twice in one recipe adds up.
                    if (cut.TryGetValue(prefab, out Yield yield)) yield.PerUnit += perUnit;
                    else cut[prefab] = new Yield { Resource = req.m_resItem, Prefab = prefab, PerUnit = perUnit };
                }

                if (common == null) common = cut;
                else
                {
                    // Keys are copied first because entries are removed while iterating.
                    foreach (string prefab in new List<string>(common.Keys))
                    {
                        // A resource missing from any recipe drops out; shared ones keep the
                        // smaller PerUnit.
                        if (cut.TryGetValue(prefab, out Yield yield)) common[prefab].PerUnit = Math.Min(common[prefab].PerUnit, yield.PerUnit);
                        else common.Remove(prefab);
                    }
                }
            }

            // Only resources the chosen recipe itself uses are handed back, each once.
            foreach (Piece.Requirement req in info.Recipe.m_resources ?? Array.Empty<Piece.Requirement>())
            {
                // Skips requirements not common to every recipe.
                if (req?.m_resItem == null || common == null || !common.TryGetValue(req.m_resItem.name, out Yield given)) continue;
                // Removal keeps a resource listed twice in the chosen recipe from being added
                // twice.
                common.Remove(req.m_resItem.name);
                if (given.PerUnit > 0d && !Settings.IsBlockedMaterial(given.Prefab)) info.Yields.Add(given);
            }
        }

        /// <summary>
        /// Goes by the shared name, so different items sharing a name share recipes.
        /// </summary>
        internal static List<Recipe> RecipesFor(ItemDrop.ItemData item) => RecipesFor(item.m_shared.m_name);

        /// <summary>Keyed by the shared name of the item the recipes make.</summary>
        internal static List<Recipe> RecipesFor(string sharedName)
        {
            ObjectDB odb = ObjectDB.instance;
            if (odb == null) return null;

            // Rebuilt when the ObjectDB instance changes or its recipe count differs; same-count
            // edits are not seen.
            if (!ReferenceEquals(odb, recipesFrom) || odb.m_recipes.Count != recipesCount)
            {
                recipesByItem.Clear();
                foreach (Recipe r in odb.m_recipes)
                {
                    // Disabled recipes are never indexed.
                    if (r == null || !r.m_enabled || r.m_item == null) continue;

                    string shared = r.m_item.m_itemData.m_shared.m_name;
                    if (!recipesByItem.TryGetValue(shared, out List<Recipe> list))
                        recipesByItem[shared] = list = new List<Recipe>();
                    list.Add(r);
                }
                recipesFrom = odb;
                recipesCount = odb.m_recipes.Count;
            }

            // Returns the cached list itself, not a copy.
            return recipesByItem.TryGetValue(sharedName, out List<Recipe> crafts) ? crafts : null;
        }

        /// <summary>Worn work yields half to full, so a battered sword isn't a free trip to the forge.</summary>
        public static double DurabilityFactor(ItemDrop.ItemData item)
        {
            // Either switch off means full return.
            if (!Settings.DurabilityAffectsReturn.Value || !item.m_shared.m_useDurability) return 1d;

            float pct = item.GetDurabilityPercentage();
            // Example: 40% durability gives 0.5 + 0.2 = 0.7.
            return float.IsNaN(pct) || float.IsInfinity(pct) ? 1d : 0.5d + (0.5d * Mathf.Clamp01(pct));
        }

        /// <summary>Flat return: a fixed share of the recoverable amount.</summary>
        public static int FlatAmount(Yield yield, int count, double durability)
        {
            // Example: FlatPercent 50 with durability 0.7 gives 0.35.
            double pct = Mathf.Clamp(Settings.FlatPercent.Value, 0, 100) / 100d * durability;
            // The result is floored and capped at the full recoverable amount; the 1e-6 keeps
            // 2.9999999 from becoming 2.
            return Math.Min(yield.Max(count), (int)Math.Floor((yield.PerUnit * count * pct) + 1e-6));
        }

        /// <summary>Luck mode's outcome weights, shifted by the Recycling skill.</summary>
        public static float[] LuckWeights(Player player)
        {
            // Without the skill the factor is 0, leaving the base weights unchanged.
            float skill = Settings.SkillEnabled.Value && Plugin.RecyclingSkill != Skills.SkillType.None && player != null
                ? player.GetSkillFactor(Plugin.RecyclingSkill) : 0f;
            // Weight taken from Crumble is moved to Good, so the total holds except for Jackpot's
            // bonus.
            float shed = Settings.CrumbleWeight.Value * skill * Settings.SkillCrumbleReduction.Value;

            float[] weights =
            {
                Settings.CrumbleWeight.Value - shed,
                Settings.PoorWeight.Value,
                Settings.NormalWeight.Value,
                Settings.GoodWeight.Value + shed,
                Settings.JackpotWeight.Value * (1f + (skill * Settings.SkillJackpotBonus.Value)),
            };
            // Negative settings count as zero weight.
            for (int i = 0; i < weights.Length; i++) weights[i] = Mathf.Max(0f, weights[i]);
            return weights;
        }

        /// <summary>
        /// The weights line up with Outcome in declaration order.
        /// </summary>
        private static Outcome Roll(float[] weights)
        {
            float total = 0f;
            foreach (float w in weights) total += w;
            // All-zero weights always crumble.
            if (total <= 0f) return Outcome.Crumbled;

            float pick = UnityEngine.Random.Range(0f, total);
            for (int i = 0; i < weights.Length; i++)
            {
                if (pick < weights[i]) return (Outcome)i;
                pick -= weights[i];
            }
            // Reached only by float edge cases at the top of the range.
            return Outcome.Normal;
        }

        /// <summary>Luck mode: the dice land between a percentage band, so a Poor cut is never the full Normal one.</summary>
        private static int LuckAmount(Yield yield, int count, double durability, Outcome outcome)
        {
            int max = yield.Max(count);
            // Jackpot skips the band and durability and gives the full cap.
            if (outcome == Outcome.Jackpot) return max;

            (float min, float max) band;
            switch (outcome)
            {
                case Outcome.Poor:   band = Settings.Range(Settings.PoorRange); break;
                case Outcome.Normal: band = Settings.Range(Settings.NormalRange); break;
                case Outcome.Good:   band = Settings.Range(Settings.GoodRange); break;
                // Crumbled gives nothing.
                default:             return 0;
            }

            // Fractional results round up by chance - a lot of small items would
            // otherwise land below one unit and shed nothing at all.
            double units = yield.PerUnit * count * UnityEngine.Random.Range(band.min, band.max) * durability;
            // Example: 2.3 units gives 2, plus a 30% chance of 3.
            int whole = (int)Math.Floor(units);
            if (UnityEngine.Random.value < units - whole) whole++;

            // Clamped so a band above 100% never exceeds the cap.
            return Mathf.Clamp(whole, 0, max);
        }

        /// <summary>
        /// Breaks the item down at this station and hands the resources back as whole stacks.
        /// </summary>
        public static bool Recycle(Player player, CraftingStation station, ItemDrop.ItemData item, int count)
        {
            Inventory inv = player.GetInventory();
            // Guards against an item that left the inventory since the window opened.
            if (!inv.ContainsItem(item) || !Settings.IsStationAllowed(station)) return false;

            // Re-evaluated here rather than trusting what the window showed.
            RecycleInfo info = Evaluate(item, station);
            if (info == null) return false;

            if (IsInUse(player, item))
            {
                player.Message(MessageHud.MessageType.Center, "Unequip it before recycling it.");
                return false;
            }

            if (!RecipeAllowed(player, item))
            {
                player.Message(MessageHud.MessageType.Center, "You don't know how to craft this yet. Research it first.");
                return false;
            }

            // The station has to reach the level the recipe needs at this item's quality.
            if (Settings.RequireStationLevel.Value && station.GetLevel(true) < info.RequiredLevel)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return false;
            }

            // Checked last, right before anything is taken.
            if (!station.CheckUsable(player, true)) return false;

            // Count is kept between 1 and the stack size.
            count = Mathf.Clamp(count, 1, item.m_stack);
            double durability = DurabilityFactor(item);

            // Each yield rolls its own outcome in luck mode.
            bool luck = Settings.Mode.Value == ReturnMode.Luck;
            float[] weights = luck ? LuckWeights(player) : null;

            // Amounts are worked out before the item is removed; whatever doesn't fit
            // in the bag afterwards is dropped rather than lost.
            var resources = new List<KeyValuePair<ItemDrop, int>>();
            bool jackpot = false;

            foreach (Yield yield in info.Yields)
            {
                int amount;
                if (luck)
                {
                    Outcome outcome = Roll(weights);
                    jackpot |= outcome == Outcome.Jackpot;
                    amount = LuckAmount(yield, count, durability, outcome);
                }
                else
                {
                    amount = FlatAmount(yield, count, durability);
                }

                if (amount > 0) resources.Add(new KeyValuePair<ItemDrop, int>(yield.Resource, amount));
            }

            // Name and quality are read before removal.
            string name = Localization.instance.Localize(item.m_shared.m_name);
            int quality = item.m_quality;

            // A full-stack request removes the item object itself instead of a partial amount.
            bool removed = count >= item.m_stack ? inv.RemoveItem(item) : inv.RemoveItem(item, count);
            // Nothing is given back when removal fails.
            if (!removed) return false;

            foreach (KeyValuePair<ItemDrop, int> r in resources)
            {
                Give(player, r.Key, r.Value);
                player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + r.Key.m_itemData.m_shared.m_name, r.Value, r.Key.m_itemData.GetIcon());
            }

            string outro = resources.Count == 0 ? " - it crumbled to nothing" : jackpot ? " - jackpot!" : "";
            player.Message(MessageHud.MessageType.Center,
                "Recycled " + name + (count > 1 ? " x" + count : "") + outro);
            Plugin.Log.LogDebug($"Recycled {item.m_shared.m_name} x{count} (q{quality}) at {station.m_name}: "
                + string.Join(", ", resources.ConvertAll(r => r.Key.name + " x" + r.Value)));

            station.m_craftItemEffects.Create(player.transform.position, Quaternion.identity);

            // Stacks count per crafting batch broken down, so one click through a stack earns
            // as much skill as breaking the same amount down one batch at a time.
            if (luck && Settings.SkillEnabled.Value && Plugin.RecyclingSkill != Skills.SkillType.None)
            {
                // Gear earns by quality instead of count; example: 10 arrows in batches of 5 give
                // worth 2.
                float worth = item.m_shared.m_maxStackSize > 1 ? (float)count / info.Batch : quality;
                // At least 0.1 of the XP is always given.
                player.RaiseSkill(Plugin.RecyclingSkill, Settings.SkillXp.Value * Mathf.Max(0.1f, worth));
            }

            return true;
        }

        private static void Give(Player player, ItemDrop resource, int amount)
        {
            Inventory inv = player.GetInventory();
            // Guards against a zero stack size, which would loop forever.
            int max = Math.Max(1, resource.m_itemData.m_shared.m_maxStackSize);

            while (amount > 0)
            {
                ItemDrop.ItemData clone = resource.m_itemData.Clone();
                clone.m_dropPrefab = resource.gameObject;
                clone.m_stack = Math.Min(amount, max);
                clone.m_worldLevel = Game.m_worldLevel;
                // Handed-back resources always arrive at full durability.
                clone.m_durability = clone.GetMaxDurability();
                // Subtracted before adding so the loop always ends, even when the add fails.
                amount -= clone.m_stack;

                // A nearly-full bag can still take a partial stack, but the rest has to
                // come out somewhere - drop it at her feet rather than erase it.
                if (!inv.AddItem(clone) && clone.m_stack > 0)
                {
                    Transform t = player.transform;
                    ItemDrop.DropItem(clone, clone.m_stack, t.position + (t.forward * 0.7f) + Vector3.up, t.rotation);
                }
            }
        }
    }
}

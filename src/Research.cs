/*
 * Feeding copies of an item at a research station counts toward learning the recipe that makes it,
 * and the recipe is taught once enough feeds are done. Evaluate picks the recipe, reaching through
 * fermenter and cooking conversions via TryMadeFrom when the item has no recipe of its own, and
 * builds a ResearchInfo. DoResearch checks that enough unused copies are held and that the station
 * is usable, removes the copies with UseUp, then either stores the new count in the player's
 * custom data or, at the target, clears that entry and teaches the recipe. The conversion table is
 * shared state, rebuilt only when the ZNetScene instance changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using HarmonyLib;
using UnityEngine;

namespace CysaLia.Recycler
{
    /// <summary>What one research step on an item would do - the same reading drives the confirm window and the feed itself.</summary>
    internal sealed class ResearchInfo
    {
        public ItemDrop.ItemData Item;
        public Recipe Recipe;
        public string Prefab;

        /// <summary>Identical copies one research step uses up.</summary>
        public int Batch;

        /// <summary>
        /// Done is the progress read from the player's custom data when the info was built. Needed
        /// is the configured count, never below 1.
        /// </summary>
        public int Done;
        public int Needed;

        /// <summary>The station the learned recipe needs.</summary>
        public CraftingStation CraftedAt;

        /// <summary>The item the recipe actually produces - the feed item can be something else first made elsewhere.</summary>
        public string LearnsName;

        /// <summary>Where the item is made from its source, for items that come out of a fermenter or cooking station.</summary>
        public string MadeIn;
    }

    internal static class Research
    {
        /// <summary>
        /// Progress is kept under this prefix plus the learned recipe's item prefab name, as a
        /// decimal string.
        /// </summary>
        private const string KeyPrefix = "cysalia.recycler.research.";

        // Teaches a recipe to the player; reached through reflection.
        private static readonly MethodInfo addKnownRecipe
            = AccessTools.Method(typeof(Player), "AddKnownRecipe", new[] { typeof(Recipe) });

        /// <summary>
        /// The scene the madeFrom table was built from; a different instance makes TryMadeFrom
        /// rebuild the table.
        /// </summary>
        private static ZNetScene madeFromScene;

        // Fermenters and cooking stations are scanned once per scene instance, not on every evaluation.
        private static readonly Dictionary<string, List<(ItemDrop Source, int Produced, string In)>>
            madeFrom = new();

        /// <summary>
        /// Returns null when the item type is excluded, no recipe is found by either route, the
        /// recipe is already known, or the recipe's item or the item's own drop prefab is blocked.
        /// </summary>
        public static ResearchInfo Evaluate(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || Settings.IsResearchExcluded(item.m_shared.m_itemType)) return null;

            List<Recipe> recipes = Recycling.RecipesFor(item);
            int produced = 1;
            string madeIn = null;

            // The fallback runs only when the item has no recipe itself; produced then holds how
            // many items one conversion yields.
            if (recipes == null && TryMadeFrom(item.m_shared.m_name, out ItemDrop via, out produced, out madeIn))
                recipes = Recycling.RecipesFor(via.m_itemData.m_shared.m_name);

            if (recipes == null) return null; // can't be earned - scrap it

            // The recipe that makes the fewest per craft is the one learned.
            Recipe teaches = null;
            // The lists RecipesFor returns are never empty, so teaches ends up set. Ties keep the
            // earlier recipe because the comparison is strict.
            foreach (Recipe r in recipes)
                if (teaches == null || r.m_amount < teaches.m_amount) teaches = r;

            string learns = teaches.m_item.m_itemData.m_shared.m_name;
            if (player.IsRecipeKnown(learns) || Settings.IsBlockedItem(teaches.m_item.name)) return null;
            if (item.m_dropPrefab != null && Settings.IsBlockedItem(item.m_dropPrefab.name)) return null;

            // For a stackable item, a recipe making 4 per craft whose output ferments into 2 each
            // gives a Batch of 8. A non-stackable item always has a Batch of 1.
            return new ResearchInfo
            {
                Item = item,
                Recipe = teaches,
                Prefab = teaches.m_item.name,

                Batch = item.m_shared.m_maxStackSize > 1 ? Math.Max(1, teaches.m_amount) * Math.Max(1, produced) : 1,

                Done = Progress(player, teaches.m_item.name),
                Needed = Math.Max(1, Settings.ResearchCount.Value),
                CraftedAt = teaches.GetRequiredStation(1),
                LearnsName = Localization.instance.Localize(learns),
                MadeIn = madeIn,
            };
        }

        // Fermenters and cooking stations turn one item into another; the scan reads both
        // conversion tables.
        private static bool TryMadeFrom(string sharedName, out ItemDrop source, out int produced, out string station)
        {
            source = null;
            produced = 1;
            station = null;

            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return false;

            if (!ReferenceEquals(scene, madeFromScene))
            {
                // The table is cleared before the scan so entries from an earlier scene don't
                // linger.
                madeFromScene = scene;
                madeFrom.Clear();

                foreach (GameObject prefab in scene.m_prefabs)
                {
                    if (prefab == null) continue;

                    Piece piece = prefab.GetComponent<Piece>();
                    // The label is the localized piece name, or the prefab name when the prefab
                    // has no Piece.
                    string where = Localization.instance.Localize(piece != null ? piece.m_name : prefab.name);

                    if (prefab.GetComponent<Fermenter>() is { } fermenter)
                        foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
                            AddMadeFrom(conversion.m_from, conversion.m_to, conversion.m_producedItems, where);

                    if (prefab.GetComponent<CookingStation>() is { } cooker)
                        foreach (CookingStation.ItemConversion conversion in cooker.m_conversion)
                            AddMadeFrom(conversion.m_from, conversion.m_to, 1, where);
                }
            }

            // Entries are keyed by the shared name of the conversion's output item.
            if (!madeFrom.TryGetValue(sharedName, out List<(ItemDrop, int, string)> results)) return false;

            // The first source that has a recipe of its own wins.
            foreach ((ItemDrop from, int made, string where) in results)
                if (Recycling.RecipesFor(from.m_itemData.m_shared.m_name) is not null) { source = from; produced = Math.Max(1, made); station = where; return true; }

            return false;
        }

        private static void AddMadeFrom(ItemDrop from, ItemDrop to, int produced, string station)
        {
            if (from == null || to == null) return;

            string name = to.m_itemData.m_shared.m_name;
            if (!madeFrom.TryGetValue(name, out List<(ItemDrop, int, string)> list))
                madeFrom[name] = list = new List<(ItemDrop, int, string)>();

            list.Add((from, produced, station));
        }

        public static int Progress(Player player, string prefab)
        {
            // A missing or unparseable entry counts as no progress.
            return player.m_customData.TryGetValue(KeyPrefix + prefab, out string raw) && int.TryParse(raw, out int done) ? done : 0;
        }

        /// <summary>Researchable copies the player holds that are not in use.</summary>
        public static int Available(Player player, ResearchInfo info)
        {
            // A non-stackable item counts only the selected copy itself.
            if (info.Item.m_shared.m_maxStackSize <= 1) return Recycling.IsInUse(player, info.Item) ? 0 : 1;

            int total = 0;
            foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
                if (it.m_shared.m_name == info.Item.m_shared.m_name && !Recycling.IsInUse(player, it)) total += it.m_stack;
            return total;
        }

        public static bool DoResearch(Player player, CraftingStation station, ItemDrop.ItemData item)
        {
            if (!player.GetInventory().ContainsItem(item) || !Settings.IsResearchStation(station)) return false;

            ResearchInfo info = Evaluate(player, item);
            if (info == null) return false;

            // Stackable items are counted across every unused stack with the same shared name, not
            // only the selected one.
            if (Available(player, info) < info.Batch)
            {
                player.Message(MessageHud.MessageType.Center,
                    info.Batch > 1 ? $"One research needs {info.Batch} (unequipped)." : "Unequip it before researching it.");
                return false;
            }

            if (!station.CheckUsable(player, true)) return false;

            string what = Localization.instance.Localize(item.m_shared.m_name);
            // Copies are removed before progress is written, so a failed removal records nothing.
            if (!UseUp(player, item, info.Batch)) return false;

            // This uses the progress read in Evaluate, which ran within this same call.
            int done = info.Done + 1;
            if (done >= info.Needed)
            {
                // The entry is dropped on completion, so no leftover count stays under this
                // prefix.
                player.m_customData.Remove(KeyPrefix + info.Prefab);
                // The recipe is taught through the reflected AddKnownRecipe method.
                addKnownRecipe.Invoke(player, new object[] { info.Recipe });

                // Only named when the recipe needs a station.
                string where = info.CraftedAt != null ? " at the " + Localization.instance.Localize(info.CraftedAt.m_name) : "";
                player.Message(MessageHud.MessageType.Center, $"Research complete: you can now craft {info.LearnsName}{where}!");
            }
            else
            {
                // Below the target, the incremented count is written back under the same key.
                player.m_customData[KeyPrefix + info.Prefab] = done.ToString();
                player.Message(MessageHud.MessageType.Center, $"Researched {what}: {done} / {info.Needed}");
            }

            Plugin.Log.LogDebug($"Researched {info.Prefab} x{info.Batch}: {done}/{info.Needed}");
            station.m_craftItemEffects.Create(player.transform.position, Quaternion.identity);
            return true;
        }

        /// <summary>Removes the copies, starting with the selected stack, from stacks not in use.</summary>
        private static bool UseUp(Player player, ItemDrop.ItemData selected, int amount)
        {
            Inventory inv = player.GetInventory();
            // A non-stackable item is removed as the single selected copy.
            if (selected.m_shared.m_maxStackSize <= 1) return inv.RemoveItem(selected);

            var sources = new List<ItemDrop.ItemData>();
            // The selected stack goes first if it isn't in use, followed by every other unused
            // stack of the same shared name.
            if (!Recycling.IsInUse(player, selected)) sources.Add(selected);

            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (!ReferenceEquals(it, selected) && it.m_shared.m_name == selected.m_shared.m_name
                    && !Recycling.IsInUse(player, it)) sources.Add(it);

            foreach (ItemDrop.ItemData source in sources)
            {
                int take = Math.Min(amount, source.m_stack);
                // A stack that is taken whole goes through the single-item removal; otherwise only
                // take copies come off it. For example, with amount 8, a selected stack of 5 and
                // another of 10, the whole first stack is removed and then 3 come off the second.
                if (take > 0 && (take >= source.m_stack ? inv.RemoveItem(source) : inv.RemoveItem(source, take)))
                    amount -= take;
                if (amount <= 0) return true;
            }

            // This is reached when the sources ran out, and it is false unless the whole amount
            // was removed.
            return amount <= 0;
        }
    }
}

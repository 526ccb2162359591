/*
 * Holds the recycler's BepInEx config entries and answers station, type, name and range lookups
 * against them. Bind must run before any query, since every query reads these entries. Bind also
 * hooks SettingChanged to bump Version, and each query calls Parse, which rebuilds the cached sets
 * only when Version differs from the last one parsed. Names are compared after Normalize, so
 * "$Piece_Forge " and "piece_forge" match. Range turns "min-max" text into an ordered pair of
 * fractions and falls back to the entry's default on bad input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaLia.Recycler
{
    internal static class Settings
    {
        /// <summary>
        /// Every entry is null until Bind assigns it.
        /// </summary>
        public static ConfigEntry<Boolean> Enabled;
        public static ConfigEntry<String> Stations;
        public static ConfigEntry<Boolean> StationFreeItems;
        public static ConfigEntry<Boolean> RequireStationLevel;
        public static ConfigEntry<Boolean> OnlyKnownRecipes;
        public static ConfigEntry<String> ExcludedItemTypes;
        public static ConfigEntry<String> BlockedItems;
        public static ConfigEntry<String> BlockedMaterials;

        public static ConfigEntry<ReturnMode> Mode;
        public static ConfigEntry<Int32> FlatPercent;
        public static ConfigEntry<Boolean> IncludeUpgrades;
        public static ConfigEntry<Boolean> DurabilityAffectsReturn;

        public static ConfigEntry<ConfirmMode> Confirm;

        public static ConfigEntry<Single> CrumbleWeight;
        public static ConfigEntry<Single> PoorWeight;
        public static ConfigEntry<Single> NormalWeight;
        public static ConfigEntry<Single> GoodWeight;
        public static ConfigEntry<Single> JackpotWeight;
        public static ConfigEntry<String> PoorRange;
        public static ConfigEntry<String> NormalRange;
        public static ConfigEntry<String> GoodRange;

        public static ConfigEntry<Boolean> SkillEnabled;
        public static ConfigEntry<Single> SkillXp;
        public static ConfigEntry<Single> SkillCrumbleReduction;
        public static ConfigEntry<Single> SkillJackpotBonus;

        public static ConfigEntry<Boolean> ResearchEnabled;
        public static ConfigEntry<String> ResearchStations;
        public static ConfigEntry<Int32> ResearchCount;
        public static ConfigEntry<String> ResearchExcludedTypes;

        /// <summary>
        /// Raised on every setting change in the bound file; Parse compares it with parsedVersion
        /// to decide whether its caches are stale.
        /// </summary>
        public static Int32 Version;

        /// <summary>
        /// Starts at -1 while Version starts at 0, so the first Parse call always builds the sets.
        /// </summary>
        private static Int32 parsedVersion = -1;

        /// <summary>
        /// These hold Normalize'd names and parsed types, and they stay null until the first Parse.
        /// </summary>
        private static HashSet<String> stations;
        private static HashSet<String> researchStations;
        private static HashSet<ItemDrop.ItemData.ItemType> excludedTypes;
        private static HashSet<ItemDrop.ItemData.ItemType> researchExcludedTypes;
        private static HashSet<String> blockedItems;
        private static HashSet<String> blockedMaterials;

        /// <summary>
        /// Keyed on the bad text itself, not on the entry, so the same invalid text warns once even
        /// if it appears in more than one range entry or is read again.
        /// </summary>
        private static readonly HashSet<String> warnedRanges = new HashSet<String>();

        public static void Bind(ConfigFile config)
        {
            // The local Bind captures this variable, so each call decrements the same counter and
            // every entry gets a lower Order than the one bound before it.
            Int32 order = 100;

            // Every entry bound through this helper is flagged IsAdminOnly and takes the next
            // Order; when a range is given it becomes the entry's acceptable values.
            ConfigEntry<T> Bind<T>(String section, String key, T value, String description, AcceptableValueBase range = null)
            {
                return config.Bind(section, key, value, new ConfigDescription(description, range, new ConfigurationManagerAttributes
                {
                    IsAdminOnly = true,
                    Order = order--
                }));
            }

            // Bound directly instead of through the helper, so it is not flagged admin-only. It
            // still takes an Order (100), which makes it the first entry.
            Confirm = config.Bind("0 - This PC", "Ask before recycling", ConfirmMode.Gear, new ConfigDescription(
                "Ask Yes/No before recycling. Gear = anything that doesn't stack (tools, weapons, armour). Everything = stacks too. Never = recycle on click.",
                null,
                new ConfigurationManagerAttributes { Order = order-- }));

            Enabled = Bind("1 - General", "Enabled", true, "Show the Recycle tab at the stations below.");
            Stations = Bind("1 - General", "Stations", "$piece_workbench, $piece_forge, $piece_stonecutter",
                "Crafting stations that get a Recycle tab, comma separated. Use the station's name token or prefab name, e.g. $piece_workbench, $piece_forge, $piece_stonecutter, $piece_artisanstation, $piece_blackforge, $piece_magetable. Each station recycles what it crafts.");
            StationFreeItems = Bind("1 - General", "Station-free items", true,
                "Items that need no crafting station (hammer, torch, club...) can be recycled at any of the stations above.");
            RequireStationLevel = Bind("1 - General", "Require station level", true,
                "Recycling needs the station level that crafting (or upgrading to) the item's level needs.");
            OnlyKnownRecipes = Bind("1 - General", "Only known recipes", true,
                "Only things you know how to craft can be recycled. Others show greyed out; research them to learn them. Keeps recycling from handing out materials from tiers you haven't reached.");
            ExcludedItemTypes = Bind("1 - General", "Excluded item types", "Consumable",
                "Item types that are never recycled, comma separated (Consumable = food, meads and potions). Other types: Material, Ammo, AmmoNonEquipable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield, Helmet, Chest, Legs, Shoulder, Utility, Tool, Torch, Trinket, Misc.");
            BlockedItems = Bind("1 - General", "Blocked items", "",
                "Item prefab names that are never recycled, comma separated (e.g. SwordIron, ArrowWood).");
            BlockedMaterials = Bind("1 - General", "Blocked materials", "",
                "Material prefab names that are never given back, comma separated (e.g. DragonTear). The item can still be recycled.");

            Mode = Bind("2 - Returns", "Mode", ReturnMode.Flat,
                "Flat: always the percentage below. Luck: each material is rolled (crumbled, poor, normal, good, jackpot), and the Recycling skill improves the odds.");
            FlatPercent = Bind("2 - Returns", "Flat percent", 100,
                "Flat mode: share of the crafting cost given back. 100 = everything it cost to make.",
                new AcceptableValueRange<Int32>(0, 100));
            IncludeUpgrades = Bind("2 - Returns", "Include upgrades", true,
                "Upgraded items also give back what each upgrade cost. Off: only what the item cost to craft at level 1.");
            DurabilityAffectsReturn = Bind("2 - Returns", "Durability affects return", false,
                "Worn items give back less: 50% plus 50% times the remaining durability. Applies to both modes (not to a Luck jackpot).");

            // The weights are relative, not percentages. With the defaults 20+30+30+15+5 they
            // happen to total 100.
            CrumbleWeight = Bind("3 - Luck", "Crumble weight", 20f, "Luck mode: weight of 'crumbled' (nothing back).",
                new AcceptableValueRange<Single>(0f, 1000f));
            PoorWeight = Bind("3 - Luck", "Poor weight", 30f, "Luck mode: weight of 'poor'.",
                new AcceptableValueRange<Single>(0f, 1000f));
            NormalWeight = Bind("3 - Luck", "Normal weight", 30f, "Luck mode: weight of 'normal'.",
                new AcceptableValueRange<Single>(0f, 1000f));
            GoodWeight = Bind("3 - Luck", "Good weight", 15f, "Luck mode: weight of 'good'.",
                new AcceptableValueRange<Single>(0f, 1000f));
            JackpotWeight = Bind("3 - Luck", "Jackpot weight", 5f, "Luck mode: weight of 'jackpot' (everything back).",
                new AcceptableValueRange<Single>(0f, 1000f));
            // These are plain strings, which Range parses and validates each time it is read.
            PoorRange = Bind("3 - Luck", "Poor range", "0.25-0.5", "Luck mode: share of the cost a 'poor' roll gives back (min-max, 0-1).");
            NormalRange = Bind("3 - Luck", "Normal range", "0.5-0.75", "Luck mode: share of the cost a 'normal' roll gives back (min-max, 0-1).");
            GoodRange = Bind("3 - Luck", "Good range", "0.75-0.99", "Luck mode: share of the cost a 'good' roll gives back (min-max, 0-1).");

            SkillEnabled = Bind("4 - Skill", "Enabled", true, "Luck mode: recycling trains the Recycling skill, and the skill improves the odds. Levels are kept when this is off.");
            SkillXp = Bind("4 - Skill", "XP per recycle", 10f, "Luck mode: skill XP per recycled item (times its level) or per craft's worth of a stack.",
                new AcceptableValueRange<Single>(0f, 100f));
            SkillCrumbleReduction = Bind("4 - Skill", "Crumble reduction at 100", 0.5f,
                "Luck mode: at skill 100 the crumble weight shrinks by this share (scales with level); the removed weight goes to 'good'.",
                new AcceptableValueRange<Single>(0f, 1f));
            SkillJackpotBonus = Bind("4 - Skill", "Jackpot bonus at 100", 1f,
                "Luck mode: at skill 100 the jackpot weight grows by this share (1 = doubled; scales with level).",
                new AcceptableValueRange<Single>(0f, 10f));

            ResearchEnabled = Bind("5 - Research", "Enabled", true,
                "A Research tab at the stations below. Researching uses up an item you can't craft yet (nothing comes back); after enough researches you learn its recipe. Stacks use one craft's worth per research (20 arrows).");
            ResearchStations = Bind("5 - Research", "Stations", "$piece_workbench",
                "Crafting stations that get a Research tab, comma separated (name token or prefab name). Any item can be researched there, whichever station crafts it.");
            ResearchCount = Bind("5 - Research", "Researches needed", 5,
                "How many times an item must be researched to learn its recipe.",
                new AcceptableValueRange<Int32>(1, 50));
            ResearchExcludedTypes = Bind("5 - Research", "Excluded item types", "",
                "Item types that can't be researched, comma separated (same names as the recycling list). Empty = anything with a recipe, including food and meads. Meads and baked food teach the recipe they're made from (mead base, dough). 'Blocked items' applies to research too.");

            // Fires for any entry in the file, Confirm included, so any change marks all cached
            // sets stale.
            config.SettingChanged += (sender, args) => Version++;
        }

        /// <summary>
        /// Returns false when recycling is off, there is no station, the station has no craft tab,
        /// or it is an upgrader. Otherwise the station matches by either its name token or its
        /// prefab name. For example, m_name "$piece_workbench" normalizes to "piece_workbench",
        /// which is the same as the default list entry.
        /// </summary>
        public static Boolean IsStationAllowed(CraftingStation station)
        {
            if (!Enabled.Value || station == null || !station.m_hasCraftTab || station.m_upgrader)
            {
                return false;
            }

            Parse();
            return stations.Contains(Normalize(station.m_name))
                || stations.Contains(Normalize(Utils.GetPrefabName(station.gameObject)));
        }

        /// <summary>
        /// Uses the same checks as IsStationAllowed but against the research list. A station listed
        /// in both lists qualifies for both.
        /// </summary>
        public static Boolean IsResearchStation(CraftingStation station)
        {
            if (!ResearchEnabled.Value || station == null || !station.m_hasCraftTab || station.m_upgrader)
            {
                return false;
            }

            Parse();
            return researchStations.Contains(Normalize(station.m_name))
                || researchStations.Contains(Normalize(Utils.GetPrefabName(station.gameObject)));
        }

        /// <summary>
        /// Unknown type names were already dropped during parsing, so an invalid list just excludes
        /// less.
        /// </summary>
        public static Boolean IsExcludedType(ItemDrop.ItemData.ItemType type)
        {
            Parse();
            return excludedTypes.Contains(type);
        }

        public static Boolean IsResearchExcluded(ItemDrop.ItemData.ItemType type)
        {
            Parse();
            return researchExcludedTypes.Contains(type);
        }

        /// <summary>
        /// A null prefab gives false, but Parse still runs first.
        /// </summary>
        public static Boolean IsBlockedItem(String prefab)
        {
            Parse();
            return prefab != null && blockedItems.Contains(Normalize(prefab));
        }

        public static Boolean IsBlockedMaterial(String prefab)
        {
            Parse();
            return prefab != null && blockedMaterials.Contains(Normalize(prefab));
        }

        /// <summary>
        /// Example: "0.25-0.5" splits into "0.25" and "0.5" and gives (0.25, 0.5). "0,3-0,6" also
        /// works because commas become dots. "0.5-2" is clamped to (0.5, 1), and "0.9-0.1" is
        /// swapped to (0.1, 0.9). Any minus sign or missing dash makes the split count differ from
        /// two, which triggers the fallback.
        /// </summary>
        public static (Single min, Single max) Range(ConfigEntry<String> entry)
        {
            String[] parts = (entry.Value ?? "").Split('-');
            if (parts.Length != 2 || !TryFraction(parts[0], out Single min) || !TryFraction(parts[1], out Single max))
            {
                // DefaultValue is typed as object, so it is cast back to the string default and
                // parsed the same way without further checks.
                parts = ((String)entry.DefaultValue).Split('-');
                TryFraction(parts[0], out min);
                TryFraction(parts[1], out max);

                // HashSet.Add returns false for text already warned about, so each bad value logs
                // once.
                if (warnedRanges.Add(entry.Value ?? ""))
                {
                    Plugin.Log.LogWarning($"{entry.Definition.Key} '{entry.Value}' is not 'min-max' with 0-1 fractions; using {entry.DefaultValue}.");
                }
            }

            // Keeps min at or below max whichever order the text gave.
            return min <= max ? (min, max) : (max, min);
        }

        /// <summary>
        /// Invariant culture with commas turned into dots lets either decimal separator work
        /// whatever the system locale is. On failure TryParse leaves 0, and clamping keeps any
        /// result inside 0-1, so the out value is always usable even when false is returned.
        /// </summary>
        private static Boolean TryFraction(String text, out Single value)
        {
            Boolean ok = Single.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            value = Mathf.Clamp01(value);
            return ok;
        }

        /// <summary>
        /// Null becomes an empty string. Leading '$' characters are removed after trimming, and the
        /// result is lower-cased, so "$Piece_Forge " becomes "piece_forge".
        /// </summary>
        private static String Normalize(String name) => (name ?? "").Trim().TrimStart('$').ToLowerInvariant();

        private static void Parse()
        {
            // The cached sets are reused until some setting changes.
            if (parsedVersion == Version)
            {
                return;
            }

            // Recorded before rebuilding, and all six sets are rebuilt together so they always
            // reflect the same Version.
            parsedVersion = Version;
            stations = NameSet(Stations.Value);
            researchStations = NameSet(ResearchStations.Value);
            blockedItems = NameSet(BlockedItems.Value);
            blockedMaterials = NameSet(BlockedMaterials.Value);

            excludedTypes = TypeSet(ExcludedItemTypes);
            researchExcludedTypes = TypeSet(ResearchExcludedTypes);
        }

        /// <summary>
        /// Enum.TryParse is case-insensitive here and also accepts numeric text. Each rejected part
        /// logs a warning every time Parse rebuilds, which means after any setting change, not just
        /// once.
        /// </summary>
        private static HashSet<ItemDrop.ItemData.ItemType> TypeSet(ConfigEntry<String> entry)
        {
            var set = new HashSet<ItemDrop.ItemData.ItemType>();
            foreach (String part in Split(entry.Value))
            {
                if (Enum.TryParse(part, true, out ItemDrop.ItemData.ItemType type))
                {
                    set.Add(type);
                }
                else
                {
                    Plugin.Log.LogWarning($"{entry.Definition.Section} / {entry.Definition.Key}: '{part}' is not an item type; ignored.");
                }
            }

            return set;
        }

        /// <summary>
        /// Duplicates collapse after normalization, so "$piece_forge, piece_forge" gives one entry.
        /// </summary>
        private static HashSet<String> NameSet(String list)
        {
            var set = new HashSet<String>();
            foreach (String part in Split(list))
            {
                set.Add(Normalize(part));
            }

            return set;
        }

        /// <summary>
        /// Accepts commas or semicolons as separators and drops blank parts, so "a,, ;b" yields "a"
        /// and "b". Null is treated as an empty list.
        /// </summary>
        private static IEnumerable<String> Split(String list) =>
            (list ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0);
    }

}

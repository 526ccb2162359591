/*
 * Plays the plug-in through whole jobs: loading, tabs, the recycle list, flat and luck returns,
 * research and leaving the view. Each test opens a Session from settings text and drives it with
 * text commands through Run, Pick and Show. The asserts read the returned screen text, inventory
 * counts from Count, the Settings entries and the host's GUI objects. Several tests lean on the
 * starting inventory these counts reveal, such as 20 Wood and a stack of 50 wood arrows.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CysaLia.Recycler.Tests
{
    /// <summary>One test a job, played through the host as a player would.</summary>
    public class JobTests
    {
        [Fact]
        public void Load_ReadsTheSettingsFile_RegistersTheSkill_AndShapesThePanel()
        {
            // Only Mode is given in the text, so Confirm and FlatPercent keep their defaults, Gear
            // and 100.
            using var s = new Session("[2 - Returns]\nMode = Luck\n");

            Assert.Equal(ReturnMode.Luck, Settings.Mode.Value);
            Assert.Equal(ConfirmMode.Gear, Settings.Confirm.Value);
            Assert.Equal(100, Settings.FlatPercent.Value);
            Assert.Contains("GarlaLor 1.1.1 ready (returns: Luck).", s.Log.ToString());
            Assert.NotEqual(Skills.SkillType.None, Plugin.RecyclingSkill);
            Sprite icon = Skills.GetSkillDef(Plugin.RecyclingSkill).m_icon;
            Assert.Equal((32, 32), (icon.texture.width, icon.texture.height));

            Transform tabs = s.Host.Gui.m_tabCraft.transform.parent;
            // Recycle and Research are placed after the game's Craft and Upgrade tabs, in that
            // order, and each label is read even from an inactive tab.
            Assert.Equal(new[] { "Craft", "Upgrade", "Recycle", "Research" }, Enumerable.Range(0, tabs.childCount)
                .Select(i => tabs.GetChild(i).GetComponentInChildren<TMPro.TMP_Text>(true).text));
            Transform craft = s.Host.Gui.m_craftButton.transform;
            // The sibling right after the craft button must carry a Button, which is the plug-in's
            // own button placed beside it.
            Assert.NotNull(craft.parent.GetChild(craft.GetSiblingIndex() + 1).GetComponent<Button>());
        }

        [Fact]
        public void Tabs_ShowWhereTheStationAllowsThem()
        {
            using var s = new Session();
            // Tabs sit 120 apart. The forge drops Research and the cauldron drops both added tabs.
            // Turning General/Enabled off removes Recycle, so Research moves up to 240.
            Assert.Contains("tabs: [Craft] (0, 0) | Upgrade (120, 0) | Recycle (240, 0) | Research (360, 0)", s.Run("at workbench", "show"));
            Assert.Contains("tabs: [Craft] (0, 0) | Upgrade (120, 0) | Recycle (240, 0)\n", s.Run("at forge", "show"));
            Assert.Contains("tabs: [Craft] (0, 0) | Upgrade (120, 0)\n", s.Run("at cauldron", "show"));
            Assert.Contains("| Research (240, 0)\n", s.Run("set 1 - General/Enabled false", "at workbench", "show"));
        }

        [Fact]
        public void RecycleList_OrdersRows_MarksWhatCantBeRecycled_AndDescribesTheReturn()
        {
            using var s = new Session();
            string shown = s.Run("at workbench", "tab recycle", "show");

            // Rows that can be recycled here come first, in name order. The Forge-only axe and the
            // unknown sword follow, dimmed, with their quality shown.
            Assert.Contains("> 1. Club\n  2. Flint knife [q1]\n  3. Hammer\n  4. Torch\n  5. Wood arrow x50\n"
                + "  6. Bronze axe (Forge) [q2]  (dimmed)\n  7. Iron sword (not known) [q1]  (dimmed)\n", shown);
            Assert.Contains("Recycling: gives back 100% of what it cost to make.", shown);
            // With the first row, Club, selected, the slots preview its return of 6 Wood.
            Assert.Contains("slots: Wood 6\n", shown);

            // Picking a dimmed row names the station it needs, both in the text and in the
            // disabled button's tooltip.
            shown = s.Run("pick 6", "show");
            Assert.Contains("Recycle this at the Forge.", shown);
            Assert.Contains("button: Recycle (off) tooltip: Recycle this at the Forge.", shown);
        }

        [Fact]
        public void RecycleFlat_GivesBackTheCost_UpgradesAndWear_StacksByCraft_AndDropsWhatDoesNotFit()
        {
            using var s = new Session();
            // A level 2 bronze axe at a level 2 forge returns 6 Wood and 12 Bronze, upgrade costs
            // included, so Wood goes from 20 to 26 and the axe is gone.
            string popup = s.Run("at forge 2", "tab recycle", "pick 1", "press");
            Assert.Contains("popup: Recycle? | Recycle Bronze axe (level 2)? /  / You get back: 6 Wood, 12 Bronze", popup);
            s.Run("yes");
            Assert.Equal((26, 12, 0), (s.Count("Wood"), s.Count("Bronze"), s.Count("AxeBronze")));

            // With wear counted, the second axe adds 4 Wood and 9 Bronze instead of 6 and 12.
            s.Run("set 2 - Returns/Durability affects return true", "give AxeBronze 1 2 60", "pick 1", "press", "yes");
            Assert.Equal((30, 21), (s.Count("Wood"), s.Count("Bronze")));

            // Without shift, one press recycles 20 of the 50 arrows for 8 Wood and 8 Flint. With
            // shift, the remaining 30 give 12 of each, ending at 50 Wood and 20 Flint.
            s.Run("at workbench", "pick 5", "press");
            Assert.Equal((30, 38, 8), (s.Count("ArrowWood"), s.Count("Wood"), s.Count("Flint")));
            s.Run("shift on", "press");
            Assert.Equal((0, 50, 20), (s.Count("ArrowWood"), s.Count("Wood"), s.Count("Flint")));

            s.Run("shift off", "give ArrowWood 40");
            // Torches fill the inventory up to 32 entries, so the next return has nowhere new to
            // go.
            s.Run("give Torch " + (32 - s.Player.GetInventory().GetAllItems().Count));
            s.Pick("Wood arrow");
            s.Run("press");
            // The 20 arrows still return 8 Flint into the inventory, but the 8 Wood land on the
            // ground.
            Assert.Equal((20, 50, 28), (s.Count("ArrowWood"), s.Count("Wood"), s.Count("Flint")));
            Assert.Contains("on the ground: Wood x8\n", s.Run("inv"));
        }

        [Fact]
        public void RecycleLuck_RollsWithinTheOutcome_AndTrainsTheSkill()
        {
            // Only the Jackpot weight is non-zero and asking is off, so one press recycles the
            // club at once with a known outcome.
            using var s = new Session("[2 - Returns]\nMode = Luck\n[0 - This PC]\nAsk before recycling = Never\n"
                + "[4 - Skill]\nCrumble reduction at 100 = 0\n[3 - Luck]\nCrumble weight = 0\nPoor weight = 0\nNormal weight = 0\nGood weight = 0\nJackpot weight = 1\n");
            s.Run("at workbench", "tab recycle", "pick 1", "press");
            // The club yields 6 Wood, and the press trains the recycling skill above zero.
            Assert.Equal((26, 0), (s.Count("Wood"), s.Count("Club")));
            Assert.True(s.Player.GetSkillLevel(Plugin.RecyclingSkill) > 0);

            // With only Crumble weighted, the flint knife is used up and nothing comes back.
            string crumbled = s.Run("set 3 - Luck/Jackpot weight 0", "set 3 - Luck/Crumble weight 1", "pick 1", "press");
            Assert.Contains("Recycled Flint knife - it crumbled to nothing", crumbled);
            Assert.Equal((26, 0), (s.Count("Wood"), s.Count("Flint")));

            // Poor gives 25-50% of the 20 wood and 20 flint that 50 arrows cost, rounded by chance.
            s.Run("set 3 - Luck/Crumble weight 0", "set 3 - Luck/Poor weight 1", "shift on", "pick 3", "press");
            Assert.Equal(0, s.Count("ArrowWood"));
            Assert.InRange(s.Count("Wood") - 26, 5, 10);
            Assert.InRange(s.Count("Flint"), 5, 10);
        }

        [Fact]
        public void Research_UsesUpCopies_AndTeachesTheRecipe_AMeadTeachingItsBase()
        {
            // Asking is off, so each press researches at once. Five copies are needed by default.
            using var s = new Session("[0 - This PC]\nAsk before recycling = Never\n");
            s.Run("at workbench", "give ArmorLeatherChest 5", "tab research", "pick 2");
            for (int i = 1; i <= 4; i++)
            {
                // Each of the first four presses uses up one tunic and reports progress. The fifth
                // completes the research and teaches the recipe.
                Assert.Contains($"Researched Leather tunic: {i} / 5", s.Run("press"));
            }
            Assert.Contains("Research complete: you can now craft Leather tunic at the Workbench!", s.Run("press"));
            Assert.Equal(0, s.Count("ArmorLeatherChest"));
            Assert.True(s.Player.IsRecipeKnown("$item_armorleatherchest"));

            // With one research needed, the mead completes at once and teaches the mead base
            // recipe, crafted at the Cauldron.
            s.Run("set 5 - Research/Researches needed 1", "pick 2");
            Assert.Contains("Research complete: you can now craft Mead base: Tasty at the Cauldron!", s.Run("press"));
            Assert.Equal(6, s.Count("MeadTasty"));
            Assert.True(s.Player.IsRecipeKnown("$item_meadbasetasty"));
        }

        [Fact]
        public void LeavingTheView_ReturnsToTheGame_AndTheCraftButtonCraftsNothingMeanwhile()
        {
            using var s = new Session();
            s.Run("at workbench", "tab recycle");
            // In the recycle view the game's craft button is greyed, and 5 seconds later no second
            // club has been made.
            Assert.Contains("The craft button is greyed out.", s.Run("craft"));
            s.Run("wait 5");
            Assert.Equal(1, s.Count("Club"));

            // Each way of leaving (switching to a game tab, closing the panel or walking away)
            // must remove the plug-in's button. The panel must also not reopen on the Recycle tab
            // next time.
            foreach (string leave in new[] { "tab craft", "tab upgrade", "close", "at none" })
            {
                s.Run("at workbench", "tab recycle");
                Assert.NotNull(s.Host.PluginButton());
                s.Run(leave);
                Assert.Null(s.Host.PluginButton());
                Assert.DoesNotContain("[Recycle]", s.Run("at workbench", "show"));
            }
        }
    }
}

/*
 * Checks the rules beneath the jobs one by one: when recycling asks first, the timed second click,
 * refusals and their tooltips, and blocked and excluded entries. It also covers parsing of luck
 * ranges, station matching, live setting changes and the extra return for a packed stonecutter.
 * Each test opens its own Session and reads results from the screen text, the log, Settings and
 * inventory counts.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CysaLia.Recycler.Tests
{
    /// <summary>The rules the jobs rest on, grouped.</summary>
    public class RuleTests
    {
        [Fact]
        public void ConfirmModes_AskForWhatTheyCover()
        {
            // With asking off, the first press recycles the selected club with no popup.
            using var s = new Session("[0 - This PC]\nAsk before recycling = Never\n");
            Assert.DoesNotContain("popup:", s.Run("at workbench", "tab recycle", "press"));
            Assert.Equal(0, s.Count("Club"));

            // Gear asks for the flint knife but not for a stack of arrows, which loses 20 of its
            // 50 straight away.
            Assert.Contains("popup: Recycle? | Recycle Flint knife", s.Run("set 0 - This PC/Ask before recycling Gear", "press"));
            s.Run("no");
            s.Pick("Wood arrow");
            Assert.DoesNotContain("popup:", s.Run("press"));
            Assert.Equal(30, s.Count("ArrowWood"));

            // Everything asks for arrows too, and nothing is taken until the popup is answered.
            Assert.Contains("popup: Recycle? | Recycle Wood arrow x20?", s.Run("set 0 - This PC/Ask before recycling Everything", "press"));
            Assert.Equal(30, s.Count("ArrowWood"));
        }

        [Fact]
        public void WithoutAPopup_ASecondClickWithinFourSecondsConfirms()
        {
            using var s = new Session();
            // With popups off, the first press only shows a center message. A second press 3
            // seconds later recycles the club.
            Assert.Contains("[Center] Click again to confirm: Club", s.Run("popup off", "at workbench", "tab recycle", "press"));
            Assert.Equal(1, s.Count("Club"));
            s.Run("wait 3", "press");
            Assert.Equal(0, s.Count("Club"));

            // A second press 5 seconds after the first falls outside the window and only asks
            // again, so the knife stays.
            Assert.Contains("Click again to confirm: Flint knife", s.Run("press", "wait 5", "press"));
            Assert.Equal(1, s.Count("KnifeFlint"));

            // A click waiting in the Recycle view is not confirmed by one in the Research view.
            s.Run("set 1 - General/Only known recipes false", "give ArmorLeatherChest");
            s.Pick("Leather tunic");
            s.Run("press", "tab research");
            s.Pick("Leather tunic");
            Assert.Contains("Click again to confirm: Leather tunic", s.Run("press"));
            Assert.Equal(1, s.Count("ArmorLeatherChest"));
        }

        [Fact]
        public void Refusals_GreyTheButtonAndSayWhy()
        {
            using var s = new Session();
            // An equipped club, a forge below the axe's level 2 and an unknown sword each disable
            // the button with their own tooltip.
            s.Run("equip Club", "at workbench", "tab recycle");
            s.Pick("Club");
            string shown = s.Show();
            Assert.Contains("Equipped: unequip it first.", shown);
            Assert.Contains("button: Recycle (off) tooltip: Unequip it first.", shown);

            s.Run("at forge 1", "tab recycle");
            s.Pick("Bronze axe");
            shown = s.Show();
            // At a level 1 forge, the needed station level is shown in red.
            Assert.Contains("station level: 2 (red)", shown);
            Assert.Contains("button: Recycle (off) tooltip: Missing requirements", shown);

            s.Run("at forge 2");
            s.Pick("Iron sword");
            shown = s.Show();
            Assert.Contains("You don't know how to craft this yet, so it can't be recycled. Research it to learn it (0/5).", shown);
            Assert.Contains("button: Recycle (off) tooltip: You don't know how to craft this yet.", shown);

            // Equipped between the question and the answer: the recycle itself refuses.
            s.Run("at workbench", "give Club");
            s.Pick("Club");
            string answer = s.Run("press", "equip Club", "yes");
            Assert.Contains("[Center] Unequip it before recycling it.", answer);
            Assert.Equal(2, s.Count("Club"));
        }

        [Fact]
        public void BlockedAndExcluded_LeaveThingsOut()
        {
            using var s = new Session();
            s.Run("at forge 2", "tab recycle");
            s.Pick("Bronze axe");
            // Blocking Bronze drops its slot, blocking AxeBronze drops the row, and excluding the
            // Tool type drops the hammer.
            Assert.Contains("slots: Wood 6 | Bronze 12\n", s.Show());
            Assert.Contains("slots: Wood 6\n", s.Run("set 1 - General/Blocked materials Bronze", "show"));
            Assert.DoesNotContain("Bronze axe", s.Run("set 1 - General/Blocked items AxeBronze", "show"));
            Assert.Contains("Hammer", s.Show());
            Assert.DoesNotContain("Hammer", s.Run("set 1 - General/Excluded item types Tool", "show"));
        }

        [Fact]
        public void Ranges_ReadCommaDecimals_SwapBounds_AndFallBackWithOneWarning()
        {
            using var s = new Session();
            // A comma decimal is read as a point, and bounds given high first are swapped.
            s.Run("set 3 - Luck/Poor range 0,3-0.6");
            Assert.Equal((0.3f, 0.6f), Settings.Range(Settings.PoorRange));
            s.Run("set 3 - Luck/Poor range 0.8-0.2");
            Assert.Equal((0.2f, 0.8f), Settings.Range(Settings.PoorRange));

            // An unreadable range falls back to the 0.25-0.5 default on every read, yet the
            // warning is logged only once.
            s.Run("set 3 - Luck/Poor range half");
            Assert.Equal((0.25f, 0.5f), Settings.Range(Settings.PoorRange));
            Assert.Equal((0.25f, 0.5f), Settings.Range(Settings.PoorRange));
            Assert.Single(s.Log.ToString().Split('\n'), l => l.Contains("Poor range 'half' is not 'min-max'"));
        }

        [Fact]
        public void Stations_MatchByNameTokenOrPrefabName()
        {
            // The forge is matched by the plain name forge and the cauldron by a $ name token. The
            // workbench is not listed, so it gets no Recycle tab.
            using var s = new Session("[1 - General]\nStations = forge; $PIECE_CAULDRON\n");
            Assert.Contains("Recycle (240, 0)", s.Run("at forge", "show"));
            Assert.Contains("Recycle (240, 0)", s.Run("at cauldron", "show"));
            Assert.DoesNotContain("Recycle (240, 0)", s.Run("at workbench", "show"));
        }

        [Fact]
        public void ASettingChangedWhileRunning_TakesEffectAtOnce()
        {
            using var s = new Session();
            s.Run("at forge 2", "tab recycle");
            s.Pick("Bronze axe");
            Assert.Contains("slots: Wood 6 | Bronze 12\n", s.Show());
            // Turning off upgrades takes the level 2 axe from 6 Wood and 12 Bronze to 4 and 8
            // without reopening the view. The recycle then pays exactly that.
            string shown = s.Run("set 2 - Returns/Include upgrades false", "show");
            Assert.Contains("Upgrade materials are not given back.", shown);
            Assert.Contains("slots: Wood 4 | Bronze 8\n", shown);
            s.Run("press", "yes");
            Assert.Equal((24, 8), (s.Count("Wood"), s.Count("Bronze")));
        }

        [Fact]
        public void AnItemHoldingAPackedStonecutter_AlsoGivesBackTheKit()
        {
            using var s = new Session();
            // A recipe for the kit costing 10 Stone and 4 Wood is added to the game's database.
            var kit = new GameObject("ShackBenchStonecutter").AddComponent<ItemDrop>();
            ItemDrop Prefab(string name) => s.Host.Db.GetItemPrefab(name).GetComponent<ItemDrop>();
            s.Host.Db.m_recipes.Add(new Recipe
            {
                m_item = kit,
                m_resources = new[]
                {
                    new Piece.Requirement { m_resItem = Prefab("Stone"), m_amount = 10 },
                    new Piece.Requirement { m_resItem = Prefab("Wood"), m_amount = 4 },
                },
            });
            // The club's custom data marks it as holding the kit, so its 6 Wood grows to 10 and 10
            // Stone is added. Recycling it takes Wood from 20 to 30.
            s.Item("Club").m_customData["cysalia.bench.stonecutter"] = "1";

            Assert.Contains("slots: Wood 10 | Stone 10\n", s.Run("at workbench", "tab recycle", "show"));
            s.Run("press", "yes");
            Assert.Equal((30, 10), (s.Count("Wood"), s.Count("Stone")));
        }
    }
}

/*
 * Tests the paid facility tools: the calendar timeline and Reset, collision detection (CAD),
 * TruTow, screenshots, and the notes shown at the unpaid level. Tests open at a chosen paid level,
 * pick facility 0 or 2, and use scripted commands through Do. The shared helpers drag a view with
 * the pointer, choose the tenth of next month on the timeline, and remove the non-fleet aircraft
 * N200AC, which needs a confirmation.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Data.User;
using UnityEngine;
using UnityEngine.UI;
using UserInterface.Facility;
using Xunit;

namespace Tests
{
    public class FacilityToolsTests : AppTest
    {
        const string Timeline = Tab + "Timeline/";
        /// <summary>
        /// Read once for the class, so every test builds the same month name for the timeline.
        /// </summary>
        static readonly DateTime NextMonth = DateTime.Today.AddMonths(1);

        static void Drag(string view, Vector3 to)
        {
            var from = Find(Views + view).transform.position;
            // The pointer is pressed at the view's current position and moved to the target. There
            // is a 0.1-second wait before release.
            Do($"mouse {from.x} {from.y}", $"pointer down {Views}{view}", $"mouse {to.x} {to.y}", "wait 0.1", $"pointer up {Views}{view}");
        }

        /// <summary>
        /// The Calendar toggle has to be on before the timeline exists. Day indexes count from
        /// zero, so Day[9] is the tenth.
        /// </summary>
        static void ChooseNextMonthsTenth() =>
            Do($"toggle {Tab}Toolbar/Calendar on", $"toggle {Timeline}Months/{NextMonth.ToString("MMM", CultureInfo.InvariantCulture)} on", $"toggle {Timeline}Days/Day[9] on");

        static void RemoveNonFleetAircraft() =>
            Do($"toggle {Views}Aircraft/N200AC on", $"click {Tab}Toolbar/Remove", $"click {Tab}RemoveMenu/RemoveEntity", "click ConfirmDialog/Confirm");

        [Fact]
        public void TheCalendarShowsTheFacilityOnTheChosenDayAndMarksChanges()
        {
            Open(paidLevel: (int)UserPermission.ScrubHangars);
            Facility(0);
            Do($"toggle {Tab}Toolbar/Calendar on");
            Assert.Equal(DateTime.Today.ToString("MMM", CultureInfo.InvariantCulture), Find(Timeline + "Months").transform.GetChild(0).name);
            // The first day can be chosen only when today is the 1st, so earlier days of the
            // current month are not interactable.
            Assert.Equal(DateTime.Today.Day == 1, Find(Timeline + "Days/Day[0]").GetComponent<Toggle>().interactable);
            ChooseNextMonthsTenth();
            RemoveNonFleetAircraft();
            Assert.Equal(2, Count("Aircraft"));
            // After a change on the tenth, that day's cell turns red (192, 0, 0).
            Assert.Equal(new Color32(192, 0, 0, 255), (Color32)Find(Timeline + "Days/Day[9]").GetComponent<Image>().color);
            // N200AC is selected on the ninth, where it still exists. Moving to the tenth, where
            // it was removed, clears the selection and disables Move.
            Do($"toggle {Timeline}Days/Day[8] on", $"toggle {Views}Aircraft/N200AC on", $"toggle {Timeline}Days/Day[9] on");
            Assert.Equal("", Text(Tab + "Selected"));
            Assert.False(Find(Tab + "Toolbar/Move").GetComponent<Button>().IsInteractable());
            Do($"toggle {Tab}Toolbar/Calendar off");
            // Turning the calendar off goes back to today, where all three aircraft are still
            // present.
            Assert.Equal(3, Count("Aircraft"));
        }

        [Fact]
        public void ResetRemovesTheSelectedEntitysDayOrAfterAskingEveryEntitysDay()
        {
            Open(paidLevel: (int)UserPermission.ScrubHangars);
            Facility(0);
            ChooseNextMonthsTenth();
            RemoveNonFleetAircraft();
            Do($"toggle {Views}Aircraft/N100AC on");
            Drag("Aircraft/N100AC", Find(Views + "Aircraft/N100AC").transform.position + new Vector3(20, 0));
            // The drag on the tenth adds a second snapshot to aircraft 1.
            Assert.Equal(2, Stored("aircraft", 1)["snapshots"].AsArray().Count);
            // With N100AC selected, Reset drops only that aircraft's snapshot for the day. With
            // nothing selected, it asks first and then resets every entity, so N200AC returns.
            Do($"click {Timeline}Reset");
            Assert.Single(Stored("aircraft", 1)["snapshots"].AsArray());
            Do($"toggle {Views}Aircraft/N100AC off", $"click {Timeline}Reset");
            Assert.Equal("Note: All aircraft and obstacles will be reset to a previous date.", Text("ConfirmDialog/Message"));
            Do("click ConfirmDialog/Confirm");
            Assert.Equal(3, Count("Aircraft"));
            Assert.Single(Stored("aircraft", 2)["snapshots"].AsArray());
        }

        [Fact]
        public void CollisionDetectionMarksWhereEntitiesTouchWhileDragging()
        {
            Open(paidLevel: (int)UserPermission.CAD);
            Facility(0);
            Do($"toggle {Tab}Toolbar/CAD on");
            // N100AC's right wing tip is at x = 115 ft; N200AC is dragged across it.
            bool MarkedAtWingTip() => Find(Views + "ContactPoints").transform.Cast<Transform>().Any(m => Math.Abs(m.localPosition.x - 115) < 0.01f);
            Assert.True(Count("ContactPoints") > 0);
            // Contact points exist before the drag, but none of them is at the wing tip yet.
            Assert.False(MarkedAtWingTip());
            Drag("Aircraft/N200AC", Find(Views + "Aircraft/N100AC").transform.position + new Vector3(220, 0));
            Assert.True(MarkedAtWingTip());
            Do($"toggle {Tab}Toolbar/CAD off");
            Assert.Equal(0, Count("ContactPoints"));
        }

        [Fact]
        public void TruTowAsksWithoutGearDataAndGoesOffWhenAnotherEntityIsSelected()
        {
            Open(paidLevel: (int)UserPermission.TruTow);
            Facility(0);
            // N400VS has no gear data, so TruTow asks first; confirming turns it on anyway.
            Do($"toggle {Views}Aircraft/N400VS on", $"click {Tab}Toolbar/TruTow");
            Assert.StartsWith("Accurate TruTow data not available", Text("ConfirmDialog/Message"));
            Do("click ConfirmDialog/Confirm");
            var noGear = Find(Views + "Aircraft/N400VS").GetComponent<AircraftView>();
            Assert.True(noGear.activeTruTow);
            // Turning TruTow on for N100AC turns it off for N400VS, so only one aircraft has it at
            // a time.
            Do($"toggle {Views}Aircraft/N100AC on", $"click {Tab}Toolbar/TruTow");
            Assert.False(noGear.activeTruTow);
            Assert.True(Find(Views + "Aircraft/N100AC").GetComponent<AircraftView>().activeTruTow);
        }

        [Fact]
        public void AScreenshotIsCroppedToWhatIsShownAndSavedAsPngWithTheWatermarkText()
        {
            Open();
            Facility(0);
            // The watermark text is compared exactly, including the double space and the newline.
            Assert.Equal("Width 200  Depth 150\nMain door 180 x 40", Find(Tab + "View").transform.Find("Watermark/Text").GetComponent<Text>().text);
            var path = Path.Combine(Application.persistentDataPath, "shot.png");
            // The screenshot step reads its save path from Console input, so the path is queued
            // before the click.
            Console.SetIn(new StringReader(path + "\n"));
            Do($"click {Tab}Toolbar/Screenshot");
            // The 2 x 2 size is only a start; LoadImage replaces it with the PNG's own size, here
            // 850 x 600.
            var shot = new Texture2D(2, 2);
            Assert.True(shot.LoadImage(File.ReadAllBytes(path)));
            Assert.Equal((850, 600), (shot.width, shot.height));
            // After the shot, the toolbar is shown again and the move list stays hidden.
            Assert.True(Shown(Tab + "Toolbar"));
            Assert.False(Shown(Tab + "MoveList"));
        }

        [Fact]
        public void PaidFeaturesRefuseAtTheUnpaidLevel()
        {
            Open();
            Facility(2);
            Assert.False(Find(Tab + "Toolbar/Move").GetComponent<Button>().IsInteractable());
            Facility(0);
            Do($"toggle {Tab}Toolbar/CAD on");
            // The CAD toggle is turned back off and a note names the missing level.
            Assert.Equal("Note: Your access level does not include CAD (Collision Avoidance and Detection).", Text("InfoDialog/Message"));
            Assert.False(Find(Tab + "Toolbar/CAD").GetComponent<Toggle>().isOn);
            // Each InfoDialog is dismissed with OK before the next tool is tried.
            Do("click InfoDialog/OK", $"toggle {Tab}Toolbar/Calendar on");
            Assert.Equal("Note: Your access level does not include Scrubbable Hangars.", Text("InfoDialog/Message"));
            Assert.False(Shown(Tab + "Timeline"));
            Do("click InfoDialog/OK", $"toggle {Views}Aircraft/N100AC on", $"click {Tab}Toolbar/TruTow");
            Assert.Equal("Note: Your access level does not include TruTow.", Text("InfoDialog/Message"));
        }
    }
}

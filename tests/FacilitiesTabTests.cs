/*
 * Tests the facilities tab end to end. Each test opens the app through the AppTest helpers,
 * selects facilities and entities, and issues text commands such as "click", "select", "toggle"
 * and "pointer down" through Do. It then checks the scene objects found by path, and checks what
 * the test server stored by reading m_Server.data or the Stored and StoredFacilityToday helpers.
 */
using System.Linq;
using Data.User;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FacilitiesTabTests : AppTest
    {
        [Fact]
        public void OpeningTheTabListsFacilitiesAndFillsTheStatusLegend()
        {
            Open();
            // Item indexes count from zero, so Item[2] is the third entry in the list.
            Assert.Equal(4, Find(Tab + "FacilityList").transform.childCount);
            Assert.Equal("North Ramp", Text(Tab + "FacilityList/Item[2]/Label"));
            // The legend is clicked first; the StatusLegend text is checked only after that click.
            Do($"click {Tab}Toolbar/Legend");
            Assert.Equal("Available", Text(Tab + "StatusLegend/Status0/Text"));
        }

        [Fact]
        public void SelectingAFacilityShowsWhatIsInItOnTheDateAndItsParent()
        {
            Open();
            Facility(0);
            Assert.Equal(3, Count("Aircraft"));
            Assert.Equal(2, Count("Obstacles"));
            // The expected text for the second selection keeps its trailing space exactly.
            Assert.Equal("", Text(Tab + "Selected"));
            Facility(1);
            Assert.Equal(0, Count("Aircraft"));
            Assert.Equal("North Ramp ", Text(Tab + "Selected"));
        }

        [Fact]
        public void AnAircraftTooBigForTheDoorIsNotMoved()
        {
            Open();
            Facility(0);
            Pick("Aircraft/N100AC");
            Do($"click {Tab}Toolbar/Move", $"select {Tab}MoveList 1");
            Assert.StartsWith("Note: Aircraft will not fit through the hangar door.", Text("InfoDialog/Message"));
            // The stored value for aircraft 1 today stays 1, so the refused move wrote nothing to
            // the server.
            Assert.Equal(1u, StoredFacilityToday("aircraft", 1));
        }

        [Fact]
        public void AMovedAircraftIsSavedOnTheServer()
        {
            Open();
            // Before any Facility call the Move button is not interactable.
            Assert.False(Find(Tab + "Toolbar/Move").GetComponent<UnityEngine.UI.Button>().IsInteractable());
            Facility(0);
            Pick("Aircraft/N200AC");
            // Moving to entry 0 keeps N200AC in view. The second move, to entry 1, drops this
            // facility's aircraft count from 3 to 2 and stores 2 for aircraft 2. The aircraft is
            // then visible after selecting facility 1.
            Do($"click {Tab}Toolbar/Move", $"select {Tab}MoveList 0");
            Assert.True(Shown(Views + "Aircraft/N200AC"));
            Pick("Aircraft/N200AC");
            Do($"click {Tab}Toolbar/Move", $"select {Tab}MoveList 1");
            Assert.Equal(2, Count("Aircraft"));
            Assert.Equal(2u, StoredFacilityToday("aircraft", 2));
            Facility(1);
            Assert.True(Shown(Views + "Aircraft/N200AC"));
        }

        [Fact]
        public void PickingAFacilityInADetailsDialogSelectsIt()
        {
            Open();
            Facility(2);
            // The 1.2-second wait between pointer down and up is longer than the one-second hold,
            // so the press counts as a hold before the dialog's list is used.
            Do($"pointer down {Views}Facilities/Hangar 2", "wait 1.2", $"pointer up {Views}Facilities/Hangar 2", $"select {Views}FacilityEfficiencyDialog/Facilities 0");
            Assert.Equal("Hangar 2", Text(Views + "Name"));
        }

        [Fact]
        public void PlacingAFacilityUnderARampOffersNoRampThatWouldMakeACycle()
        {
            // At the default level, Move on facility 2 is not interactable (see
            // PaidFeaturesRefuseAtTheUnpaidLevel), so this test opens at the ActiveCampus level.
            Open(paidLevel: (int)UserPermission.ActiveCampus);
            Facility(2);
            Do($"click {Tab}Toolbar/Move");
            Assert.Equal("Place", Text(Tab + "Toolbar/Move/Text"));
            // For facility 2, only the "None" label is offered in the ramp list.
            Assert.Equal(new[] { "None" }, Find(Tab + "RampList").GetComponentsInChildren<UnityEngine.UI.Text>().Where(t => t.name == "Label").Select(t => t.text));
            Facility(0);
            Do($"click {Tab}Toolbar/Move", $"select {Tab}RampList 2");
            Assert.Equal(4u, StoredFacilityToday("facilities", 1));
        }

        [Fact]
        public void AFleetAircraftIsAddedAndSaved()
        {
            Open();
            Facility(0);
            Do($"click {Tab}Toolbar/Fleet", $"select {Tab}FleetList 0");
            Assert.True(Shown(Views + "Aircraft/N300AC"));
            Assert.Equal(1u, StoredFacilityToday("aircraft", 3));
        }

        [Fact]
        public void ASetStatusIsSaved()
        {
            Open();
            Facility(0);
            Pick("Obstacles/Workbench");
            Do($"click {Tab}Toolbar/Status", $"select {Tab}StatusList 2");
            // The stored status is the chosen list index, 2, and the status list closes once an
            // entry is chosen.
            Assert.Equal(2, (int)Stored("obstacles", 1)["status"]);
            Assert.False(Shown(Tab + "StatusList"));
        }

        [Fact]
        public void SortingSavesTheLayersOfAllEntitiesOfThatKind()
        {
            Open();
            Facility(0);
            Pick("Obstacles/Workbench");
            Do($"click {Tab}Toolbar/SortTop");
            // SortTop gives obstacle 1 layer 1 and obstacle 2 layer 0, so the layer of the other
            // obstacle is rewritten as well.
            Assert.Equal(1, (int)Stored("obstacles", 1)["sortLayer"]);
            Assert.Equal(0, (int)Stored("obstacles", 2)["sortLayer"]);
        }

        [Fact]
        public void RemovingANonFleetAircraftAsksFirst()
        {
            Open();
            Facility(0);
            Pick("Aircraft/N200AC");
            Do($"click {Tab}Toolbar/Remove", $"click {Tab}RemoveMenu/RemoveEntity");
            Assert.Equal("The selected aircraft is not in a fleet and will be deleted.", Text("ConfirmDialog/Message"));
            Do("click ConfirmDialog/Confirm");
            Assert.False(Shown(Views + "Aircraft/N200AC"));
            Assert.Equal(0u, StoredFacilityToday("aircraft", 2));
        }

        [Fact]
        public void RemovingAllAsksThenEmptiesTheFacilityForTheDate()
        {
            Open();
            Facility(0);
            Do($"click {Tab}Toolbar/Remove", $"click {Tab}RemoveMenu/RemoveAll");
            Assert.Equal("All aircraft and obstacles in this facility will be removed for this date.", Text("ConfirmDialog/Message"));
            Do("click ConfirmDialog/Confirm");
            // Both counts fall to zero, and obstacle 2's stored value for today becomes 0.
            Assert.Equal(0, Count("Aircraft") + Count("Obstacles"));
            Assert.Equal(0u, StoredFacilityToday("obstacles", 2));
        }

        [Fact]
        public void TheLabelsPreferenceIsSaved()
        {
            Open();
            Facility(0);
            Do($"click {Tab}Toolbar/Labels");
            // The Labels toggle is checked in the first organisation's prefs on the server, not
            // only in the scene.
            lock (m_Server.data) Assert.True((bool)m_Server.data["production"]["organisations"][0]["prefs"]["showDisplayLabels"]);
        }

        [Fact]
        public void AUserWithoutWriteAccessIsWarnedThatChangesWillBeDiscarded()
        {
            Open("viewer");
            Facility(0);
            var view = Find(Views + "Aircraft/N100AC").transform.position;
            // The viewer drags N100AC 20 units to the right. The warning appears only on leaving
            // the facility, and aircraft 1's stored value stays 1.
            Do($"mouse {view.x} {view.y}", $"pointer down {Views}Aircraft/N100AC", $"mouse {view.x + 20} {view.y}", "wait 0.1", $"pointer up {Views}Aircraft/N100AC");
            Facility(1);
            Assert.Equal("Note: Your changes to aircraft will be discarded.", Text("ConfirmDialog/Message"));
            Assert.Equal(1u, StoredFacilityToday("aircraft", 1));
        }
    }
}

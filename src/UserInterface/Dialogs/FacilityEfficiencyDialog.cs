/*
 * Create builds the dialog from its prefab, stores the facility and the list mode, and subscribes
 * to the list box. It then calls SetSnapshotDate, which works out the figures for that date.
 * Calling SetSnapshotDate again recomputes them and rebuilds the list. Selecting a list item
 * closes the dialog and raises onSelectFacilityCB with the chosen facility.
 */
using System;
using System.Globalization;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;

using Data.Json;
using Data.User;
using UserInterface.Generic;

namespace UserInterface.Dialogs {
	/// <summary>
	/// Efficiency (area used by what is in the facility / its area) and revenue of a facility on
	/// a date, with a list of facilities to open.
	/// </summary>
	public class FacilityEfficiencyDialog : Dialog {
		public delegate void OnSelectFacilityCallback(UserFacility facility);
		public event OnSelectFacilityCallback onSelectFacilityCB;

		[SerializeField] Text m_txtEfficiency = null;
		[SerializeField] Text m_txtRevenue = null;
		[SerializeField] ListBox m_ListBoxFacilities = null;
		[SerializeField] GameObject m_PrefabListBoxTextItem = null;

		UserFacility m_Facility;
		bool m_ListChildFacilities;

		public static FacilityEfficiencyDialog Create(UserFacility userFacility, bool listChildFacilities, DateTime snapshotDate, Transform parent) {
			FacilityEfficiencyDialog dialog = Create<FacilityEfficiencyDialog>("Dialogs/FacilityEfficiencyDialog", parent);
			dialog.m_Facility = userFacility;
			dialog.m_ListChildFacilities = listChildFacilities;
			dialog.m_ListBoxFacilities.onSelectedItemCB += dialog.OnSelect_Facility;
			dialog.SetSnapshotDate(snapshotDate);
			return dialog;
		}

		public void SetSnapshotDate(DateTime snapshotDate) {
			UserProfile user = UserProfile.currentUser;
			uint id = m_Facility.id;
			// Child facilities are those whose parent facility on this date is the shown one.
			UserFacility[] children = user.userFacilities.Where(f => f.GetFacilityID(snapshotDate) == id).ToArray();
			// Aircraft, obstacles and child facilities in the facility on that date all count
			// toward the totals.
			UserEntity[] entities = user.GetAircraftInFacility(snapshotDate, id).Concat<UserEntity>(user.GetObstaclesInFacility(snapshotDate, id)).Concat(children).ToArray();

			// For example, 1500 square feet used in a 2000 square foot facility shows "75.0%".
			m_txtEfficiency.text = (entities.Sum(e => e.GetEfficiencyArea()) / m_Facility.GetArea()).ToString("0.0%", CultureInfo.InvariantCulture);
			// The custom format has no thousands separator: 1234.5 shows "$1234.50".
			m_txtRevenue.text = entities.Sum(e => e.GetRevenue()).ToString("$0.00", CultureInfo.InvariantCulture);

			// The list is cleared so that a later date replaces the items instead of adding to
			// them.
			m_ListBoxFacilities.Clear();
			// Lists either the child facilities or only the shown facility itself.
			foreach (UserFacility facility in m_ListChildFacilities ? children : new[] { m_Facility }) {
				ListBoxItem item = ListBoxItem.Create(m_PrefabListBoxTextItem, facility.nameA, facility.nameB);
				// userData carries the facility through to OnSelect_Facility.
				item.userData = facility;
				m_ListBoxFacilities.AddItem(item);
			}
		}

		void OnSelect_Facility(ListBoxItem item) {
			Close();
			// The dialog closes before listeners are told, so a listener may open another dialog.
			onSelectFacilityCB?.Invoke((UserFacility)item.userData);
		}
	}
}

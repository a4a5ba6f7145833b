/*
 * Create fills the dialog's texts from an obstacle and looks up the facility for the button from
 * the id passed in. The button closes the dialog and, if a facility was found, raises
 * onSelectFacilityCB with it.
 */
using System.Globalization;

using UnityEngine;
using UnityEngine.UI;

using Data.Json;
using Data.User;

namespace UserInterface.Dialogs {
	/// <summary>
	/// Details of an obstacle, with a button that opens the facility it is in.
	/// </summary>
	public class ObstacleDetailsDialog : Dialog {
		public delegate void OnSelectFacilityCallback(UserFacility facility);
		public event OnSelectFacilityCallback onSelectFacilityCB;

		[SerializeField] Text m_txtDescription = null;
		[SerializeField] Text m_txtType = null;
		[SerializeField] Text m_txtSize = null;
		[SerializeField] Text m_txtStatus = null;
		[SerializeField] Text m_txtFacility = null;

		UserFacility m_Facility;

		public static ObstacleDetailsDialog Create(UserObstacle userObstacle, uint facilityID, Transform parent) {
			ObstacleDetailsDialog dialog = Create<ObstacleDetailsDialog>("Dialogs/ObstacleDetailsDialog", parent);
			dialog.m_txtDescription.text = userObstacle.description;
			// An unknown obstacle type leaves this text null.
			dialog.m_txtType.text = userObstacle.obstacleType?.name;
			// The invariant culture keeps '.' as the decimal point, so width 12.5 and length 40
			// give "12.5 x 40 ft".
			dialog.m_txtSize.text = string.Format(CultureInfo.InvariantCulture, "{0} x {1} ft", userObstacle.width, userObstacle.length);
			// status is used as an index into the account's statusCategories, so it must be within
			// that list's range.
			dialog.m_txtStatus.text = UserProfile.currentUser.userPrefs.statusCategories[userObstacle.status].statusName;
			// Uses the facilityID argument, not a field of the obstacle; 0 or an unknown id gives
			// null and an empty label.
			dialog.m_Facility = UserProfile.currentUser.GetUserFacilityByID(facilityID);
			dialog.m_txtFacility.text = dialog.m_Facility == null ? "" : dialog.m_Facility.nameA + " " + dialog.m_Facility.nameB;
			return dialog;
		}

		public void OnClick_Facility() {
			Close();
			// When no facility was found, the button only closes the dialog.
			if (m_Facility != null) { onSelectFacilityCB?.Invoke(m_Facility); }
		}
	}
}

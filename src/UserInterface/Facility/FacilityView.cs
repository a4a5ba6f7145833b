/*
 * Shows a UserFacility as a draggable entity on the UI. Initialize sets up the facility renderer,
 * sizes the RectTransform to the facility bounds and then runs the shared entity setup. Each
 * frame, Update recolors the backing: cyan while the Toggle is on. The lock outline shows only
 * while the entity is locked. Opening details needs the HUD build flag and facility write access.
 * The efficiency dialog's selections are re-raised through onSelectFacilityCB, and later snapshot
 * dates are pushed to the open dialog. Create instantiates the prefab and calls Initialize.
 */
using System;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using Data.Config;
using Data.Json;
using Data.User;

using UserInterface.Dialogs;
using UserInterface.Generic;

namespace UserInterface.Facility {

	public class FacilityView : EntityView {
		public UserFacility userFacility { get; private set; }
		public event FacilityEfficiencyDialog.OnSelectFacilityCallback onSelectFacilityCB;

		[SerializeField] FacilityRenderer m_FacilityRenderer = null;
		[SerializeField] LineRendererUI m_LockOutline = null;
		
		FacilityEfficiencyDialog m_FacilityDialog = null;
		
		public void Initialize(UserFacility userFacility, DateTime snapshotDate, ContactPointController contactPointController, Transform labelContainer) {
			this.userFacility = userFacility;
			name = userFacility.nameA+" "+userFacility.nameB;

			m_FacilityRenderer.Initialize(userFacility, snapshotDate);
			// The renderer is only a visual here; interaction is left to the entity view.
			m_FacilityRenderer.detectCollisions = false;
			m_FacilityRenderer.interactable = false;
			m_FacilityRenderer.showFadedOverlay = false;
			m_FacilityRenderer.nameFontSize = 22;
		
			// The outline uses the facility's own vertices with width 1. It stays hidden until
			// RefreshColor sees the entity locked.
			m_LockOutline.Initialize(userFacility.GetVertices(), 1.0f);
			m_LockOutline.enabled = false;

			GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, userFacility.GetBounds().width);
			GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, userFacility.GetBounds().height);

			InitializeEntity(userFacility, snapshotDate, contactPointController, userFacility.nameA+" "+userFacility.nameB, labelContainer);

			// Write access is read once here, so a permission change after initialization does not
			// change what the user can rotate, drag or move.
			canRotate = canDrag = canMove = UserProfile.currentUser.HasWriteAccess(WritePermission.Facilities);
		}

		protected override void OnChange_Date() {
            // The dialog exists only after OpenDetailsDialog has succeeded, hence the null check.
            // The field keeps the most recently created dialog.
            m_FacilityDialog?.SetSnapshotDate(snapshotDate);
		}

		protected override void Update() {
			base.Update();
			RefreshColor();
		}

		/// <summary>
		/// Called every frame from Update, so the highlight and lock outline follow the toggle and
		/// lock state without any events.
		/// </summary>
		public override void RefreshColor() {
			if (GetComponent<Toggle>().isOn) {
				m_FacilityRenderer.backColor = new Color32(0, 255, 255, 255);
			}
			else {
				m_FacilityRenderer.backColor = AppConstants.facilityBackingColor;
			}

			m_LockOutline.enabled = userEntity.isLocked;
		}

		protected override Dialog OpenDetailsDialog() {
			if (!BuildConfig.current.facilityHUDEnabled) { return null; }
			
			if (!UserProfile.currentUser.HasWriteAccess(WritePermission.Facilities)) {
				InfoDialog.Create(AppConstants.infoPrefix+"You need write-access to open facility details.", "OK");
				return null;
			}

			// Kept in a field so OnChange_Date can send later snapshot dates to this dialog.
			m_FacilityDialog = FacilityEfficiencyDialog.Create(userFacility, false, snapshotDate, m_LabelContainer.parent);
			m_FacilityDialog.onSelectFacilityCB += OnSelectFacility;
			return m_FacilityDialog;
		}

		void OnSelectFacility(UserFacility facility) {
			onSelectFacilityCB?.Invoke(facility);
		}

		public static FacilityView Create(UserFacility userFacility, DateTime snapshotDate, ContactPointController contactPointController, Transform parent=null, Transform labelContainer=null) {
			// Needs a prefab at Resources path Facility/FacilityView that carries a FacilityView
			// component.
			GameObject newEntity = Instantiate(Resources.Load<GameObject>("Facility/FacilityView"));
			newEntity.transform.SetParent(parent);

			FacilityView entityView = newEntity.GetComponent<FacilityView>();
			entityView.Initialize(userFacility, snapshotDate, contactPointController, labelContainer);
			return entityView;
		}
	}
}

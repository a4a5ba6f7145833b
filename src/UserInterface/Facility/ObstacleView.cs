/*
 * Shows a UserObstacle as an entity whose look depends on its status category and lock state.
 * Initialize sizes the RectTransform to the obstacle bounds at the snapshot date and centres the
 * entity renderer. It then builds a lock fill polygon and, for one obstacle type, an outline, both
 * aligned to the renderer's offset. Update recolors every frame from the status category, the
 * Toggle state and the lock flag. Opening details needs the HUD build flag and obstacle write
 * access. Facility selections from the details dialog are re-raised through onSelectFacilityCB.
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

	public class ObstacleView : EntityView {
		public UserObstacle userObstacle { get; private set; }
		public event ObstacleDetailsDialog.OnSelectFacilityCallback onSelectFacilityCB;

		[SerializeField] LineRendererUI m_Outline = null;
		[SerializeField] PolygonRenderer m_LockFill = null;

		public void Initialize(UserObstacle userObstacle, DateTime snapshotDate, ContactPointController contactPointController, Transform labelContainer) {
			this.userObstacle = userObstacle;
			name = userObstacle.description;
			GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, userObstacle.GetBounds(snapshotDate).width);
			GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, userObstacle.GetBounds(snapshotDate).height);

			InitializeEntity(userObstacle, snapshotDate, contactPointController, userObstacle.description, labelContainer);
			// Negating the centre point shifts the drawn shape so the obstacle's centre sits at
			// the view's origin.
			m_EntityRenderer.customOffset = -userObstacle.GetCenterPoint();
			
			// Fill thickness is 5% of the smaller bound side. For example, bounds of 40 by 100
			// give 40 * 0.05 = 2.
			float thickness = 1;
			Vector2 size = userObstacle.GetBounds(snapshotDate).size;
			if (size.x < size.y) {
				thickness = size.x * 0.05f;
			} else {
				thickness = size.y * 0.05f;
			}

			// The status is used directly as an index into the user's status categories, so it
			// must be a valid index there.
			StatusCategory statusCategory = UserProfile.currentUser.userPrefs.statusCategories[userObstacle.status];
			m_LockFill.Initialize(userObstacle.GetVertices(thickness), userObstacle.GetTriangles(), userObstacle.GetUVs(), userObstacle.GetTexture());
			m_LockFill.color = statusCategory.backgroundColor;
			m_LockFill.enabled = userEntity.isLocked;

			// Only obstacles whose type id is 8 get an outline; all others have it disabled.
			if (userObstacle.obstacleType.id == 8) {
				m_Outline.Initialize(userObstacle.GetVertices(), 1.0f);
			} else {
				m_Outline.enabled = false;
			}

			// Both overlays copy the renderer's offset, set after InitializeEntity and
			// customOffset above, so they line up with the shape.
			m_LockFill.customOffset = m_EntityRenderer.offset;
			m_Outline.customOffset = m_EntityRenderer.offset;
		}

		protected override void Update() {
			base.Update();
			RefreshColor();
		}

		public override void RefreshColor() {
			// With no logged-in user the colors are left as they are, because the status
			// categories come from the user's prefs.
			if (!UserProfile.currentUser.isLoggedIn) { return; }

			StatusCategory statusCategory = UserProfile.currentUser.userPrefs.statusCategories[userEntity.status];

			Color checkColor;
			if (GetComponent<Toggle>().isOn) {
				checkColor = new Color32(0, 255, 255, 255);
			} else {
				checkColor = statusCategory.backgroundColor;
			}

			// When locked, the body takes the fixed locked color and the fill carries the
			// highlight or status color. When unlocked, the body itself shows it.
			if (userEntity.isLocked) {
				m_EntityRenderer.color = AppConstants.lockedColor;
				m_LockFill.color = checkColor;
			} else {
				m_EntityRenderer.color = checkColor;
			}

			m_LockFill.enabled = userEntity.isLocked;
        }

		protected override Dialog OpenDetailsDialog() {
			if (!BuildConfig.current.obstacleHUDEnabled) { return null; }

			if (!UserProfile.currentUser.HasWriteAccess(WritePermission.Obstacles)) {
				InfoDialog.Create(AppConstants.infoPrefix+"You need write-access to open obstacle details.", "OK");
				return null;
			}

			// The dialog gets the facility that holds the obstacle at this view's snapshot date.
			// Unlike the facility view, this dialog is not kept for later date updates.
			ObstacleDetailsDialog dialog = ObstacleDetailsDialog.Create(userObstacle, userObstacle.GetFacilityID(snapshotDate), m_LabelContainer.parent);
			dialog.onSelectFacilityCB += OnSelectFacility;
			return dialog;
		}

		void OnSelectFacility(UserFacility facility) {
			onSelectFacilityCB?.Invoke(facility);
		}

		public static ObstacleView Create(UserObstacle userObstacle, DateTime snapshotDate, ContactPointController contactPointController, Transform parent=null, Transform labelContainer=null) {
			GameObject newEntity = Instantiate(Resources.Load<GameObject>("Facility/ObstacleView"));
			newEntity.transform.SetParent(parent);

			ObstacleView entityView = newEntity.GetComponent<ObstacleView>();
			entityView.Initialize(userObstacle, snapshotDate, contactPointController, labelContainer);
			return entityView;
		}
	}
}

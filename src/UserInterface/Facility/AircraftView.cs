/*
 * Builds an aircraft's view from its UserAircraft and names the GameObject after the tail. It also
 * prepares a TruTow circle, hidden at first, that can be switched on. Each frame the shape is
 * recoloured by selection, lock and status.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using Data.Json;
using Data.User;
using UserInterface.Generic;

namespace UserInterface.Facility {
	/// <summary>
	/// Plan view of an aircraft. TruTow shows the circle it sweeps turning about its centre.
	/// </summary>
	public class AircraftView : EntityView {
		[SerializeField] LineRendererUI m_TruTow = null;

		public UserAircraft userAircraft { get; private set; }
		public bool activeTruTow { get { return m_TruTow.enabled; } }

		public void SetTruTow(bool isOn) {
			m_TruTow.enabled = isOn;
		}

		void Initialize(UserAircraft userAircraft, DateTime snapshotDate, ContactPointController contactPointController, Transform labelContainer) {
			this.userAircraft = userAircraft;
			name = userAircraft.tail;
			InitializeEntity(userAircraft, snapshotDate, contactPointController, userAircraft.tail, labelContainer);

			// Half the diagonal: a 30 by 40 aircraft has a diagonal of 50, so the radius is 25 and
			// the circle passes through the corners of its bounds.
			float radius = new Vector2(userAircraft.GetWidth(), userAircraft.GetHeight()).magnitude / 2;
			// The outline closes itself, so the 32 points give 32 lines.
			Vector2[] circle = new Vector2[32];
			for (int i = 0; i < circle.Length; i++) {
				// The angle steps by 2π/32, which is 11.25 degrees.
				float angle = i * 2 * Mathf.PI / circle.Length;
				circle[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
			}
			m_TruTow.Initialize(circle, 1.0f);
			SetTruTow(false);
		}

		protected override void Update() {
			base.Update();
			RefreshColor();
		}

		public override void RefreshColor() {
			// While logged out the colour keeps its last value.
			if (!UserProfile.currentUser.isLoggedIn) { return; }

			// Selection overrides lock and status.
			if (GetComponent<Toggle>().isOn) {
				m_EntityRenderer.color = new Color32(0, 255, 255, 255);
			} else if (userEntity.isLocked) {
				m_EntityRenderer.color = AppConstants.lockedColor;
			} else {
				// The user's status categories must hold an entry for this status.
				m_EntityRenderer.color = UserProfile.currentUser.userPrefs.statusCategories[userEntity.status].backgroundColor;
			}
		}

		public static AircraftView Create(UserAircraft userAircraft, DateTime snapshotDate, ContactPointController contactPointController, Transform parent = null, Transform labelContainer = null) {
			// The prefab must carry an AircraftView.
			AircraftView view = Instantiate(Resources.Load<GameObject>("Facility/AircraftView"), parent).GetComponent<AircraftView>();
			view.Initialize(userAircraft, snapshotDate, contactPointController, labelContainer);
			return view;
		}
	}
}

/*
 * Draws one facility on a date. Awake builds its own child parts, and Initialize fits the
 * facility's bounds and draws floor and walls. Refresh then brings three containers of views in
 * line with the facilities, obstacles and aircraft in the facility on that date. It keeps views
 * whose entity remains, destroys the rest, and creates views for new entities. All view toggles
 * share one group, whose changes raise the selection event; contact-point markers are rebuilt
 * after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;

using Data.Json;
using Data.User;
using UserInterface.Generic;

namespace UserInterface.Facility {
	/// <summary>
	/// Draws a facility on a date with views of what is in it. Renderer-local units are feet; the
	/// facility's local space maps into it centred on its bounds.
	/// </summary>
	public class FacilityRenderer : MonoBehaviour {
		public event Action<EntityView> onSelectedEntityCB;
		public event Action<EntityView> onChangedEntityCB;
		public event Action<UserFacility> onOpenFacilityCB;

		public bool interactable = true;

		Image m_Background, m_Overlay;
		PolygonRenderer m_Floor;
		LineRendererUI m_Walls, m_SafetyMargin;
		Transform m_Facilities, m_Obstacles, m_Aircraft, m_Labels;
		ContactPointController m_ContactPoints;
		Text m_Name;
		ToggleGroup m_ToggleGroup;

		UserFacility m_Facility;
		DateTime m_Date;
		Color m_BackColor = AppConstants.facilityBackingColor;
		/// <summary>
		/// m_RefreshNextFrame is set by views destroyed while still shown and is handled in Update.
		/// </summary>
		bool m_DetectCollisions, m_ShowFadedOverlay = true, m_ScreenshotMode, m_RefreshNextFrame;

		/// <summary>
		/// Only active children count, so views removed this frame but not yet destroyed are
		/// skipped.
		/// </summary>
		public IEnumerable<FacilityView> facilityViews { get { return Views(m_Facilities).Cast<FacilityView>(); } }
		public IEnumerable<ObstacleView> obstacleViews { get { return Views(m_Obstacles).Cast<ObstacleView>(); } }
		public IEnumerable<AircraftView> aircraftViews { get { return Views(m_Aircraft).Cast<AircraftView>(); } }
		IEnumerable<EntityView> allViews { get { return Views(m_Facilities).Concat(Views(m_Obstacles)).Concat(Views(m_Aircraft)); } }

		public bool detectCollisions {
			get { return m_DetectCollisions; }
			// Markers appear or disappear at once, which needs Awake to have run.
			set { m_DetectCollisions = value; m_ContactPoints.Refresh(); }
		}
		public bool showFadedOverlay {
			get { return m_ShowFadedOverlay; }
			// The overlay shows only when it is wanted and a background is shown.
			set { m_ShowFadedOverlay = value; m_Overlay.enabled = value && m_Background.enabled; }
		}
		public int nameFontSize {
			get { return m_Name.fontSize; }
			set { m_Name.fontSize = value; }
		}
		public Color backColor {
			get { return m_BackColor; }
			// The floor takes the new colour unless screenshot mode keeps it white.
			set { m_BackColor = value; SetScreenshotMode(m_ScreenshotMode); }
		}
		public bool IsMouseOverView {
			get { return RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, Input.mousePosition); }
		}
		public Vector3 backgroundWorldPosition { get { return m_Background.transform.position; } }

		void Awake() {
			// Parts become children in creation order, so later ones draw on top: Background,
			// Floor, Overlay, Walls and so on.
			m_Background = Part<Image>("Background");
			m_Floor = Part<PolygonRenderer>("Floor");
			m_Overlay = Part<Image>("Overlay");
			m_Overlay.color = new Color(1, 1, 1, 0.5f);
			m_Walls = Part<LineRendererUI>("Walls");
			m_SafetyMargin = Part<LineRendererUI>("SafetyMargin");
			m_Facilities = Part<Transform>("Facilities");
			m_Obstacles = Part<Transform>("Obstacles");
			m_Aircraft = Part<Transform>("Aircraft");
			m_ContactPoints = Part<ContactPointController>("ContactPoints");
			m_Labels = Part<Transform>("Labels");
			// Entity labels stay hidden until ShowEntityLabels.
			m_Labels.gameObject.SetActive(false);
			m_Name = Part<Text>("Name");
			m_ToggleGroup = gameObject.AddComponent<ToggleGroup>();
			SetScreenshotMode(false);
			// Clear leaves every part disabled until Initialize.
			Clear();
		}

		T Part<T>(string partName) where T : Component {
			GameObject part = new GameObject(partName);
			part.transform.SetParent(transform);
			// A new GameObject has only a Transform, so Part<Transform> returns it and any other
			// type is added.
			return part.GetComponent<T>() ?? part.AddComponent<T>();
		}

		/// <summary>
		/// False (and nothing shown) when the facility is in a hierarchy cycle on the date.
		/// </summary>
		public bool Initialize(UserFacility facility, DateTime date) {
			Clear();
			m_Facility = facility;
			m_Date = date;

			// Fits the facility's bounds into the parent's rect; inside a view (no size) the
			// facility's origin stays at the parent's origin.
			Rect bounds = facility.GetBounds();
			RectTransform rectTransform = (RectTransform)transform, parent = transform.parent as RectTransform;
			rectTransform.sizeDelta = bounds.size;
			float scale = 1;
			if (parent != null && parent.sizeDelta.x > 0 && parent.sizeDelta.y > 0) {
				// With a parent of 800 by 600 and bounds of 200 by 100, the scale is min(4, 6) =
				// 4, so the whole facility fits.
				scale = Mathf.Min(parent.sizeDelta.x / bounds.width, parent.sizeDelta.y / bounds.height);
			} else {
				rectTransform.localPosition = bounds.center;
			}
			rectTransform.localScale = new Vector3(scale, scale, 1);
			foreach (Transform part in new[] { m_Walls.transform, m_SafetyMargin.transform, m_Facilities, m_Obstacles, m_Aircraft, m_ContactPoints.transform, m_Labels }) {
				// Shifting by minus the bounds' centre puts a facility-local point at that centre
				// on the renderer's origin.
				part.localPosition = -bounds.center;
			}
			m_Floor.Initialize(facility.GetVertices(), facility.GetTriangles(), facility.GetUVs(), null);
			m_Floor.customOffset = -bounds.center;
			m_Overlay.rectTransform.sizeDelta = bounds.size;
			m_Walls.Initialize(facility.GetVertices(), 1.0f);
			// The margin outline comes from the vertices for the user's collision buffer.
			m_SafetyMargin.Initialize(facility.GetVertices(UserProfile.currentUser.userPrefs.collisionBuffer), 1.0f);
			return Refresh();
		}

		/// <summary>
		/// Brings the views in line with the facility and date, keeping existing ones.
		/// </summary>
		public bool Refresh() {
			// With no facility there is nothing to bring in line, which counts as success.
			if (m_Facility == null) { return true; }

			UserProfile user = UserProfile.currentUser;
			// A facility in its own ancestry on the date is hidden and reported as false.
			if (m_Facility.IsDescendentOf(m_Facility, m_Date)) {
				Hide();
				return false;
			}

			m_Floor.enabled = true;
			m_Name.text = m_Facility.nameA + " " + m_Facility.nameB;
			uint id = m_Facility.id;
			// Nested facilities are those whose facility on the date is this one.
			Sync(m_Facilities, user.userFacilities.Where(f => f.GetFacilityID(m_Date) == id), e => FacilityView.Create((UserFacility)e, m_Date, m_ContactPoints, m_Facilities, m_Labels));
			Sync(m_Obstacles, user.GetObstaclesInFacility(m_Date, id), e => ObstacleView.Create((UserObstacle)e, m_Date, m_ContactPoints, m_Obstacles, m_Labels));
			Sync(m_Aircraft, user.GetAircraftInFacility(m_Date, id), e => AircraftView.Create((UserAircraft)e, m_Date, m_ContactPoints, m_Aircraft, m_Labels));
			SetBackground(m_Facility.backgroundMeta);
			// Runs after the sync, so markers reflect the current views.
			m_ContactPoints.Refresh();
			return true;
		}

		void Update() {
			if (m_RefreshNextFrame) {
				// The flag is cleared first; views that Refresh removes are already inactive, so
				// they do not set it again.
				m_RefreshNextFrame = false;
				Refresh();
			}
		}

		internal void RefreshNextFrame() {
			m_RefreshNextFrame = true;
		}

		public void SetSnapshotDate(DateTime date) {
			m_Date = date;
			Refresh();
		}

		void Sync(Transform container, IEnumerable<UserEntity> entities, Func<UserEntity, EntityView> create) {
			// Entities matched by a view are struck from this copy, so what is left needs new
			// views.
			List<UserEntity> shown = entities.ToList();
			// The copy lets views be removed while looping.
			foreach (EntityView view in Views(container).ToList()) {
				if (!shown.Remove(view.userEntity)) {
					// A selected view that goes ends the selection, as its toggle going off does.
					view.GetComponent<Toggle>().isOn = false;
					Remove(view.gameObject);
				} else {
					view.SetSnapshotDate(m_Date);
					// A nested facility view's inner renderer follows the date as well.
					if (view is FacilityView) { view.GetComponentInChildren<FacilityRenderer>().SetSnapshotDate(m_Date); }
				}
			}
			foreach (UserEntity entity in shown) { Add(create(entity)); }
			// A higher sortLayer draws later and so on top; OrderBy is stable, so equal layers
			// keep their current order.
			foreach (EntityView view in Views(container).OrderBy(v => v.userEntity.sortLayer).ToList()) {
				view.transform.SetAsLastSibling();
			}
		}

		void Add(EntityView view) {
			Toggle toggle = view.GetComponent<Toggle>();
			toggle.group = m_ToggleGroup;
			// When selection moves from A to B, A turning off sees B on, so null is raised only
			// once nothing at all is selected.
			toggle.onValueChanged.AddListener(isOn => {
				if (isOn) {
					onSelectedEntityCB?.Invoke(view);
				} else if (!allViews.Any(v => v.GetComponent<Toggle>().isOn)) {
					onSelectedEntityCB?.Invoke(null);
				}
			});
			// Both kinds forward a chosen facility as onOpenFacilityCB.
			if (view is FacilityView) { ((FacilityView)view).onSelectFacilityCB += OpenFacility; }
			if (view is ObstacleView) { ((ObstacleView)view).onSelectFacilityCB += OpenFacility; }
		}

		void OpenFacility(UserFacility facility) {
			onOpenFacilityCB?.Invoke(facility);
		}

		internal void OnChangedEntity(EntityView view) {
			onChangedEntityCB?.Invoke(view);
		}

		static IEnumerable<EntityView> Views(Transform container) {
			return container.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.GetComponent<EntityView>());
		}

		static void Remove(GameObject go) {
			// Deactivating first drops the view from Views at once, since Destroy waits for the
			// frame's end. It also stops the view's OnDestroy from asking for another refresh.
			go.SetActive(false);
			Destroy(go);
		}

		/// <summary>
		/// Destroys the views, contact point markers and labels and forgets the facility.
		/// </summary>
		public void Clear() {
			Hide();
			m_Facility = null;
			m_Background.sprite = null;
		}

		void Hide() {
			foreach (Transform container in new[] { m_Facilities, m_Obstacles, m_Aircraft, m_ContactPoints.transform, m_Labels }) {
				foreach (Transform child in container) { Remove(child.gameObject); }
			}
			// Hiding keeps the facility, so a later Refresh can show it again.
			m_Floor.enabled = m_Background.enabled = m_Overlay.enabled = m_Walls.enabled = m_SafetyMargin.enabled = false;
			m_Name.text = "";
		}

		public void ShowEntityLabels() {
			m_Labels.gameObject.SetActive(true);
		}

		public void HideEntityLabels() {
			m_Labels.gameObject.SetActive(false);
		}

		public void RemoveAllObstacles() {
			foreach (Transform child in m_Obstacles) { Remove(child.gameObject); }
			m_ContactPoints.Refresh();
		}

		public void RemoveAllAircraft() {
			foreach (Transform child in m_Aircraft) { Remove(child.gameObject); }
			m_ContactPoints.Refresh();
		}

		public void AddAircraft(UserAircraft userAircraft) {
			if (aircraftViews.Any(v => v.userAircraft == userAircraft)) { return; }
			// The next Refresh removes this view if the aircraft is not in the facility on that
			// date.
			Add(AircraftView.Create(userAircraft, m_Date, m_ContactPoints, m_Aircraft, m_Labels));
			m_ContactPoints.Refresh();
		}

		public void DeselectEntity() {
			foreach (EntityView view in allViews) { view.GetComponent<Toggle>().isOn = false; }
		}

		public void SetScreenshotMode(bool isOn) {
			m_ScreenshotMode = isOn;
			// Screenshot mode shows a white floor in place of the back colour.
			m_Floor.color = isOn ? Color.white : m_BackColor;
		}

		public void SetBackgroundTexture(Texture2D texture) {
			m_Background.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
			// Sized in texture pixels; the meta's scale turns these into feet.
			m_Background.rectTransform.sizeDelta = new Vector2(texture.width, texture.height);
			m_Background.enabled = true;
			// Reapplying the setter shows the overlay now that a background is on.
			showFadedOverlay = m_ShowFadedOverlay;
		}

		/// <summary>
		/// Null hides the background. A meta without a texture keeps the one already set.
		/// </summary>
		public void SetBackground(UserFacilityBackground meta) {
			if (meta == null) {
				m_Background.sprite = null;
			} else if (meta.texture != null) {
				SetBackgroundTexture(meta.texture);
			}
			SetBackgroundMetaOnly(meta);
		}

		/// <summary>
		/// Places the background (scale: feet per pixel) and shows walls and safety margin as the
		/// meta says (both with no meta; never for a ramp). Cropped to the interior (when not
		/// editing) the background is drawn as part of the floor.
		/// </summary>
		public void SetBackgroundMetaOnly(UserFacilityBackground meta, bool isEditing = false) {
			Transform background = m_Background.transform;
			m_Background.enabled = m_Background.sprite != null;
			if (meta != null) {
				background.localPosition = meta.position;
				background.localEulerAngles = new Vector3(0, 0, meta.rotation);
				background.localScale = new Vector3(meta.scale, meta.scale, 1);
			}
			// Ramps never have walls or a safety margin, and neither does a renderer with no
			// facility.
			bool hasWalls = m_Facility != null && m_Facility.type != UserFacility.FacilityType.Ramp;
			m_Walls.enabled = hasWalls && (meta == null || meta.showWalls);
			m_SafetyMargin.enabled = hasWalls && (meta == null || meta.showSafetyMargin);
			if (meta != null && meta.cropToInterior && !isEditing) {
				// Under the floor, the background is drawn as part of the floor.
				background.SetParent(m_Floor.transform);
			} else {
				background.SetParent(transform);
				// As the first child, the background is drawn beneath everything else.
				background.SetAsFirstSibling();
			}
			showFadedOverlay = m_ShowFadedOverlay;
		}

		/// <summary>
		/// Contact points (facility-local feet) of the shown entities with each other and with the
		/// walls, each shape grown by the collision buffer, and each one's closest collision points.
		/// </summary>
		public List<Vector2> GetContactPoints() {
			List<Vector2> points = new List<Vector2>();
			if (m_Facility == null) { return points; }

			// The negative inset grows each shape by the buffer.
			float inset = -UserProfile.currentUser.userPrefs.collisionBuffer;
			UserEntity[] entities = allViews.Select(v => v.userEntity).ToArray();
			LineRendererUI.Line[] walls = m_Facility.type == UserFacility.FacilityType.Ramp ? new LineRendererUI.Line[0] : m_Walls.lines;
			foreach (UserEntity entity in entities) {
				// Each pair is checked in both directions, so a touching pair adds points from
				// each side.
				foreach (UserEntity other in entities) {
					if (other != entity) { points.AddRange(entity.GetContactPoints(m_Date, other, inset)); }
				}
				points.AddRange(entity.GetContactPoints(m_Date, walls, inset));
				points.AddRange(entity.GetClosestCollisionPoints(m_Date, entities, walls, inset));
			}
			return points;
		}
	}
}

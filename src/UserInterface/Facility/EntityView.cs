/*
 * Base view of an entity placed in a FacilityRenderer, posed from the entity's snapshot on a date.
 * While the pointer is held, each frame moves or turns the view and writes the new pose back into
 * the snapshot. It also refreshes the contact points, and on release reports the whole drag to the
 * renderer once. Subclasses supply colouring, a reaction to a date change and a details dialog.
 */
using System;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using Data.Json;
using UserInterface.Dialogs;
using UserInterface.Generic;

namespace UserInterface.Facility {
	/// <summary>
	/// An entity placed in a facility at its snapshot for the date: selected with its Toggle,
	/// dragged (rotated with LeftShift) with the pointer, details opened by a hold.
	/// </summary>
	public class EntityView : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {
		[SerializeField] protected PolygonRenderer m_EntityRenderer = null;
		[SerializeField] Text m_Label = null;

		public UserEntity userEntity { get; private set; }
		public DateTime snapshotDate { get; private set; }
		/// <summary>
		/// Rotating needs only canRotate, but moving needs both canDrag and canMove.
		/// </summary>
		public bool canRotate = true, canDrag = true, canMove = true;

		protected Transform m_LabelContainer;
		ContactPointController m_ContactPoints;
		Dialog m_DetailsDialog;
		/// <summary>
		/// m_IsChanged collects every frame of one drag, so the renderer hears about it once.
		/// </summary>
		bool m_IsDragging, m_IsChanged;
		Vector2 m_LastMouse;
		float m_LastAngle;

		/// <summary>
		/// Looked up on each use, so it follows the current parent and is null outside a renderer.
		/// </summary>
		FacilityRenderer facilityRenderer { get { return GetComponentInParent<FacilityRenderer>(); } }

		protected void InitializeEntity(UserEntity userEntity, DateTime snapshotDate, ContactPointController contactPointController, string label, Transform labelContainer) {
			this.userEntity = userEntity;
			m_ContactPoints = contactPointController;
			m_LabelContainer = labelContainer;
			m_EntityRenderer.Initialize(userEntity.GetVertices(), userEntity.GetTriangles(), userEntity.GetUVs(), userEntity.GetTexture());
			m_Label.text = label;
			// The label moves to a shared container; Update then copies its position there, and
			// OnDestroy destroys it.
			if (labelContainer != null) { m_Label.transform.SetParent(labelContainer); }
			SetSnapshotDate(snapshotDate);
		}

		public void SetSnapshotDate(DateTime snapshotDate) {
			this.snapshotDate = snapshotDate;
			UserEntitySnapshot snapshot = userEntity.GetSnapshot(snapshotDate);
			transform.localPosition = snapshot.Position;
			transform.localEulerAngles = new Vector3(0, 0, snapshot.Rotation);
			OnChange_Date();
		}

		protected virtual void OnChange_Date() { }

		public virtual void RefreshColor() { }

		protected virtual Dialog OpenDetailsDialog() { return null; }

		public void OnHold() {
			if (facilityRenderer.interactable) { m_DetailsDialog = OpenDetailsDialog(); }
		}

		public void OnPointerDown(PointerEventData eventData) {
			// Locked entities and non-interactable renderers neither select nor drag.
			if (!facilityRenderer.interactable || userEntity.isLocked) { return; }
			// Turning the toggle on raises the renderer's selection through its listener.
			GetComponent<Toggle>().isOn = true;
			m_IsDragging = true;
			m_LastMouse = MouseInParent();
			// Taken at the press, so the first frame's change is measured from here and not from
			// an earlier drag.
			m_LastAngle = MouseAngle(m_LastMouse);
		}

		public void OnPointerUp(PointerEventData eventData) {
			m_IsDragging = false;
			if (m_IsChanged) {
				m_IsChanged = false;
				facilityRenderer.OnChangedEntity(this);
			}
		}

		protected virtual void Update() {
			// The label keeps in step with the view even while it is not being dragged.
			if (m_LabelContainer != null) { m_Label.transform.localPosition = transform.localPosition; }
			if (!m_IsDragging) { return; }

			Vector2 mouse = MouseInParent();
			float angle = MouseAngle(mouse);
			Vector3 position = transform.localPosition;
			float rotation = transform.localEulerAngles.z;
			if (Input.GetKey(KeyCode.LeftShift) && canRotate) {
				// Turns by the change in the pointer's angle: a pointer swinging from 10 to 25
				// degrees about the centre turns the view 15 degrees.
				transform.localEulerAngles = new Vector3(0, 0, rotation + angle - m_LastAngle);
			} else if (canDrag && canMove) {
				// Moves by the pointer's change in the parent's local space.
				transform.localPosition += (Vector3)(mouse - m_LastMouse);
			}
			// Holding still writes nothing and does not mark a change.
			if (transform.localPosition != position || transform.localEulerAngles.z != rotation) {
				// Keeps the facility for the date and changes only position and rotation.
				userEntity.SetSnapshot(snapshotDate, userEntity.GetFacilityID(snapshotDate), transform.localPosition, transform.localEulerAngles.z);
				m_IsChanged = true;
				m_ContactPoints.Refresh();
			}
			m_LastMouse = mouse;
			m_LastAngle = angle;
		}

		void OnDestroy() {
			if (m_LabelContainer != null && m_Label != null) { Destroy(m_Label.gameObject); }
			if (m_DetailsDialog != null) { m_DetailsDialog.Close(); }
			// Destroyed while shown (the renderer hides what it removes): the renderer looks again
			// next frame, once this view is gone, for an entity that still belongs.
			if (gameObject.activeSelf && facilityRenderer != null) { facilityRenderer.RefreshNextFrame(); }
		}

		Vector2 MouseInParent() {
			// Gives the pointer in the parent's local space, the same space as localPosition.
			return transform.parent.InverseTransformPoint(Input.mousePosition);
		}

		float MouseAngle(Vector2 mouse) {
			// The signed angle from up to the pointer, as seen from the view's centre, with
			// counterclockwise positive.
			return Vector2.SignedAngle(Vector2.up, mouse - (Vector2)transform.localPosition);
		}
	}
}

/*
 * Raises the m_OnHold event once, when a pointer pressed on this element stays down for more than
 * one second. The pointer must stay within ten pixels of where it was pressed. Releasing or moving
 * away cancels the hold.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

using Data.Config;
using Data.User;

namespace UserInterface.Events {
	public class ButtonHoldEvent : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {
		[SerializeField] UnityEvent m_OnHold = null;

		bool m_IsDown;
		Vector3 m_StartPosition;
		float m_TimeElapsed;

		public void OnPointerDown(PointerEventData evData) {
			m_IsDown = true;
			m_TimeElapsed = 0;
            m_StartPosition = Input.mousePosition;
        }

		public void OnPointerUp(PointerEventData evData) {
			m_IsDown = false;
			m_TimeElapsed = 0;
		}

		void Update() {
			if (!m_IsDown) { return; }

			// Moving more than 10 pixels from the press point ends the hold. It cannot restart
			// until the next pointer down.
			if (Vector3.Distance(Input.mousePosition, m_StartPosition  ) > 10.0f) {
				m_IsDown = false;
				return;
			}

			m_TimeElapsed += Time.deltaTime;
			if (m_TimeElapsed > 1.0f) {
				m_OnHold.Invoke();
				// Clearing the flag makes the event fire once per press.
				m_IsDown = false;
			}
		}
	}
}

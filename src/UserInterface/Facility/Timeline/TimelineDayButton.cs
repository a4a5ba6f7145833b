/*
 * Sets up a day toggle by joining it to a given toggle group and showing the day number as its
 * label.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UserInterface.Facility.Timeline {
	public sealed class TimelineDayButton : MonoBehaviour {
		[SerializeField] Toggle m_Toggle = null;
		[SerializeField] Text m_txtDay = null;

		public void Initialize(ToggleGroup toggleGroup, int day) {
			m_Toggle.group = toggleGroup;
			m_txtDay.text = day.ToString();
		}
	}
}

/*
 * Wraps a Toggle, its background Image and its label Text, so the timeline can set
 * interactability, selection, color and font style through one component.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UserInterface.Facility.Timeline {
	public sealed class TimelineButton : MonoBehaviour {
		[SerializeField] Image m_Background = null;
		[SerializeField] Toggle m_Toggle = null;
		[SerializeField] Text m_txtLabel = null;

		public bool interactable {
			get { return m_Toggle.interactable; }
			set { m_Toggle.interactable = value; }
		}

		public bool isOn {
			get { return m_Toggle.isOn; }
			set { m_Toggle.isOn = value; }
		}

		public Color backgroundColor {
			get { return m_Background.color; }
			set { m_Background.color = value; }
		}

		public FontStyle fontStyle {
			get { return m_txtLabel.fontStyle; }
			set { m_txtLabel.fontStyle = value; }
		}

		/// <summary>
		/// Changes selection without raising onValueChanged. The controller's day and month
		/// listeners therefore do not fire again when it highlights buttons itself.
		/// </summary>
		public void SetIsOnWithoutNotify(bool isOn) {
			m_Toggle.SetIsOnWithoutNotify(isOn);
		}
		
		public void Initialize(ToggleGroup toggleGroup, string label) {
			m_Toggle.group = toggleGroup;
			m_txtLabel.text = label;
		}
	}
}

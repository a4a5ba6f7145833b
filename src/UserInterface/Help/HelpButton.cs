using UnityEngine;

namespace UserInterface.Help {
	/// <summary>
	/// Opens and closes the help panel of a screen.
	/// </summary>
	public class HelpButton : MonoBehaviour {
		[SerializeField] GameObject m_HelpPanel = null;

		public void OnClick_Help() {
			m_HelpPanel.SetActive(!m_HelpPanel.activeSelf);
		}

		public void CloseHelp() {
			m_HelpPanel.SetActive(false);
		}
	}
}

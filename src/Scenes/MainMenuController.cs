using UnityEngine;

using UserInterface.Tab;

namespace Scenes {
	/// <summary>
	/// The main menu: its tab buttons open one tab at a time; the open tab's button closes it.
	/// </summary>
	public class MainMenuController : MonoBehaviour {
		TabController m_OpenTab;

		public void OnClick_Tab(TabController tab) {
			TabController openTab = m_OpenTab;
			if (openTab != null) {
				m_OpenTab = null;
				openTab.SetOpen(false);
			}
			if (openTab != tab) {
				m_OpenTab = tab;
				tab.SetOpen(true);
			}
		}
	}
}

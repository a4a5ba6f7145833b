using UnityEngine;

namespace UserInterface.Tab {
	/// <summary>
	/// A tab of the main menu; its content is shown while it is open.
	/// </summary>
	public class TabController : MonoBehaviour {
		[SerializeField] GameObject m_Content = null;

		protected virtual void Awake() {
			m_Content.SetActive(false);
		}

		public void SetOpen(bool isOpen) {
			if (isOpen) { OnOpen(); }
			else { OnClose(); }
		}

		protected virtual void OnOpen() {
			m_Content.SetActive(true);
		}

		protected virtual void OnClose() {
			m_Content.SetActive(false);
		}
	}
}

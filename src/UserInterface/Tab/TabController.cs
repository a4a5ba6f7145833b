using UnityEngine;

namespace UserInterface.Tab {
	/// <summary>
	/// A tab of the main menu; its content is shown while it is open, from before OnOpen until
	/// after OnClose.
	/// </summary>
	public class TabController : MonoBehaviour {
		[SerializeField] GameObject m_Content = null;

		protected virtual void Awake() {
			m_Content.SetActive(false);
		}

		public void SetOpen(bool isOpen) {
			if (isOpen) {
				m_Content.SetActive(true);
				OnOpen();
			}
			else {
				OnClose();
				m_Content.SetActive(false);
			}
		}

		protected virtual void OnOpen() { }

		protected virtual void OnClose() { }
	}
}

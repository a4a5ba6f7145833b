using UnityEngine;

namespace UserInterface {
	/// <summary>
	/// The backdrop behind the app's screens. Hidden while a screenshot is taken.
	/// </summary>
	public class BackgroundController : MonoBehaviour {
		static bool s_Visible = true;
		static BackgroundController s_Instance;

		public static bool visible {
			get { return s_Visible; }
			set {
				s_Visible = value;
				if (s_Instance != null) { s_Instance.gameObject.SetActive(value); }
			}
		}

		void Awake() {
			s_Instance = this;
			gameObject.SetActive(s_Visible);
		}
	}
}

using UnityEngine;

namespace Systems {
	/// <summary>
	/// Runs coroutines that outlive a scene, on an object kept across scene loads.
	/// </summary>
	public class CoroutineBehaviour : MonoBehaviour {
		static CoroutineBehaviour s_Instance;

		public static CoroutineBehaviour instance {
			get {
				if (s_Instance == null) {
					GameObject host = new GameObject("CoroutineBehaviour");
					DontDestroyOnLoad(host);
					s_Instance = host.AddComponent<CoroutineBehaviour>();
				}
				return s_Instance;
			}
		}
	}
}

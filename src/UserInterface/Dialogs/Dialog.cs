using UnityEngine;

namespace UserInterface.Dialogs {
	/// <summary>
	/// Base of the app's dialogs: made from a prefab in Resources, on top of what is shown.
	/// </summary>
	public class Dialog : MonoBehaviour {
		protected static T Create<T>(string prefabPath, Transform parent = null) where T : Dialog {
			return Instantiate(Resources.Load<GameObject>(prefabPath), parent).GetComponent<T>();
		}

		public virtual void Close() {
			Destroy(gameObject);
		}
	}
}

using UnityEngine;

namespace UserInterface.Facility {
	/// <summary>
	/// Shows a marker at each contact point of its FacilityRenderer while collisions are detected.
	/// </summary>
	public class ContactPointController : MonoBehaviour {
		public void Refresh() {
			foreach (Transform marker in transform) {
				marker.gameObject.SetActive(false);
				Destroy(marker.gameObject);
			}
			FacilityRenderer facilityRenderer = GetComponentInParent<FacilityRenderer>();
			if (!facilityRenderer.detectCollisions) { return; }

			GameObject prefab = Resources.Load<GameObject>("Facility/ContactPoint");
			foreach (Vector2 point in facilityRenderer.GetContactPoints()) {
				Instantiate(prefab, transform).transform.localPosition = point;
			}
		}
	}
}

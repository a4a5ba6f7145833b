using UnityEngine;

namespace UserInterface {
	/// <summary>
	/// Constants of the app shared by its screens.
	/// </summary>
	public static class AppConstants {
		public const string appVersion = "2.4.0";

		// Saves the session after a login, so the next start logs in by itself.
		public static readonly bool rememberLoginCredentials = true;
		public static readonly bool useMobileControls = false;
		public static bool verboseLogging = true;

		public const string errorPrefix = "Error: ";
		public const string infoPrefix = "Note: ";

		public static readonly Color facilityBackingColor = new Color32(200, 200, 200, 255);
		public static readonly Color lockedColor = new Color32(128, 128, 128, 255);

		public static void LogVerbose(string message) {
			if (verboseLogging) { Debug.Log(message); }
		}
	}
}

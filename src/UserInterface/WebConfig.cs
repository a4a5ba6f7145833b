using UnityEngine;

namespace UserInterface {
	/// <summary>
	/// Base URLs of the web API, read from the settings asset Resources/WebConfig. Development
	/// accounts use the development API.
	/// </summary>
	public class WebConfig : ScriptableObject {
		public string productionAPI;
		public string developmentAPI;

		static WebConfig s_Settings;
		public static WebConfig settings { get { return s_Settings ?? (s_Settings = Resources.Load<WebConfig>("WebConfig")); } }

		public static bool isDevelopmentMode { get; private set; }
		public static string webHostAPI { get { return isDevelopmentMode ? settings.developmentAPI : settings.productionAPI; } }

		public static void SetDevelopmentMode(bool isOn) {
			isDevelopmentMode = isOn;
		}
	}
}

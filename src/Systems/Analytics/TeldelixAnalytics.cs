using System.Collections.Generic;

using UnityEngine;

namespace Systems.Analytics {
	/// <summary>
	/// Counts the features used in this session. Nothing is sent anywhere.
	/// </summary>
	public static class TeldelixAnalytics {
		public enum Feature { TruTow, CAD, Timeline }

		static readonly Dictionary<Feature, int> s_UseCounts = new Dictionary<Feature, int>();

		public static int GetUseCount(Feature feature) {
			return s_UseCounts.TryGetValue(feature, out int count) ? count : 0;
		}

		public static void TrackUsedFeature(Feature feature) {
			s_UseCounts[feature] = GetUseCount(feature) + 1;
			Debug.Log("Feature used: " + feature);
		}
	}
}

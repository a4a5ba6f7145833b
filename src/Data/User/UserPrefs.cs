/*
 * Holds the account's unit, collision and display settings and its status categories;
 * SavePreferences queues this object to be sent to savePreferences.php.
 */
using System;
using System.Collections.Generic;
using Data.Json;
using UserInterface;

namespace Data.User
{
    [Serializable]
    public class UserPrefs
    {
        public int unit;                                // 0 feet, 1 metres.
        public float collisionMaxDistance;              // Feet.
        public float collisionBuffer;                   // Feet.
        public bool useGrayBackground;
        public bool displayFacilityWatermark;
        public bool showDisplayLabels;
        public List<StatusCategory> statusCategories = new List<StatusCategory>();

        public float ConvertFeetToPreferredUnit(float feet)
        {
            // There are 0.3048 metres in a foot, so 10 feet gives 3.048 when unit is 1; any other
            // unit value returns the feet unchanged.
            return unit == 1 ? feet * 0.3048f : feet;
        }

        public void SavePreferences()
        {
            var request = new SavePreferencesRequest();
            request.prefs = this;
            // The save is put on the RequestQueue rather than awaited here, so it returns before
            // the server answers.
            RequestQueue.AddRequest(new TeldelixWebRequest<JsonResponse>(WebConfig.webHostAPI + "savePreferences.php", request));
        }
    }
}

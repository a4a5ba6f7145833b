using System;
using Data.User;

namespace Data.Json
{
    // getProfile.php asks for the account's data; getFacility.php for one facility's.
    [Serializable]
    public class ProfileRequest : JsonRequest
    {
        public int dataType;
        public uint facilityID;
    }

    [Serializable]
    public class ProfileResponse : JsonResponse
    {
        public UserPrefs prefs;
        public UserFacility[] facilities;
        public UserAircraft[] aircraft;
        public UserObstacle[] obstacles;
        public UserFacilityBackground[] backgrounds;
    }

    [Serializable]
    public class AppDataResponse : JsonResponse
    {
        public AircraftMake[] makes;
        public AircraftModel[] models;
        public ObstacleType[] obstacleTypes;
    }
}

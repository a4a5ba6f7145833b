using System;
using System.Linq;

namespace Data.Json
{
    // Updates of entities: each carries only its changed snapshots, with the entities' pending
    // event records, which are cleared once taken.
    [Serializable]
    public class ModifyUserFacilityRequest : JsonRequest
    {
        public UserFacility[] facilities;
        public EventRecordRequest[] eventRecords;

        public ModifyUserFacilityRequest(UserFacility[] facilities)
        {
            this.facilities = facilities;
            eventRecords = TakeEventRecords(facilities);
        }

        public static EventRecordRequest[] TakeEventRecords(UserEntity[] entities)
        {
            var records = entities.SelectMany(e => e.EventRecords).ToArray();
            foreach (var entity in entities)
            {
                entity.ClearEventRecords();
            }
            return records;
        }
    }

    [Serializable]
    public class ModifyUserObstacleRequest : JsonRequest
    {
        public UserObstacle[] obstacles;
        public EventRecordRequest[] eventRecords;

        public ModifyUserObstacleRequest(UserObstacle[] obstacles)
        {
            this.obstacles = obstacles;
            eventRecords = ModifyUserFacilityRequest.TakeEventRecords(obstacles);
        }
    }

    [Serializable]
    public class ModifyUserAircraftRequest : JsonRequest
    {
        public UserAircraft[] aircraft;
        public EventRecordRequest[] eventRecords;

        public ModifyUserAircraftRequest(UserAircraft[] aircraft)
        {
            this.aircraft = aircraft;
            eventRecords = ModifyUserFacilityRequest.TakeEventRecords(aircraft);
        }
    }

    [Serializable]
    public class SavePreferencesRequest : JsonRequest
    {
        public Data.User.UserPrefs prefs;
    }
}

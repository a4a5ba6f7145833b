using System;
using UnityEngine;

namespace Data.Json
{
    public enum EventRecordActionType
    {
        UpdatedInFacility = 0,
        RemovedFromFacility = 1,
        AddedToFacility = 2,
    }

    // A change of an entity within, into or out of a facility, sent along with the entity's update.
    [Serializable]
    public class EventRecordRequest
    {
        [SerializeField] private uint entityID;
        [SerializeField] private uint facilityID;
        [SerializeField] private EventRecordActionType actionType;

        public uint EntityID { get { return entityID; } }
        public uint FacilityID { get { return facilityID; } }
        public EventRecordActionType ActionType { get { return actionType; } }

        public EventRecordRequest(uint entityID, uint facilityID, EventRecordActionType actionType)
        {
            this.entityID = entityID;
            this.facilityID = facilityID;
            this.actionType = actionType;
        }
    }
}

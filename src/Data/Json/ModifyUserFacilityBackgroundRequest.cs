using System;
using UnityEngine;

namespace Data.Json
{
    // Saves a facility's background placement (with the image as the file section "BGFile"), or deletes it.
    [Serializable]
    public class ModifyUserFacilityBackgroundRequest : JsonRequest
    {
        public uint facilityID;
        public Vector3 position;
        public float rotation;
        public float scale;
        public int metaFlags;
        public bool delete;

        public ModifyUserFacilityBackgroundRequest(uint facilityID, Vector3 position, float rotation, float scale, int metaFlags)
        {
            this.facilityID = facilityID;
            this.position = position;
            this.rotation = rotation;
            this.scale = scale;
            this.metaFlags = metaFlags;
        }

        public ModifyUserFacilityBackgroundRequest(uint facilityID, bool delete)
        {
            this.facilityID = facilityID;
            this.delete = delete;
        }
    }
}

using System;
using UnityEngine;

namespace Data.Json
{
    [Serializable]
    public class AircraftMake
    {
        public uint id;
        public string makeName;
    }

    [Serializable]
    public class AircraftModel
    {
        public uint id;
        public uint makeID;
        public string modelName;
        public float wingspan;                          // Feet.
        public float length;                            // Feet.
        public float tailHeight;                        // Feet.
        public bool hasLandingGear;
        public string imageURL;
        [NonSerialized] public Texture2D texture;

        public AircraftMake make { get { return AppData.GetAircraftMake(makeID); } }
    }
}

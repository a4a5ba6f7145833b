using System;
using UnityEngine;

namespace Data.Json
{
    [Serializable]
    public class UserAircraft : UserEntity
    {
        public uint aircraftModelID;
        public bool inFleet;

        public AircraftModel aircraftModel { get { return AppData.GetAircraftModel(aircraftModelID); } }

        // A rectangle centred on the origin: wingspan along x, length along y.
        public override Vector2[] GetVertices()
        {
            var model = aircraftModel;
            if (model == null)
            {
                return base.GetVertices();
            }
            var x = model.wingspan / 2;
            var y = model.length / 2;
            return new[] { new Vector2(-x, -y), new Vector2(-x, y), new Vector2(x, y), new Vector2(x, -y) };
        }

        public override Texture GetTexture()
        {
            return aircraftModel?.texture;
        }
    }
}

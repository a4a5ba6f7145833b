using System;
using UnityEngine;

namespace Data.Json
{
    [Serializable]
    public class ObstacleType
    {
        public uint id;
        public string name;
        public string imageURL;
        [NonSerialized] public Texture2D texture;
    }
}

/*
 * An obstacle shaped as a width by length rectangle in feet, with its type and texture looked up
 * through AppData by obstacleTypeID.
 */
using System;
using UnityEngine;

namespace Data.Json
{
    [Serializable]
    public class UserObstacle : UserEntity
    {
        public string description;
        public uint obstacleTypeID;
        public float width;                             // Feet.
        public float length;                            // Feet.

        /// <summary>
        /// The lookup runs on every access; GetTexture allows for a null result.
        /// </summary>
        public ObstacleType obstacleType { get { return AppData.GetObstacleType(obstacleTypeID); } }

        public override Vector2[] GetVertices()
        {
            // Corners start at the origin and go up the y axis, across and back down, which is
            // clockwise order.
            return new[] { Vector2.zero, new Vector2(0, length), new Vector2(width, length), new Vector2(width, 0) };
        }

        public override Texture GetTexture()
        {
            return obstacleType?.texture;
        }
    }
}

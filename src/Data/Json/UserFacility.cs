using System;
using System.Collections.Generic;
using Data.User;
using UnityEngine;

namespace Data.Json
{
    [Serializable]
    public class UserFacility : UserEntity
    {
        public enum FacilityType
        {
            Hangar = 0,
            Ramp = 1,
        }

        // One wall of the outline: turn by angle (degrees, counter-clockwise), then walk length (feet).
        [Serializable]
        public class Segment
        {
            [Serializable]
            public class Door
            {
                public float offset;                    // Feet from the segment's start.
                public float dimension;                 // Width in feet.
                public float height;                    // Feet.
                public bool isMainDoor;
            }

            public float length;
            public float angle;
            public Door[] doors = new Door[0];
        }

        public string nameA;
        public string nameB;
        public FacilityType type;
        public Segment[] segments = new Segment[0];

        public bool hasBackground { get { return backgroundMeta != null; } }

        public UserFacilityBackground backgroundMeta
        {
            get
            {
                UserFacilityBackground background;
                return UserProfile.currentUser.facilityBackgrounds.TryGetValue(id, out background) ? background : null;
            }
        }

        /// <summary>
        /// Walks the segments from (0,0) heading +x; each segment's end is a vertex. Segments of
        /// length 0 still turn but add no vertex.
        /// </summary>
        public override Vector2[] GetVertices()
        {
            var vertices = new List<Vector2>(segments.Length);
            double heading = 0, x = 0, y = 0;
            foreach (var segment in segments)
            {
                heading += segment.angle * Math.PI / 180;
                if (segment.length <= 0)
                {
                    continue;
                }
                x += Math.Cos(heading) * segment.length;
                y += Math.Sin(heading) * segment.length;
                vertices.Add(new Vector2((float)Math.Round(x, 4), (float)Math.Round(y, 4)));
            }
            return vertices.ToArray();
        }

        // A fan from vertex 0, enough for the convex outlines used.
        public override int[] GetTriangles()
        {
            var count = Math.Max(GetVertices().Length - 2, 0);
            var triangles = new int[count * 3];
            for (var i = 0; i < count; i++)
            {
                triangles[i * 3 + 1] = i + 1;
                triangles[i * 3 + 2] = i + 2;
            }
            return triangles;
        }

        public override Vector2[] GetUVs()
        {
            var vertices = GetVertices();
            var bounds = GetBounds(vertices);
            for (var i = 0; i < vertices.Length; i++)
            {
                vertices[i] = new Vector2((vertices[i].x - bounds.xMin) / bounds.width, (vertices[i].y - bounds.yMin) / bounds.height);
            }
            return vertices;
        }

        // Local bounds, in feet, of the outline.
        public Rect GetBounds()
        {
            return GetBounds(GetVertices());
        }

        public Segment.Door[] GetDoors()
        {
            var doors = new List<Segment.Door>();
            foreach (var segment in segments)
            {
                if (segment.doors != null)
                {
                    doors.AddRange(segment.doors);
                }
            }
            return doors.ToArray();
        }

        // Size: x = width, z = height. A ramp has no walls, so anything fits.
        public bool CanFitThroughDoor(Vector3 size)
        {
            if (type == FacilityType.Ramp)
            {
                return true;
            }
            foreach (var door in GetDoors())
            {
                if (door.dimension >= size.x && door.height >= size.z)
                {
                    return true;
                }
            }
            return false;
        }

        // Whether other is a parent, grandparent... of this facility on the date; a facility in a
        // cycle of parents descends from itself.
        public bool IsDescendentOf(UserFacility other, DateTime date)
        {
            var visited = new HashSet<uint>();
            var parent = UserProfile.currentUser.GetUserFacilityByID(GetFacilityID(date));
            while (parent != null && visited.Add(parent.id))
            {
                if (parent.id == other.id)
                {
                    return true;
                }
                parent = UserProfile.currentUser.GetUserFacilityByID(parent.GetFacilityID(date));
            }
            return false;
        }
    }
}

/*
 * Models an entity placed in facilities over time: a polygon outline with geometry helpers, plus a
 * day-by-day history of facility, position, rotation and in/out times stored as snapshots.
 * Geometry queries take a date and look up the snapshot in effect that day. They then rotate and
 * translate the local outline into facility space for bounds, contact and closest-point tests.
 * Edits go through the snapshot setters, which keep a day-keyed table, a date-sorted list and a
 * list of pending database changes in step, and which queue facility event records. Unity's
 * serialization callbacks put the pending changes into the serialized list before saving and
 * rebuild the lookups after loading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using ClipperLib;
using Data.User;
using UnityEngine;
using UserInterface.Generic;
using Utility;

namespace Data.Json
{
    // Base class for all user information. This data gets serialized for the database.
    [Serializable]
    public abstract class UserEntity : ISerializationCallbackReceiver
    {
        /// <summary>
        /// Event records queued by snapshot edits. They accumulate until ClearEventRecords and are
        /// reset on deserialization; EventRecords exposes a read-only view of them.
        /// </summary>
        private List<EventRecordRequest> m_EventRecords = new List<EventRecordRequest>();
        public ReadOnlyCollection<EventRecordRequest> EventRecords { get { return m_EventRecords.AsReadOnly(); } }

        public uint id;                                 // Unique ID used to access the object in the database.
        public int status;                              // The status of the object.
        public string tail;                             // Unique identifier for the object.
        public string owner;                            // The owner of the object.
        public double rate;                             // The rate to charge for the object's revenue calculation.
        public bool chargeForBuffer;                    // Whether to charge for the buffer zone around the shape when calculating revenue.
        public string notes;                            // User-defined notes on the object.
        public bool isLocked;

        /// <summary>
        /// Before serialization this holds only the pending changes, including removal markers, not
        /// the full history.
        /// </summary>
        [SerializeField] private List<UserEntitySnapshot> snapshots = new List<UserEntitySnapshot>();    // This is where snapshots are stored after serialization. Use the snapshots property to get all active snapshots.
        public ReadOnlyCollection<UserEntitySnapshot> Snapshots { get { return m_Snapshots.AsReadOnly(); } }    // This is where active snapshots are stored after deserialization. Use the GetSnapshot( ) method to retrieve at a specific date.
        private List<UserEntitySnapshot> m_ChangedSnapshots = new List<UserEntitySnapshot>();           // These are snapshots that have changed from the base snapshot. These are used to update the database.
        private List<UserEntitySnapshot> m_Snapshots = new List<UserEntitySnapshot>();                  // Snapshot data sorted by date.
        /// <summary>
        /// Day-keyed index of stored snapshots. Every key has a zero time of day, and it must hold
        /// the same entries as m_Snapshots.
        /// </summary>
        private Dictionary<DateTime, UserEntitySnapshot> m_SnapshotTable = new Dictionary<DateTime, UserEntitySnapshot>();

        public int sortLayer;

        /// <summary>
        /// Defaults to the shape's own vertices; being virtual, a derived type can return a
        /// different outline used only for collision tests.
        /// </summary>
        public virtual Vector2[] GetLocalCollisionVertices()
        {
            return GetVertices();
        }

        /// <summary>
        /// Insets the collision outline in local space, before any placement.
        /// </summary>
        public Vector2[] GetLocalCollisionVertices(float inset)
        {
            return GetInsetVertices(GetLocalCollisionVertices(), inset);
        }

        /// <summary>
        /// Insets the local collision outline, then moves it into place for the given day.
        /// </summary>
        public Vector2[] GetCollisionVertices(DateTime snapshotDate, float inset)
        {
            return GetGlobalVertices(snapshotDate, GetInsetVertices(GetLocalCollisionVertices(), inset));
        }

        public Vector2[] GetCollisionVertices(DateTime snapshotDate)
        {
            return GetGlobalVertices(snapshotDate, GetLocalCollisionVertices());
        }

        /// <summary>
        /// Rotates each vertex about the local origin by the snapshot's rotation in degrees around
        /// Z, then adds the x and y of the snapshot position. It writes into the passed array and
        /// returns it. Example: vertex (0.5, 0) with rotation 90 and position (10, 2, 0) becomes
        /// (0, 0.5) and then (10, 2.5).
        /// </summary>
        private Vector2[] GetGlobalVertices(DateTime snapshotDate, Vector2[] vertices)
        {
            var snapshot = GetSnapshot(snapshotDate);
            for (var i = 0; i < vertices.Length; i++)
            {
                vertices[i] = Quaternion.Euler(0, 0, snapshot.Rotation) * vertices[i];
                vertices[i] += (Vector2)snapshot.Position;
            }
            return vertices;
        }

        // Returns a list of all the vertices composing the shape.
        public virtual Vector2[] GetVertices()
        {
            // The default outline is a unit square centred on the local origin, listed clockwise
            // from bottom-left. GetTriangles and GetUVs index this same order.
            return new[]
            {
                new Vector2(-0.5f, -0.5f),       // Bottom-left
                new Vector2(-0.5f, 0.5f),        // Top-left
                new Vector2( 0.5f, 0.5f),        // Top-right
                new Vector2( 0.5f, -0.5f),       // Bottom right
            };
        }

        /// <summary>
        /// Same inset rule as the collision outline, applied to the drawn vertices.
        /// </summary>
        public Vector2[] GetVertices(float inset)
        {
            return GetInsetVertices(GetVertices(), inset);
        }

        /// <summary>
        /// A zero inset returns the input array itself. A positive inset moves each vertex inward
        /// along its corner bisector. A negative inset offsets the outline outward by its magnitude
        /// through Clipper.
        /// </summary>
        private Vector2[] GetInsetVertices(Vector2[] vertices, float inset)
        {
            if (inset == 0)
            {
                return vertices;
            }
            if (inset > 0)
            {
                var insetVertices = new Vector2[vertices.Length];
                // Results go into a copy so each bisector is computed from the original
                // neighbours, not from vertices already moved in this loop.
                Array.Copy(vertices, insetVertices, vertices.Length);      // Use the insetVertices object to store intermediate data.
                for (var i = 0; i < vertices.Length; i++)
                {
                    // Neighbours wrap around, so the first and last vertices are adjacent.
                    var previousIndex = i - 1;
                    var nextIndex = i + 1;
                    if (previousIndex < 0)
                    {
                        previousIndex = vertices.Length - 1;
                    }
                    if (nextIndex == vertices.Length)
                    {
                        nextIndex = 0;
                    }
                    var difference1 = vertices[nextIndex] - vertices[i];
                    var difference2 = vertices[previousIndex] - vertices[i];
                    difference1.Normalize();
                    difference2.Normalize();
                    // The sum of the two unit edge directions points along the corner's bisector,
                    // and SignedAngle decides whether to flip it. For the default square's
                    // bottom-left corner, difference1 is (0,1) and difference2 is (1,0).
                    // SignedAngle is -90, so the bisector stays (0.707, 0.707), and an inset of
                    // 0.1 moves the vertex to about (-0.429, -0.429). The vertex moves the full
                    // inset along the bisector, so each edge moves in by inset times the sine of
                    // half the corner angle, about 0.071 here.
                    var bisector = difference1 + difference2;
                    bisector.Normalize();
                    if (Vector2.SignedAngle(difference1, difference2) > 0)
                    {
                        bisector *= -1;
                    }
                    insetVertices[i] += bisector * inset;
                }
                return insetVertices;
            }

            // Clipper works on integer points, so coordinates are scaled by 1000 (0.5 becomes
            // 500), giving 0.001 precision. The delta is scaled the same way and the results are
            // divided back. Miter joins keep corners sharp; the constructor arguments are miter
            // limit 2 and arc tolerance 1.
            inset *= -1;
            var co = new ClipperOffset(2.0, 1.0);
            var subj = new List<IntPoint>(vertices.Length);
            for (var i = 0; i < vertices.Length; i++)
            {
                subj.Add(new IntPoint((vertices[i].x * 1000), (vertices[i].y * 1000)));
            }
            co.AddPath(subj, JoinType.jtMiter, EndType.etClosedPolygon);
            var solution = new List<List<IntPoint>>();
            co.Execute(ref solution, inset * 1000);

            // Only the first path of the offset solution is converted back.
            var insetList = new List<Vector2>(solution[0].Count);
            for (var i = 0; i < solution[0].Count; i++)
            {
                insetList.Add(new Vector2(solution[0][i].X / 1000.0f, solution[0][i].Y / 1000.0f));
            }
            return insetList.ToArray();
        }

        // Returns a list of all the triangles composing the shape, formed by the vertices.
        public virtual int[] GetTriangles()
        {
            // Two triangles, 0-1-2 and 2-3-0, cover the square. The indices refer to the order of
            // GetVertices, so an override that changes the vertices must change these too.
            return new[] { 0, 1, 2, 2, 3, 0 };
        }

        public virtual Vector2[] GetUVs()
        {
            // One UV per vertex, in the same order as GetVertices, mapping the square's corners to
            // the texture's corners.
            return new[]
            {
                new Vector2( 0, 0),       // Bottom-left
                new Vector2( 0, 1),       // Top-left
                new Vector2( 1, 1),       // Top-right
                new Vector2( 1, 0),       // Bottom right
            };
        }

        /// <summary>
        /// Null by default; derived shapes may supply a texture.
        /// </summary>
        public virtual Texture GetTexture()
        {
            return null;
        }

        /// <summary>
        /// Gives the bounds of the placed shape on the given day. The vertices are inset and
        /// rotated in local space and then boxed. The box is then shifted by the snapshot position
        /// instead of translating each vertex.
        /// </summary>
        public Rect GetBounds(DateTime snapshotDate, float inset = 0)
        {
            var snapshot = GetSnapshot(snapshotDate);
            var vertices = GetVertices(inset);
            for (var i = 0; i < vertices.Length; i++)
            {
                vertices[i] = Quaternion.Euler(0, 0, snapshot.Rotation) * vertices[i];
            }
            var result = GetBounds(vertices);
            result.center += new Vector2(snapshot.Position.x, snapshot.Position.y);
            return result;
        }

        protected Rect GetBounds(Vector2[] vertices)
        {
            // Starting min and max at zero means the box always contains the local origin:
            // vertices whose x all lie between 1 and 2 give a box from x 0 to 2. For the default
            // square centred on the origin this makes no difference.
            var minimum = Vector2.zero;
            var maximum = Vector2.zero;

            for (var i = 0; i < vertices.Length; i++)
            {
                if (vertices[i].x < minimum.x)
                {
                    minimum.x = vertices[i].x;
                }
                if (vertices[i].y < minimum.y)
                {
                    minimum.y = vertices[i].y;
                }

                if (vertices[i].x > maximum.x)
                {
                    maximum.x = vertices[i].x;
                }
                if (vertices[i].y > maximum.y)
                {
                    maximum.y = vertices[i].y;
                }
            }

            return new Rect { min = minimum, max = maximum };
        }

        /// <summary>
        /// Mean of the local vertices, not the area centroid; for the default square it is (0, 0).
        /// </summary>
        public Vector2 GetCenterPoint()
        {
            var vertices = GetVertices();

            var center = Vector2.zero;
            for (var i = 0; i < vertices.Length; i++)
            {
                center += vertices[i];
            }

            center /= vertices.Length;

            return center;
        }

        /// <summary>
        /// Finds where this entity's edges cross the other entity's edges on the given day.
        /// Bounding boxes are checked first, and an empty list is returned if they do not overlap.
        /// Each side's edges are then filtered to those touching the other side's box before
        /// pairwise segment intersection. Only this entity is inset; the other uses its plain
        /// outline.
        /// </summary>
        public List<Vector2> GetContactPoints(DateTime snapshotDate, UserEntity otherEntity, float inset = 0)
        {
            var contactPoints = new List<Vector2>();

            var otherBounds = otherEntity.GetBounds(snapshotDate);
            var myBounds = GetBounds(snapshotDate, inset);
            if (!myBounds.Overlaps(otherBounds))
            {
                return contactPoints;
            }
            var myVertices = GetCollisionVertices(snapshotDate, inset);
            var otherVertices = otherEntity.GetCollisionVertices(snapshotDate);
            var otherLines = new List<LineRendererUI.Line>(otherVertices.Length);
            // Edge i runs from vertex i-1 to vertex i, wrapping so that edge 0 closes the polygon
            // from the last vertex.
            for (var i = 0; i < otherVertices.Length; i++)
            {
                var previous = i - 1;
                if (previous < 0)
                {
                    previous = otherVertices.Length - 1;
                }
                var point0 = otherVertices[previous];
                var point1 = otherVertices[i];
                if (MathUtility.LineSegmentToRectIntersect(point0, point1, myBounds))
                {
                    otherLines.Add(new LineRendererUI.Line(point0, point1, 0));
                }
            }
            for (var i = 0; i < myVertices.Length; i++)
            {
                var previousMyIndex = i - 1;
                if (previousMyIndex < 0)
                {
                    previousMyIndex = myVertices.Length - 1;
                }
                var myPoint0 = myVertices[previousMyIndex];
                var myPoint1 = myVertices[i];
                // Edges of this entity that miss the other box are skipped before the pairwise
                // tests.
                if (MathUtility.LineSegmentToRectIntersect(myPoint0, myPoint1, otherBounds))
                {
                    for (var j = 0; j < otherLines.Count; j++)
                    {
                        var otherPoint0 = otherLines[j].start;
                        var otherPoint1 = otherLines[j].end;
                        Vector2 intersectPoint;
                        if (MathUtility.LineSegmentsIntersect(myPoint0, myPoint1, otherPoint0, otherPoint1, out intersectPoint))
                        {
                            contactPoints.Add(intersectPoint);
                        }
                    }
                }
            }
            return contactPoints;
        }

        /// <summary>
        /// Same crossing test against free-standing line segments. Each line is first checked
        /// against this entity's box, then against every edge of this entity.
        /// </summary>
        public List<Vector2> GetContactPoints(DateTime snapshotDate, LineRendererUI.Line[] lines, float inset = 0)
        {
            var contactPoints = new List<Vector2>();

            var myBounds = GetBounds(snapshotDate, inset);
            var myVertices = GetCollisionVertices(snapshotDate, inset);
            foreach (var hangarLine in lines)
            {
                if (MathUtility.LineSegmentToRectIntersect(hangarLine.start, hangarLine.end, myBounds))
                {
                    for (var i = 0; i < myVertices.Length; i++)
                    {
                        var previousMyIndex = i - 1;
                        if (previousMyIndex < 0)
                        {
                            previousMyIndex = myVertices.Length - 1;
                        }
                        var myPoint0 = myVertices[previousMyIndex];
                        var myPoint1 = myVertices[i];
                        Vector2 intersectPoint;
                        if (MathUtility.LineSegmentsIntersect(myPoint0, myPoint1, hangarLine.start, hangarLine.end, out intersectPoint))
                        {
                            contactPoints.Add(intersectPoint);
                        }
                    }
                }
            }
            return contactPoints;
        }

        /// <summary>
        /// Returns the two closest points between this entity and any other entity or line within
        /// collisionMaxDistance, as a two-element array. If nothing is that close, it returns an
        /// empty array. One running minimum is shared across all entities and then all lines, and a
        /// distance of zero (touching or crossing) returns at once.
        /// </summary>
        public Vector2[] GetClosestCollisionPoints(DateTime snapshotDate, UserEntity[] entities, LineRendererUI.Line[] lines, float inset = 0)
        {
            var maximumCollisionDistance = UserProfile.currentUser.userPrefs.collisionMaxDistance;

            // Growing this box by the maximum distance lets nearby entities overlap it even when
            // they do not touch. Example: inset 0 and a maximum of 2 pass -2, which offsets the
            // outline outward by 2 before boxing.
            var myBounds = GetBounds(snapshotDate, inset - maximumCollisionDistance);
            var myVertices = GetCollisionVertices(snapshotDate, inset);

            var closestDistance = float.MaxValue;
            var closestPoints = new Vector2[0];

            foreach (var entity in entities)
            {
                // Skips this entity when it appears in the list.
                if (entity == this)
                {
                    continue;
                }

                var otherBounds = entity.GetBounds(snapshotDate);
                if (!myBounds.Overlaps(otherBounds))
                {
                    continue;
                }

                // The other entity's box is grown by the same distance, so only edges of this
                // entity near it are kept below.
                var otherGrownBounds = entity.GetBounds(snapshotDate, -maximumCollisionDistance);
                var otherVertices = entity.GetCollisionVertices(snapshotDate);
                // This entity's own edges that fall within the other entity's grown bounds.
                var myLines = new List<LineRendererUI.Line>(myVertices.Length);
                for (var v = 0; v < myVertices.Length; v++)
                {
                    var previous = v - 1;
                    if (previous < 0)
                    {
                        previous = myVertices.Length - 1;
                    }
                    var point0 = myVertices[previous];
                    var point1 = myVertices[v];
                    if (MathUtility.LineSegmentToRectIntersect(point0, point1, otherGrownBounds))
                    {
                        myLines.Add(new LineRendererUI.Line(point0, point1, 0));
                    }
                }


                for (var i = 0; i < otherVertices.Length; i++)
                {
                    var previousOtherIndex = i - 1;
                    if (previousOtherIndex < 0)
                    {
                        previousOtherIndex = otherVertices.Length - 1;
                    }
                    var otherPoint0 = otherVertices[previousOtherIndex];
                    var otherPoint1 = otherVertices[i];
                    // Only the other entity's edges near this entity's grown box are compared, and
                    // only against the kept edges of this entity.
                    if (MathUtility.LineSegmentToRectIntersect(otherPoint0, otherPoint1, myBounds))
                    {
                        for (var j = 0; j < myLines.Count; j++)
                        {
                            var myPoint0 = myLines[j].start;
                            var myPoint1 = myLines[j].end;
                            Vector2 otherClosestPoint0;
                            Vector2 otherClosestPoint1;
                            var myDistance = MathUtility.GetClosestPointsBetweenSegments(myPoint0, myPoint1, otherPoint0, otherPoint1,
                                out otherClosestPoint0, out otherClosestPoint1);
                            // A pair counts only when it is strictly closer than the maximum and
                            // strictly closer than the best so far, so a tie keeps the first pair
                            // found.
                            if (myDistance < maximumCollisionDistance && myDistance < closestDistance)
                            {
                                closestDistance = myDistance;
                                // The result array is created on the first hit and then
                                // overwritten in place.
                                if (closestPoints.Length == 0)
                                {
                                    closestPoints = new[] { otherClosestPoint0, otherClosestPoint1 };
                                }
                                else
                                {
                                    closestPoints[0] = otherClosestPoint0;
                                    closestPoints[1] = otherClosestPoint1;
                                }

                                if (myDistance == 0)
                                {
                                    return closestPoints;
                                }
                            }
                        }
                    }
                }
            }

            // Lines are not filtered by bounds: every edge of this entity is measured against
            // every line. The lines still compete with the best entity distance found above.
            foreach (var hangarLine in lines)
            {
                for (var i = 0; i < myVertices.Length; i++)
                {
                    var previousMyIndex = i - 1;
                    if (previousMyIndex < 0)
                    {
                        previousMyIndex = myVertices.Length - 1;
                    }
                    var myPoint0 = myVertices[previousMyIndex];
                    var myPoint1 = myVertices[i];
                    Vector2 otherClosestPoint0;
                    Vector2 otherClosestPoint1;
                    var myDistance = MathUtility.GetClosestPointsBetweenSegments(myPoint0, myPoint1, hangarLine.start, hangarLine.end,
                                        out otherClosestPoint0, out otherClosestPoint1);
                    if (myDistance < maximumCollisionDistance && myDistance < closestDistance)
                    {
                        closestDistance = myDistance;
                        if (closestPoints.Length == 0)
                        {
                            closestPoints = new[] { otherClosestPoint0, otherClosestPoint1 };
                        }
                        else
                        {
                            closestPoints[0] = otherClosestPoint0;
                            closestPoints[1] = otherClosestPoint1;
                        }

                        if (myDistance == 0)
                        {
                            return closestPoints;
                        }
                    }
                }
            }
            return closestPoints;
        }

        // Returns the width of the shape along the x-axis.
        public float GetWidth()
        {
            // Extents start at zero, so the origin is always inside the measured range; the
            // default square gives 0.5 - (-0.5) = 1.
            var vertices = GetVertices();

            var min = 0.0f;
            var max = 0.0f;
            foreach (var vert in vertices)
            {
                min = Mathf.Min(min, vert.x);
                max = Mathf.Max(max, vert.x);
            }
            return max - min;
        }

        // Returns the height of the shape along the y-axis.
        public float GetHeight()
        {
            // Same rule as GetWidth along y; the default square gives 1.
            var vertices = GetVertices();

            var min = 0.0f;
            var max = 0.0f;
            foreach (var vert in vertices)
            {
                min = Mathf.Min(min, vert.y);
                max = Mathf.Max(max, vert.y);
            }
            return max - min;
        }

        // Returns the area of the polygon defined by the vertices and triangles.
        public float GetArea()
        {
            // Area is computed from the vertices and the triangle indices, so both must describe
            // the same shape.
            return MathUtility.GetAreaFromPolygon(GetVertices(), GetTriangles());
        }

        // Returns the area of the shape to use when calculating efficiency. Default is the area of the vertices.
        public virtual float GetEfficiencyArea()
        {
            return GetArea();
        }

        // Returns how much money this object is worth. Used for revenue reports.
        public virtual decimal GetRevenue()
        {
            // Charges by bounding width times height, not by polygon area. With the buffer,
            // collisionBuffer is added on both sides. A 1 by 1 shape with buffer 0.5 and rate 10
            // gives 10 × 2 × 2 = 40; without the buffer it gives 10.
            if (chargeForBuffer)
            {
                var width = GetWidth() + UserProfile.currentUser.userPrefs.collisionBuffer * 2;
                var height = GetHeight() + UserProfile.currentUser.userPrefs.collisionBuffer * 2;
                return (decimal)(rate * (width * height));
            }
            return (decimal)(rate * (GetWidth() * GetHeight()));
        }

        // Returns the ID of the facility this is currently located in.
        public uint GetFacilityID(DateTime date)
        {
            // Facility ID of the snapshot in effect on that day. It is 0 when the entity is in no
            // facility, including before any snapshot exists.
            return GetSnapshot(date).FacilityID;
        }

        public Vector3 GetPosition(DateTime date)
        {
            return GetSnapshot(date).Position;
        }

        public float GetRotation(DateTime date)
        {
            return GetSnapshot(date).Rotation;
        }

        public List<uint> GetFacilityIDs()
        {
            // Distinct facility IDs across all stored snapshots, including 0 if any snapshot is
            // outside a facility; the order is not defined.
            var facilityIDs = new HashSet<uint>();
            foreach (var snapshot in m_Snapshots)
            {
                facilityIDs.Add(snapshot.FacilityID);
            }
            return facilityIDs.ToList();
        }

        public void SetFacilityID(DateTime date, uint facilityID)
        {
            // Each of these setters reads the snapshot in effect on the day and changes one value.
            // It then writes a snapshot dated that day through the public SetSnapshot, so the
            // in/out times are recalculated too.
            var snapshot = GetSnapshot(date);
            SetSnapshot(date, facilityID, snapshot.Position, snapshot.Rotation);
        }

        public void SetPosition(DateTime date, Vector3 position)
        {
            var snapshot = GetSnapshot(date);
            SetSnapshot(date, snapshot.FacilityID, position, snapshot.Rotation);
        }

        public void SetRotation(DateTime date, float rotation)
        {
            var snapshot = GetSnapshot(date);
            SetSnapshot(date, snapshot.FacilityID, snapshot.Position, rotation);
        }

        /// <summary>
        /// Looks up by calendar day. An exact stored snapshot wins; otherwise the latest stored
        /// snapshot dated before the day is returned, carrying its state forward. Before the first
        /// snapshot, a fresh facility-0 snapshot at the origin is returned and is not stored. The
        /// backward scan depends on m_Snapshots being in ascending date order.
        /// </summary>
        public UserEntitySnapshot GetSnapshot(DateTime date)
        {
            date = date.Date;

            UserEntitySnapshot snapshot;
            if (m_SnapshotTable.TryGetValue(date, out snapshot))
            {
                return snapshot;
            }

            for (var i = m_Snapshots.Count - 1; i >= 0; i--)
            {
                if (m_Snapshots[i].date <= date)
                {
                    return m_Snapshots[i];
                }
            }

            snapshot = new UserEntitySnapshot(date, 0, Vector3.zero, 0, null, null);
            return snapshot;
        }

        /// <summary>
        /// Index of the snapshot stored exactly on that day, or -1; unlike GetSnapshot, it does not
        /// carry earlier snapshots forward.
        /// </summary>
        private int GetSnapshotIndex(DateTime date)
        {
            return m_Snapshots.FindIndex(snapshot => snapshot.date == date.Date);
        }

        /// <summary>
        /// Stores a snapshot for the day, keeping the in/out times of the snapshot that was in
        /// effect. It then recomputes the in and out times of the stay containing the day. When the
        /// stay has no recorded in or out time, the current time is used.
        /// </summary>
        public void SetSnapshot(DateTime date, uint facilityID, Vector3 position, float rotation = 0)
        {
            var oldSnapshot = GetSnapshot(date);

            SetSnapshot(date, facilityID, position, rotation, oldSnapshot?.TimeIn, oldSnapshot?.TimeOut);

            var dateInSnapshot = GetDateInSnapshotForDate(date);
            var dateOutSnapshot = GetDateOutSnapshotForDate(date);
            var dateIn = dateInSnapshot?.TimeIn ?? DateTime.Now;
            var dateOut = dateOutSnapshot?.TimeOut ?? DateTime.Now;

            RecalculateInOutRange(date, dateIn, dateOut);
        }

        private void SetSnapshot(DateTime date, uint facilityID, Vector3 position, float rotation, DateTime? timeIn, DateTime? timeOut, bool forceCreate = false)
        {
            if (timeIn != null)
            {
                // Times are cut to whole minutes, so 09:30:45 becomes 09:30.
                timeIn = timeIn.Value.Date + new TimeSpan(timeIn.Value.TimeOfDay.Hours, timeIn.Value.TimeOfDay.Minutes, 0);
            }
            if (timeOut != null)
            {
                timeOut = timeOut.Value.Date + new TimeSpan(timeOut.Value.TimeOfDay.Hours, timeOut.Value.TimeOfDay.Minutes, 0);
            }
            date = date.Date;
            var compareSnapshot = new UserEntitySnapshot(date, facilityID, position, rotation, timeIn, timeOut);

            // Writing state equal to the snapshot in effect that day, which may be an earlier one,
            // changes nothing unless forceCreate is set. forceCreate guarantees a snapshot stored
            // exactly on this day.
            if (!forceCreate &&
                GetSnapshot(compareSnapshot.date).DataEquals(compareSnapshot, false))
            {
                return;
            }

            // Event records must be built before the table and list change, because
            // CreateSnapshotEventRecord compares against the snapshot currently in effect for the
            // day.
            m_EventRecords.AddRange(CreateSnapshotEventRecord(compareSnapshot));
            m_SnapshotTable[date] = compareSnapshot;

            // Replaces any snapshot on the same day and re-sorts, keeping one entry per day in
            // ascending order as GetSnapshot requires.
            m_Snapshots.RemoveAll(s => s.date == date);
            m_Snapshots.Add(compareSnapshot);
            m_Snapshots.Sort((s1, s2) => s1.date.CompareTo(s2.date));

            // The pending-change list also holds at most one entry per day, so only the latest
            // write for a day is saved.
            m_ChangedSnapshots.RemoveAll(s => s.date == date);
            m_ChangedSnapshots.Add(compareSnapshot);

            // A facility-0 snapshot followed directly by another facility-0 snapshot makes the
            // later one redundant, so the later one is removed.
            if (facilityID == 0)
            {
                var snapIndex = GetSnapshotIndex(compareSnapshot.date);
                if (snapIndex + 1 < m_Snapshots.Count && m_Snapshots[snapIndex + 1].FacilityID == 0)
                {
                    RemoveSnapshot(m_Snapshots[snapIndex + 1].date);
                }
            }
        }

        /// <summary>
        /// Builds records describing how this snapshot differs from the one in effect. The same
        /// facility gives UpdatedInFacility. A different facility gives RemovedFromFacility for the
        /// old one and AddedToFacility for the new one, skipping facility 0 on either side.
        /// Example: moving from facility 3 to 5 yields Removed(3) and Added(5); moving from 0 to 5
        /// yields only Added(5).
        /// </summary>
        private List<EventRecordRequest> CreateSnapshotEventRecord(UserEntitySnapshot snapshot)
        {
            var validRecords = new List<EventRecordRequest>();

            var compare = GetSnapshot(snapshot.date);
            if (compare.DataEquals(snapshot, false))
            {
                return validRecords;
            }

            if (compare.FacilityID == snapshot.FacilityID)
            {
                validRecords.Add(new EventRecordRequest(id, snapshot.FacilityID, EventRecordActionType.UpdatedInFacility));
            }
            else
            {
                if (compare.FacilityID != 0)
                {
                    validRecords.Add(new EventRecordRequest(id, compare.FacilityID, EventRecordActionType.RemovedFromFacility));
                }
                if (snapshot.FacilityID != 0)
                {
                    validRecords.Add(new EventRecordRequest(id, snapshot.FacilityID, EventRecordActionType.AddedToFacility));
                }
            }

            // Records whose entity and facility already have a pending record are dropped, so each
            // pair is recorded once until ClearEventRecords. A later change of action type for
            // that pair is not queued.
            foreach (var record in m_EventRecords)
            {
                validRecords.RemoveAll(r => r.EntityID == record.EntityID && r.FacilityID == record.FacilityID);
            }

            return validRecords;
        }

        public void ClearEventRecords()
        {
            // Emptying the queue lets later changes for an already-recorded facility be recorded
            // again.
            m_EventRecords.Clear();
        }

        /// <summary>
        /// Writes the in time onto the first snapshot of the stay containing the day and the out
        /// time onto the snapshot that ends it. It then clears the in/out times on every snapshot
        /// strictly inside the stay. A stay is a run of consecutive snapshots with the same
        /// non-zero facility.
        /// </summary>
        private void RecalculateInOutRange(DateTime date, DateTime? timeIn, DateTime? timeOut)
        {
            date = date.Date;
            var dateInSnapshot = GetDateInSnapshotForDate(date);
            if (dateInSnapshot == null)
            {
                return;     // If there is no date in, then don't do anything.
            }
            var dateOutSnapshot = GetDateOutSnapshotForDate(date);

            if (dateInSnapshot.FacilityID > 0)
            {
                SetSnapshot(dateInSnapshot.date, dateInSnapshot.FacilityID, dateInSnapshot.Position, dateInSnapshot.Rotation, timeIn, dateInSnapshot.TimeOut);
            }

            if (dateOutSnapshot != null)
            {
                SetSnapshot(dateOutSnapshot.date, dateOutSnapshot.FacilityID, dateOutSnapshot.Position, dateOutSnapshot.Rotation, dateOutSnapshot.TimeIn, timeOut);
            }

            ClearInOutTimeInRangeExclusive(dateInSnapshot.date, dateOutSnapshot != null ? dateOutSnapshot.date : DateTime.MaxValue);

            // When the stay starts on this very day, the previous day's stay ends here, so that
            // stay's out time is set to this stay's in time. Example: facility 3 from day 1 and
            // facility 5 from day 10; recalculating day 10 then recalculates day 9, whose out
            // snapshot is the day-10 snapshot. Recursion ends when the previous day has no
            // facility or its stay does not start on that day.
            if (dateInSnapshot.date == date)
            {
                var previousDay = date.AddDays(-1);
                var previousInSnapshot = GetDateInSnapshotForDate(previousDay);
                RecalculateInOutRange(previousDay, previousInSnapshot?.TimeIn, timeIn);
            }
        }

        private void ClearInOutTimeInRangeExclusive(DateTime startDate, DateTime endDate)
        {
            // Replacing a snapshot in SetSnapshot keeps the list's length and date order, so
            // indexing stays valid while this loop rewrites entries.
            for (var i = 0; i < m_Snapshots.Count; i++)
            {
                var snapshot = m_Snapshots[i];
                if (snapshot.date <= startDate || snapshot.date >= endDate)
                {
                    continue;
                }

                SetSnapshot(snapshot.date, snapshot.FacilityID, snapshot.Position, snapshot.Rotation, null, null);
            }
        }

        /// <summary>
        /// Returns the first snapshot of the stay in effect on the day by walking back while the
        /// facility stays the same. It returns null when the day has no facility or no stored
        /// snapshot. Example: facilities 0, 4, 4, 4 on days 1, 3, 5, 7 give the day-3 snapshot for
        /// any day from 3 onward.
        /// </summary>
        public UserEntitySnapshot GetDateInSnapshotForDate(DateTime date)
        {
            date = date.Date;
            var snapshot = GetSnapshot(date);
            if (snapshot.FacilityID == 0)
            {
                return null;
            }
            var index = GetSnapshotIndex(snapshot.date);
            if (index < 0)
            {
                return null;
            }

            var dateInSnapshot = snapshot;
            for (var i = index - 1; i >= 0; i--)
            {
                if (m_Snapshots[i].FacilityID != dateInSnapshot.FacilityID)
                {
                    break;
                }
                dateInSnapshot = m_Snapshots[i];
            }
            return dateInSnapshot;
        }

        /// <summary>
        /// Returns the first later snapshot whose facility differs from the one in effect, which
        /// marks the end of the stay, or null when the stay is open-ended. With facilities 4, 4, 6
        /// on days 3, 5, 8, day 4 gives the day-8 snapshot.
        /// </summary>
        public UserEntitySnapshot GetDateOutSnapshotForDate(DateTime date)
        {
            date = date.Date;
            var snapshot = GetSnapshot(date);
            if (snapshot.FacilityID == 0)
            {
                return null;
            }
            var index = GetSnapshotIndex(snapshot.date);
            if (index < 0)
            {
                return null;
            }
            for (var i = index + 1; i < m_Snapshots.Count; i++)
            {
                if (m_Snapshots[i].FacilityID != snapshot.FacilityID)
                {
                    return m_Snapshots[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Moves the start of the stay containing referenceDate to newDateIn. It writes a copy of
        /// the stay's first snapshot there with the new in time, then removes the snapshots that
        /// the move leaves out of place.
        /// </summary>
        public void SetDateIn(DateTime referenceDate, DateTime newDateIn)
        {
            var dateInSnapshot = GetDateInSnapshotForDate(referenceDate);
            if (dateInSnapshot == null)
            {
                return;     // If there is no date in, then don't do anything.
            }

            SetSnapshot(newDateIn, dateInSnapshot.FacilityID, dateInSnapshot.Position, dateInSnapshot.Rotation, newDateIn, dateInSnapshot.TimeOut);
            var snapshot = GetSnapshot(newDateIn);
            // Moving earlier removes the old first snapshot and everything between the new and old
            // start. It walks down so that removals do not shift indices still to be visited.
            if (newDateIn < dateInSnapshot.date)
            {
                var inIndex = GetSnapshotIndex(snapshot.date);
                for (var i = GetSnapshotIndex(dateInSnapshot.date); i >= inIndex + 1; i--)
                {
                    RemoveSnapshot(m_Snapshots[i].date);
                }
            }
            else if (newDateIn > dateInSnapshot.date)
            {
                // Moving later removes snapshots before the new start that belong to the same
                // facility, including the old first one, until a different facility is reached.
                for (var i = GetSnapshotIndex(snapshot.date) - 1; i >= 0; i--)
                {
                    if (m_Snapshots[i].FacilityID != dateInSnapshot.FacilityID)
                    {
                        break;
                    }
                    RemoveSnapshot(m_Snapshots[i].date);
                }
            }
        }

        /// <summary>
        /// Sets or clears the end of the stay containing referenceDate; days outside any facility
        /// are ignored.
        /// </summary>
        public void SetDateOut(DateTime referenceDate, DateTime? newDateOut)
        {
            var referenceSnapshot = GetSnapshot(referenceDate);
            if (referenceSnapshot.FacilityID == 0)
            {
                return;
            }
            var dateOutSnapshot = GetDateOutSnapshotForDate(referenceDate);
            var dateOut = dateOutSnapshot != null ? dateOutSnapshot.date : DateTime.MaxValue;

            // A null end makes the stay open-ended by removing every snapshot from the old end
            // onward whose facility differs from the stay's.
            if (newDateOut == null)
            {
                if (dateOutSnapshot != null)
                {
                    var outIndex = GetSnapshotIndex(dateOut);
                    for (var i = m_Snapshots.Count - 1; i >= outIndex; i--)
                    {
                        if (m_Snapshots[i].FacilityID != referenceSnapshot.FacilityID)
                        {
                            RemoveSnapshot(m_Snapshots[i].date);
                        }
                    }
                }
                return;
            }
            var setDate = newDateOut.Value;
            // forceCreate stores a snapshot exactly on the new end even if it equals what is in
            // effect, so the index lookups below find it. Without an existing end, the new one is
            // a facility-0 snapshot; otherwise the old end snapshot's state is copied there with
            // the new out time.
            if (dateOutSnapshot == null)
            {
                SetSnapshot(setDate, 0, Vector3.zero, 0, null, setDate, true);
            }
            else
            {
                SetSnapshot(setDate, dateOutSnapshot.FacilityID, dateOutSnapshot.Position, dateOutSnapshot.Rotation, dateOutSnapshot.TimeIn, setDate, true);
            }
            var setSnapshot = GetSnapshot(setDate);
            // Ending earlier removes the snapshots after the new end up to the old end; with no
            // old end, everything after the new end is removed.
            if (setDate < dateOut)
            {
                var setIndex = GetSnapshotIndex(setSnapshot.date);
                var outIndex = GetSnapshotIndex(dateOut);
                if (outIndex < 0)
                {
                    outIndex = m_Snapshots.Count - 1;
                }
                for (var i = outIndex; i >= setIndex + 1; i--)
                {
                    RemoveSnapshot(m_Snapshots[i].date);
                }
            }
            else if (setDate > dateOut)
            {
                // Ending later removes the snapshots from the old end up to the new end, unless
                // they carry the stay's facility.
                var outIndex = GetSnapshotIndex(dateOut);
                var setIndex = GetSnapshotIndex(setSnapshot.date);
                for (var i = setIndex - 1; i >= outIndex; i--)
                {
                    if (m_Snapshots[i].FacilityID != referenceSnapshot.FacilityID)
                    {
                        RemoveSnapshot(m_Snapshots[i].date);
                    }
                }
            }
        }

        /// <summary>
        /// True only for a snapshot stored on exactly that day; carried-forward state does not
        /// count.
        /// </summary>
        public bool DoesSnapshotExist(DateTime date)
        {
            date = date.Date;
            return m_SnapshotTable.ContainsKey(date);
        }

        /// <summary>
        /// Removes the day's snapshot and queues a removal marker in the pending changes so the
        /// deletion is saved too; no event record is made.
        /// </summary>
        public void RemoveSnapshot(DateTime date)
        {
            date = date.Date;
            m_SnapshotTable.Remove(date);
            m_Snapshots.RemoveAll(s => s.date == date);

            m_ChangedSnapshots.RemoveAll(s => s.date == date);
            m_ChangedSnapshots.Add(new UserEntitySnapshot(date, true));
        }

        public void RemoveSnapshotsForFacility(uint facilityID)
        {
            // Iterates backward so that removing an entry does not shift the ones not yet visited.
            for (var i = m_Snapshots.Count - 1; i >= 0; i--)
            {
                if (m_Snapshots[i].FacilityID == facilityID)
                {
                    RemoveSnapshot(m_Snapshots[i].date);
                }
            }
        }

        /// <summary>
        /// Parses date as MM-dd-yy and time as HHmm, such as 0930 for 9:30, using invariant culture
        /// and local time. A missing time uses the current time, and a missing date or a failed
        /// parse gives null.
        /// </summary>
        public DateTime? CreateDateTime(string date, string time)
        {
            if (string.IsNullOrEmpty(date))
            {
                return null;
            }
            if (string.IsNullOrEmpty(time))
            {
                time = DateTime.Now.ToString("HHmm");
            }

            DateTime result;
            return !DateTime.TryParseExact($"{date} {time}", "MM-dd-yy HHmm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result) ? null : result;
        }

        /// <summary>
        /// Saves only the pending changes: the serialized list is replaced by them and the pending
        /// list is emptied, so each change is written once.
        /// </summary>
        public virtual void OnBeforeSerialize()
        {
            if (snapshots == null)
            {
                return;
            }
            snapshots.Clear();
            snapshots.AddRange(m_ChangedSnapshots);
            m_ChangedSnapshots.Clear();
        }

        /// <summary>
        /// Rebuilds the day table and the sorted list from the serialized snapshots, and clears the
        /// pending changes and event records. Dictionary.Add throws if two serialized snapshots
        /// share a date, and the list keeps the serialized order.
        /// </summary>
        public virtual void OnAfterDeserialize()
        {
            m_SnapshotTable = new Dictionary<DateTime, UserEntitySnapshot>();
            foreach (var snapshot in snapshots)
            {
                m_SnapshotTable.Add(snapshot.date, snapshot);
            }
            m_Snapshots = new List<UserEntitySnapshot>(snapshots);
            m_ChangedSnapshots = new List<UserEntitySnapshot>();
            m_EventRecords = new List<EventRecordRequest>();
        }

        /// <summary>
        /// Copies fields from another entity. With cloneSnapshots, each snapshot is copied with
        /// UserEntitySnapshot's copy constructor and the lookups are rebuilt through
        /// OnAfterDeserialize. That call also discards this entity's pending changes and event
        /// records.
        /// </summary>
        protected void CopyFrom(UserEntity clone, bool cloneSnapshots = true)
        {
            id = clone.id;
            status = clone.status;
            tail = clone.tail;
            owner = clone.owner;
            rate = clone.rate;
            chargeForBuffer = clone.chargeForBuffer;
            isLocked = clone.isLocked;
            notes = clone.notes;
            if (cloneSnapshots)
            {
                snapshots = new List<UserEntitySnapshot>(clone.m_Snapshots);
                for (var i = 0; i < clone.m_Snapshots.Count; i++)
                {
                    snapshots[i] = new UserEntitySnapshot(clone.m_Snapshots[i]);
                }
                OnAfterDeserialize();
            }
            sortLayer = clone.sortLayer;
        }

        /// <summary>
        /// Compares every stored field, then the snapshot lists pairwise in date order; pending
        /// changes and event records are not compared.
        /// </summary>
        protected bool DataEquals(UserEntity other)
        {
            if (other == null)
            {
                return false;
            }
            if (id != other.id)
            {
                return false;
            }
            if (status != other.status)
            {
                return false;
            }
            if (tail != other.tail)
            {
                return false;
            }
            if (owner != other.owner)
            {
                return false;
            }
            if (rate != other.rate)
            {
                return false;
            }
            if (chargeForBuffer != other.chargeForBuffer)
            {
                return false;
            }
            if (isLocked != other.isLocked)
            {
                return false;
            }
            if (notes != other.notes)
            {
                return false;
            }
            if (sortLayer != other.sortLayer)
            {
                return false;
            }

            if (m_Snapshots.Count != other.m_Snapshots.Count)
            {
                return false;
            }
            for (var i = 0; i < m_Snapshots.Count; i++)
            {
                if (!m_Snapshots[i].DataEquals(other.m_Snapshots[i], true))
                {
                    return false;
                }
            }
            return true;
        }
    }
}

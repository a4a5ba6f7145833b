/*
 * Tests UserEntity's date-based snapshots, event records, outline geometry, revenue and date
 * parsing. Each case builds small obstacles or a facility, writes snapshots for dates in one fixed
 * month, and reads back either the snapshot list or the value in effect on a later day. Collision
 * and revenue cases set prefs on UserProfile.currentUser, so the class joins the "UserProfile"
 * collection, which keeps it from running alongside other tests that use that shared user.
 */
using System;
using System.Linq;
using Data.Json;
using Data.User;
using UnityEngine;
using UserInterface.Generic;
using Xunit;

// Tests of UserEntity as the app drives it, through a 10 x 10 (or given size) obstacle.
[Collection("UserProfile")]
public class UserEntityTests
{
    /// <summary>
    /// All dates fall in one month, so Day(n) sorts the same way as n.
    /// </summary>
    static DateTime Day(int day, int hour = 0, int minute = 0) => new DateTime(2026, 12, day, hour, minute, 0);

    /// <summary>
    /// Id 7 is the EntityID that the event record tests expect.
    /// </summary>
    static UserObstacle Obstacle(float width = 10, float length = 10) => new UserObstacle { id = 7, width = width, length = length };

    /// <summary>
    /// Gives the obstacle a single snapshot: the facility and position from the given day onward.
    /// </summary>
    static UserObstacle Placed(uint facilityID, Vector3 position, int day = 1)
    {
        var obstacle = Obstacle();
        obstacle.SetSnapshot(Day(day), facilityID, position);
        return obstacle;
    }

    static DateTime[] Dates(UserEntity entity) => entity.Snapshots.Select(s => s.date).ToArray();

    /// <summary>
    /// Compares vectors within 0.001, because the expected geometry values are rounded.
    /// </summary>
    static void Near(Vector2 expected, Vector2 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");

    // Snapshots

    [Fact]
    public void SnapshotCarriesForwardUntilTheNextOne()
    {
        var obstacle = Obstacle();
        obstacle.SetSnapshot(Day(3), 3, new Vector3(5, 6, 0), 45);

        // The day-3 snapshot still applies on day 20. Before day 3 there is none, so the facility
        // ID reads 0.
        var later = obstacle.GetSnapshot(Day(20));
        Assert.Equal((3u, 5f, 45f), (later.FacilityID, later.Position.x, later.Rotation));
        Assert.Equal(0u, obstacle.GetFacilityID(Day(2)));
    }

    [Fact]
    public void WriteOfTheDataAlreadyInEffectIsSkipped()
    {
        var obstacle = Placed(3, new Vector3(5, 6, 0));
        obstacle.SetSnapshot(Day(4), 3, new Vector3(5, 6, 0));

        // Writing the same facility and position on day 4 adds no snapshot; only day 1 remains.
        Assert.Equal(new[] { Day(1) }, Dates(obstacle));
    }

    [Fact]
    public void OutOfFacilitySnapshotMergesWithTheNextOutOfFacilityOne()
    {
        var obstacle = Placed(3, Vector3.zero);
        obstacle.SetSnapshot(Day(5), 0, Vector3.zero);
        // Facility 0 is written on day 5 and then on day 3. Only day 1 and day 3 remain, so the
        // day-5 snapshot merged into the earlier out-of-facility one.
        obstacle.SetSnapshot(Day(3), 0, Vector3.zero);

        Assert.Equal(new[] { Day(1), Day(3) }, Dates(obstacle));
    }

    [Fact]
    public void RemovedSnapshotIsSentOnceAsTombstone()
    {
        var obstacle = Placed(3, Vector3.zero);
        obstacle.SetSnapshot(Day(5), 4, Vector3.zero);
        // The first serialisation sends both snapshots. After that, only the removal is sent, as a
        // tombstone for day 5, and a third serialisation sends an empty list.
        JsonUtility.ToJson(obstacle);
        obstacle.RemoveSnapshot(Day(5));

        var json = JsonUtility.ToJson(obstacle);
        Assert.Contains("{\"dateString\":\"2026-12-05\"", json);
        Assert.Contains("\"isDeleted\":true", json);
        Assert.DoesNotContain("2026-12-01", json);
        Assert.Contains("\"snapshots\":[]", JsonUtility.ToJson(obstacle));
    }

    // Arrival and departure

    [Fact]
    public void SetSnapshotStampsTheArrivalTime()
    {
        // The lower bound is one minute back so that a clock tick cannot fail the check.
        var before = DateTime.Now.AddMinutes(-1);
        // Day 9 falls within the stay that began on day 1, so this returns the day-1 snapshot,
        // with TimeIn stamped from the current clock.
        var arrival = Placed(3, Vector3.zero).GetDateInSnapshotForDate(Day(9));

        Assert.Equal(Day(1), arrival.date);
        Assert.InRange(arrival.TimeIn.Value, before, DateTime.Now);
        Assert.Null(arrival.TimeOut);
    }

    [Fact]
    public void SetDateInEarlierMovesTheArrival()
    {
        var obstacle = Placed(3, Vector3.zero, 5);
        // The arrival is moved to day 2 at 9:30, earlier than day 5, so the only snapshot moves to
        // day 2 and takes that TimeIn.
        obstacle.SetDateIn(Day(6), Day(2, 9, 30));

        Assert.Equal(new[] { Day(2) }, Dates(obstacle));
        Assert.Equal(Day(2, 9, 30), obstacle.GetDateInSnapshotForDate(Day(6)).TimeIn);
    }

    [Fact]
    public void SetDateOutWithoutDepartureAddsAnOutOfFacilitySnapshot()
    {
        var obstacle = Placed(3, Vector3.zero);
        // There is no departure yet, so a facility-0 snapshot is added on day 6 with TimeOut
        // 17:45. Day 5 still reads facility 3.
        obstacle.SetDateOut(Day(2), Day(6, 17, 45));

        var departure = obstacle.GetDateOutSnapshotForDate(Day(2));
        Assert.Equal((Day(6), 0u, (DateTime?)Day(6, 17, 45)), (departure.date, departure.FacilityID, departure.TimeOut));
        Assert.Equal(3u, obstacle.GetFacilityID(Day(5)));
    }

    [Fact]
    public void SetDateOutMovesTheExistingDeparture()
    {
        var obstacle = Placed(3, Vector3.zero);
        obstacle.SetSnapshot(Day(6), 4, Vector3.zero);
        // The existing departure on day 6 moves to day 4 and keeps its facility, 4.
        obstacle.SetDateOut(Day(2), Day(4, 12, 0));

        Assert.Equal(new[] { Day(1), Day(4) }, Dates(obstacle));
        var departure = obstacle.GetDateOutSnapshotForDate(Day(2));
        Assert.Equal((4u, (DateTime?)Day(4, 12, 0)), (departure.FacilityID, departure.TimeOut));
    }

    [Fact]
    public void SetDateOutToNullKeepsTheStayOpen()
    {
        var obstacle = Placed(3, Vector3.zero);
        obstacle.SetSnapshot(Day(6), 4, Vector3.zero);
        // A null departure deletes the day-6 snapshot, which leaves the stay open from day 1.
        obstacle.SetDateOut(Day(2), null);

        Assert.Equal(new[] { Day(1) }, Dates(obstacle));
    }

    // Event records

    [Fact]
    public void MoveWithinTheFacilityRecordsAnUpdate()
    {
        var obstacle = Placed(3, Vector3.zero);
        // This clears the AddedToFacility record left by Placed, so only the move is seen.
        obstacle.ClearEventRecords();
        obstacle.SetSnapshot(Day(2), 3, new Vector3(4, 0, 0));

        var record = Assert.Single(obstacle.EventRecords);
        Assert.Equal((7u, 3u, EventRecordActionType.UpdatedInFacility), (record.EntityID, record.FacilityID, record.ActionType));
    }

    [Fact]
    public void MoveToAnotherFacilityRecordsRemovalAndAddition()
    {
        var obstacle = Placed(3, Vector3.zero);
        obstacle.ClearEventRecords();
        // Moving from 3 to 4 records a removal from 3 first and then an addition to 4.
        obstacle.SetSnapshot(Day(2), 4, Vector3.zero);

        Assert.Equal(new[] { (3u, EventRecordActionType.RemovedFromFacility), (4u, EventRecordActionType.AddedToFacility) },
            obstacle.EventRecords.Select(r => (r.FacilityID, r.ActionType)));
    }

    [Fact]
    public void PendingPairIsNotRecordedAgain()
    {
        var obstacle = Placed(3, Vector3.zero);
        // The AddedToFacility record is not cleared, so the move within the same facility adds no
        // second record.
        obstacle.SetSnapshot(Day(1), 3, new Vector3(4, 0, 0));

        Assert.Equal(EventRecordActionType.AddedToFacility, Assert.Single(obstacle.EventRecords).ActionType);
    }

    // Geometry

    [Fact]
    public void BoundsOfARotatedFacilityEncloseTheTurnedOutline()
    {
        // The segment lengths 100, 50, 100 and 50, with 90-degree turns after the first, make a
        // 100 x 50 rectangle; the zero-length segments add nothing.
        var facility = new UserFacility { segments = new float[] { 100, 50, 100, 50, 0, 0, 0, 0, 0, 0, 0, 0 }
            .Select((length, i) => new UserFacility.Segment { length = length, angle = i > 0 && length > 0 ? 90 : 0 }).ToArray() };
        facility.SetSnapshot(Day(1), 1, new Vector3(10, 20, 0), 90);

        // Turned 90 degrees at (10, 20), the rectangle's 50-unit side runs toward negative x and
        // its 100-unit side toward positive y. That gives bounds from (-40, 20) to (10, 120).
        var bounds = facility.GetBounds(Day(1));
        Near(new Vector2(-40, 20), bounds.min);
        Near(new Vector2(10, 120), bounds.max);
    }

    [Fact]
    public void PositiveInsetMovesCornersInwardAlongTheBisector()
    {
        // An inset of 1 moves each corner one unit along its bisector, which is 1/√2 ≈ 0.7071 on
        // each axis. So (0, 0) becomes (0.7071, 0.7071), and (10, 20) becomes (9.2929, 19.2929).
        var vertices = Obstacle(10, 20).GetVertices(1);

        Assert.Equal(4, vertices.Length);
        Near(new Vector2(0.7071f, 0.7071f), vertices[0]);
        Near(new Vector2(9.2929f, 19.2929f), vertices[2]);
    }

    [Fact]
    public void NegativeInsetGrowsTheOutline()
    {
        // An inset of -1 widens the 10 x 20 bounds by one unit on every side.
        var bounds = Obstacle(10, 20).GetBounds(Day(1), -1);
        Near(new Vector2(-1, -1), bounds.min);
        Near(new Vector2(11, 21), bounds.max);
    }

    [Fact]
    public void OverlappingEntitiesTouchWhereTheirEdgesCross()
    {
        // The squares span 0 to 10 and 5 to 15 on both axes, so their edges cross at (5, 10) and
        // (10, 5).
        var points = Placed(3, Vector3.zero).GetContactPoints(Day(1), Placed(3, new Vector3(5, 5, 0)));

        Assert.Equal(2, points.Count);
        Assert.Contains(points, p => (p - new Vector2(5, 10)).magnitude < 1e-3f);
        Assert.Contains(points, p => (p - new Vector2(10, 5)).magnitude < 1e-3f);
    }

    [Fact]
    public void ClosestCollisionPointsAgainstAWall()
    {
        // A maximum distance of 5 reaches the wall, whose closest point (12, 0) is 2 units from
        // the square's corner at (10, 0).
        UserProfile.currentUser.userPrefs.collisionMaxDistance = 5;
        var wall = new LineRendererUI.Line(new Vector2(12, 0), new Vector2(20, 10), 0);

        var points = Placed(3, Vector3.zero).GetClosestCollisionPoints(Day(1), new UserEntity[0], new[] { wall });
        Assert.Equal(2, points.Length);
        Near(new Vector2(10, 0), points[0]);
        // The first point is on the entity and the second is on the wall.
        Near(new Vector2(12, 0), points[1]);
    }

    // Revenue and input

    [Theory]
    [InlineData(false, 400)]
    [InlineData(true, 528)]
    public void RevenueIsRateTimesAreaWithTheBufferWhenCharged(bool chargeForBuffer, int expected)
    {
        // With a buffer of 1 and a rate of 2: without the buffer charge, 10 x 20 = 200 and 200 x 2
        // = 400. With it, 12 x 22 = 264 and 264 x 2 = 528.
        UserProfile.currentUser.userPrefs.collisionBuffer = 1;
        var obstacle = Obstacle(10, 20);
        obstacle.rate = 2;
        obstacle.chargeForBuffer = chargeForBuffer;

        Assert.Equal((decimal)expected, obstacle.GetRevenue());
    }

    [Fact]
    public void CreateDateTimeReadsMonthDayYearAndTime()
    {
        // The date is read as month-day-two-digit year, and "1432" as 14:32.
        Assert.Equal(Day(13, 14, 32), Obstacle().CreateDateTime("12-13-26", "1432"));
    }

    [Theory]
    [InlineData("2026-12-13", "1432")]
    [InlineData("", "1432")]
    public void CreateDateTimeGivesNullForBadOrMissingDate(string date, string time)
    {
        // A year-first date and an empty date both give null rather than an exception.
        Assert.Null(Obstacle().CreateDateTime(date, time));
    }
}

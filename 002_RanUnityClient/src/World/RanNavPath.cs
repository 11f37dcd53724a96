using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World {

/// <summary>
/// Build order is Setup, then any AddWayPoint calls, then EndPath. Smoothing later moves waypoint
/// positions in place, so indices stay fixed once the path is built.
/// </summary>
public sealed class RanNavPath {

    public struct Waypoint {
        public Vector3 Position;
        public int CellId;
        public int LinkWall;
    }

    private readonly List<Waypoint> waypoints = new List<Waypoint>(32);
    private RanNavMesh parent;
    private Waypoint startPoint;
    private Waypoint endPoint;

    public IReadOnlyList<Waypoint> Waypoints { get { return waypoints; } }
    public int Count { get { return waypoints.Count; } }
    public Waypoint this[int index] { get { return waypoints[index]; } }

    public void Clear() { waypoints.Clear(); }

    /// Start a path. The start point opens it; the end point is held back
    /// until [EndPath] is called at the very end.
    public void Setup(RanNavMesh mesh, Vector3 start, int startCell,
                      Vector3 end, int endCell, int expectedWaypoints) {
        waypoints.Clear();
        parent = mesh;
        startPoint = new Waypoint { Position = start, CellId = startCell, LinkWall = -1 };
        endPoint = new Waypoint { Position = end, CellId = endCell, LinkWall = -1 };
        // Capacity only grows here, never shrinks, so the adds that follow don't reallocate for
        // the expected size.
        if (expectedWaypoints > waypoints.Capacity) waypoints.Capacity = expectedWaypoints;
        waypoints.Add(startPoint);
    }
    public void AddWayPoint(Vector3 point, int cellId, int linkWall) {
        waypoints.Add(new Waypoint { Position = point, CellId = cellId, LinkWall = linkWall });
    }
    public void EndPath() { waypoints.Add(endPoint); }

    /// Returns the furthest waypoint index the actor at `vantage` can walk
    /// to in a straight line. Computed by probing backwards from the end
    /// of the path, so the vantage jumps as far ahead as line of sight
    /// allows in a single pass.
    public int GetFurthestVisibleWayPoint(int vantage) {
        // A vantage at or past the end comes back unchanged. A result equal to Count means past
        // the last waypoint.
        if (vantage >= waypoints.Count) return vantage;
        Waypoint v = waypoints[vantage];
        int target = vantage + 1;
        if (target >= waypoints.Count) return target;

        // Probe from the last waypoint back toward the vantage. The first one in line of sight is
        // the candidate.
        int visible = waypoints.Count - 1;
        while (true) {
            if (vantage == visible) {
                // No shortcuts available — actor has to walk waypoint-by-waypoint
                // for at least the next segment.
                return visible + 1;
            }
            // Setup must have run first, because parent is only assigned there.
            if (parent.LineOfSightTest(v.CellId, v.Position,
                    waypoints[visible].CellId, waypoints[visible].Position)) {
                if (ChangePositionFurthestVisibleWayPoint(vantage, visible))
                    return visible;
                int count = 0;
                // From here each earlier index is tried without another line-of-sight test from
                // the vantage. Only the reposition check decides.
                return GetFurthestVisibleWayPointChild(vantage, target, visible - 1, ref count);
            }
            visible--;
        }
    }

    private int GetFurthestVisibleWayPointChild(int vantage, int firstTarget,
                                                int visible, ref int count) {
        if (vantage == visible) return visible + 1;
        count++;
        // After 100 steps the current index is returned even if it was not repositioned. This also
        // bounds the recursion depth.
        if (count > 100) return visible; // runaway guard
        if (ChangePositionFurthestVisibleWayPoint(vantage, visible)) return visible;
        return GetFurthestVisibleWayPointChild(vantage, firstTarget, visible - 1, ref count);
    }

    /// Tries to relax the line by sliding the waypoint at index
    /// `visible` to a turning point that hugs the corner and gives
    /// a smoother straight-line glide. Returns false when the vantage
    /// cannot see that turning point.
    private bool ChangePositionFurthestVisibleWayPoint(int vantage, int visible) {
        int i = visible + 1;
        // The last waypoint is never moved and always counts as reachable.
        if (i >= waypoints.Count) return true;

        Waypoint point = waypoints[vantage];
        Waypoint visPoint = waypoints[visible];
        Waypoint nextPoint = waypoints[i];

        Vector3 point2;
        // With no turning point the waypoint keeps its position and still counts as reachable.
        if (!parent.GetTurningPoint(out point2, visPoint.CellId,
                                    visPoint.LinkWall, point.Position,
                                    nextPoint.Position, endPoint.Position, false))
            return true;

        // Returning false leaves the waypoint untouched, so the caller tries an earlier index.
        if (!parent.LineOfSightTest(point.CellId, point.Position,
                                    visPoint.CellId, point2))
            return false;

        int next = i + 1;
        if (next < waypoints.Count) {
            // Also check: does the moved waypoint still see the *next*
            // waypoint? If not, fall back to a turning point that
            // accounts for that line.
            bool hasSight = parent.LineOfSightTest(visPoint.CellId, point2,
                                                   nextPoint.CellId, nextPoint.Position);
            if (hasSight) {
                Vector3 point3;
                if (!parent.GetTurningPoint(out point3, nextPoint.CellId,
                                            nextPoint.LinkWall, point.Position,
                                            waypoints[next].Position,
                                            endPoint.Position, false))
                    return true;
                hasSight = parent.LineOfSightTest(visPoint.CellId, point2,
                                                  nextPoint.CellId, point3);
            }
            // Retry with the final flag set. If that also fails, the waypoint keeps its old
            // position.
            if (!hasSight) {
                if (!parent.GetTurningPoint(out point2, visPoint.CellId,
                                            visPoint.LinkWall, point.Position,
                                            nextPoint.Position, endPoint.Position, true))
                    return true;
            }
        }

        // Waypoint is a struct, so the edited copy must be stored back or the move is lost.
        visPoint.Position = point2;
        waypoints[visible] = visPoint;
        return true;
    }
}
}

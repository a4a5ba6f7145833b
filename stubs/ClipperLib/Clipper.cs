// Stands in for the Clipper 6 library (ClipperLib) and hands the work on to Clipper2 (Clipper2Lib).
using System.Collections.Generic;
using Clipper2Lib;

namespace ClipperLib
{
    public struct IntPoint
    {
        public long X, Y;
        public IntPoint(long x, long y) { X = x; Y = y; }
        public IntPoint(double x, double y) { X = (long)x; Y = (long)y; }
    }

    public enum JoinType { jtSquare, jtRound, jtMiter }
    public enum EndType { etClosedPolygon, etClosedLine, etOpenButt, etOpenSquare, etOpenRound }

    public class ClipperOffset
    {
        readonly Clipper2Lib.ClipperOffset m_Offset;

        public ClipperOffset(double miterLimit = 2.0, double arcTolerance = 0.25)
        {
            m_Offset = new Clipper2Lib.ClipperOffset(miterLimit, arcTolerance, false, false);
        }

        public void AddPath(List<IntPoint> path, JoinType joinType, EndType endType)
        {
            var path64 = new Path64(path.Count);
            foreach (var p in path) path64.Add(new Point64(p.X, p.Y));
            m_Offset.AddPath(path64, ToJoinType(joinType), ToEndType(endType));
        }

        public void Execute(ref List<List<IntPoint>> solution, double delta)
        {
            var result = new Paths64();
            m_Offset.Execute(delta, result);
            solution = new List<List<IntPoint>>(result.Count);
            foreach (var path in result)
            {
                var list = new List<IntPoint>(path.Count);
                foreach (var p in path) list.Add(new IntPoint(p.X, p.Y));
                solution.Add(list);
            }
        }

        static Clipper2Lib.JoinType ToJoinType(JoinType t) =>
            t == JoinType.jtSquare ? Clipper2Lib.JoinType.Square : t == JoinType.jtRound ? Clipper2Lib.JoinType.Round : Clipper2Lib.JoinType.Miter;

        static Clipper2Lib.EndType ToEndType(EndType t)
        {
            switch (t)
            {
                case EndType.etClosedPolygon: return Clipper2Lib.EndType.Polygon;
                case EndType.etClosedLine: return Clipper2Lib.EndType.Joined;
                case EndType.etOpenButt: return Clipper2Lib.EndType.Butt;
                case EndType.etOpenSquare: return Clipper2Lib.EndType.Square;
                default: return Clipper2Lib.EndType.Round;
            }
        }
    }
}

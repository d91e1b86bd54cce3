// Stand-in for RhinoCommon (Rhino's SDK, not available here): the value types the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino
{
    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
    }
}

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3d point) { X = point.X; Y = point.Y; Z = point.Z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => X != RhinoMath.UnsetValue && Y != RhinoMath.UnsetValue && Z != RhinoMath.UnsetValue
            && !double.IsNaN(X) && !double.IsNaN(Y) && !double.IsNaN(Z);

        public double DistanceTo(Point3d other) => Math.Sqrt(DistanceToSquared(other));
        public double DistanceToSquared(Point3d other)
        {
            double dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator /(Point3d a, double t) => new Point3d(a.X / t, a.Y / t, a.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);

        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode()
        {
            unchecked { return (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode(); }
        }
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>Scales the vector to length 1; false (and unchanged) for a zero vector.</summary>
        public bool Unitize()
        {
            double length = Length;
            if (length == 0 || double.IsNaN(length)) return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        /// <summary>Dot product, as RhinoCommon defines vector times vector.</summary>
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a.X / t, a.Y / t, a.Z / t);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);

        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => new Point3d(X, Y, Z).GetHashCode();
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Line : IEquatable<Line>
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double Length => From.DistanceTo(To);

        /// <summary>Point at t, where t runs from 0 at From to 1 at To.</summary>
        public Point3d PointAt(double t) =>
            new Point3d(From.X + (To.X - From.X) * t, From.Y + (To.Y - From.Y) * t, From.Z + (To.Z - From.Z) * t);

        /// <summary>A degree-1 curve from From to To, with domain 0..Length.</summary>
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(new[] { From, To });

        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public bool Equals(Line other) => this == other;
        public override bool Equals(object obj) => obj is Line l && this == l;
        public override int GetHashCode() { unchecked { return From.GetHashCode() * 31 + To.GetHashCode(); } }
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d Position { get; }
        public Vector3d Direction { get; }
        public Point3d PointAt(double t) => Position + Direction * t;
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin; XAxis = xAxis; YAxis = yAxis;
            Vector3d z = Vector3d.CrossProduct(xAxis, yAxis);
            z.Unitize();
            ZAxis = z;
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; }
        public Vector3d YAxis { get; }
        public Vector3d ZAxis { get; }
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

        /// <summary>Signed distance of a point above the plane, along ZAxis.</summary>
        public double DistanceTo(Point3d point) => (point - Origin) * ZAxis;
        public Point3d ClosestPoint(Point3d point) => point - ZAxis * DistanceTo(point);
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Length => T1 - T0;
        public bool IsDecreasing => T0 > T1;
        public double NormalizedParameterAt(double t) => (t - T0) / Length;
        public override string ToString() => $"{T0} To {T1}";
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) { Min = Point3d.Unset; Max = Point3d.Unset; return; }
            Min = new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z));
            Max = new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z));
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public Point3d Center => (Min + Max) / 2;

        public void Inflate(double x, double y, double z)
        {
            Min = new Point3d(Min.X - x, Min.Y - y, Min.Z - z);
            Max = new Point3d(Max.X + x, Max.Y + y, Max.Z + z);
        }

        /// <summary>Whether the point lies in the box; strict excludes the box's faces.</summary>
        public bool Contains(Point3d p, bool strict)
        {
            if (strict)
                return p.X > Min.X && p.X < Max.X && p.Y > Min.Y && p.Y < Max.Y && p.Z > Min.Z && p.Z < Max.Z;
            return p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
        }
        public override string ToString() => $"{Min} - {Max}";
    }

    /// <summary>A 4x4 transformation; only translations are made by the plug-in.</summary>
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23;

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1 };
        public static Transform Translation(Vector3d motion)
        {
            Transform t = Identity;
            t.M03 = motion.X; t.M13 = motion.Y; t.M23 = motion.Z;
            return t;
        }

        public Point3d Apply(Point3d p) => new Point3d(
            M00 * p.X + M01 * p.Y + M02 * p.Z + M03,
            M10 * p.X + M11 * p.Y + M12 * p.Z + M13,
            M20 * p.X + M21 * p.Y + M22 * p.Z + M23);

        public Vector3d ApplyToVector(Vector3d v) => new Vector3d(
            M00 * v.X + M01 * v.Y + M02 * v.Z,
            M10 * v.X + M11 * v.Y + M12 * v.Z,
            M20 * v.X + M21 * v.Y + M22 * v.Z);
    }

    public enum PointContainment { Unset, Inside, Outside, Coincident }
}

namespace Rhino.Collections
{
    using Rhino.Geometry;

    public class Point3dList : List<Point3d>
    {
        public Point3dList() { }
        public Point3dList(IEnumerable<Point3d> points) : base(points) { }

        /// <summary>Index of the point nearest to testPoint, -1 for an empty list.</summary>
        public static int ClosestIndexInList(IList<Point3d> list, Point3d testPoint)
        {
            int best = -1;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < list.Count; i++)
            {
                double d = list[i].DistanceToSquared(testPoint);
                if (d < bestDistance) { bestDistance = d; best = i; }
            }
            return best;
        }

        public static Point3d ClosestPointInList(IList<Point3d> list, Point3d testPoint)
        {
            int index = ClosestIndexInList(list, testPoint);
            return index < 0 ? Point3d.Unset : list[index];
        }
    }
}

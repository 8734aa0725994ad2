// Stand-in for the cosmo modelling kernel (not the real kernel): plain point types.
using System;
using System.Collections.Generic;

namespace cosmo
{
    public class Point2 : ICloneable
    {
        public double x, y;

        public Point2() { }
        public Point2(double x, double y) { this.x = x; this.y = y; }

        public Point2 Clone() { return new Point2(x, y); }
        object ICloneable.Clone() { return Clone(); }
        public double distanceSquared(Point2 p) { return (x - p.x) * (x - p.x) + (y - p.y) * (y - p.y); }
        public double distance(Point2 p) { return Math.Sqrt(distanceSquared(p)); }
        public double length() { return Math.Sqrt(x * x + y * y); }

        public static Point2 operator +(Point2 a, Point2 b) { return new Point2(a.x + b.x, a.y + b.y); }
        public static Point2 operator -(Point2 a, Point2 b) { return new Point2(a.x - b.x, a.y - b.y); }
        public static Point2 operator *(double s, Point2 p) { return new Point2(s * p.x, s * p.y); }
        /// <summary>The kernel's scalar-over-vector operator: each component divided by the scalar.</summary>
        public static Point2 operator /(double s, Point2 p) { return new Point2(p.x / s, p.y / s); }

        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public class Point3 : ICloneable
    {
        public double x, y, z;

        public Point3() { }
        public Point3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public Point3 Clone() { return new Point3(x, y, z); }
        object ICloneable.Clone() { return Clone(); }
        public Point2 ToPoint2() { return new Point2(x, y); }
        public void Assign(Point3 p) { x = p.x; y = p.y; z = p.z; }
        public double distanceSquared(Point3 p) { return (x - p.x) * (x - p.x) + (y - p.y) * (y - p.y) + (z - p.z) * (z - p.z); }
        public double length() { return Math.Sqrt(x * x + y * y + z * z); }
        public bool EqualValues(Point3 other, double tol)
        {
            return other != null && Math.Abs(x - other.x) <= tol && Math.Abs(y - other.y) <= tol && Math.Abs(z - other.z) <= tol;
        }

        /// <summary>
        /// Nearest point of a polyline: the segment index, the parameter along it and the squared
        /// distance. True when that distance is within tol.
        /// </summary>
        public bool findClosestPointOnPolygon(IList<Point3> polygon, double tol, ref int segIdx, ref double u, ref double distSq)
        {
            double best = double.MaxValue;
            for (int i = 0; i + 1 < polygon.Count; i++)
            {
                Point3 a = polygon[i], b = polygon[i + 1];
                Point3 d = b - a;
                double len2 = d.x * d.x + d.y * d.y + d.z * d.z;
                double t = len2 > 0 ? ((x - a.x) * d.x + (y - a.y) * d.y + (z - a.z) * d.z) / len2 : 0;
                t = Math.Max(0, Math.Min(1, t));
                double d2 = distanceSquared(new Point3(a.x + t * d.x, a.y + t * d.y, a.z + t * d.z));
                if (d2 < best)
                {
                    best = d2;
                    segIdx = i;
                    u = t;
                }
            }
            if (polygon.Count == 1)
            {
                best = distanceSquared(polygon[0]);
                segIdx = 0;
                u = 0;
            }
            distSq = best;
            return best <= tol * tol;
        }

        public static Point3 operator +(Point3 a, Point3 b) { return new Point3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Point3 operator -(Point3 a, Point3 b) { return new Point3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Point3 operator *(double s, Point3 p) { return new Point3(s * p.x, s * p.y, s * p.z); }
        /// <summary>The kernel's scalar-over-vector operator: each component divided by the scalar.</summary>
        public static Point3 operator /(double s, Point3 p) { return new Point3(p.x / s, p.y / s, p.z / s); }

        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    /// <summary>A point of a well path with its measured depth.</summary>
    public class Point3MD : Point3, ICloneable
    {
        public double md;

        public Point3MD(double x, double y, double z, double md) : base(x, y, z) { this.md = md; }
        public Point3MD(Point3 p, double md) : this(p.x, p.y, p.z, md) { }

        public new Point3MD Clone() { return new Point3MD(x, y, z, md); }
        object ICloneable.Clone() { return Clone(); }
    }

    /// <summary>The three point indices of a triangle.</summary>
    public class Index3 : ICloneable
    {
        public int i, j, k;

        public Index3(int i, int j, int k) { this.i = i; this.j = j; this.k = k; }

        public object Clone() { return new Index3(i, j, k); }
    }
}

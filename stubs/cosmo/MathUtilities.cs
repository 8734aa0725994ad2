// Stand-in for the cosmo modelling kernel (not the real kernel): the kernel's geometry utilities.
// Polygon triangulation and clipping are handed to NetTopologySuite.
using System;
using System.Collections.Generic;
using System.Linq;
using cosmo.MathUtils;
using NetTopologySuite.Geometries;
using NetTopologySuite.Triangulate.Polygon;

namespace cosmo
{
    public class MathUtilities
    {
        /// <summary>The closest points of segments a0..a1 and b0..b1: parameters s and t along each.</summary>
        private static void closestOnSegments(Point3 a0, Point3 a1, Point3 b0, Point3 b1, out double s, out double t)
        {
            Point3 d1 = a1 - a0, d2 = b1 - b0, r = a0 - b0;
            double a = dot(d1, d1), e = dot(d2, d2), f = dot(d2, r);
            if (a < 1e-24 && e < 1e-24)
            {
                s = t = 0;
                return;
            }
            if (a < 1e-24)
            {
                s = 0;
                t = clamp(f / e);
                return;
            }
            double c = dot(d1, r);
            if (e < 1e-24)
            {
                t = 0;
                s = clamp(-c / a);
                return;
            }
            double b = dot(d1, d2), denom = a * e - b * b;
            s = denom > 1e-24 ? clamp((b * f - c * e) / denom) : 0;
            t = (b * s + f) / e;
            if (t < 0)
            {
                t = 0;
                s = clamp(-c / a);
            }
            else if (t > 1)
            {
                t = 1;
                s = clamp((b - c) / a);
            }
        }

        private static double dot(Point3 a, Point3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        private static double clamp(double v) { return Math.Max(0, Math.Min(1, v)); }

        /// <summary>Every segment pair's closest points, as pairs on poly1 and their distance.</summary>
        private static IEnumerable<Tuple<ClosePointPair3, double>> segmentPairs(IList<Point3> poly1, IList<Point3> poly2)
        {
            for (int i = 0; i + 1 < poly1.Count; i++)
                for (int j = 0; j + 1 < poly2.Count; j++)
                {
                    double s, t;
                    closestOnSegments(poly1[i], poly1[i + 1], poly2[j], poly2[j + 1], out s, out t);
                    Point3 p = poly1[i] + s * (poly1[i + 1] - poly1[i]);
                    Point3 q = poly2[j] + t * (poly2[j + 1] - poly2[j]);
                    yield return Tuple.Create(new ClosePointPair3(p, i, s), Math.Sqrt(p.distanceSquared(q)));
                }
        }

        /// <summary>
        /// Closest point pairs of two polylines. With allWithinTol, every place where they come
        /// within tol (once per place); otherwise the single closest pair, if it lies within
        /// maxDist.
        /// </summary>
        public IEnumerable<ClosePointPair3> polygonMinimumDistance(IList<Point3> poly1, IList<Point3> poly2, double tol, double maxDist, bool allWithinTol)
        {
            var pairs = segmentPairs(poly1, poly2).ToList();
            var ret = new List<ClosePointPair3>();
            if (!allWithinTol)
            {
                var best = pairs.OrderBy(p => p.Item2).FirstOrDefault();
                if (best != null && best.Item2 <= maxDist)
                    ret.Add(best.Item1);
                return ret;
            }
            foreach (var pair in pairs.Where(p => p.Item2 <= tol))
            {
                if (!ret.Any(r => r.getPolygon1Coords().distanceSquared(pair.Item1.getPolygon1Coords()) <= Math.Max(tol * tol, 1e-18)))
                    ret.Add(pair.Item1);
            }
            return ret;
        }

        /// <summary>The points where two polylines cross, within a squared tolerance.</summary>
        public IEnumerable<CurveIntersection> calculateIntersection(double tolSq, List<Point3> crv1, List<Point3> crv2)
        {
            return polygonMinimumDistance(crv1, crv2, Math.Sqrt(tolSq), 0, true).Select(p => new CurveIntersection(p.getPolygon1Coords())).ToList();
        }

        /// <summary>
        /// The vertical plane that holds the points: an origin and a unit horizontal direction,
        /// so that a point maps to (distance along the direction, z).
        /// </summary>
        private static void planeFrame(IEnumerable<Point3> pnts, out Point2 origin, out Point2 dir)
        {
            var list = pnts.ToList();
            origin = list[0].ToPoint2();
            Point2 o = origin;
            Point3 far = list.OrderByDescending(p => p.ToPoint2().distanceSquared(o)).First();
            double len = far.ToPoint2().distance(origin);
            dir = len > 0 ? new Point2((far.x - origin.x) / len, (far.y - origin.y) / len) : new Point2(1, 0);
        }

        /// <summary>The pieces of a curve that lie inside a triangulated patch on a vertical plane.</summary>
        public IList<List<Point3>> planeInsctCrvSurf(List<Point3> curve, Point3[] triPnts, Index3[] tris)
        {
            var ret = new List<List<Point3>>();
            if (curve.Count < 2 || triPnts.Length == 0 || tris.Length == 0)
                return ret;
            Point2 origin, dir;
            planeFrame(triPnts, out origin, out dir);
            Func<Point3, Coordinate> toPlane = p => new Coordinate((p.x - origin.x) * dir.x + (p.y - origin.y) * dir.y, p.z);
            var factory = new GeometryFactory();
            var triangles = tris.Select(t => (Geometry)factory.CreatePolygon(new[] { toPlane(triPnts[t.i]), toPlane(triPnts[t.j]), toPlane(triPnts[t.k]), toPlane(triPnts[t.i]) }))
                .Where(g => g.Area > 0).ToList();
            if (triangles.Count == 0)
                return ret;
            Geometry patch = NetTopologySuite.Operation.Union.UnaryUnionOp.Union(triangles);
            Geometry inside = factory.CreateLineString(curve.Select(toPlane).ToArray()).Intersection(patch);
            for (int g = 0; g < inside.NumGeometries; g++)
            {
                var line = inside.GetGeometryN(g) as LineString;
                if (line != null && line.NumPoints > 1)
                    ret.Add(line.Coordinates.Select(c => new Point3(origin.x + c.X * dir.x, origin.y + c.X * dir.y, c.Y)).ToList());
            }
            return ret;
        }

        /// <summary>The outline of a triangle set as a loop of point indices: the edges used by one triangle only.</summary>
        public IList<int> findPolygonFromTriIndicies(IList<Index3> tris)
        {
            var edges = new List<Tuple<int, int>>();
            foreach (var t in tris)
                foreach (var e in new[] { Tuple.Create(t.i, t.j), Tuple.Create(t.j, t.k), Tuple.Create(t.k, t.i) })
                {
                    int twin = edges.FindIndex(o => o.Item1 == e.Item2 && o.Item2 == e.Item1);
                    if (twin >= 0)
                        edges.RemoveAt(twin);
                    else
                        edges.Add(e);
                }
            var loop = new List<int>();
            if (edges.Count == 0)
                return loop;
            loop.Add(edges[0].Item1);
            int next = edges[0].Item2;
            edges.RemoveAt(0);
            while (next != loop[0])
            {
                loop.Add(next);
                int k = edges.FindIndex(e => e.Item1 == next);
                if (k < 0)
                    break;
                next = edges[k].Item2;
                edges.RemoveAt(k);
            }
            return loop;
        }

        /// <summary>A triangulation of a simple polygon, as indices into its points.</summary>
        public IList<Index3> findTrisFromPolygon(List<Point2> polygon)
        {
            var coords = polygon.Select(p => new Coordinate(p.x, p.y)).ToList();
            if (!coords[0].Equals2D(coords[coords.Count - 1]))
                coords.Add(coords[0].Copy());
            var factory = new GeometryFactory();
            Geometry triangles = PolygonTriangulator.Triangulate(factory.CreatePolygon(coords.ToArray()));
            var ret = new List<Index3>();
            Func<Coordinate, int> index = c => polygon.FindIndex(p => p.x == c.X && p.y == c.Y);
            for (int g = 0; g < triangles.NumGeometries; g++)
            {
                var c = triangles.GetGeometryN(g).Coordinates;
                ret.Add(new Index3(index(c[0]), index(c[1]), index(c[2])));
            }
            return ret;
        }
    }

    /// <summary>A point where two curves cross.</summary>
    public class CurveIntersection
    {
        private readonly Point3 _point;

        internal CurveIntersection(Point3 point) { _point = point; }

        public Point3 getPoint() { return _point.Clone(); }
    }
}

namespace cosmo.MathUtils
{
    /// <summary>A point on the first polyline of a close pair: its coordinates, segment and parameter along that segment.</summary>
    public class ClosePointPair3
    {
        private readonly Point3 _coords;
        private readonly int _segmentIndex;
        private readonly double _weight;

        internal ClosePointPair3(Point3 coords, int segmentIndex, double weight)
        {
            _coords = coords;
            _segmentIndex = segmentIndex;
            _weight = weight;
        }

        public Point3 getPolygon1Coords() { return _coords.Clone(); }
        public int getPolygon1SegmentIndex() { return _segmentIndex; }
        public double getPolygon1Weight() { return _weight; }
    }
}

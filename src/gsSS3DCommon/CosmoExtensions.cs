/*
 * Extension helpers over the cosmo kernel's types. They copy lists of cloneable items and compare
 * or remove model objects by system id. They read a well's bore path by measured depth and clip it
 * to an MD range, size a project from its bounding box, and filter points by a cross section's z
 * bounds and clipping surfaces. They also do planar polyline work: length, nearest point and
 * Douglas-Peucker decimation. The methods keep no state. The well helpers treat getWellPathMD as
 * ordered by increasing MD. decimatePolyline and the recursive decimate share one keep array,
 * which the first seeds and the second extends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClassLib;
using cosmo;

namespace gsSS3DCommon
{
    /// <summary>Helpers over the cosmo kernel's types.</summary>
    public static class CosmoExtensions
    {
        /// <summary>The measured depth that marks "not set".</summary>
        public static double getWellTopMdNotSetValue()
        {
            // GetClippedWellPathMD compares mdBegin with this value exactly, so a caller passing
            // -1 gets the whole path.
            return -1;
        }

        public static Point2 ToPoint2(this Point3 p) { return p.ToPoint2(); }
        public static Point3 ToPoint3(this Point3MD p) { return new Point3(p.x, p.y, p.z); }
        public static Point3 Clone(this Point3 p) { return p.Clone(); }

        /// <summary>A list of copies of the items.</summary>
        public static List<T> Clone<T>(this IEnumerable<T> items) where T : ICloneable
        {
            // Each copy is cast back to T, so an item whose Clone returns another type throws
            // InvalidCastException.
            return items.Select(i => (T)i.Clone()).ToList();
        }

        /// <summary>A list of copies of the lists and their items.</summary>
        public static List<List<T>> Clone<T>(this IEnumerable<List<T>> lists) where T : ICloneable
        {
            // Each inner list goes through the single-level Clone above, so its items are cloned
            // too, not just the outer list.
            return lists.Select(l => l.Clone()).ToList();
        }

        public static T[] CloneToArray<T>(this IEnumerable<T> items) where T : ICloneable
        {
            return items.Select(i => (T)i.Clone()).ToArray();
        }

        /// <summary>True when both are the same model object, compared by system id; a null receiver is allowed.</summary>
        public static bool EqualsCosmo(this ModelObject a, ModelObject b)
        {
            // Two nulls count as equal and one null as unequal. Otherwise only system ids are
            // compared, so two different instances with the same id match.
            if (a == null || b == null)
                return a == null && b == null;
            return a.getSystemId() == b.getSystemId();
        }

        /// <summary>Removes the item with the same system id.</summary>
        public static bool RemoveCosmo<T>(this IList<T> list, T item) where T : ModelObject
        {
            // Only the first match is removed; later entries with the same system id stay in the
            // list.
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].EqualsCosmo(item))
                {
                    list.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        public static bool isDeviatedExt(this Well well) { return well.isDeviated(); }

        /// <summary>The bore point at an MD, or null outside the well's MD range.</summary>
        public static Point3MD getWellPointForMeasuredDepthExt(this Well well, double md)
        {
            // The first segment whose MD range holds md, inclusive at both ends, is used, so an md
            // equal to a shared vertex is taken from the earlier segment. Example: points at MD
            // 100 and 300 with md 150 give u = 0.25 along that segment.
            var path = well.getWellPathMD().ToList();
            for (int i = 0; i + 1 < path.Count; i++)
            {
                if (md >= path[i].md && md <= path[i + 1].md)
                    return interpolate(path[i], path[i + 1], md);
            }
            // A single-point path has no segment, so it matches only its own MD exactly. An empty
            // path, or an md outside the range, gives null.
            if (path.Count == 1 && path[0].md == md)
                return path[0];
            return null;
        }

        private static Point3MD interpolate(Point3MD a, Point3MD b, double md)
        {
            // A segment with no MD growth gives u = 0 and returns the first point's position
            // instead of dividing by zero. The result always carries the requested md.
            double u = b.md > a.md ? (md - a.md) / (b.md - a.md) : 0;
            return new Point3MD(a.x + u * (b.x - a.x), a.y + u * (b.y - a.y), a.z + u * (b.z - a.z), md);
        }

        /// <summary>The part of the well path between two MDs; the whole path when mdBegin is not set.</summary>
        public static IList<Point3MD> GetClippedWellPathMD(this Well well, double mdBegin, double mdEnd)
        {
            var path = well.getWellPathMD().ToList();
            // Only mdBegin is tested here, and only by an exact match; any other mdBegin goes
            // through the clipping below with mdEnd as given.
            if (mdBegin == getWellTopMdNotSetValue())
                return path;
            var ret = new List<Point3MD>();
            for (int i = 0; i + 1 < path.Count; i++)
            {
                Point3MD a = path[i], b = path[i + 1];
                // Segments wholly before mdBegin or after mdEnd are skipped; a segment that only
                // touches the range, such as b.md equal to mdBegin, is kept. A range that misses
                // the path gives an empty list.
                if (b.md < mdBegin || a.md > mdEnd)
                    continue;
                // The first kept segment adds its start, cut to mdBegin when that falls inside it.
                // Each kept segment then adds its end, cut to mdEnd when that falls inside it.
                // Example: MDs 0, 100, 200 clipped to 50..150 give points at 50, 100 and 150.
                if (ret.Count == 0)
                    ret.Add(a.md >= mdBegin ? a : interpolate(a, b, mdBegin));
                ret.Add(b.md <= mdEnd ? b : interpolate(a, b, mdEnd));
            }
            return ret;
        }

        /// <summary>The larger plan extent of the project's box.</summary>
        public static double findCharacteristicXYSizeUS(this Project project)
        {
            // Both corners start as null and getMinMaxBox fills them through ref. A box 1000 wide
            // in x and 600 in y gives 1000.
            Point3 min = null, max = null;
            project.getMinMaxBox(ref min, ref max);
            return Math.Max(max.x - min.x, max.y - min.y);
        }

        /// <summary>The vertical extent of the project's box.</summary>
        public static double findCharacteristicZSizeUS(this Project project)
        {
            Point3 min = null, max = null;
            project.getMinMaxBox(ref min, ref max);
            return max.z - min.z;
        }

        /// <summary>
        /// A new MathUtilities is made on every call; the project argument is not read.
        /// </summary>
        public static MathUtilities getMathUtils(this Project project)
        {
            return new MathUtilities();
        }

        /// <summary>The indices of the points that lie within the section's z bounds and clipping surfaces.</summary>
        public static IList<int> getIncludedPointsExt(this CrossSection section, IList<Point3> pnts)
        {
            // The bounds and clipping surfaces are read once before the loop. A point is dropped
            // when it lies below minZ or above maxZ, each checked only when the section reports
            // that bound. A point lying exactly on any limit is kept. The result holds indices
            // into pnts in ascending order.
            double minZ, maxZ, upperDz, lowerDz;
            bool hasMin = section.getMinZBound(out minZ), hasMax = section.getMaxZBound(out maxZ);
            Surface upper = section.getUpperClippingSurface(out upperDz);
            Surface lower = section.getLowerClippingSurface(out lowerDz);
            var ret = new List<int>();
            for (int i = 0; i < pnts.Count; i++)
            {
                Point3 p = pnts[i];
                if ((hasMin && p.z < minZ) || (hasMax && p.z > maxZ))
                    continue;
                // Example: an upper surface at z -100 with upperDz 10 drops a point at -85 but
                // keeps one at -90. A surface with no z at that plan position removes nothing,
                // since Any over no values is false.
                if (upper != null && upper.getZValues(p.ToPoint2()).Any(z => p.z > z + upperDz))
                    continue;
                if (lower != null && lower.getZValues(p.ToPoint2()).Any(z => p.z < z - lowerDz))
                    continue;
                ret.Add(i);
            }
            return ret;
        }

        public static string ToStringExt(this Point3 p) { return p.ToString(); }
        public static string ToStringExt(this Point2 p) { return p.ToString(); }

        public static LineSegment CreateLineSegment(this Point2 a, Point2 b) { return new LineSegment(a.x, a.y, 0, b.x, b.y, 0); }
        public static LineSegment CreateLineSegment(this Point3 a, Point3 b) { return new LineSegment(a.x, a.y, a.z, b.x, b.y, b.z); }

        /// <summary>The plan length of a polyline.</summary>
        public static double calculatePolylineLength2(this IEnumerable<Point3> pnts)
        {
            // z is ignored, and fewer than two points give 0. Example: (0,0,0) then (3,4,-10)
            // gives 5.
            var list = pnts.ToList();
            double len = 0;
            for (int i = 0; i + 1 < list.Count; i++)
                len += list[i].ToPoint2().distance(list[i + 1].ToPoint2());
            return len;
        }

        /// <summary>The index of the point nearest to p, with its distance; -1 for no points.</summary>
        public static int FindClosestPoint(this IEnumerable<Point2> pnts, Point2 p, ref double dist)
        {
            // Strict less-than keeps the first of equally near points. With no points, dist stays
            // double.MaxValue and -1 is returned.
            int ret = -1, i = 0;
            dist = double.MaxValue;
            foreach (var q in pnts)
            {
                double d = q.distance(p);
                if (d < dist)
                {
                    dist = d;
                    ret = i;
                }
                i++;
            }
            return ret;
        }

        /// <summary>
        /// Douglas-Peucker decimation: keeps the ends, the kept indices and every point farther
        /// than tol from the chord of the points kept around it.
        /// </summary>
        public static IList<T> decimatePolyline<T>(this IList<T> pnts, ICollection<int> keepIdx, double tol) where T : Point2
        {
            // Fewer than three points come back as an unchanged copy, and keepIdx is ignored.
            // Indices outside the list are skipped.
            if (pnts.Count < 3)
                return pnts.ToList();
            var keep = new bool[pnts.Count];
            keep[0] = keep[pnts.Count - 1] = true;
            foreach (int i in keepIdx)
                if (i >= 0 && i < pnts.Count)
                    keep[i] = true;
            // Each stretch between consecutive kept points is decimated on its own, so no chord
            // skips a forced point, and the output keeps the input order.
            var anchors = Enumerable.Range(0, pnts.Count).Where(i => keep[i]).ToList();
            for (int a = 0; a + 1 < anchors.Count; a++)
                decimate(pnts, anchors[a], anchors[a + 1], tol, keep);
            return Enumerable.Range(0, pnts.Count).Where(i => keep[i]).Select(i => pnts[i]).ToList();
        }

        private static void decimate<T>(IList<T> pnts, int first, int last, double tol, bool[] keep) where T : Point2
        {
            // Starting worst at tol keeps a point only when it lies strictly farther than tol from
            // the chord. If no point does, the stretch keeps just its two ends.
            double worst = tol;
            int worstIdx = -1;
            var chord = CreateLineSegment(pnts[first], pnts[last]);
            for (int i = first + 1; i < last; i++)
            {
                // Clamping the parameter to [0, 1] measures distance to the segment, not its
                // infinite line, so a point beyond an end is measured to that end. The chord has z
                // 0 and points are Point2, so the test is planar. Example: chord (0,0)-(10,0),
                // point (5,3), tol 2 gives d = 3, so the point is kept.
                double parm = Math.Max(0, Math.Min(1, chord.GetParmAtMinDist(pnts[i])));
                double d = Math.Sqrt(chord.GetDistSqFromParmAndPoint(pnts[i], parm));
                if (d > worst)
                {
                    worst = d;
                    worstIdx = i;
                }
            }
            if (worstIdx < 0)
                return;
            // The farthest point splits the stretch and both halves are refined recursively.
            // Recursion depth can grow to the number of points in the stretch.
            keep[worstIdx] = true;
            decimate(pnts, first, worstIdx, tol, keep);
            decimate(pnts, worstIdx, last, tol, keep);
        }
    }
}

// Stand-in for the cosmo modelling kernel (not the real kernel): the cross section's projections
// of points and curves onto its line of section.
using System;
using System.Collections.Generic;
using System.Linq;

namespace cosmo
{
    public partial class CrossSection
    {
        /// <summary>Where the line through pnt along dir meets the line of section nearest to pnt; z is kept.</summary>
        public bool projectPntToLOS(Point3 pnt, Point2 dir, ref Point3 projPnt, ref int sliceIdx)
        {
            double best = double.MaxValue;
            for (int i = 0; i < sliceCount; i++)
            {
                Point2 a = _los[i], b = _los[i + 1];
                double ex = b.x - a.x, ey = b.y - a.y;
                double denom = dir.x * ey - dir.y * ex;
                if (Math.Abs(denom) < 1e-12)
                    continue;
                double t = ((a.x - pnt.x) * ey - (a.y - pnt.y) * ex) / denom;
                double s = ((a.x - pnt.x) * dir.y - (a.y - pnt.y) * dir.x) / denom;
                if (s < -1e-9 || s > 1 + 1e-9 || Math.Abs(t) >= best)
                    continue;
                best = Math.Abs(t);
                projPnt = new Point3(a.x + s * ex, a.y + s * ey, pnt.z);
                sliceIdx = i;
            }
            return best < double.MaxValue;
        }

        /// <summary>
        /// The well path projected along dir onto the line of section; points that miss it are
        /// dropped. Each path segment gets a point where it passes a vertex of the line of section,
        /// so the projected curve bends where the section does.
        /// </summary>
        public IList<Point3MD> projectCrvToLOS(IList<Point3MD> wellPath, Point2 dir)
        {
            var pnts = new List<Point3MD>();
            for (int k = 0; k < wellPath.Count; k++)
            {
                pnts.Add(wellPath[k]);
                if (k + 1 == wellPath.Count)
                    break;
                Point3MD a = wellPath[k], b = wellPath[k + 1];
                double denom = dir.x * (b.y - a.y) - dir.y * (b.x - a.x);
                if (Math.Abs(denom) < 1e-12)
                    continue;
                foreach (double u in _los.Select(v => (dir.x * (v.y - a.y) - dir.y * (v.x - a.x)) / denom).Where(u => u > 0 && u < 1).OrderBy(u => u))
                    pnts.Add(new Point3MD(a + u * (b - a), a.md + u * (b.md - a.md)));
            }
            var ret = new List<Point3MD>();
            foreach (var p in pnts)
            {
                Point3 proj = null;
                int idx = -1;
                if (projectPntToLOS(p, dir, ref proj, ref idx))
                    ret.Add(new Point3MD(proj, p.md));
            }
            return ret;
        }

        /// <summary>Distance along the line of section of a point on it.</summary>
        private double chainage(Point2 p)
        {
            double best = double.MaxValue, ret = 0, start = 0;
            for (int i = 0; i < sliceCount; i++)
            {
                Point2 a = _los[i], b = _los[i + 1];
                double len = a.distance(b);
                double s = len > 0 ? ((p.x - a.x) * (b.x - a.x) + (p.y - a.y) * (b.y - a.y)) / (len * len) : 0;
                s = Math.Max(0, Math.Min(1, s));
                double d = p.distanceSquared(new Point2(a.x + s * (b.x - a.x), a.y + s * (b.y - a.y)));
                if (d < best)
                {
                    best = d;
                    ret = start + s * len;
                }
                start += len;
            }
            return ret;
        }

        /// <summary>A curve on the line of section split into one piece per slice it runs along.</summary>
        public IEnumerable<SliceCurve> breakCrvAtSlices(IList<Point3MD> curve)
        {
            var ret = new List<SliceCurve>();
            double[] c = curve.Select(p => chainage(p.ToPoint2())).ToArray();
            double start = 0;
            for (int i = 0; i < sliceCount; i++)
            {
                double len = _los[i].distance(_los[i + 1]), end = start + len;
                List<Point3MD> piece = null;
                for (int k = 0; k + 1 < curve.Count && len > 0; k++)
                {
                    // The part of segment k, as a parameter u in [0, 1], whose chainage lies on slice i.
                    double lo = 0, hi = 1;
                    if (c[k + 1] != c[k])
                    {
                        double uA = (start - c[k]) / (c[k + 1] - c[k]), uB = (end - c[k]) / (c[k + 1] - c[k]);
                        lo = Math.Max(0, Math.Min(uA, uB));
                        hi = Math.Min(1, Math.Max(uA, uB));
                    }
                    else if (c[k] < start || c[k] > end)
                        hi = -1;
                    if (lo > hi || lo > 0)
                        piece = flush(ret, i, piece);
                    if (lo > hi)
                        continue;
                    piece = piece ?? new List<Point3MD>();
                    foreach (double u in new[] { lo, hi })
                    {
                        double s = (c[k] + u * (c[k + 1] - c[k]) - start) / len;
                        var p = new Point3MD(at(i, s, curve[k].z + u * (curve[k + 1].z - curve[k].z)), curve[k].md + u * (curve[k + 1].md - curve[k].md));
                        if (piece.Count == 0 || piece[piece.Count - 1].distanceSquared(p) > 1e-18)
                            piece.Add(p);
                    }
                    if (hi < 1)
                        piece = flush(ret, i, piece);
                }
                flush(ret, i, piece);
                start = end;
            }
            return ret;
        }

        private static List<Point3MD> flush(List<SliceCurve> ret, int i, List<Point3MD> piece)
        {
            if (piece != null && piece.Count > 1)
                ret.Add(new SliceCurve(i, piece));
            return null;
        }

        /// <summary>The foot of the perpendicular from pnt on the nearest slice that has one.</summary>
        public bool findBestOrthProjection(Point2 pnt, ref Point2 losPnt)
        {
            double best = double.MaxValue;
            Point2 found = null;
            for (int i = 0; i < sliceCount; i++)
            {
                Point2 a = _los[i], b = _los[i + 1];
                double len2 = a.distanceSquared(b);
                if (len2 == 0)
                    continue;
                double s = ((pnt.x - a.x) * (b.x - a.x) + (pnt.y - a.y) * (b.y - a.y)) / len2;
                if (s < 0 || s > 1)
                    continue;
                var foot = new Point2(a.x + s * (b.x - a.x), a.y + s * (b.y - a.y));
                if (foot.distanceSquared(pnt) < best)
                {
                    best = foot.distanceSquared(pnt);
                    found = foot;
                }
            }
            if (found == null)
                return false;
            if (losPnt == null)
                losPnt = found;
            else
            {
                losPnt.x = found.x;
                losPnt.y = found.y;
            }
            return true;
        }

        private double distanceToSlice(Point2 p, int i)
        {
            Point2 a = _los[i], b = _los[i + 1];
            double len2 = a.distanceSquared(b);
            double s = len2 > 0 ? ((p.x - a.x) * (b.x - a.x) + (p.y - a.y) * (b.y - a.y)) / len2 : 0;
            s = Math.Max(0, Math.Min(1, s));
            return p.distance(new Point2(a.x + s * (b.x - a.x), a.y + s * (b.y - a.y)));
        }

        public IEnumerable<bool> arePntsOnPath(IList<Point2> pnts, double tol)
        {
            return pnts.Select(p => Enumerable.Range(0, sliceCount).Any(i => distanceToSlice(p, i) <= tol)).ToList();
        }

        public int findClosestSliceIdx(Point2 p)
        {
            int ret = -1;
            double best = double.MaxValue;
            for (int i = 0; i < sliceCount; i++)
            {
                double d = distanceToSlice(p, i);
                if (d < best)
                {
                    best = d;
                    ret = i;
                }
            }
            return ret;
        }
    }
}

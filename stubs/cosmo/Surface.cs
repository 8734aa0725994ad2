// Stand-in for the cosmo modelling kernel (not the real kernel): surfaces are the plane that best
// fits their control points, bounded by the XY box of the project's objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace cosmo
{
    /// <summary>A model point: a surface's control point, a well top or a restored top.</summary>
    public class Point : ModelObject
    {
        protected Point3 _coords = new Point3();
        protected Surface _surface;

        public Point() : base(null, "point") { }

        internal Point(Project project, Surface surface, Point3 coords) : base(project, "point")
        {
            _surface = surface;
            _coords = coords.Clone();
        }

        public virtual Point3 getCoords() { return _coords.Clone(); }

        public virtual void setCoords(Point3 coords)
        {
            _coords = coords.Clone();
            fireGeometryChanged();
            if (_surface != null)
                _surface.fireGeometryChanged();
        }

        public Surface getSurface() { return _surface; }

        public override void deleteFromModel()
        {
            Surface surface = _surface;
            if (surface != null)
                surface.removePoint(this);
            base.deleteFromModel();
            if (surface != null)
                surface.fireGeometryChanged();
        }
    }

    public class Surface : ModelObject
    {
        private readonly List<Point> _points = new List<Point>();
        private bool _extrapolate;
        private double _extrapolationFactor = 1;

        protected Surface(Project project, string name) : base(project, name) { }

        /// <summary>A fault whose points lie on one vertical line in plan is a vertical plane; a horizon is not.</summary>
        protected virtual bool verticalWhenCollinear { get { return false; } }

        /// <summary>The control points, with the well tops on this surface.</summary>
        public IList<Point> getPoints()
        {
            var pnts = new List<Point>(_points);
            foreach (var well in _project.getWells())
                pnts.AddRange(well.getWellTops(this));
            return pnts;
        }

        internal IEnumerable<Point3> controlCoords() { return getPoints().Select(p => p.getCoords()); }

        public Point makePoint(Point3 coords)
        {
            var pnt = _project.add(new Point(_project, this, coords));
            _points.Add(pnt);
            fireGeometryChanged();
            return pnt;
        }

        internal void removePoint(Point pnt) { _points.Remove(pnt); }

        public void setExtrapolateToVolumeOfInterest(bool extrapolate) { _extrapolate = extrapolate; }
        public void setExtrapolationFactor(double factor) { _extrapolationFactor = factor; }

        /// <summary>
        /// The fitted plane as a point on it and its unit normal (normal.z >= 0). False when the
        /// surface has no control points.
        /// </summary>
        internal bool plane(out Point3 center, out Point3 normal)
        {
            var pnts = controlCoords().ToList();
            center = null;
            normal = null;
            if (pnts.Count == 0)
                return false;
            double n = pnts.Count;
            center = new Point3(pnts.Sum(p => p.x) / n, pnts.Sum(p => p.y) / n, pnts.Sum(p => p.z) / n);
            double sxx = 0, sxy = 0, syy = 0, sxz = 0, syz = 0;
            foreach (var p in pnts)
            {
                double dx = p.x - center.x, dy = p.y - center.y, dz = p.z - center.z;
                sxx += dx * dx; sxy += dx * dy; syy += dy * dy; sxz += dx * dz; syz += dy * dz;
            }
            double trace = sxx + syy;
            double det = sxx * syy - sxy * sxy;
            double b = 0, c = 0;
            if (trace > 1e-12 && det > 1e-9 * trace * trace)
            {
                b = (sxz * syy - syz * sxy) / det;
                c = (syz * sxx - sxz * sxy) / det;
            }
            else if (trace > 1e-12)
            {
                // The points lie on one line in plan: its direction u is the main axis of the xy spread.
                double angle = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
                double ux = Math.Cos(angle), uy = Math.Sin(angle);
                if (verticalWhenCollinear)
                {
                    normal = new Point3(-uy, ux, 0);
                    return true;
                }
                double slope = (sxz * ux + syz * uy) / (sxx * ux * ux + 2 * sxy * ux * uy + syy * uy * uy);
                b = slope * ux;
                c = slope * uy;
            }
            double len = Math.Sqrt(b * b + c * c + 1);
            normal = new Point3(-b / len, -c / len, 1 / len);
            return true;
        }

        /// <summary>
        /// The XY box the surface spans and the z range of the volume of interest: the project's
        /// box, its z widened by a tenth of its largest extent.
        /// </summary>
        internal void box(out Point3 min, out Point3 max)
        {
            min = null;
            max = null;
            _project.getMinMaxBox(ref min, ref max);
            double pad = Math.Max(1, 0.1 * Math.Max(max.x - min.x, Math.Max(max.y - min.y, max.z - min.z)));
            min.z -= pad;
            max.z += pad;
        }

        internal static bool inBox(Point3 p, Point3 min, Point3 max, double tol = 1e-9)
        {
            return p.x >= min.x - tol && p.x <= max.x + tol && p.y >= min.y - tol && p.y <= max.y + tol;
        }

        /// <summary>The plane's z at xy, or NaN where the plane is vertical.</summary>
        internal double zAt(Point2 xy)
        {
            Point3 c, n;
            if (!plane(out c, out n) || Math.Abs(n.z) < 1e-12)
                return double.NaN;
            return c.z - (n.x * (xy.x - c.x) + n.y * (xy.y - c.y)) / n.z;
        }

        /// <summary>Signed distance of p from the plane along its normal.</summary>
        internal double side(Point3 p)
        {
            Point3 c, n;
            if (!plane(out c, out n))
                return double.NaN;
            return n.x * (p.x - c.x) + n.y * (p.y - c.y) + n.z * (p.z - c.z);
        }

        public IList<double> getZValues(Point2 xy)
        {
            Point3 min, max;
            box(out min, out max);
            double z = zAt(xy);
            var ret = new List<double>();
            if (!double.IsNaN(z) && inBox(new Point3(xy.x, xy.y, z), min, max))
                ret.Add(z);
            return ret;
        }

        /// <summary>The points where the polyline crosses the plane inside the surface's box.</summary>
        public IList<Point3> intersectCurve(IList<Point3> polyline)
        {
            var ret = new List<Point3>();
            Point3 min, max;
            box(out min, out max);
            for (int i = 0; i + 1 < polyline.Count; i++)
            {
                double d0 = side(polyline[i]), d1 = side(polyline[i + 1]);
                if (double.IsNaN(d0) || (d0 > 0 && d1 > 0) || (d0 < 0 && d1 < 0) || d0 == d1)
                    continue;
                // A crossing at a shared vertex is reported once, by the segment that ends there.
                if (d0 == 0 && i > 0)
                    continue;
                double t = d0 / (d0 - d1);
                Point3 p = polyline[i] + t * (polyline[i + 1] - polyline[i]);
                if (inBox(p, min, max))
                    ret.Add(p);
            }
            return ret;
        }

        /// <summary>The crossing of the ray from origin along direction, if any, inside the box.</summary>
        public IList<Point3> intersectRay(Point3 origin, Point3 direction)
        {
            var ret = new List<Point3>();
            Point3 c, n;
            if (!plane(out c, out n))
                return ret;
            double denom = n.x * direction.x + n.y * direction.y + n.z * direction.z;
            if (Math.Abs(denom) < 1e-12)
                return ret;
            double t = -side(origin) / denom;
            Point3 min, max;
            box(out min, out max);
            Point3 p = origin + t * direction;
            if (t >= 0 && inBox(p, min, max))
                ret.Add(p);
            return ret;
        }

        public bool getMinMaxBox(ref Point3 min, ref Point3 max)
        {
            var outline = boundary();
            if (outline.Count == 0)
                return false;
            min = new Point3(outline.Min(p => p.x), outline.Min(p => p.y), outline.Min(p => p.z));
            max = new Point3(outline.Max(p => p.x), outline.Max(p => p.y), outline.Max(p => p.z));
            return true;
        }

        /// <summary>
        /// The closed outline of the surface: the box's corners lifted onto the plane, or for a
        /// vertical plane its line across the box between the box's lowest and highest z.
        /// </summary>
        internal List<Point3> boundary()
        {
            var ret = new List<Point3>();
            Point3 c, n, min, max;
            if (!plane(out c, out n))
                return ret;
            box(out min, out max);
            if (Math.Abs(n.z) >= 1e-12)
            {
                foreach (var xy in new[] { new Point2(min.x, min.y), new Point2(max.x, min.y), new Point2(max.x, max.y), new Point2(min.x, max.y), new Point2(min.x, min.y) })
                    ret.Add(new Point3(xy.x, xy.y, zAt(xy)));
                return ret;
            }
            // Vertical plane: clip its plan line through c with direction (-n.y, n.x) to the box.
            double ux = -n.y, uy = n.x, t0 = double.MinValue, t1 = double.MaxValue;
            clipAxis(c.x, ux, min.x, max.x, ref t0, ref t1);
            clipAxis(c.y, uy, min.y, max.y, ref t0, ref t1);
            if (t0 > t1)
                return ret;
            ret.Add(new Point3(c.x + t0 * ux, c.y + t0 * uy, min.z));
            ret.Add(new Point3(c.x + t1 * ux, c.y + t1 * uy, min.z));
            ret.Add(new Point3(c.x + t1 * ux, c.y + t1 * uy, max.z));
            ret.Add(new Point3(c.x + t0 * ux, c.y + t0 * uy, max.z));
            ret.Add(new Point3(c.x + t0 * ux, c.y + t0 * uy, min.z));
            return ret;
        }

        private static void clipAxis(double p, double d, double lo, double hi, ref double t0, ref double t1)
        {
            if (Math.Abs(d) < 1e-12)
            {
                if (p < lo || p > hi)
                    t0 = double.MaxValue;
                return;
            }
            double a = (lo - p) / d, b = (hi - p) / d;
            t0 = Math.Max(t0, Math.Min(a, b));
            t1 = Math.Min(t1, Math.Max(a, b));
        }

        /// <summary>The point of the outline's edges nearest to the curve.</summary>
        public bool getClosestBoundaryPointToCurve(IList<Point3> curve, ref Point3 pnt)
        {
            // A one-point curve is taken as a segment of no length.
            var line = curve.Count == 1 ? new List<Point3> { curve[0], curve[0] } : curve;
            var pair = new MathUtilities().polygonMinimumDistance(boundary(), line, 0, double.MaxValue, false).FirstOrDefault();
            if (pair == null)
                return false;
            pnt = pair.getPolygon1Coords();
            return true;
        }

        public bool getClosestBoundaryPointToSegment(Point3 p1, Point3 p2, ref Point3 pnt)
        {
            return getClosestBoundaryPointToCurve(new List<Point3> { p1, p2 }, ref pnt);
        }
    }

    public class Horizon : Surface
    {
        internal Horizon(Project project, string name) : base(project, name) { }
    }

    public class Fault : Surface
    {
        internal Fault(Project project, string name) : base(project, name) { }

        protected override bool verticalWhenCollinear { get { return true; } }
    }
}

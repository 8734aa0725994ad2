// Stand-in for the cosmo modelling kernel (not the real kernel): the model-side cross section.
// Slice i is segment i of the line of section; each surface is cut by the slice's vertical plane,
// within the slice, the project's box, the z bounds and the clipping surfaces.
using System;
using System.Collections.Generic;
using System.Linq;

namespace cosmo
{
    public partial class CrossSection : ModelObject
    {
        private List<Point2> _los = new List<Point2>();
        private bool _decimate;
        private double _minZ = double.NaN, _maxZ = double.NaN;
        private Surface _upperClip, _lowerClip;
        private double _upperDz, _lowerDz;
        private readonly List<Surface> _surfaces = new List<Surface>();

        internal CrossSection(Project project) : base(project, "cross section") { }

        public bool isInModel() { return _project.getObjectForSystemId(getSystemId()) != null; }

        public bool decimate() { return _decimate; }
        public void setDecimate(bool decimate) { _decimate = decimate; }

        public void setLineOfSection(IList<Point2> path)
        {
            _los = path.Select(p => p.Clone()).ToList();
            fireGeometryChanged();
        }

        internal int sliceCount { get { return Math.Max(0, _los.Count - 1); } }

        #region z bounds and clipping

        public void setZRange(double minZ, double maxZ)
        {
            _minZ = minZ;
            _maxZ = maxZ;
            fireGeometryChanged();
        }

        /// <summary>False when unset; an unset bound gives out the project's z extent.</summary>
        public bool getZRange(out double minZ, out double maxZ)
        {
            Point3 min = null, max = null;
            _project.getMinMaxBox(ref min, ref max);
            minZ = double.IsNaN(_minZ) ? min.z : _minZ;
            maxZ = double.IsNaN(_maxZ) ? max.z : _maxZ;
            return !double.IsNaN(_minZ) && !double.IsNaN(_maxZ);
        }

        public void setMinZBound(double minZ) { _minZ = minZ; fireGeometryChanged(); }
        public bool getMinZBound(out double minZ) { minZ = _minZ; return !double.IsNaN(_minZ); }
        public void setMaxZBound(double maxZ) { _maxZ = maxZ; fireGeometryChanged(); }
        public bool getMaxZBound(out double maxZ) { maxZ = _maxZ; return !double.IsNaN(_maxZ); }
        public bool zBoundarySet() { return !double.IsNaN(_minZ) || !double.IsNaN(_maxZ); }

        public void clearZBoundary()
        {
            _minZ = _maxZ = double.NaN;
            fireGeometryChanged();
        }

        public void setUpperClippingSurface(Surface surf, double dz) { _upperClip = surf; _upperDz = dz; fireGeometryChanged(); }
        public Surface getUpperClippingSurface(out double dz) { dz = _upperDz; return _upperClip; }
        public void clearUpperClippingSurface() { _upperClip = null; _upperDz = 0; fireGeometryChanged(); }
        public void setLowerClippingSurface(Surface surf, double dz) { _lowerClip = surf; _lowerDz = dz; fireGeometryChanged(); }
        public Surface getLowerClippingSurface(out double dz) { dz = _lowerDz; return _lowerClip; }
        public void clearLowerClippingSurface() { _lowerClip = null; _lowerDz = 0; fireGeometryChanged(); }
        public bool hasClipping() { return zBoundarySet() || hasUpperClipping() || hasLowerClipping(); }
        public bool hasUpperClipping() { return _upperClip != null; }
        public bool hasLowerClipping() { return _lowerClip != null; }

        #endregion

        #region surfaces

        public void addSurface(Surface surf)
        {
            if (!_surfaces.Contains(surf))
                _surfaces.Add(surf);
        }

        public void removeSurface(Surface surf) { _surfaces.Remove(surf); }
        public IList<Surface> getSurfaces() { return _surfaces.ToList(); }
        public bool isSurfInModel(Surface surf) { return _surfaces.Contains(surf); }

        #endregion

        #region slice geometry

        /// <summary>z as a linear function of the slice parameter s in [0, 1]: z = a + b s.</summary>
        private struct Linear
        {
            public double a, b;
            public double at(double s) { return a + b * s; }
        }

        /// <summary>The plane of a surface along slice i as a linear function, false where it is vertical or missing.</summary>
        private bool alongSlice(Surface surf, int i, out Linear z)
        {
            z = new Linear();
            double z0 = surf.zAt(_los[i]), z1 = surf.zAt(_los[i + 1]);
            if (double.IsNaN(z0) || double.IsNaN(z1))
                return false;
            z.a = z0;
            z.b = z1 - z0;
            return true;
        }

        private Point3 at(int i, double s, double z)
        {
            Point2 a = _los[i], b = _los[i + 1];
            return new Point3(a.x + s * (b.x - a.x), a.y + s * (b.y - a.y), z);
        }

        /// <summary>The range of s that lies inside the project's XY box.</summary>
        private void boxRange(int i, Point3 min, Point3 max, ref double s0, ref double s1)
        {
            Point2 a = _los[i], b = _los[i + 1];
            clip(a.x - min.x, b.x - a.x, ref s0, ref s1);
            clip(max.x - a.x, a.x - b.x, ref s0, ref s1);
            clip(a.y - min.y, b.y - a.y, ref s0, ref s1);
            clip(max.y - a.y, a.y - b.y, ref s0, ref s1);
        }

        /// <summary>Narrows [s0, s1] to where c + d s >= 0.</summary>
        private static void clip(double c, double d, ref double s0, ref double s1)
        {
            if (Math.Abs(d) < 1e-15)
            {
                if (c < -1e-9)
                    s1 = double.MinValue;
                return;
            }
            double root = -c / d;
            if (d > 0)
                s0 = Math.Max(s0, root);
            else
                s1 = Math.Min(s1, root);
        }

        /// <summary>The upper limits of the window on slice i: the max z bound and the upper clipping surface.</summary>
        private List<Linear> upperLimits(int i, Point3 max)
        {
            var ret = new List<Linear> { new Linear { a = max.z } };
            if (!double.IsNaN(_maxZ))
                ret.Add(new Linear { a = _maxZ });
            Linear clipZ;
            if (_upperClip != null && alongSlice(_upperClip, i, out clipZ))
                ret.Add(new Linear { a = clipZ.a + _upperDz, b = clipZ.b });
            return ret;
        }

        private List<Linear> lowerLimits(int i, Point3 min)
        {
            var ret = new List<Linear> { new Linear { a = min.z } };
            if (!double.IsNaN(_minZ))
                ret.Add(new Linear { a = _minZ });
            Linear clipZ;
            if (_lowerClip != null && alongSlice(_lowerClip, i, out clipZ))
                ret.Add(new Linear { a = clipZ.a - _lowerDz, b = clipZ.b });
            return ret;
        }

        /// <summary>The curve of a surface on slice i (two points), or null where it does not cut the slice.</summary>
        internal List<Point3> sliceCurve(Surface surf, int i)
        {
            Point3 min, max;
            surf.box(out min, out max);
            double s0 = 0, s1 = 1;
            boxRange(i, min, max, ref s0, ref s1);
            if (s1 - s0 < 1e-9)
                return null;
            Linear z;
            if (alongSlice(surf, i, out z))
            {
                foreach (var up in upperLimits(i, max))
                    clip(up.a - z.a, up.b - z.b, ref s0, ref s1);
                foreach (var low in lowerLimits(i, min))
                    clip(z.a - low.a, z.b - low.b, ref s0, ref s1);
                if (s1 - s0 < 1e-9)
                    return null;
                return new List<Point3> { at(i, s0, z.at(s0)), at(i, s1, z.at(s1)) };
            }
            // A vertical plane crosses the slice at one s, from the lowest to the highest allowed z.
            Point3 c, n;
            if (!surf.plane(out c, out n))
                return null;
            Point2 a = _los[i], b = _los[i + 1];
            double denom = n.x * (b.x - a.x) + n.y * (b.y - a.y);
            if (Math.Abs(denom) < 1e-12)
                return null;
            double s = (n.x * (c.x - a.x) + n.y * (c.y - a.y)) / denom;
            if (s < s0 || s > s1)
                return null;
            double zLow = lowerLimits(i, min).Max(l => l.at(s));
            double zHigh = upperLimits(i, max).Min(l => l.at(s));
            if (zHigh - zLow < 1e-9)
                return null;
            return new List<Point3> { at(i, s, zHigh), at(i, s, zLow) };
        }

        /// <summary>An envelope of linear limits over the slice's part in the box: the lowest (upper) or highest (lower) at each s.</summary>
        private IList<Point3> trimCurve(int i, bool upper)
        {
            var ret = new List<Point3>();
            if (i < 0 || i >= sliceCount)
                return ret;
            Point3 min = null, max = null;
            _project.getMinMaxBox(ref min, ref max);
            // The first limit is the box's own; only the bounds and clipping surfaces trim.
            List<Linear> limits = upper ? upperLimits(i, max) : lowerLimits(i, min);
            limits.RemoveAt(0);
            if (limits.Count == 0)
                return ret;
            double s0 = 0, s1 = 1;
            boxRange(i, min, max, ref s0, ref s1);
            if (s1 - s0 < 1e-9)
                return ret;
            var breaks = new List<double> { s0, s1 };
            foreach (var l1 in limits)
                foreach (var l2 in limits)
                    if (Math.Abs(l1.b - l2.b) > 1e-15)
                    {
                        double s = (l2.a - l1.a) / (l1.b - l2.b);
                        if (s > s0 && s < s1)
                            breaks.Add(s);
                    }
            foreach (double s in breaks.Distinct().OrderBy(s => s))
                ret.Add(at(i, s, upper ? limits.Min(l => l.at(s)) : limits.Max(l => l.at(s))));
            return ret;
        }

        public IList<Point3> getUpperTrimCrv(int firstSlice, int lastSlice)
        {
            var ret = new List<Point3>();
            for (int i = firstSlice; i <= lastSlice; i++)
                ret.AddRange(trimCurve(i, true));
            return ret;
        }

        public IList<Point3> getLowerTrimCrv(int firstSlice, int lastSlice)
        {
            var ret = new List<Point3>();
            for (int i = firstSlice; i <= lastSlice; i++)
                ret.AddRange(trimCurve(i, false));
            return ret;
        }

        /// <summary>The crossing of two 2-point curves on one slice, in plan distance from the slice's start and z.</summary>
        private static Point3 crossing(Point2 origin, List<Point3> c1, List<Point3> c2)
        {
            double[] u = c1.Concat(c2).Select(p => p.ToPoint2().distance(origin)).ToArray();
            double ax = u[0], az = c1[0].z, bx = u[1] - u[0], bz = c1[1].z - c1[0].z;
            double cx = u[2], cz = c2[0].z, dx = u[3] - u[2], dz = c2[1].z - c2[0].z;
            double denom = bx * dz - bz * dx;
            if (Math.Abs(denom) < 1e-12)
                return null;
            double t = ((cx - ax) * dz - (cz - az) * dx) / denom;
            double v = ((cx - ax) * bz - (cz - az) * bx) / denom;
            if (t < -1e-9 || t > 1 + 1e-9 || v < -1e-9 || v > 1 + 1e-9)
                return null;
            return c1[0] + t * (c1[1] - c1[0]);
        }

        /// <summary>The boundary of two surfaces: a Faulting for a fault and a horizon, an UnconformityContact for two horizons.</summary>
        private Boundary boundaryOf(Surface s1, Surface s2)
        {
            if (s1 is Fault && s2 is Fault)
                return null;
            Boundary found = _project.find<Boundary>(b => b.joins(s1, s2));
            if (found != null)
                return found;
            if (s2 is Fault)
                return _project.add(new Faulting(_project, (Fault)s2, s1));
            if (s1 is Fault)
                return _project.add(new Faulting(_project, (Fault)s1, s2));
            return _project.add(new UnconformityContact(_project, s1, s2));
        }

        public IList<IntersectionPoint> getIntersectionPoints(int firstSlice, int lastSlice)
        {
            var ret = new List<IntersectionPoint>();
            for (int i = Math.Max(0, firstSlice); i <= lastSlice && i < sliceCount; i++)
            {
                var curves = _surfaces.Select(s => new { surf = s, crv = sliceCurve(s, i) }).Where(c => c.crv != null).ToList();
                for (int j = 0; j < curves.Count; j++)
                    for (int k = j + 1; k < curves.Count; k++)
                    {
                        Point3 p = crossing(_los[i], curves[j].crv, curves[k].crv);
                        if (p != null)
                            ret.Add(new IntersectionPoint(this, p, curves[j].surf, curves[k].surf, boundaryOf(curves[j].surf, curves[k].surf)));
                    }
            }
            return ret;
        }

        /// <summary>The curve of a surface on slice i with a vertex where each other surface's curve crosses it.</summary>
        private List<Point3> nodedCurve(Surface surf, int i)
        {
            var crv = sliceCurve(surf, i);
            if (crv == null)
                return null;
            Point3 start = crv[0], end = crv[1];
            var cuts = _surfaces.Where(s => s != surf).Select(s => sliceCurve(s, i)).Where(c => c != null)
                .Select(c => crossing(_los[i], crv, c)).Where(p => p != null && p.distanceSquared(start) > 1e-12 && p.distanceSquared(end) > 1e-12);
            crv.InsertRange(1, cuts.OrderBy(p => p.distanceSquared(start)).ToList());
            return crv;
        }

        public IList<SurfaceCurve> getSurfIntersections()
        {
            return _surfaces.Select(s => new SurfaceCurve(this, s)).ToList();
        }

        /// <summary>One patch between each two neighbouring horizons of the section, in stratigraphic order.</summary>
        public IList<Patch> getPatches()
        {
            var horizons = _project.getSortedHorizons().Where(h => _surfaces.Contains(h)).ToList();
            var ret = new List<Patch>();
            for (int i = 0; i + 1 < horizons.Count; i++)
                ret.Add(new Patch(this, horizons[i], horizons[i + 1]));
            return ret;
        }

        #endregion

        #region nested types

        /// <summary>A point where two surface curves meet on a slice.</summary>
        public class IntersectionPoint : ModelObject
        {
            private readonly Point3 _coords;
            private readonly Surface[] _surfaces;
            private readonly Boundary _boundary;

            internal IntersectionPoint(CrossSection section, Point3 coords, Surface s1, Surface s2, Boundary boundary) : base(section._project, "intersection")
            {
                _coords = coords.Clone();
                _surfaces = new[] { s1, s2 };
                _boundary = boundary;
            }

            public IEnumerable<Surface> getSurfaces() { return _surfaces; }
            public Point3 getCoords() { return _coords.Clone(); }
            public Boundary getBoundary() { return _boundary; }
        }

        /// <summary>The curves one surface cuts on the slices.</summary>
        public class SurfaceCurve
        {
            private readonly CrossSection _section;
            private readonly Surface _surface;

            internal SurfaceCurve(CrossSection section, Surface surface)
            {
                _section = section;
                _surface = surface;
            }

            public Surface getSurface() { return _surface; }

            public IList<List<Point3>> getCurve(int firstSlice, int lastSlice)
            {
                var ret = new List<List<Point3>>();
                for (int i = Math.Max(0, firstSlice); i <= lastSlice && i < _section.sliceCount; i++)
                {
                    var crv = _section.nodedCurve(_surface, i);
                    if (crv != null)
                        ret.Add(crv);
                }
                return ret;
            }
        }

        /// <summary>The region between two neighbouring horizons.</summary>
        public class Patch
        {
            private readonly CrossSection _section;
            private readonly Horizon _lower, _upper;

            internal Patch(CrossSection section, Horizon lower, Horizon upper)
            {
                _section = section;
                _lower = lower;
                _upper = upper;
            }

            public IList<Surface> getBoundingSurfaces() { return new List<Surface> { _lower, _upper }; }

            /// <summary>Per slice, the quadrilateral between the two horizons' curves where the upper one lies above, as two triangles.</summary>
            public void getPointsAndTriangles(int firstSlice, int lastSlice, ref IList<Point3> pnts, ref IList<Index3> tris)
            {
                pnts = new List<Point3>();
                tris = new List<Index3>();
                for (int i = Math.Max(0, firstSlice); i <= lastSlice && i < _section.sliceCount; i++)
                {
                    var low = _section.sliceCurve(_lower, i);
                    var up = _section.sliceCurve(_upper, i);
                    if (low == null || up == null)
                        continue;
                    Point2 a = _section._los[i], b = _section._los[i + 1];
                    double len = a.distance(b);
                    Func<Point3, double> sOf = p => p.ToPoint2().distance(a) / len;
                    double s0 = Math.Max(sOf(low[0]), sOf(up[0])), s1 = Math.Min(sOf(low[1]), sOf(up[1]));
                    Func<List<Point3>, double, double> zOf = (c, s) => c[0].z + (s - sOf(c[0])) / (sOf(c[1]) - sOf(c[0])) * (c[1].z - c[0].z);
                    // Keep only where the upper curve is above the lower one.
                    if (s1 - s0 < 1e-9)
                        continue;
                    double d0 = zOf(up, s0) - zOf(low, s0), slope = (zOf(up, s1) - zOf(low, s1) - d0) / (s1 - s0);
                    clip(d0 - slope * s0, slope, ref s0, ref s1);
                    if (s1 - s0 < 1e-9)
                        continue;
                    int n = pnts.Count;
                    pnts.Add(_section.at(i, s0, zOf(low, s0)));
                    pnts.Add(_section.at(i, s1, zOf(low, s1)));
                    pnts.Add(_section.at(i, s1, zOf(up, s1)));
                    pnts.Add(_section.at(i, s0, zOf(up, s0)));
                    tris.Add(new Index3(n, n + 1, n + 2));
                    tris.Add(new Index3(n, n + 2, n + 3));
                }
            }
        }

        /// <summary>A piece of a projected curve that runs along one slice.</summary>
        public class SliceCurve
        {
            private readonly int _sliceIdx;
            private readonly List<Point3MD> _coords;

            internal SliceCurve(int sliceIdx, List<Point3MD> coords)
            {
                _sliceIdx = sliceIdx;
                _coords = coords;
            }

            public int getSliceIdx() { return _sliceIdx; }
            public List<Point3MD> getCoords() { return _coords; }
        }

        #endregion
    }
}

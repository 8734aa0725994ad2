// Stand-in for the cosmo modelling kernel (not the real kernel): wells as polylines of Point3MD,
// their tops, missing tops and restored tops.
using System;
using System.Collections.Generic;
using System.Linq;

namespace cosmo
{
    public class Well : ModelObject
    {
        private readonly List<Point3MD> _path;
        private readonly List<WellTop> _tops = new List<WellTop>();

        internal Well(Project project, string name, IList<Point3MD> path) : base(project, name)
        {
            _path = path.Select(p => p.Clone()).ToList();
        }

        public IList<Point3> getWellPath() { return _path.Select(p => (Point3)p.Clone()).ToList(); }
        public IEnumerable<Point3MD> getWellPathMD() { return _path.Select(p => p.Clone()).ToList(); }

        /// <summary>True when the path leaves the plan position of its head.</summary>
        public bool isDeviated()
        {
            return _path.Any(p => p.ToPoint2().distanceSquared(_path[0].ToPoint2()) > 1e-12);
        }

        public bool findWellHead(ref Point3 head)
        {
            if (_path.Count == 0)
                return false;
            head = _path[0].Clone();
            return true;
        }

        /// <summary>The MD of the bore point nearest to p.</summary>
        public double findMDOfPoint(Point3 p)
        {
            return closestOnBore(p).md;
        }

        public bool findClosestPntOnWellbore(ref Point3 p)
        {
            if (_path.Count == 0)
                return false;
            p = closestOnBore(p);
            return true;
        }

        /// <summary>The bore point nearest to p, with its interpolated MD.</summary>
        internal Point3MD closestOnBore(Point3 p)
        {
            if (_path.Count == 1)
                return _path[0].Clone();
            int seg = 0;
            double u = 0, d2 = 0;
            p.findClosestPointOnPolygon(_path.Cast<Point3>().ToList(), 0, ref seg, ref u, ref d2);
            Point3MD a = _path[seg], b = _path[seg + 1];
            return new Point3MD(a + u * (b - a), a.md + u * (b.md - a.md));
        }

        /// <summary>The bore point at an MD, clamped to the path.</summary>
        internal Point3MD pointAtMD(double md)
        {
            if (md <= _path[0].md)
                return _path[0].Clone();
            for (int i = 0; i + 1 < _path.Count; i++)
            {
                Point3MD a = _path[i], b = _path[i + 1];
                if (md <= b.md)
                {
                    double u = b.md > a.md ? (md - a.md) / (b.md - a.md) : 0;
                    return new Point3MD(a + u * (b - a), md);
                }
            }
            return _path[_path.Count - 1].Clone();
        }

        public IList<WellTop> getWellTops() { return _tops.ToList(); }
        public IList<WellTop> getWellTops(Surface surf) { return _tops.Where(t => t.getSurface() == surf).ToList(); }

        /// <summary>A top where the bore passes nearest to coord.</summary>
        public WellTop makeWellTop(Point3 coord, Surface surf)
        {
            return makeWellTop(closestOnBore(coord), surf);
        }

        /// <summary>A top at the given MD on the bore; a negative MD is refused.</summary>
        public WellTop makeWellTop(Point3MD coord, Surface surf)
        {
            if (coord.md < 0)
                throw new ArgumentOutOfRangeException(nameof(coord), "negative measured depth");
            var top = _project.add(new WellTop(_project, this, surf, pointAtMD(coord.md)));
            _tops.Add(top);
            fireGeometryChanged();
            surf.fireGeometryChanged();
            return top;
        }

        internal void removeTop(WellTop top) { _tops.Remove(top); }

        /// <summary>Sorts the tops by MD after one was made or moved.</summary>
        public void reorderWellTop(WellTop top)
        {
            var sorted = _tops.OrderBy(t => t.hasMeasuredDepth() ? t.getMeasuredDepth() : findMDOfPoint(t.getCoords())).ToList();
            _tops.Clear();
            _tops.AddRange(sorted);
        }

        /// <summary>
        /// Each place where the bore crosses the surface, with the top of that surface there, if
        /// any: each top goes with the crossing nearest to it (the fitted plane need not pass
        /// through it), and a top the bore does not cross is given at its own coordinates.
        /// </summary>
        public IEnumerable<WellSurfaceIntersection> intersectSurface(Surface surf)
        {
            var crossings = surf.intersectCurve(getWellPath()).ToList();
            var tops = new WellTop[crossings.Count];
            var ret = new List<WellSurfaceIntersection>();
            foreach (var top in getWellTops(surf))
            {
                int i = Enumerable.Range(0, crossings.Count).Where(c => tops[c] == null).OrderBy(c => crossings[c].distanceSquared(top.getCoords())).DefaultIfEmpty(-1).First();
                if (i < 0)
                    ret.Add(new WellSurfaceIntersection(top, top.getCoords()));
                else
                    tops[i] = top;
            }
            for (int i = 0; i < crossings.Count; i++)
                ret.Add(new WellSurfaceIntersection(tops[i], crossings[i]));
            return ret;
        }

        public IEnumerable<MissingTop> getMissingTops()
        {
            return _tops.SelectMany(t => t.getMissingTop()).ToList();
        }
    }

    /// <summary>A place where a well crosses a surface.</summary>
    public class WellSurfaceIntersection
    {
        private readonly WellTop _top;
        private readonly Point3 _coords;

        internal WellSurfaceIntersection(WellTop top, Point3 coords)
        {
            _top = top;
            _coords = coords.Clone();
        }

        public WellTop getTop() { return _top; }
        public Point3 getCoords() { return _coords.Clone(); }
    }

    /// <summary>A top of a surface on a well bore.</summary>
    public class WellTop : Point
    {
        private readonly Well _well;
        private double _md = double.NaN;
        private double _verticalSeparation = double.NaN;
        private double _missingSection = double.NaN;
        private readonly List<MissingTop> _missingTops = new List<MissingTop>();

        internal WellTop(Project project, Well well, Surface surface, Point3MD coord) : base(project, surface, coord)
        {
            _well = well;
            _md = coord.md;
        }

        public Well getWell() { return _well; }

        public override Point3 getCoords()
        {
            return hasMeasuredDepth() ? _well.pointAtMD(_md) : base.getCoords();
        }

        /// <summary>Moves the top to the bore point nearest to coords; a set MD follows.</summary>
        public override void setCoords(Point3 coords)
        {
            Point3MD onBore = _well.closestOnBore(coords);
            if (hasMeasuredDepth())
                _md = onBore.md;
            base.setCoords(onBore);
            _well.fireGeometryChanged();
            missingTopsMoved();
        }

        public bool hasMeasuredDepth() { return !double.IsNaN(_md); }
        public double getMeasuredDepth() { return _md; }

        /// <summary>Moves the top to an MD on the bore; a negative MD is refused.</summary>
        public void setMeasuredDepth(double md)
        {
            if (md < 0)
                throw new ArgumentOutOfRangeException(nameof(md), "negative measured depth");
            _md = md;
            _coords = _well.pointAtMD(md);
            fireGeometryChanged();
            _surface.fireGeometryChanged();
            _well.fireGeometryChanged();
            missingTopsMoved();
        }

        private void missingTopsMoved()
        {
            foreach (var missing in _missingTops)
                missing.changed();
        }

        public void clearMeasuredDepth() { _md = double.NaN; }

        public double getVerticalSeparation() { return _verticalSeparation; }
        public void setVerticalSeparation(double value) { _verticalSeparation = value; }
        public void removeVerticalSeparationValue() { _verticalSeparation = double.NaN; }
        public double getMissingSection() { return _missingSection; }
        public void setMissingSection(double value) { _missingSection = value; }
        public void removeMissingSectionValue() { _missingSection = double.NaN; }

        public MissingTop makeMissingTop(Horizon surf, double percentGap)
        {
            var missing = _project.add(new MissingTop(_project, this, surf, percentGap));
            _missingTops.Add(missing);
            fireGeometryChanged();
            return missing;
        }

        internal void addMissingTop(MissingTop missing) { _missingTops.Add(missing); }
        internal void removeMissingTop(MissingTop missing) { _missingTops.Remove(missing); }

        public IList<MissingTop> getMissingTop() { return _missingTops.ToList(); }

        public override void deleteFromModel()
        {
            foreach (var missing in _missingTops.ToList())
                missing.deleteFromModel();
            _well.removeTop(this);
            base.deleteFromModel();
            _well.fireGeometryChanged();
        }
    }

    /// <summary>
    /// A horizon missing at a well top, with the share of the gap it takes. Its restored top is
    /// one lasting model point, placed where the well bore meets the missing horizon.
    /// </summary>
    public class MissingTop : ModelObject
    {
        private WellTop _linkedTop;
        private readonly Horizon _surface;
        private double _percentGap;
        private readonly RestoredTop _restoredTop;

        internal MissingTop(Project project, WellTop linkedTop, Horizon surface, double percentGap) : base(project, "missing top")
        {
            _linkedTop = linkedTop;
            _surface = surface;
            _percentGap = percentGap;
            _restoredTop = project.add(new RestoredTop(project, this, linkedTop.getCoords()));
            getRestoredTops();
            surface.fireGeometryChanged();
        }

        public Surface getSurface() { return _surface; }
        public Well getWell() { return _linkedTop.getWell(); }
        public WellTop getLinkedWellTop() { return _linkedTop; }

        /// <summary>Moves the missing top to another well top; both tops hear of the change.</summary>
        public void setLinkedWellTop(WellTop top)
        {
            WellTop old = _linkedTop;
            old.removeMissingTop(this);
            _linkedTop = top;
            top.addMissingTop(this);
            old.fireGeometryChanged();
            top.fireGeometryChanged();
            changed();
        }

        public double getPercentGap() { return _percentGap; }

        public void setPercentGap(double percentGap)
        {
            _percentGap = percentGap;
            changed();
        }

        /// <summary>Raises a geometry change on the missing top and re-places its restored top.</summary>
        internal void changed()
        {
            fireGeometryChanged();
            getRestoredTops();
        }

        /// <summary>
        /// The restored top: the point where the linked top's well bore meets the missing
        /// horizon, the crossing nearest the linked top by MD; none where the bore does not meet
        /// it. The percent gap is kept as the missing top's value and does not move it.
        /// </summary>
        public IList<RestoredTop> getRestoredTops()
        {
            var ret = new List<RestoredTop>();
            Well well = _linkedTop.getWell();
            double md = well.findMDOfPoint(_linkedTop.getCoords());
            var crossings = _surface.intersectCurve(well.getWellPath()).Select(p => well.closestOnBore(p)).ToList();
            if (crossings.Count == 0)
                return ret;
            _restoredTop.place(crossings.OrderBy(p => Math.Abs(p.md - md)).First());
            ret.Add(_restoredTop);
            return ret;
        }

        public override void deleteFromModel()
        {
            _linkedTop.removeMissingTop(this);
            _project.remove(_restoredTop);
            _restoredTop.fire(new DeletedEvent());
            base.deleteFromModel();
            _linkedTop.fireGeometryChanged();
            _surface.fireGeometryChanged();
        }
    }

    /// <summary>A missing horizon's restored place on the well bore (see MissingTop.getRestoredTops).</summary>
    public class RestoredTop : Point
    {
        private readonly MissingTop _missingTop;

        internal RestoredTop(Project project, MissingTop missingTop, Point3 coords) : base(project, missingTop.getSurface(), coords)
        {
            _missingTop = missingTop;
        }

        public MissingTop getMissingTop() { return _missingTop; }

        /// <summary>Moves the point; when it moved, it and its horizon raise a geometry change.</summary>
        internal void place(Point3 coords)
        {
            if (_coords.distanceSquared(coords) < 1e-18)
                return;
            _coords = coords.Clone();
            fireGeometryChanged();
            _surface.fireGeometryChanged();
        }
    }
}

// Stand-in for the cosmo modelling kernel (not the real kernel): contacts between two surfaces and
// their control points.
using System;
using System.Collections.Generic;
using System.Linq;

namespace cosmo
{
    /// <summary>Where two surfaces meet: one per pair of surfaces in a project.</summary>
    public class Boundary : ModelObject
    {
        private readonly List<ControlPoint> _controlPoints = new List<ControlPoint>();
        protected readonly Surface _surface1, _surface2;

        internal Boundary(Project project, Surface surface1, Surface surface2) : base(project, surface1.getName() + "/" + surface2.getName())
        {
            _surface1 = surface1;
            _surface2 = surface2;
        }

        internal bool joins(Surface a, Surface b)
        {
            return (_surface1 == a && _surface2 == b) || (_surface1 == b && _surface2 == a);
        }

        /// <summary>A constraint of the contact at p.</summary>
        public ControlPoint makeControlPoint(Point3 p)
        {
            var cp = _project.add(new ControlPoint(this, p));
            _controlPoints.Add(cp);
            fireGeometryChanged();
            return cp;
        }

        /// <summary>The control points within radius of p.</summary>
        public IList<ControlPoint> getControlPoints(Point3 p, double radius)
        {
            return _controlPoints.Where(cp => cp.getCoords().distanceSquared(p) <= radius * radius).ToList();
        }

        /// <summary>The control points within radius of p whose orientation is parallel to the given one.</summary>
        public IList<ControlPoint> getControlPoints(Point3 p, double radius, Point3 orientation)
        {
            return getControlPoints(p, radius).Where(cp => cp.isOriented(orientation)).ToList();
        }

        public class ControlPoint : ModelObject
        {
            private readonly Boundary _boundary;
            private Point3 _coords;
            private Point3 _orientation;

            internal ControlPoint(Boundary boundary, Point3 coords) : base(boundary._project, "control point")
            {
                _boundary = boundary;
                _coords = coords.Clone();
            }

            public Point3 getCoords() { return _coords.Clone(); }

            public void setCoords(Point3 coords)
            {
                _coords = coords.Clone();
                fireGeometryChanged();
            }

            public void setOrientation(Point3 direction)
            {
                _orientation = direction.Clone();
                fireGeometryChanged();
            }

            internal bool isOriented(Point3 direction)
            {
                if (_orientation == null || direction == null)
                    return false;
                double dot = _orientation.x * direction.x + _orientation.y * direction.y + _orientation.z * direction.z;
                return Math.Abs(Math.Abs(dot) - _orientation.length() * direction.length()) < 1e-6;
            }

            public override void deleteFromModel()
            {
                _boundary._controlPoints.Remove(this);
                base.deleteFromModel();
            }
        }
    }

    /// <summary>A fault meeting a horizon.</summary>
    public class Faulting : Boundary
    {
        internal Faulting(Project project, Fault fault, Surface faulted) : base(project, fault, faulted) { }

        public Fault getFault() { return (Fault)_surface1; }
        public Surface getFaultedSurface() { return _surface2; }
    }

    /// <summary>Two horizons meeting.</summary>
    public class UnconformityContact : Boundary
    {
        internal UnconformityContact(Project project, Surface upper, Surface lower) : base(project, upper, lower) { }
    }
}

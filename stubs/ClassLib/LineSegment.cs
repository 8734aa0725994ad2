// Stand-in for the maker's ClassLib utility library (not the real one): line segment geometry.
using cosmo;

namespace ClassLib
{
    /// <summary>A segment from a start to an end point, parameterised 0 at the start and 1 at the end.</summary>
    public class LineSegment
    {
        private readonly double _x0, _y0, _z0, _dx, _dy, _dz;

        public LineSegment(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            _x0 = x0; _y0 = y0; _z0 = z0;
            _dx = x1 - x0; _dy = y1 - y0; _dz = z1 - z0;
        }

        public bool IsDegenerate { get { return _dx * _dx + _dy * _dy + _dz * _dz < 1e-24; } }

        /// <summary>The parameter of the point of the unbounded line nearest to (x, y, z); 0 for a degenerate segment.</summary>
        private double parm(double x, double y, double z)
        {
            if (IsDegenerate)
                return 0;
            return ((x - _x0) * _dx + (y - _y0) * _dy + (z - _z0) * _dz) / (_dx * _dx + _dy * _dy + _dz * _dz);
        }

        public double GetParmAtMinDist(double x, double y) { return parm(x, y, _z0); }
        public double GetParmAtMinDist(Point2 p) { return parm(p.x, p.y, _z0); }
        public double GetParmAtMinDist(Point3 p) { return parm(p.x, p.y, p.z); }

        public void GetPointFromParm(out double x, out double y, double parm)
        {
            x = _x0 + parm * _dx;
            y = _y0 + parm * _dy;
        }

        public double GetDistSqFromParmAndPoint(Point2 p, double parm)
        {
            double x, y;
            GetPointFromParm(out x, out y, parm);
            return (p.x - x) * (p.x - x) + (p.y - y) * (p.y - y);
        }
    }
}

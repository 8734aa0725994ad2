/*
 * Represents a wellbore, optionally clipped to a measured-depth range, as a decimated plan-view
 * polyline for a cross section. updatePath rebuilds _path and raises a changed event. It runs from
 * the constructor, setMDRange, clearMDRange and the TraverseTopToBottom setter. The rebuild clips
 * the well, uses a near-clipping fallback when the range misses the well, drops coincident points,
 * and protects points at well tops. It then decimates with a tolerance tied to path length and
 * stores the points in the chosen direction. getPath and getWellPath return arrays built from
 * _path, and a deleted event for the well disposes the object.
 */
using cosmo;
using gsSS3DCommon;
using ggx.Infrastructure.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static gsSS3DCommon.CosmoExtensions;


namespace garmeVel
{
    public class XSectDefObjWellbore : IXSectDefObj, IMbObserver
    {
        public event XSectEventHandler NotifyDefObj;

        /// <summary>
        /// When false, _path is stored bottom-to-top, that is, in reverse of the order from the
        /// clipped well path.
        /// </summary>
        bool _traverseTopToBottom = false;
        double _mdBegin = -1;
        double _mdEnd = -1;
        Well _well = null;
        double _tol = 0;
        /// <summary>
        /// Stays null until the constructor's updatePath runs; the getters return an empty array
        /// while it is null.
        /// </summary>
        List<WellPoint2> _path = null;
        Project _project = null;
        SS3DMbObserver _observer = null;

        /// <summary>
        /// This factor is public static and mutable, so changing it affects every later updatePath
        /// call on all instances.
        /// </summary>
        public static double PathTolFactor = 0.001;

        public XSectDefObjWellbore(Project project, Well well, bool traverseTopToBottom)
        {
            _project = project;
            _traverseTopToBottom = traverseTopToBottom;
            _well = well;
            _observer = new SS3DMbObserver(this, _well);

            // The constructor leaves _mdBegin and _mdEnd at -1, so the first path is built from
            // whatever range -1/-1 means to GetClippedWellPathMD.
            updatePath();
        }

        public void setMDRange(double beginMD, double endMD, bool notInFeetInUser)
        {
            // Preconditions are beginMD >= 0 and beginMD < endMD; for example, (100, 100) and (-1,
            // 50) both throw before any field changes.
            if (beginMD < 0)
            {
                throw new Exception("Invalid Beginning interval value");
            }
            else if (beginMD >= endMD)
            {
                throw new Exception("Invalid measured depth interval");
            }

            _mdBegin = beginMD;
            _mdEnd = endMD;

            updatePath();
        }

        public void getMDRange(ref double beginMD, ref double endMD, bool notInFeetInUser)
        {
            if (_mdBegin != getWellTopMdNotSetValue())
            {
                beginMD = _mdBegin;
                endMD = _mdEnd;
            }
            else
            {
                beginMD = getWellTopMdNotSetValue();
                endMD = getWellTopMdNotSetValue();
            }
        }

        public void clearMDRange()
        {
            // Nothing is rebuilt or notified when the range is already unset.
            if (_mdBegin == getWellTopMdNotSetValue())
            {
                return;
            }

            _mdBegin = getWellTopMdNotSetValue();
            _mdEnd = getWellTopMdNotSetValue();
            updatePath();
        }


        public bool TraverseTopToBottom
        {
            get => _traverseTopToBottom;
            set
            {
                // Only a real change rebuilds the path, and updatePath raises its own changed
                // event before the setter raises one more.
                if (_traverseTopToBottom != value)
                {
                    _traverseTopToBottom = value;

                    updatePath();

                    NotifyDefObj?.Invoke(this, new XSectEventChangedArgs(null, this));
                }
            }
        }

        public double ToleranceUser => _tol;

        public Well Well => _well;

        public Point2[] getPath()
        {
            if (_path != null)
            {
                return _path.CloneToArray<WellPoint2>();
            }
            else
            {
                return new Point2[0];
            }
        }

        public WellPoint2[] getWellPath()
        {
            if (_path != null)
            {
                return _path.CloneToArray<WellPoint2>();
            }
            else
            {
                return new WellPoint2[0];
            }
        }

        public void handleMbEvent(Event evnt, ModelObject obj)
        {
            if (obj != null)
            {
                if (_well.EqualsCosmo(obj))
                {
                    if (evnt is DeletedEvent)
                    {
                        Dispose();
                    }
                }
            }
        }


        public void Dispose()
        {
            if (_well != null)
            {
                NotifyDefObj?.Invoke(this, new XSectEventRemovedArgs(null, this));

                if (_observer != null)
                {
                    _observer.Dispose();
                }

                _observer = null;
                _well = null;
                _project = null;
            }
        }

        public IList<Point3MD> findIncludedWellPath(bool allowNearClipping)
        {
            // Bounds found by GetClippedWellPathMD that are near a path point but not on it can
            // leave an empty result, which the block below handles.
            var wellPath = _well.GetClippedWellPathMD(_mdBegin, _mdEnd);

            // Examine for near-clipping.
            // Driving case was simple 2-point well (no MD restriction)
            // is clipped on the bottom when the bottom is near given top.
            // Clipped values: MD arguments are off by 0.1 foot (order).

            if (wellPath.Count == 0 && allowNearClipping)
            {
                // Well is empty in range, try checking with out range.

                // No range specified
                if (_mdBegin == getWellTopMdNotSetValue())
                {
                    return wellPath;
                }

                // Well has no path points
                var wellMd = _well.getWellPathMD();
                if (!wellMd.Any())
                {
                    return wellPath;
                }

                var top = wellMd.First();

                // When the whole well lies below the range, the top point is used; when it lies
                // above, the bottom point is used. For example, a well spanning MD 1000 to 3000
                // with range 0 to 500 gives just the MD 1000 point.
                if (top.md > _mdEnd)
                {
                    wellPath = new List<Point3MD> { top };
                }
                else
                {
                    var bot = wellMd.Last();
                    if (bot.md < _mdBegin)
                    {
                        wellPath = new List<Point3MD> { bot };
                    }
                }
            }

            return wellPath;
        }

        public void updatePath()
        {
            var wellPath = findIncludedWellPath(allowNearClipping: true);

            // The Cast to Point3 lets the polyline length helper measure Point3MD points.
            var wellPathLength = wellPath.Cast<Point3>().calculatePolylineLength2();

            // Minimum tolerance: 0.5 feet.
            _tol = Math.Max(wellPathLength * PathTolFactor, 0.5);

            const double NAREAR = 1e-5;   // Not really near, either exactly coincident or quite far.
            // The squared threshold of 1e-10 lets the check compare squared distances without a
            // square root.
            const double NARSQ = NAREAR * NAREAR;

            WellPoint2 last = null;
            var path = new List<WellPoint2>();
            foreach (var point in wellPath)
            {
                var point2 = point.ToPoint2();

                bool skip = false;
                if (last != null)
                {
                    // The distance is measured to the last kept point, not to the previous raw
                    // point, so a run of near-coincident points collapses to its first.
                    var dsq = last.distanceSquared(point2);

                    if (dsq < NARSQ)
                    {
                        skip = true;
                    }
                }

                if (!skip)
                {
                    last = new WellPoint2(point);
                    path.Add(last);
                }
            }

            if (_well.isDeviated() && last != null &&
                wellPath.Any())
            {
                // When we allow clipping, there appears to be
                // a dropped point at the end of the well path.
                var lastWcs = wellPath.Last();

                // This block runs only for deviated wells; it makes the final entry of path
                // correspond to the last clipped well point.
                if (last.WellPoint != lastWcs)
                {
                    last = new WellPoint2(lastWcs);

                    double dsq = last.distanceSquared(lastWcs.ToPoint2());
                    if (dsq < NARSQ)
                    {
                        path[path.Count - 1] = last;
                    }
                    else
                    {
                        path.Add(last);
                    }
                }
            }


            // Determine which path points match well tops.
            var wholePathIndices = new HashSet<int>();
            // A well top pins a path point only if that point lies within 0.001 of the top in plan
            // view. The HashSet merges tops that map to the same index.
            var eps = 0.001;
            double dist = 0;

            foreach (var top in _well.getWellTops().Select(p => p.getCoords().ToPoint2()))
            {
                var closestIx = path.Cast<Point2>().FindClosestPoint(top, ref dist);

                if (dist < eps)
                {
                    wholePathIndices.Add(closestIx);
                }
            }

            // Decimate the path, retaining indices of well tops.

            var decimatedPath = path.decimatePolyline(wholePathIndices, _tol);
            // Decimation may drop points, so np can be smaller than path.Count.
            var np = decimatedPath.Count;

            // Reverse the path if not traverse TopToBottom.
            // Such happens from perf0 -> perf5 stipulation.

            _path = new List<WellPoint2>(np).FillToCapacity();

            int i, incr;
            if (_traverseTopToBottom)
            {
                i = 0;
                incr = 1;
            }
            else
            {
                // For example, with np = 3 and reverse order, decimatedPath[0] goes to _path[2]
                // and decimatedPath[2] goes to _path[0].
                i = np - 1;
                incr = -1;
            }

            for (int j = 0; j < np; ++j)
            {
                _path[i] = decimatedPath[j];
                i = i + incr;
            }

            NotifyDefObj?.Invoke(this, new XSectEventChangedArgs(null, this));
        }
    }
}

/*
 * Represents one plan-view point on a well for a cross-section definition. The point sits at a
 * given measured depth or where the well meets a surface. getPath computes the point on first use
 * and caches it in _losPnt. handleMbEvent clears that cache when the well or surface changes
 * geometry and raises a changed event, so the next getPath recomputes. A deleted event calls
 * Dispose, which raises a removed event and drops every reference. getWellPath always returns null
 * for this kind of object.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using cosmo;
using gsSS3DCommon;

namespace garmeVel
{
    public class XSectDefObjWellPoint : IXSectDefObj, IMbObserver
    {
        public event XSectEventHandler NotifyDefObj;

        /// <summary>
        /// Stays at -1 unless the measured-depth constructor sets it; it is read only when _surface
        /// is null.
        /// </summary>
        double _measuredDepth = -1;
        Well _well = null;
        Project _project = null;
        /// <summary>
        /// A non-null value switches _calcCurrentPathPoint from measured-depth lookup to the
        /// surface search.
        /// </summary>
        Surface _surface;

        /// <summary>
        /// Holds the cached point; null means the point has not been computed yet or was
        /// invalidated, and getPath then recomputes it.
        /// </summary>
        Point2 _losPnt = null;
        SS3DMbObserver _observer = null;

        public XSectDefObjWellPoint(Project project, Well well, double md, bool userNotFeet)
        {
            _project = project;
            _well = well;
            _measuredDepth = md;
            // The observer is built with this object and the well, and is then also pointed at the
            // project; no surface exists in this mode.
            _observer = new SS3DMbObserver(this, _well);
            _observer.observe(_project);
        }

        public XSectDefObjWellPoint(Project project, Well well, Surface surf)
        {
            _project = project;
            _well = well;
            _surface = surf;
            _observer = new SS3DMbObserver(this, _well);
            _observer.observe(_surface);
            _observer.observe(_project);
        }

        public Well Well => _well;

        public Point2[] getPath()
        {
            _computePathPoint();
            // The result always holds exactly one element, and that element is null when no point
            // could be found.
            return new Point2[] { _losPnt };
        }

        public WellPoint2[] getWellPath()
        {
            return null;
        }

        public void handleMbEvent(Event evnt, ModelObject obj)
        {
            if (obj != null)
            {
                if (_well.EqualsCosmo(obj) ||
                    _surface.EqualsCosmo(obj))
                {
                    if (evnt is DeletedEvent)
                    {
                        Dispose();
                    }
                    else if (evnt.IsGeometryChangedEvent())
                    {
                        // A changed event is raised only when a cached point is actually dropped,
                        // so a second geometry event before the next getPath raises no second
                        // event.
                        if (_losPnt != null)
                        {
                            _losPnt = null;
                            NotifyDefObj?.Invoke(this, new XSectEventChangedArgs(null, this));
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            // Dispose clears _well, so a second call does nothing and no second removed event is
            // raised.
            if (_well != null)
            {
                // The removed event is raised before the fields are cleared, so handlers can still
                // read Well.
                NotifyDefObj?.Invoke(this, new XSectEventRemovedArgs(null, this));

                if (_observer != null)
                {
                    _observer.Dispose();
                }

                _observer = null;
                _well = null;
                _surface = null;
                _project = null;
            }
        }
        void _computePathPoint()
        {
            // Path points
            if (_losPnt != null)
            {
                return;
            }

            // The fallbacks in _calcCurrentPathPoint run in order: a well top on the surface, then
            // the well path crossing the surface, then a vertical ray under the last path point,
            // then the closest surface boundary point.
            _losPnt = _calcCurrentPathPoint();
        }

        Point2 _calcCurrentPathPoint()
        {
            if (_surface == null)
            {
                // MD
                Point3MD w = _well.getWellPointForMeasuredDepthExt(_measuredDepth);
                if (w == null)
                {
                    return null;
                }

                return w.ToPoint2();
            }
            else
            {
                // Well top
                IList<WellTop> tops = _well.getWellTops(_surface);
                // When the well has several tops on this surface, only the first one in the list
                // is used.
                if (tops.Count > 0)
                {
                    WellTop top = tops[0];
                    return top.getCoords().ToPoint2();
                }

                // Intersection
                IList<Point3> wellPath = _well.getWellPath();
                IList<Point3> pathInt = _surface.intersectCurve(wellPath);
                if (pathInt.Count > 0)
                {
                    return pathInt[0].ToPoint2();
                }

                // A well with no path points gives no point.
                if (wellPath.Count == 0)
                {
                    // This return guards the wellPath[Count - 1] access below.
                    return null;
                }

                Point3 p1 = new Point3();
                Point3 p2 = new Point3();
                bool bbox = _surface.getMinMaxBox(ref p1, ref p2);

                // Try near
                Point3 p3 = wellPath[wellPath.Count - 1].Clone();
                p3.z = p1.z;
                pathInt = _surface.intersectRay(p3, new Point3(0d, 0d, 1d));
                if (pathInt.Count > 0)
                {
                    return pathInt[0].ToPoint2();
                }

                Point3 bnd = new Point3();
                // The || operator short-circuits, so the boundary search runs only when
                // getMinMaxBox succeeded; a failed box gives null.
                if (!bbox || !_surface.getClosestBoundaryPointToCurve(wellPath, ref bnd))
                {
                    return null;
                }
                else
                {
                    return bnd.ToPoint2();
                }
            }
        }

    }
}

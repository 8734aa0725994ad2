/*
 * Works out one 2D map point on a well, either where the well meets a surface or at a given
 * measured depth, and returns it in user-space coordinates as this object's path. The point is
 * cached in _losPnt and computed only when getPath finds the cache empty. The observer watches the
 * well, the project and, when one is given, the surface. Removal of the well or surface disposes
 * the object, and a geometry change clears the cached point. The project's command-done event then
 * recomputes the point and raises Notify only if it differs from the saved one.
 */
using System;
using System.Collections;

using mbCommonObjects;
using DORRORIA.smartSECTION3D.ZalveRen.Common;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    /// <summary>
    /// Path defining object based on a well and a surface or measured depth
    /// </summary>
    public class XSectDefObjWellPoint : IXSectDefObj,IDisposable,IMbObserver
    {
        /// <summary>
        /// Backing delegate for the Notify event; it is null while no listener is attached, so each
        /// raise checks it first.
        /// </summary>
        private XSectEventHandler _handler;
        private mbWell _well;
        private mbProject _project;
        private mbSurfaceFeature _surface;
        /// <summary>
        /// Used only when _surface is null; _calcCurrentPathPoint converts it to meters before
        /// asking the well for the matching position.
        /// </summary>
        private double _measuredDepthFeet;
        /// <summary>
        /// Cached result of _calcCurrentPathPoint: a two-element x, y pair in user space, an empty
        /// array when no point exists, or null when it must be recomputed.
        /// </summary>
        private double[] _losPnt;
        /// <summary>
        /// The point held before the first geometry change of a command, compared with the new
        /// point when the command completes.
        /// </summary>
        private double[] _oldLosPnt;
        /// <summary>
        /// Registers this object against the well, project and surface, and is released in Dispose.
        /// </summary>
        private SS3DMbObserver _observer;

        public XSectDefObjWellPoint(mbProject project, mbWell well, double mdFeet)
        {
            _measuredDepthFeet = -1;
            _project = project;
            _well = well;
            _measuredDepthFeet = mdFeet;
            
            // The project is observed so that its mbCommandDone events reach handleMbEvent, which
            // is where a cleared point gets recomputed.
            _observer = new SS3DMbObserver(this, new mbObservable[] { _well });
            _observer.observe(_project);
        }

        public XSectDefObjWellPoint(mbProject project, mbWell well, mbSurfaceFeature surf)
        {
            _measuredDepthFeet = -1;
            _project = project;
            _well = well;
            _surface = surf;
            _observer = new SS3DMbObserver(this, new mbObservable[] { _well });
            _observer.observe(_surface);
            _observer.observe(_project);

        }

        public mbWell Well { get { return _well; } }

        public event XSectEventHandler Notify
        {
            add
            {
                _handler += value;
            }
            remove
            {
                _handler -= value;
            }
        }
        /// <summary>
        /// Returns the cached array itself rather than a copy, so a caller that writes into it
        /// changes the cache.
        /// </summary>
        public double[] getPath()
        {
            _computePathPoint();
            return _losPnt;
        }
        public void handleMbEvent(mbEvent evnt, mbObservable obj)
        {
            mbObject target = obj as mbObject;
            if (target == null)
            {
                return;
            }
            if (_well == target || _surface == target)
            {
                if (evnt is mbRemoved)
                {
                    Dispose();
                    return;
                }
                else if (evnt is mbGeometryChanged)
                {
                    // The old point is kept so that, once the command completes, listeners are
                    // notified only if the point has actually moved. A later event in the same
                    // command finds no point and keeps the saved one.
                    if (_losPnt != null)
                    {
                        _oldLosPnt = _losPnt;
                    }
                    _losPnt = null;
                    return;
                }
            }
            else if (_project == target && evnt is mbCommandDone)
            {
                // Runs only after a geometry change cleared the point. Listeners are told when
                // there was no saved point, when the lengths differ (a point appeared or
                // vanished), or when x or y changed. For example, old {100, 200} and new {100,
                // 200} raise nothing, and two empty arrays raise nothing. When nothing is raised,
                // _losPnt stays null, so the next getPath recomputes it.
                if (_losPnt == null)
                {
                    double[] currentPathPoint = _calcCurrentPathPoint();
                    if (_oldLosPnt == null || currentPathPoint.Length != _oldLosPnt.Length ||
                        (currentPathPoint.Length == 2 && (currentPathPoint[0] != _oldLosPnt[0] ||
                        currentPathPoint[1] != _oldLosPnt[1])))
                    {
                        _losPnt = currentPathPoint;
                        if (_handler != null)
                        {
                            _handler(this, new XSectEventObjectChangedArgs(null, this));
                        }
                    }
                    // Cleared so that the next command starts without a saved point.
                    _oldLosPnt = null;
                }
            }
        }
        /// <summary>
        /// Listeners get the removed event before the references are cleared, so Well is still set
        /// while they run. Because _well is nulled, a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_well != null)
            {
                if (_handler != null)
                {
                    _handler(this, new XSectEventRemovedArgs(null,this));
                }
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
        private void _computePathPoint()
        {
            if (_losPnt != null)
            {
                return;
            }
            _losPnt = _calcCurrentPathPoint();
        }

        /// <summary>
        /// path stays null while a usable x, y is found. Every branch that cannot find one sets it
        /// to an empty array, and only a null path is converted to user space at the end.
        /// </summary>
        private double[] _calcCurrentPathPoint()
        {
            double[] path = null;
            double x = 0;
            double y = 0;
            if (_surface != null)
            {
                // The first well top found for the surface is preferred, and its z is not used.
                ArrayList wellTopList = new ArrayList();
                _well.findWellTops(_surface, wellTopList);
                double z = 0;
                if (wellTopList.Count != 0)
                {
                    mbWellTop topPt = wellTopList[0] as mbWellTop;
                    topPt.findCoords(ref x, ref y, ref z);
                }
                else
                {
                    // Without a well top, the well path is intersected with the surface, and the
                    // first crossing's x and y are taken.
                    mbDoubleVector wellPath = new mbDoubleVector();
                    _well.findWellPath(wellPath);
                    mbDoubleVector pntOnProjLine = new mbDoubleVector();
                    mbDoubleVector featureCrossPoints = new mbDoubleVector();
                    mbDoubleVector slopes = new mbDoubleVector();
                    _surface.intersectCurve(wellPath, pntOnProjLine, featureCrossPoints, slopes);
                    if (wellPath.Count == 0)
                    {
                        // A well with no path points gives no point.
                        path = new double[0];
                    }
                    else if (pntOnProjLine.Count == 0)
                    {
                        double xmin = 0;
                        double ymin = 0;
                        double zmin = 0;
                        double xmax = 0;
                        double ymax = 0;
                        double zmax = 0;
                        _surface.findPntsRng(ref xmin, ref ymin, ref zmin,ref xmax, ref ymax, ref zmax);
                        // If there is no crossing, a ray is cast with direction (0, 0, 1) from the
                        // surface's maximum z. It starts at the last well-path entry's x and y,
                        // whose entries are read in threes.
                        _surface.intersectRay(wellPath[wellPath.Count-3],wellPath[wellPath.Count-2],zmax,0,0,1,pntOnProjLine);
                        if (pntOnProjLine.Count == 0)
                        {
                            // As a last resort, the surface boundary point closest to the well
                            // path is used. If there is none, the result is empty.
                            if (!_surface.findClosestBndryPntToCurve(wellPath, ref x, ref y, ref z))
                            {
                                path = new double[0];
                            }
                        }
                        else
                        {
                            x = pntOnProjLine[0];
                            y = pntOnProjLine[1];
                        }
                    }
                    else
                    {
                        x = pntOnProjLine[0];
                        y = pntOnProjLine[1];
                    }

                }

            }
            else//measured depth
            {
                // Measured-depth case: the depth is scaled from feet to meters (1000 ft becomes
                // 304.8 m) and converted by the well, and the first two returned values are taken
                // as x and y.
                mbDoubleVector tvdPath = new mbDoubleVector();
                mbDoubleVector mdSingleton = new mbDoubleVector();
                double fromMdFeet = _measuredDepthFeet;
                mbCoordSystem.scale(ref fromMdFeet, mbUnitEnum.mbLENGTH_FEET, mbUnitEnum.mbLENGTH_METERS);
                mdSingleton.Add(fromMdFeet);
                _well.convertMdToTvd(mdSingleton, tvdPath);
                // Fewer than two values means the depth gave no position.
                if (tvdPath.Count < 2)
                {
                    path = new double[0];
                }
                else
                {
                    x = tvdPath[0];
                    y = tvdPath[1];
                }
            }
            if (path == null)
            {
                // x and y are converted in place to user space.
                _project.getCoordSystem().toUserSpace2(ref x, ref y);
                path = new double[] { x, y };
            }

            return path;
        }
    }
}

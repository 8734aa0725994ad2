using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using cosmo;
using gsSS3DCommon;
using ggx.Infrastructure.Shared;

namespace garmeVel
{
    /// <summary>
    /// Points of a surface that lie on a slice.
    /// </summary> 
    internal class XSectSliceSurfPoints
    {
        public event XSectEventHandler NotifySliceSurfPoints;

        public ObservableCollection<XSectPointSurf> Points
        {
            get
            {
                // Reading Points rebuilds the list when it is stale, which creates a point object,
                // with a new-point notification, for each model point on the slice that has none.
                _updatePnts();

                return _points;
            }
        }

        public bool PointsUpToDate
        {
            get
            {
                return _pointsUpToDate;
            }
        }
        public XSectSurface SurfaceCache { get; private set; }

        public XSectSlice Slice { get; private set; }

        /// <summary>
        /// Indicates if the points represented by this datasource are up to date
        /// and in sync with the Model.
        /// </summary>
        private bool _pointsUpToDate;

        readonly ObservableCollection<XSectPointSurf> _points = new ObservableCollection<XSectPointSurf>();

        public XSectSliceSurfPoints(XSectSlice slice, XSectSurface surfaceCache)
        {
            SurfaceCache = surfaceCache;
            // Surface geometry changes mark the points stale; Dispose removes the handler.
            SurfaceCache.SurfaceGeometryChanged += surfaceCache_SurfaceGeometryChanged;

            Slice = slice;

            new ObservableCollectionObserver<XSectPointSurf>(
                _points,
                tops => tops.NotifyPoint += child_Notify,
                tops => tops.NotifyPoint -= child_Notify);
        }

        void child_Notify(Object source, XSectEventArgs args)
        {
            InvalidatePoints();
        }

        void surfaceCache_SurfaceGeometryChanged(object sender, EventArgs e)
        {
            InvalidatePoints();
        }

        private void InvalidatePoints()
        {
            // Fires only on the change from up to date to stale, which avoids repeated
            // notifications until the next rebuild.
            if (_pointsUpToDate)
            {
                _pointsUpToDate = false;

                if (NotifySliceSurfPoints != null)
                {
                    NotifySliceSurfPoints(this, new XSectEventChangedArgs(Slice.CrossSection, this));
                }
            }
        }

        public void notifyTransformChanged()
        {
            foreach (IXSectTransformablePoint pnt in _points)
            {
                pnt.notifyTransformChanged();
            }
        }

        public void Dispose()
        {
            foreach (XSectPointSurf pnt in _points)
            {
                // The slice is told about each removal before the point is disposed.
                Slice.fireNotifySlice(new XSectEventRemovedArgs(Slice.CrossSection, pnt));

                pnt.Dispose();
            }

            _points.Clear();

            SurfaceCache.SurfaceGeometryChanged -= surfaceCache_SurfaceGeometryChanged;
        }

        /// <summary>
        /// Update the point list
        /// </summary>
        /// goes through all single points of the surface and creates one on this section for each point on the slice
        private void _updatePnts()
        {
            if(_pointsUpToDate)
            {
                return;
            }

            // One point is kept for each model point still on the slice; the old points whose
            // model point has left are announced as removed and disposed once the list is rebuilt.
            List<XSectPointSurf> oldPnts = new List<XSectPointSurf>(_points);
            _points.Clear();

            var  pnts = SurfaceCache.SinglePoints;

            foreach (Point pnt2 in pnts)
            {
                // VEL: Exclude welltops
                // @mp surface points based off of a point on a well don't make sense and they don't (yet) persist thru
                // tdbs, so model updates will break.
                if (pnt2 is WellTop)
                {
                    // @mp No!   Points are going to be transformed twice, and it will fail to find the well
                    continue;
                }

                Point3 coord = pnt2.getCoords();

                // Only the plan-view position (x, y) decides whether a point belongs to this
                // slice; depth is ignored.
                Point2 spnt = coord.ToPoint2();

                // check in mobius space
                if (Slice.isPntOnSlice(spnt))
                {
                    XSectPointSurf xpnt = oldPnts.Find(p => p.ModelPoint.EqualsCosmo(pnt2));
                    if (xpnt != null)
                    {
                        oldPnts.RemoveAll(p => p.ModelPoint.EqualsCosmo(pnt2));
                        _points.Add(xpnt);
                        continue;
                    }

                    // found this point.  Make it
                    xpnt = new XSectPointSurf(Slice, pnt2);

                    _points.Add(xpnt);

                    Slice.fireNotifySlice(new XSectEventNewArgs(Slice.CrossSection, xpnt));
                }
            }

            foreach (XSectPointSurf pnt in oldPnts)
            {
                Slice.fireNotifySlice(new XSectEventRemovedArgs(Slice.CrossSection, pnt));

                pnt.Dispose();
            }

            _pointsUpToDate = true;
        }
    }
}

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;

    using mbCommonObjects;
    using DORRORIA.smartSECTION3D.ZalveRen.Common;

    /// <summary>
    /// This class is an implementation of the IXSectCurve interface.
    /// </summary>
    /// <stereotype>Wrapper</stereotype>
    /// <status>reviewed</status>
    public class XSectCurve : IXSectCurve, IDisposable, IDbgViewable
    {
        private XSectEventHandler _notifyHandlers;
        private XSection _section;
        private mbPolyline _polyline = null;
        private mbSurfaceFeature _surface = null;
        private ArrayList _points = null;

        #region constructors

        /// <summary>
        /// Wraps an existing polyline and builds point wrappers from the points it already holds.
        /// </summary>
        internal XSectCurve(XSection section, mbSurfacePolyline polyline)
        {
            _section = section;
            _polyline = polyline;
            _surface = polyline.getSurfaceFeature();
            _points = new ArrayList();
            this._createPolylinePoints();
        }

        /// <summary>
        /// Builds the polyline from a flat array of x, y, z triples given in user space.
        /// </summary>
        internal XSectCurve(
            XSection      section, 
            mbSurfaceFeature surf,
            double[]      pnts)
        {
            _section = section;
            _polyline = null;
            _surface = surf;
            _points = new ArrayList();
            this.replaceCurve(pnts);
        }

        /// <summary>
        /// Starts with no polyline. One is created on the surface when the first point is added.
        /// </summary>
        internal XSectCurve(
            XSection section, 
            mbSurfaceFeature surf)
        {
            _section = section;
            _polyline = null;
            _surface = surf;
            _points = new ArrayList();
        }

        #endregion

        #region notification

        /// <summary>
        /// Notification event
        /// </summary>
        public event XSectEventHandler Notify
        {
            // The Synchronized attribute locks on this instance, so adding and removing handlers
            // from several threads cannot lose a subscription.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _notifyHandlers += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _notifyHandlers -= value;
            }
        }

        #endregion
        
        #region public properties

        /// <summary>
        /// Handle to the cross-section that contains this curve.
        /// </summary>
        /// <value>An IXSection interface.</value>
        /// <stereotype>property</stereotype>
        public IXSection CrossSection
        {
            get
            {
                return _section;
            }
        }

        /// <summary>
        /// Handle the the surface to which this curve is attached.
        /// </summary>
        /// <value>An mbSurface object.</value>
        /// <stereotype>property</stereotype>
        /// <status>reviewed</status>
        public mbSurfaceFeature Surface
        {
            get
            {
                return _surface;
            }
        }

        /// <summary>
        /// Handle to the mbPolyline object.
        /// </summary>
        /// <value>An mbPolyline object.</value>
        /// <stereotype>property</stereotype>
        public mbPolyline Polyline
        {
            get
            {
                return _polyline;
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Finds the points in this curve.
        /// </summary>
        /// <returns>An array of IXSectPoint objects.</returns>
        /// <stereotype>method</stereotype>
        /// <status>reviewed</status>
        public IXSectPoint[] findPoints()
        {
            IXSectPoint[] pnts = new IXSectPoint[_points.Count];
            _points.CopyTo(pnts);
            return pnts;
        }

        /// <summary>
        /// Finds the coordinates of the points in this curve.
        /// </summary>
        /// <returns>A double array containing the x,y,z coordinates.</returns>
        /// <stereotype>method</stereotype>
        public double[] findCoords()
        {
            // Three doubles are kept per point in x, y, z order. For example, 2 points give a
            // 6-element array.
            double[] pnts = new double[_points.Count * 3];

            for (int i = 0; i < _points.Count; i++)
            {
                double[] coords = (_points[i] as IXSectPoint).getCoords();
                for (int k = 0; k < 3; k++)
                {
                    // The first three values from getCoords are taken as x, y and z.
                    pnts[i * 3 + k] = coords[k];
                }
            }

            return pnts;
        }

        /// <summary>
        /// Adds a new point to this curve.
        /// </summary>
        /// <param name="xCoord">A double x coordinate.</param>
        /// <param name="yCoord">A double y coordinate.</param>
        /// <param name="zCoord">A double z coordinate.</param>
        /// <returns>The new IXSectPoint object that was added to the end of this curve.</returns>
        /// <stereotype>method</stereotype>
        public unsafe IXSectPoint addPoint(
            double xCoord, 
            double yCoord, 
            double zCoord)
        {
            _createPolyline();

            // save-off transform to section space
            double x = xCoord;
            double y = yCoord;
            double z = zCoord;
            // Input coordinates are in user space. They are first mapped back to section space,
            // because the slice lookup below works on section-space x and y. Only then are they
            // converted to model space. Swapping these steps would look the slice up with model
            // coordinates.
            this.CrossSection.TransformEngine.revTransformPoint(ref x, ref y, ref z);

            XSectSlice slice = _findSliceForPnt(x, y);
            
            // save-off the model space coordinates in the base model point
            this.CrossSection.Project.getCoordSystem().toModelSpace3(&x, &y, &z);

            // Only x and y are snapped onto the slice plane, and z is kept. The final flag is
            // passed as true here and in every other call in this class. A point outside every
            // slice is kept where it is.
            if (slice != null)
            {
                slice.projectPntToSlice(ref x, ref y, true);
            }
            int k = _polyline.insertBasePoint(x, y, z);
            XSectPointPolyline base_pnt = new XSectPointPolyline(this, k, slice);
            _points.Add(base_pnt);
            
            if (this._notifyHandlers != null)
            {
                // A new point raises two events, first its creation and then its addition to this
                // curve. Points added from existing surface or well points raise only the second.
                _notifyHandlers(this, new XSectEventNewArgs(this.CrossSection, base_pnt));
                _notifyHandlers(this, new XSectEventCrvAddPntArgs(this.CrossSection, this, base_pnt));
            }

            return base_pnt;
        }

        /// <summary>
        /// Adds an existing surface point to this curve.
        /// </summary>
        /// <param name="point">The existing IXSectPointSurf to add.</param>
        /// <returns>The point that was added to the end of this curve.</returns>
        /// <stereotype>method</stereotype>
        public IXSectPoint addPoint(
            IXSectPointSurf point)
        {
            return _addPoint(point, point.ModelPoint);
        }

        /// <summary>
        /// Adds an existing wellpoint to this curve.
        /// </summary>
        /// <param name="point">The existing IXSectPointWelltop to add.</param>
        /// <returns>The point that was added to the end of this curve.</returns>
        /// <stereotype>method</stereotype>
        public IXSectPoint addPoint(
            IXSectPointWelltop point)
        {
            return _addPoint(point, point.ModelPoint);
        }

        /// <summary>
        /// Removes a point from this curve.
        /// </summary>
        /// <param name="point">The IXSectPoint to remove.</param>
        /// <returns>The point that was removed from this curve.</returns>
        /// <stereotype>method</stereotype>
        public IXSectPoint removePoint(
            IXSectPoint point)
        {
            // Without a polyline the curve has no points, so nothing is removed and the argument
            // is returned unchanged.
            if (_polyline != null)
            {
                mbPoint mdlPnt = _findModelPoint(point);
                if (mdlPnt != null)
                {
                    _polyline.removeBasePoint(mdlPnt);
                }
                _points.Remove(point);
                point.Notify -= new XSectEventHandler(point_Notify);
                // Only polyline-owned points are deleted from the model. Surface and well-top
                // points belong to other features and survive being removed from this curve.
                if (point is IXSectPointPolyline)
                {
                    (point as IXSectPointPolyline).deleteFromModel();
                }
                if (this._notifyHandlers != null)
                {
                    _notifyHandlers(this, new XSectEventCrvRmvPntArgs(this.CrossSection, this, point));
                }
            }
            return point;
        }

        /// <summary>
        /// Inserts an existing surface point after a given point on this curve.
        /// </summary>
        /// <param name="newPoint">The point to insert.</param>
        /// <param name="afterPnt">The point to insert after.</param>
        /// <returns>The point that was inserted.</returns>
        /// <stereotype>method</stereotype>
        public IXSectPoint insertPoint(
            IXSectPointSurf newPoint, 
            IXSectPoint afterPnt)
        {
            return this._insertPoint(newPoint, newPoint.ModelPoint, afterPnt);
        }

        /// <summary>
        /// Inserts an existing wellpoint after a given point on this curve.
        /// </summary>
        /// <param name="newPoint">The point to insert.</param>
        /// <param name="afterPnt">The point to insert after.</param>
        /// <returns>The point that was inserted.</returns>
        /// <stereotype>method</stereotype>
        public IXSectPoint insertPoint(
            IXSectPointWelltop newPoint,
            IXSectPoint afterPnt)
        {
            return this._insertPoint(newPoint, newPoint.ModelPoint, afterPnt);
        }

        /// <summary>
        /// Inserts a point into this curve after a given point.
        /// </summary>
        /// <param name="xCoord">An x coordinate.</param>
        /// <param name="yCoord">A y coordinate.</param>
        /// <param name="zCoord">A z coordinate.</param>
        /// <param name="afterPnt">The point to insert after.</param>
        /// <returns>The point that was inserted.</returns>
        /// <stereotype>method</stereotype>
        public unsafe IXSectPoint insertPoint(
            double xCoord, 
            double yCoord, 
            double zCoord, 
            IXSectPoint afterPnt)
        {
            _createPolyline();

            IXSectPoint retval = null;

            int i = 0;
            // The scan stops at afterPnt. If afterPnt is absent or null, i ends equal to Count and
            // the point is appended instead.
            for (; i < _points.Count; i++)
            {
                if (_points[i] == afterPnt)
                {
                    break;
                }
            }
            if (i < _points.Count)
            {
                // save-off transform to section space
                double x = xCoord;
                double y = yCoord;
                double z = zCoord;
                this.CrossSection.TransformEngine.revTransformPoint(ref x, ref y, ref z);

                XSectSlice slice = _findSliceForPnt(x, y);

                // save-off the model space coordinates in the base model point
                this.CrossSection.Project.getCoordSystem().toModelSpace3(&x, &y, &z);

                if (slice != null)
                {
                    slice.projectPntToSlice(ref x, ref y, true);
                }
                int k = -1;
                mbPoint mbPnt = _findModelPoint(afterPnt);
                if (mbPnt != null)
                {
                    // The new model point goes right after afterPnt's index in the point set. When
                    // afterPnt has no model point, k stays -1 and that value is passed to
                    // insertBasePoint unchanged.
                    k = mbPnt.getPointSetIdx() + 1;
                }
                int polyPntIdx = _polyline.insertBasePoint(x, y, z, k);
                IXSectPointPolyline newPnt = new XSectPointPolyline(this, polyPntIdx, slice);
                _points.Insert(i + 1, newPnt);

                if (this._notifyHandlers != null)
                {
                    _notifyHandlers(this, new XSectEventNewArgs(this.CrossSection, newPnt));
                    _notifyHandlers(this, new XSectEventCrvAddPntArgs(this.CrossSection, this, newPnt));
                }
                retval = newPnt;
            }
            else
            {
                retval = addPoint(xCoord, yCoord, zCoord);
            }

            return retval;
        }

        // INTERNAL
        internal void notifyPointDeleted(IXSectPoint point)
        {
            // This only updates the list and tells listeners. The point itself has already been
            // deleted elsewhere.
            _points.Remove(point);
            if (this._notifyHandlers != null)
            {
                _notifyHandlers(this, new XSectEventCrvRmvPntArgs(this.CrossSection, this, point));
            }
        }

        /// <summary>
        /// Replaces this curve with another one.
        /// </summary>
        /// <param name="points">A double array of x,y,z coordinates.</param>
        /// <stereotype>method</stereotype>
        public unsafe void replaceCurve(double[] points)
        {
            _createPolyline();

            mbDoubleVector pnts = new mbDoubleVector(points);
            // The input is a flat array of x, y, z triples, read three values at a time.
            for (int i = 0; i < pnts.Count; i+=3)
            {
                double x = pnts[i];
                double y = pnts[i+1];
                double z = pnts[i+2];

                this.CrossSection.TransformEngine.revTransformPoint(ref x, ref y, ref z);
                XSectSlice slice = _findSliceForPnt(x, y);
                
                // save-off the model space coordinates in the base model point
                this.CrossSection.Project.getCoordSystem().toModelSpace3(&x, &y, &z);

                if (slice != null)
                {
                    slice.projectPntToSlice(ref x, ref y, true);
                }

                pnts[i] = x;
                pnts[i+1] = y;
                pnts[i+2] = z;
            }

            // The old wrappers are released before the polyline coordinates are replaced. This way
            // listeners get a removal event for every old point, and polyline-owned points are
            // disposed. The list is then rebuilt from the new coordinates.
            _releasePolylinePoints();
            Polyline.setCoords(pnts);
            _createPolylinePoints();
        }

        /// <summary>
        /// Disposes of all resources associated with this object and notifies 
        /// all event listeners.
        /// </summary>
        /// <stereotype>method</stereotype>
        public void Dispose()
        {
            // Listeners are told before the section reference is cleared, so CrossSection is still
            // valid in their handlers.
            if (this._notifyHandlers != null)
            {
                _notifyHandlers(this, new XSectEventRemovedArgs(this.CrossSection, this));
            }
            _releasePolylinePoints();
            this._section = null;
            this._polyline = null;
            // The point wrappers were already released above. This Clear only leaves the list
            // empty.
            this._points.Clear();
        }

        /// <summary>
        /// Draws this object in an mbViewer.
        /// </summary>
        /// <param name="viewer">The mbViewer object.</param>
        /// <returns>An array of int ids of objects drawn in the viewer.</returns>
        /// <stereotype>method</stereotype>
        public int[] draw(
            mbViewer viewer)
        {
            if (viewer != null)
            {
                mbDoubleVector coords = new mbDoubleVector(this.findCoords());
                if (coords.Count != 0)
                {
                    // Each coordinate triple is converted before it is handed to the viewer.
                    this.CrossSection.Project.getCoordSystem().toModelSpace(coords, 3);

                    viewer.setColor(0.0, 0.0, 1.0);
                    mbIntVector vertices = new mbIntVector();
                    // The vertex list holds only the index of the last point. For example, 4
                    // points give 12 doubles, so the index is 12 / 3 - 1 = 3.
                    vertices.Add(coords.Count / 3 - 1);
                    int v1 = viewer.drawPntsAndEnds(coords, vertices);

                    int v2 = viewer.drawPointSet(coords);
                    // The result is either both viewer ids or none. If only one draw succeeded,
                    // that object is removed again and an empty array is returned.
                    if (v2 != -1 && v1 != -1)
                    {
                        int[] retval = new int[2];
                        retval[0] = v1;
                        retval[1] = v2;
                        return retval;
                    }
                    else if (v2 == -1 && v1 != -1)
                    {
                        viewer.removeObject(v1);
                    }
                    else if (v2 != -1 && v1 == -1)
                    {
                        viewer.removeObject(v2);
                    }                    
                }
            }
            return new int[0];
        }

        #endregion

        #region private methods and IXSectItemEvent handlers

        /// <summary>
        /// Creates the polyline lazily, and only once.
        /// </summary>
        private void _createPolyline()
        {
            if (_polyline == null)
            {
                _polyline = Surface.newMbSurfacePolyline();
            }
        }

        private unsafe void _createPolylinePoints()
        {
            if (_polyline != null)
            {
                ArrayList mdlPnts = new ArrayList();
                _polyline.findPoints(mdlPnts);

                IXSectPointWelltop[] wellPnts = null;
                IXSectPointSurf[] surfPnts = null;
                foreach (mbPoint mdlPnt in mdlPnts)
                {
                    mbPointIdent ident = mdlPnt.getIdent();
                    // A null ident means the point belongs to no feature, so it is a free point of
                    // this polyline. Its stored coordinates are converted to user space for the
                    // slice lookup.
                    if (ident.isNull())
                    {
                        // doesn't belong to a feature, so must be a point polyline
                        double x = 0.0, y = 0.0, z = 0.0;
                        mdlPnt.findCoords(&x, &y, &z);
                        this.CrossSection.Project.getCoordSystem().toUserSpace2(&x, &y);

                        XSectSlice slice = _findSliceForPnt(x, y);

                        XSectPointPolyline pntPolyline = new XSectPointPolyline(this, mdlPnt, slice);
                        _points.Add(pntPolyline);
                        if (this._notifyHandlers != null)
                        {
                            _notifyHandlers(this, new XSectEventNewArgs(this.CrossSection, pntPolyline));
                            _notifyHandlers(this, new XSectEventCrvAddPntArgs(this.CrossSection, this, pntPolyline));
                        }
                    }
                    else
                    {
                        ArrayList features = new ArrayList();
                        ident.findPntsInIdent(features);
                        foreach(mbPoint feature in features)
                        {
                            mbPointSet ptSet = feature.getPointSet();
                            if (ptSet.getPointSetType() == mbPointSetEnum.mbPointSetSingle)
                            {
                                mbSinglePoint sp = new mbSinglePoint(ptSet);
                                if (sp.getSinglePointType() == mbSinglePointEnum.mbSinglePointSurface)
                                {
                                    // Surface and well points are fetched at most once per
                                    // rebuild, and only when needed. A feature point with no
                                    // matching wrapper is skipped and does not appear in _points.
                                    if (surfPnts == null)
                                    {
                                        surfPnts = this.CrossSection.findSurfacePoints(Surface);
                                    }
                                    if (surfPnts != null)
                                    {
                                        foreach (IXSectPointSurf pnt in surfPnts)
                                        {
                                            if (feature == pnt.ModelPoint)
                                            {
                                                this._points.Add(pnt);
                                                // Subscribing lets removals or edits of this shared
                                                // point reach this curve through point_Notify.
                                                pnt.Notify += new XSectEventHandler(point_Notify);
                                                break;
                                            }
                                        }
                                    }
                                }
                                else if (sp.getSinglePointType() == mbSinglePointEnum.mbSinglePointWelltop)
                                {
                                    if (wellPnts == null)
                                    {
                                        wellPnts = this.CrossSection.findWellPoints();
                                    }
                                    if (wellPnts != null)
                                    {
                                        foreach (IXSectPointWelltop pnt in wellPnts)
                                        {
                                            if (feature == pnt.ModelPoint)
                                            {
                                                this._points.Add(pnt);
                                                pnt.Notify += new XSectEventHandler(point_Notify);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void _releasePolylinePoints()
        {
            // The list is copied and cleared before any event fires, so handlers already see the
            // curve without these points. Handlers that change _points also cannot disturb this
            // loop.
            IXSectPoint[] points = new IXSectPoint[_points.Count];
            _points.CopyTo(points);
            _points.Clear();
            foreach (IXSectPoint point in points)
            {
                point.Notify -= new XSectEventHandler(point_Notify);
                if (this._notifyHandlers != null)
                {
                    _notifyHandlers(this, new XSectEventCrvRmvPntArgs(this.CrossSection, this, point));
                }
                // Only points owned by this curve's polyline are disposed. Surface and well points
                // are shared and stay alive, and this curve stops listening to them.
                if (point is IXSectPointPolyline)
                {
                    ((IDisposable)point).Dispose();
                }
            }
        }

        /// <summary>
        /// The model point is appended to the polyline, and the existing wrapper is shared rather
        /// than copied.
        /// </summary>
        private IXSectPoint _addPoint(
            IXSectPoint point, 
            mbPoint     modelPoint)
        {
            _createPolyline();
            _polyline.insertBasePoint(modelPoint);
            _points.Add(point);
            point.Notify += new XSectEventHandler(point_Notify);

            if (this._notifyHandlers != null)
            {
                _notifyHandlers(this, new XSectEventCrvAddPntArgs(this.CrossSection, this, point));
            }

            return point; 
        }

        private IXSectPoint _insertPoint(
            IXSectPoint newPoint,
            mbPoint     newModelPoint,
            IXSectPoint afterPnt)
        {
            _createPolyline();

            IXSectPoint retval = null;

            int i = 0;
            for (; i < _points.Count; i++)
            {
                if (_points[i] == afterPnt)
                {
                    break;
                }
            }
            if (i < _points.Count)
            {
                // The position in the curve list is also used as the polyline index. This relies
                // on _points and the polyline's base points being in the same order.
                _polyline.insertBasePoint(newModelPoint, i + 1);
                _points.Insert(i + 1, newPoint);
                newPoint.Notify += new XSectEventHandler(point_Notify);

                if (this._notifyHandlers != null)
                {
                    _notifyHandlers(this, new XSectEventCrvAddPntArgs(this.CrossSection, this, newPoint));
                }
                retval = newPoint;
            }
            else
            {
                retval = _addPoint(newPoint, newModelPoint);
            }
            return retval;
        }

        private mbPoint _findModelPoint(IXSectPoint point)
        {
            mbPoint retVal = null;

            if (point is IXSectPointSurf)
            {
                retVal = (point as IXSectPointSurf).ModelPoint;
            }
            else if (point is IXSectPointWelltop)
            {
                retVal = (point as IXSectPointWelltop).ModelPoint;
            }
            else if (point is IXSectPointPolyline)
            {
                retVal = (point as IXSectPointPolyline).ModelPoint;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the first slice that contains the point, or null when the section reports none.
        /// Callers then leave the point unprojected.
        /// </summary>
        private XSectSlice _findSliceForPnt(double xCoord, double yCoord)
        {
            XSectSlice slice = null;
            IXSectSlice[] slices = this.CrossSection.findSlicesForPoint(xCoord, yCoord);
            if (slices != null && slices.Length >= 1)
            {
                slice = slices[0] as XSectSlice;
            }
            return slice;
        }

        private void point_Notify(object source, XSectEventArgs args)
        {
            // Events from points that are no longer in this curve are ignored.
            if (_points.Contains(args.Target))
            {
                bool changedPoints = false;
                
                // Only removal and change events lead to a curve-changed event. Other event types
                // are dropped.
                if (args is XSectEventRemovedArgs)
                {
                    _points.Remove(args.Target);
                    (args.Target as IXSectPoint).Notify -= new XSectEventHandler(point_Notify);
                    changedPoints = true;
                }
                else if (args is XSectEventChangedArgs)
                {
                    changedPoints = true;
                }

                if (this._notifyHandlers != null)
                {
                    if (changedPoints)
                    {
                        _notifyHandlers(this, new XSectEventChangedArgs(this.CrossSection, this));
                    }
                }
            }
        }

        internal bool notifyCommandDone()
        {
            bool retVal = false;
            foreach (IXSectPoint point in this._points)
            {
                if (point is XSectPointPolyline)
                {
                    // The |= operator calls every polyline point and returns true if any of them
                    // reported a change.
                    retVal |= (point as XSectPointPolyline).notifyCommandDone();
                }
            }
            return retVal;
        }

        #endregion
    }
}

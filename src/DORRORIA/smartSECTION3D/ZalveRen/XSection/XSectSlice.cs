/*
 * Models one straight segment of a cross-section between two definition objects, and keeps
 * everything derived for it from the section's geometry model: upper and lower trim curves, one
 * intersection curve per surface, intersection points, patches, surface points, unattached well
 * tops, well and fault-cone curves, annotations and projected points. Derived data is rebuilt
 * lazily: query methods call _updateModel, which does work only while _upToDate is false, and
 * handleSurfaceChange clears that flag again. Each rebuild reconciles the old objects with the
 * model's new output, keeping the ones that still match and disposing the rest, and reports every
 * addition or removal through the Notify event. Transform notifications are passed to all owned
 * objects in a begin, changed, complete sequence. Dispose tears all of it down and detaches the
 * slice from its section.
 */
using System;
using System.Collections;
using mbCommonObjects;
using gsSS3DUtils;
using DORRORIA.smartSECTION3D.ZalveRen.Common;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    /// <summary>
    /// The slice owns the objects in its lists and disposes them itself; other classes report
    /// removals back through the handle and notify methods near the end of the class.
    /// </summary>
    public class XSectSlice : IXSectSlice, IDisposable, IDbgViewable
	{
        #region Member data
        /// <summary>
        /// Holds at most one XSectSliceSurfCurve per surface as long as curves are added only after
        /// _findSliceCurve finds none, which is how _updateInscnCrvs adds them; lookups return the
        /// first match.
        /// </summary>
        private ArrayList _surfIntCrvs = new ArrayList();
        /// <summary>
        /// Intersection points from the model's last update; _updateInscnPnts reuses matching
        /// entries across updates so that outside references to them stay valid.
        /// </summary>
        private ArrayList _surfIntPnts = new ArrayList();
        /// <summary>
        /// Soft points added through addWellHangPoint; the list is emptied at the start of every
        /// transform by notifyTransformBegin.
        /// </summary>
        private ArrayList _surfHangPoints = new ArrayList();
        /// <summary>
        /// One SurfPoints entry per surface in the model, kept in step by _updateSurfacePoints;
        /// each entry owns the user surface points that lie on this slice.
        /// </summary>
        private ArrayList _surfPnts = new ArrayList();
        /// <summary>
        /// Well tops for surfaces that have no trimmed intersection inside this slice's u range;
        /// cleared and refilled on every _updateInscnCrvs call.
        /// </summary>
        private ArrayList _unattachedTops = new ArrayList();
        /// <summary>
        /// Disposed and rebuilt from scratch on every model update, so patch objects do not survive
        /// a rebuild.
        /// </summary>
        private ArrayList _patches = new ArrayList();
        private ArrayList _wellCurves = new ArrayList();
        /// <summary>
        /// Fault-cone curves take themselves out of this list through notifyFaultConeCurveRemoved
        /// when they are disposed.
        /// </summary>
        private ArrayList _faultConeCurves = new ArrayList();
        /// <summary>
        /// Slice-level wrappers of section annotations whose base point lies on the slice; removed
        /// through notifyAnnotationRemoved.
        /// </summary>
        private ArrayList _annotations = new ArrayList();
        /// <summary>
        /// Kept without duplicates by handleAddProjectedPoint; findProjectedPoints filters it
        /// through the model before returning anything.
        /// </summary>
        private ArrayList _projectedPoints = new ArrayList();

        /// <summary>
        /// Backing delegate for Notify; it is null while nobody subscribes, which is why every
        /// raise in this class checks it first.
        /// </summary>
        private XSectEventHandler _notifyHandler;

        private XSection _section;
        private int _sliceIdx;
        /// <summary>
        /// Slice ends in user space, as passed to the constructor; they are nulled by Dispose.
        /// </summary>
        private double[] _beginPnt;
        private double[] _endPnt;
        /// <summary>
        /// The same ends converted to model space; every on-slice test, projection and distance
        /// check runs on these.
        /// </summary>
        private double[] _beginPntMS;
        private double[] _endPntMS;
        /// <summary>
        /// Set once in the constructor and never cleared; a null slice skips every model update.
        /// </summary>
        private bool _isNull;
        /// <summary>
        /// False after construction and after handleSurfaceChange; _updateModel sets it true before
        /// rebuilding the derived objects.
        /// </summary>
        private bool _upToDate;
        private IXSectDefObj _defObj1;
        private IXSectDefObj _defObj2;
        /// <summary>
        /// Each trim curve is replaced on every update and is null when the model returns no curve
        /// for this slice's range.
        /// </summary>
        private XSectSliceTrimCurve _upperTrimCrv;
        private XSectSliceTrimCurve _lowerTrimCrv;
        /// <summary>
        /// Wall-clock time summed over the _updateModel calls that did work; clearTimers resets it.
        /// </summary>
        private TimeSpan _updateTime;

        /// <summary>
        /// Shared by all slices, so ids increase from 0 in construction order over the whole
        /// process.
        /// </summary>
        private static int _count = 0;
        private int _id;
        #endregion
        #region Constructors / Destructor

        /// <summary>
        /// Copies the ends, converts them to model space, marks the slice null when they coincide,
        /// creates well curves for wellbore ends and attaches the section annotations that lie on
        /// the slice. Only the first two entries of beginPnt and endPnt are read.
        /// </summary>
        internal unsafe XSectSlice(XSection section, double[] beginPnt, double[] endPnt, IXSectDefObj obj1, IXSectDefObj obj2)
		{
            _id = _count++;

            _section = section;
            // Fresh arrays are used so later changes to the caller's arrays do not move the slice.
            _beginPnt = new double[]{ beginPnt[0], beginPnt[1] };
            _endPnt = new double[] { endPnt[0], endPnt[1] };
            // toModelSpace2 works through pointers, so each end is copied into locals, converted
            // in place and then stored.
            double pntX = beginPnt[0];
            double pntY = beginPnt[1];
            section.Project.getCoordSystem().toModelSpace2(&pntX, &pntY);
            _beginPntMS = new double[] {pntX, pntY};
            pntX = endPnt[0];
            pntY = endPnt[1];
            section.Project.getCoordSystem().toModelSpace2(&pntX, &pntY);
            _endPntMS = new double[] { pntX, pntY };

            // The value is a squared length, so the 1e-6 threshold marks ends closer than 0.001
            // model units; ends (0,0) and (0.0005,0) give 2.5e-7 and make the slice null.
            double len = mbMathUtils.segLengthSq(2, _beginPntMS, _endPntMS);
            if (len < 1e-6)
            {
                _isNull = true;
            }

            _upToDate = false;
            _defObj1 = obj1;
            _defObj2 = obj2;

            // Each end that is a wellbore gets its own well curve, so a slice between two wells
            // starts with two entries in _wellCurves.
            XSectDefObjWellbore defObjWell = obj1 as XSectDefObjWellbore;
            if (defObjWell != null)
            {
                XSectSliceWellCurve sliceCrv = new XSectSliceWellCurve(this, defObjWell);
                _wellCurves.Add(sliceCrv);
                if (_notifyHandler != null)
                {
                    _notifyHandler(this, new XSectEventNewArgs(this.CrossSection, sliceCrv));
                }
            }
            defObjWell = obj2 as XSectDefObjWellbore;
            if (defObjWell != null)
            {
                XSectSliceWellCurve sliceCrv = new XSectSliceWellCurve(this, defObjWell);
                _wellCurves.Add(sliceCrv);
                if (_notifyHandler != null)
                {
                    _notifyHandler(this, new XSectEventNewArgs(this.CrossSection, sliceCrv));
                }
            }

            // Must come last: isMSPntOnSlice needs the model-space ends, and ToleranceMeters reads
            // both definition objects.
            _findAnnotationsForSlice();
        }
        #endregion

        #region Events
        /// <summary>
        /// The Synchronized attribute makes add and remove lock the instance, so subscriptions from
        /// several threads do not overwrite each other.
        /// </summary>
        public event XSectEventHandler Notify
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _notifyHandler += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _notifyHandler -= value; }
        }
        #endregion
        #region IXSectSlice Members

        // Intended for internal use rather than public use - up to the modeller to get this right.
        internal void setSliceIdx(int idx)
        {
            // The index selects this slice's u-parameter range in the model through
            // getSlicesUParamRng. Setting it does not clear _upToDate, so results already cached
            // by _updateModel stay as computed until something else resets that flag.
            _sliceIdx = idx;
        }

        public int getSliceIdx()
        {
            return _sliceIdx;
        }

        /// <summary>
        /// Returns only the non-null definition objects, begin before end, so the array has zero,
        /// one or two entries.
        /// </summary>
        public IXSectDefObj[] findDefObjects()
        {
            if (_defObj1 != null && _defObj2 != null)
            {
                return new IXSectDefObj[] { _defObj1, _defObj2 };
            }
            else if (_defObj1 != null)
            {
                return new IXSectDefObj[] { _defObj1 };
            }
            else if (_defObj2 != null)
            {
                return new IXSectDefObj[] { _defObj2 };
            }
            else
            {
                return new IXSectDefObj[] { };
            }
        }

        public IXSectDefObj getBeginDefObject()
        {
            return _defObj1;
        }

        public IXSectDefObj getEndDefObject()
        {
            return _defObj2;
        }

        public double[] findStartPoint()
        {
            // Returns a copy so callers cannot move the slice end; the result is null after
            // Dispose has cleared _beginPnt.
            double[] pnt = null;
            if (_beginPnt != null)
            {
                pnt = new double[]{_beginPnt[0], _beginPnt[1]};
            }
            return pnt;
        }

        public double[] findEndPoint()
        {
            double[] pnt = null;
            if (_endPnt != null)
            {
                pnt = new double[] { _endPnt[0], _endPnt[1] };
            }
            return pnt;
        }

        public IXSectSliceTrimCurve getUpperTrimCurve()
        {
            // Runs the lazy update first; the result is null when the model returned no upper trim
            // curve for this slice's range.
            _updateModel();
            return _upperTrimCrv;
        }

        public IXSectSliceTrimCurve getLowerTrimCurve()
        {
            // Same as the upper curve: update first, and null when the model has no lower trim
            // curve here.
            _updateModel();
            return _lowerTrimCrv;
        }
        #endregion
        #region IXSectObject Members

        public int Id
        {
            get
            {
                return _id;
            }
        }

        #endregion

        #region IXSectSlice Members

        public bool IsUpToDate
        {
            get { return _upToDate; }
        }

        public bool IsNull
        {
            get 
            {
                return _isNull;
            }
        }

        public double ToleranceMeters
        {
            // Takes the larger tolerance of the wellbore ends and falls back to 0.1 when neither
            // end is a wellbore or both tolerances are zero. With end tolerances 0.5 and 2.0 the
            // result is 2.0; with no wellbore ends it is 0.1. The value is used in every on-slice
            // test through isMSPntOnSlice.
            get { 
                double tolerance = 0;
                if (_defObj1 != null && _defObj1 is XSectDefObjWellbore)
                {
                    tolerance = (_defObj1 as XSectDefObjWellbore).ToleranceMeters;
                }
                if (_defObj2 != null && _defObj2 is XSectDefObjWellbore && (_defObj2 as XSectDefObjWellbore).ToleranceMeters > tolerance)
                {
                    tolerance = (_defObj2 as XSectDefObjWellbore).ToleranceMeters;
                }
                if (tolerance == 0)
                {
                    tolerance = .1;
                }
                return tolerance;
            }
        }

        public IXSection CrossSection
        {
            get { return _section; }
        }

        /// <summary>
        /// Internal twin of CrossSection that returns the concrete XSection, so callers avoid a
        /// cast.
        /// </summary>
        internal XSection getCrossSection()
        {
            return _section;
        }

        public TimeSpan UpdateTime
        {
            // Sum of time spent in _updateModel calls that actually rebuilt; calls that returned
            // early add nothing.
            get
            {
                return _updateTime;
            }
        }

        public void clearTimers()
        {
            _updateTime = new TimeSpan(0);
        }
        #endregion
        #region XSectSlice public methods

        public IXSectSliceSurfCurve findIntersectionCrv(mbSurfaceFeature surf)
        {
            // Brings the curves up to date, then scans for the first curve whose surface is the
            // same reference; returns null when the surface has none on this slice.
            _updateModel();
            IXSectSliceSurfCurve result = null;
            for (int idx = 0; idx < _surfIntCrvs.Count && result == null; idx++)
            {
                IXSectSliceSurfCurve curve = _surfIntCrvs[idx] as XSectSliceSurfCurve;
                if (curve.Surface == surf)
                {
                    result = curve;
                }
            }
            return result;
        }

        public IXSectSliceSurfCurve[] findIntersectionCrvs()
        {
            _updateModel();
            // Returns a snapshot array, so later updates that add or remove curves do not change
            // it.
            IXSectSliceSurfCurve[] result = new IXSectSliceSurfCurve[_surfIntCrvs.Count];
            _surfIntCrvs.CopyTo(result);
            return result;
        }

        public IXSectPointInt[] findIntersectionPoints()
        {
            _updateModel();
            IXSectPointInt[] result = new IXSectPointInt[_surfIntPnts.Count];
            _surfIntPnts.CopyTo(result);
            return result;
        }

        public IXSectPointSurf[] findSurfacePoints()
        {
            // Syncs the SurfPoints entries with the model's surfaces but does not run
            // _updateModel, then joins the points of every surface into one array.
            _updateSurfacePoints(_section.getModel());
            ArrayList findPts = new ArrayList();
            foreach (SurfPoints surfPnts in this._surfPnts)
            {
                findPts.AddRange(surfPnts.Points);
            }
            IXSectPointSurf[] result = new IXSectPointSurf[findPts.Count];
            findPts.CopyTo(result);
            return result;
        }

        public IXSectPointSurf[] findSurfacePoints(mbSurfaceFeature surf)
        {
            // Returns an empty array when the surface has no SurfPoints entry, which happens when
            // it is not among the model's surfaces.
            _updateSurfacePoints(_section.getModel());
            ArrayList findPts = null;
            foreach (SurfPoints surfPnts in this._surfPnts)
            {
                if (surfPnts.Surface == surf)
                {
                    findPts = surfPnts.Points;
                    break;
                }
            }
            if (findPts == null)
            {
                return new IXSectPointSurf[0];
            }
            IXSectPointSurf[] result = new IXSectPointSurf[findPts.Count];
            findPts.CopyTo(result);
            return result;
        }

        public IXSectPoint getLastPointForSurf(mbSurfaceFeature surf, ref IXSectPoint nextPnt)
        {
            // Prefers the last point of the surface's intersection curve; nextPnt is filled only
            // on that path and stays null on the fallback.
            nextPnt = null;
            IXSectPoint result = null;
            XSectSliceSurfCurve curve = findIntersectionCrv(surf) as XSectSliceSurfCurve;
            if (curve != null) 
            {
                result = curve.getLastPoint(ref nextPnt);
            }
            
            // this section is here just to attempt to determine a point beyond
            // which new points should not be added.  The concept is that if there is
            // an unattached welltop point that is at a surface that belongs to a layer
            // which has no intersection with the surface, then we still want to allow
            // the user to add surface points after the last point attached to the intersection
            // curve.  But if we are beyond the unattached welltop point, we should not
            // allow the user to add new surface points.
            if (result == null)
            {
                // Starting at -1 lets the first top always win, since squared distances are never
                // negative; the loop then keeps the top farthest from the begin point.
                double maxDist = -1;
                IXSectPointWelltop[] unattachedTops = this.findUnattachedWellPoints(surf);
                foreach (IXSectPointWelltop pnt in unattachedTops)
                {
                    XSectPointWelltop top = (XSectPointWelltop)pnt;
                    // Squared distances order points the same way as real distances, so the square
                    // root is skipped.
                    double dist = mbMathUtils.segLengthSq(2, top.getBaseCoordsMS(), _beginPntMS);
                    if (dist > maxDist)
                    {
                        maxDist = dist;
                        result = top;
                    }
                }
            }
            
            return result;
        }

        public IXSectPoint getFirstPointForSurf(mbSurfaceFeature surf, ref IXSectPoint nextPnt)
        {
            // Mirror of getLastPointForSurf: the curve's first point, otherwise the unattached top
            // nearest the begin point.
            nextPnt = null;
            IXSectPoint result = null;
            XSectSliceSurfCurve curve = findIntersectionCrv(surf) as XSectSliceSurfCurve;
            if (curve != null)
            {
                result = curve.getFirstPoint(ref nextPnt);
            }

            // this section is here just to attempt to determine a point beyond
            // which new points should not be added.  The concept is that if there is
            // an unattached welltop point that is at a surface that belongs to a layer
            // which has no intersection with the surface, then we still want to allow
            // the user to add surface points after the last point attached to the intersection
            // curve.  But if we are beyond the unattached welltop point, we should not
            // allow the user to add new surface points.
            if (result == null)
            {
                // 1e38 acts as a larger-than-any-distance start value, so the first top found
                // always replaces it; with tops at squared distances 9 and 4 the one at 4 is
                // returned.
                double minDist = 1e38;
                IXSectPointWelltop[] unattachedTops = this.findUnattachedWellPoints(surf);
                foreach (IXSectPointWelltop pnt in unattachedTops)
                {
                    XSectPointWelltop top = (XSectPointWelltop)pnt;
                    double dist = mbMathUtils.segLengthSq(2, top.getBaseCoordsMS(), _beginPntMS);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        result = top;
                    }
                }
            }

            return result;
        }

        public IXSectPointSurf createSurfacePoint(mbSurfaceFeature surf, double xCoord, double yCoord, double zCoord)
        {
            // The point is stored only when the surface already has a SurfPoints entry; otherwise
            // it is created but not kept, while the new-object event is still raised.
            IXSectPointSurf newPnt = new XSectPointSurf(this, surf, xCoord, yCoord, zCoord);
            foreach (SurfPoints surfPnts in this._surfPnts)
            {
                if (surfPnts.Surface == surf)
                {
                    surfPnts.Points.Add(newPnt);
                    break;
                }
            }

            if (_notifyHandler != null)
            {
                _notifyHandler(this, new XSectEventNewArgs(this.CrossSection, newPnt));
            }
            return newPnt;
        }

        public void findPointsForSurface(mbSurfaceFeature surface, ArrayList pnts)
        {
            // Gathers candidate points for one surface and appends those the model accepts to
            // pnts, which is not cleared, so _updateInscnCrvs can seed it first. Candidates are
            // active well tops and restored tops of the end wells that lie on the slice, this
            // slice's own surface points, and section curve points on the slice.
            ArrayList includedPnts = new ArrayList();
            ArrayList wells = new ArrayList();
            // A wellbore end and a well-point end both contribute their well; ends that are
            // neither add nothing.
            if (_defObj1 is XSectDefObjWellbore)
            {
                wells.Add((_defObj1 as XSectDefObjWellbore).Well);
            }
            else if (_defObj1 is XSectDefObjWellPoint)
            {
                wells.Add((_defObj1 as XSectDefObjWellPoint).Well);
            }
            if (_defObj2 is XSectDefObjWellbore)
            {
                wells.Add((_defObj2 as XSectDefObjWellbore).Well);
            }
            else if (_defObj2 is XSectDefObjWellPoint)
            {
                wells.Add((_defObj2 as XSectDefObjWellPoint).Well);
            }

            foreach (mbWell well in wells)
            {
                IXSectPointWelltop[] wellPnts = CrossSection.findWellPoints(surface, well);
                foreach (IXSectPointWelltop pnt in wellPnts)
                {
                    XSectPointWelltop wellPnt = (XSectPointWelltop)pnt;
                    if (wellPnt.WellTop.isActive() && this.isMSPntOnSlice(wellPnt.getBaseCoordsMS()))
                    {
                        includedPnts.Add(wellPnt);
                    }
                }
                // Restored tops only need to lie on the slice; unlike well tops they are not
                // checked for being active.
                IXSectPointRestoredTop[] restoredPnts = CrossSection.findRestoredTops(surface, well, true);
                foreach (IXSectPointRestoredTop pnty in restoredPnts)
                {
                    XSectPointRestoredTop restPnt = (XSectPointRestoredTop)pnty;
                    if (this.isMSPntOnSlice(restPnt.getBaseCoordsMS()))
                    {
                        includedPnts.Add(restPnt);
                    }
                }
            }

            foreach (SurfPoints info in _surfPnts)
            {
                if (info.Surface == surface)
                {
                    includedPnts.AddRange(info.Points);
                    break;
                }
            }

            IXSectCurve[] curves = this.CrossSection.findSurfaceCurves(surface);
            if (curves != null)
            {
                foreach (IXSectCurve crv in curves)
                {
                    IXSectPoint[] curvePnts = crv.findPoints();
                    foreach (IXSectPoint pnt in curvePnts)
                    {
                        if (pnt.pntIsOnSlice(this))
                        {
                            includedPnts.Add(pnt);
                        }
                    }
                }
            }

            // With no candidates the model is not queried and pnts is left as it came.
            if (includedPnts.Count == 0)
            {
                return;
            }
            // Packs three model-space values per candidate, so candidate i starts at index 3*i; 2
            // candidates need 6 doubles.
            double[] coords = new double[includedPnts.Count * 3];
            int i = 0;
            foreach (XSectPoint pnt in includedPnts)
            {
                pnt.getBaseCoordsMS().CopyTo(coords, i*3);
                i++;
            }
            // The model returns indices into includedPnts of the points it accepts. With 4
            // candidates and results {0, 2}, only candidates 0 and 2 are appended. When the count
            // of results equals the count of candidates, the code takes every candidate as
            // accepted and appends the whole list.
            int[] results = this.getCrossSection().getModel().getIncludedPoints(coords);
            if (results.Length != includedPnts.Count)
            {
                foreach (int idx in results)
                {
                    pnts.Add(includedPnts[idx]);
                }
                return;
            }
            else
            {
                pnts.AddRange(includedPnts);
            }

            return;
        }

        public IXSectPointWelltop[] findWellPoints()
        {
            // A slice whose begin end is a wellbore and whose end object is null takes every top
            // of that well that lies on the slice within tolerance. In every other case only tops
            // sitting exactly at a wellbore end count.
            ArrayList wellPnts = new ArrayList();
            if (_defObj1 != null && _defObj2 == null && (_defObj1 is XSectDefObjWellbore))
            {
                IXSectPointWelltop[] allPnts = _section.findWellPoints((_defObj1 as XSectDefObjWellbore).Well);
                foreach (IXSectPointWelltop pnt in allPnts)
                {
                    XSectPointWelltop wellPnt = (XSectPointWelltop)pnt;
                    if (wellPnt.pntIsOnSlice(this))
                    {
                        wellPnts.Add(wellPnt);
                    }
                }
            }
            else
            {
                if (_defObj1 != null && (_defObj1 is XSectDefObjWellbore))
                {
                    IXSectPointWelltop[] pnts1 = _section.findWellPoints((_defObj1 as XSectDefObjWellbore).Well);
                    foreach (IXSectPointWelltop pnt in pnts1)
                    {
                        XSectPointWelltop wellPnt = (XSectPointWelltop)pnt;
                        double[] pntCrds = wellPnt.getBaseCoords();
                        // Compares user-space base coordinates to the user-space end within 1e-10
                        // per axis, so tops elsewhere along the slice are not kept on this path.
                        if (Math.Abs(pntCrds[0] - _beginPnt[0]) < 1e-10 && Math.Abs(pntCrds[1] - _beginPnt[1]) < 1e-10)
                        {
                            wellPnts.Add(wellPnt);
                        }
                    }
                }
                if (_defObj2 != null && (_defObj2 is XSectDefObjWellbore))
                {
                    IXSectPointWelltop[] pnts2 = _section.findWellPoints((_defObj2 as XSectDefObjWellbore).Well);
                    foreach (IXSectPointWelltop pnt in pnts2)
                    {
                        XSectPointWelltop wellPnt = (XSectPointWelltop)pnt;
                        double[] pntCrds = wellPnt.getBaseCoords();
                        if (Math.Abs(pntCrds[0] - _endPnt[0]) < 1e-10 && Math.Abs(pntCrds[1] - _endPnt[1]) < 1e-10)
                        {
                            wellPnts.Add(wellPnt);
                        }
                    }
                }
            }

            IXSectPointWelltop[] result = new IXSectPointWelltop[wellPnts.Count];
            wellPnts.CopyTo(result);
            return result;
        }

        public IXSectPointWelltop[] findUnattachedWellPoints(mbSurfaceFeature surf)
        {
            ArrayList findTops = new ArrayList();
            foreach (XSectPointWelltop top in _unattachedTops)
            {
                // A null surface, or one whose isNull is true, returns all unattached tops; the
                // null check comes first so isNull is never called on a null reference.
                if (surf == null || surf.isNull() || (surf != null && top.Surface == surf))
                {
                    findTops.Add(top);
                }
            }
            IXSectPointWelltop[] unattachedTops = new IXSectPointWelltop[findTops.Count];
            findTops.CopyTo(unattachedTops);
            return unattachedTops;
        }

        public IXSectSlicePatch[] findPatches()
        {
            // Returns every patch, whether or not it has a parent layer.
            IXSectSlicePatch[] patches = new IXSectSlicePatch[_patches.Count];
            _patches.CopyTo(patches);
            return patches;
        }

        /// <summary>
        /// Find those patches that are children to a particular parent XSectSliceSurfCurve
        /// </summary>
        /// <param name="surfCrv"></param>
        /// <returns>An array of child patches</returns>
        public IXSectSlicePatch[] findPatches(XSectSliceSurfCurve surfCrv)
        {
            // Matches by reference to the parent surface curve stored in each patch's Layer.
            ArrayList srchList = new ArrayList();
            foreach (XSectSlicePatch patch in _patches)
            {
                if (patch.Layer == surfCrv)
                {
                    srchList.Add(patch);
                }
            }
            IXSectSlicePatch[] patches = new IXSectSlicePatch[srchList.Count];
            srchList.CopyTo(patches);
            return patches;
        }

        // Find all patches for a particular surface
        public IXSectSlicePatch[] findPatches(mbSurfaceFeature surf)
        {
            // Patches with no layer are skipped, so they never match any surface here.
            ArrayList srchList = new ArrayList();
            foreach (XSectSlicePatch patch in _patches)
            {
                if (patch.Layer != null && patch.Layer.Surface == surf)
                {
                    srchList.Add(patch);
                }
            }
            IXSectSlicePatch[] patches = new IXSectSlicePatch[srchList.Count];
            srchList.CopyTo(patches);
            return patches;
        }

        /// <summary>
        /// Find those patches that do not have an assigned parent.  These patches are
        /// children that were deassigned from a parent when the parent was added.  The
        /// XSectPatch data structure currently doesn't assign one-to-many children's patches
        /// to the parent patch, so all patches are in this list...the only difference is
        /// that unassigned patches have a null value for the parent patch.
        /// </summary>
        /// <returns>An array of those unassigned patches</returns>
        public IXSectSlicePatch[] findUnassignedPatches()
        {
            // Patches whose Layer is null after findLayerForPatch ran in _updateInscnPatches.
            ArrayList srchList = new ArrayList();
            foreach (XSectSlicePatch patch in _patches)
            {
                if (patch.Layer == null)
                {
                    srchList.Add(patch);
                }
            }
            IXSectSlicePatch[] patches = new IXSectSlicePatch[srchList.Count];
            srchList.CopyTo(patches);
            return patches;
        }

        public IXSectSliceWellCurve[] findWellCurves()
        {
            // Snapshot array; curves removed later through handleRemoveWellCurve stay in it.
            XSectSliceWellCurve[] curves = new XSectSliceWellCurve[_wellCurves.Count];
            _wellCurves.CopyTo(curves);
            return curves;
        }

        public IXSectSliceWellCurve findWellCurve(mbWell well)
        {
            // Returns the first curve whose well path is the same reference, or null.
            foreach (IXSectSliceWellCurve crv in _wellCurves)
            {
                if (crv.WellPath == well)
                {
                    return crv;
                }
            }
            return null;
        }

        // this method is intended to be used internally... there is no XSectSliceCreateWellCurve command
        // in the SDK.  This method is called by the project when a user creates a bounded slice.
        internal void AddWellCurve(XSectSliceWellCurve wellCrv)
        {
            // A curve for a well that already has one is ignored, and unlike in the constructor no
            // new-object event is raised here.
            IXSectSliceWellCurve curve = findWellCurve(wellCrv.WellPath);
            if (curve == null)
            {
                _wellCurves.Add(wellCrv);
            }
        }


        public IXSectSliceFaultConeCurve[] findFaultConeCurves()
        {
            IXSectSliceFaultConeCurve[] curves = new IXSectSliceFaultConeCurve[_faultConeCurves.Count];
            _faultConeCurves.CopyTo(curves);
            return curves;
        }

        public IXSectSliceFaultConeCurve addFaultCone(IXSectFaultCone cone)
        {
            // Only XSectFaultCone implementations can be intersected; any other IXSectFaultCone
            // returns null.
            XSectFaultCone coneImp = cone as XSectFaultCone;
            if (coneImp == null)
            {
                return null;
            }
            // The cone is intersected with the user-space ends; a null result means no
            // intersection, and then nothing is stored or announced.
            COCurveDouble[] curves = coneImp.FaultCone.intersectSlice(this._beginPnt[0], this._beginPnt[1], this._endPnt[0], this._endPnt[1]);
            if (curves != null)
            {
                XSectSliceFaultConeCurve crv = new XSectSliceFaultConeCurve(this, coneImp, curves);
                _faultConeCurves.Add(crv);
                if (_notifyHandler != null)
                {
                    _notifyHandler(this, new XSectEventNewArgs(this.CrossSection, crv));
                }
                return crv;
            }
            return null;
        }

        public void removeFaultCone(IXSectFaultCone faultCone)
        {
            // The break right after Dispose is needed: when Dispose removes the curve through
            // notifyFaultConeCurveRemoved, continuing the foreach over the changed list would
            // throw.
            foreach (XSectSliceFaultConeCurve crv in _faultConeCurves)
            {
                if (crv.FaultCone == faultCone)
                {
                    crv.Dispose();
                    break;
                }
            }
        }

        internal void addFaultCones(ArrayList cones)
        {
            // Every element must be an XSectFaultCone or the foreach cast throws; cones that do
            // not cross the slice are skipped without notice.
            foreach (XSectFaultCone cone in cones)
            {
                this.addFaultCone(cone);
            }
        }

        public IXSectSliceAnnotation[] getAnnotations()
        {
            IXSectSliceAnnotation[] anns = new IXSectSliceAnnotation[_annotations.Count];
            _annotations.CopyTo(anns);
            return anns;
        }

        public bool sliceContainsAnnotation(IXSectAnnotation ann)
        {
            // Matches by reference to the underlying section annotation, not to the slice wrapper.
            foreach (XSectSliceAnnotation sliceAnn in _annotations)
            {
                if (sliceAnn.Annotation == ann)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        public bool isDerivedFrom(mbWell well)
        {
            // Only wellbore definition objects count, so a slice ending at a well point is not
            // derived from that well.
            return getDefObjForWell(well) != null;
        }

        internal XSectDefObjWellbore getDefObjForWell(mbWell well)
        {
            if (_defObj1 != null && (_defObj1 is XSectDefObjWellbore) && (_defObj1 as XSectDefObjWellbore).Well == well)
            {
                return _defObj1 as XSectDefObjWellbore;
            }
            if (_defObj2 != null && (_defObj2 is XSectDefObjWellbore) && (_defObj2 as XSectDefObjWellbore).Well == well)
            {
                return _defObj2 as XSectDefObjWellbore;
            }
            return null;
        }

        internal double[] findEndsMS()
        {
            // Returns begin x, begin y, end x, end y in model space, in that order.
            return new double[] { _beginPntMS[0], _beginPntMS[1], _endPntMS[0], _endPntMS[1] };
        }

        public unsafe void projectPntToSlice(ref double x, ref double y, bool inModelSpace)
        {
            // Projects the point onto the slice line in model space, converting in and out when
            // the input is in user space. The result is begin + param * (end - begin); with begin
            // (0,0), end (10,0) and param 0.3 the point becomes (3,0).
            double projX = x;
            double projY = y;
            if (!inModelSpace)
            {
                this.CrossSection.Project.getCoordSystem().toModelSpace2(&projX, &projY);
            }
            double param = mbMathUtils.pntSegProj2D(projX, projY, _beginPntMS[0], _beginPntMS[1], _endPntMS[0], _endPntMS[1]);
            projX = _beginPntMS[0] + param * (_endPntMS[0] - _beginPntMS[0]);
            projY = _beginPntMS[1] + param * (_endPntMS[1] - _beginPntMS[1]);
            if (!inModelSpace)
            {
                // Converts back so the result is in the same space as the input.
                this.CrossSection.Project.getCoordSystem().toUserSpace2(&projX, &projY);
            }
            x = projX;
            y = projY;
            return;
        }

        public void projectPntToSlice(double[] pnt, bool inModelSpace)
        {
            // Null or short arrays are left untouched; otherwise only the first two entries are
            // replaced, in place.
            if (pnt == null || pnt.Length < 2)
            {
                return;
            }
            double x = pnt[0];
            double y = pnt[1];
            this.projectPntToSlice(ref x, ref y, inModelSpace);
            pnt[0] = x;
            pnt[1] = y;
            return;
        }

        public bool isMSPntOnSlice(double[] coords)
        {
            // Discards the squared distance the full overload can report.
            double distSq = 0;
            return isMSPntOnSlice(coords, ref distSq);
        }

        public bool isMSPntOnSlice(double[] coords, ref double distSq)
        {
            // Null or empty coordinates are never on the slice. Only the first two entries are
            // read, so z does not matter.
            if (coords == null || coords.Length == 0)
            {
                return false;
            }
            // Points within tolerance of either end count first; on that path distSq keeps the
            // caller's value. With tolerance 0.1, tolSq is 0.01, so a point 0.05 from the begin
            // end (0.0025 squared) is accepted.
            double tolSq = this.ToleranceMeters * this.ToleranceMeters;
            // Both z values are 0, so the 3D helper gives a plan-view distance.
            double distFrom = mbMathUtils.segLengthSq3D(coords[0], coords[1], 0, _beginPntMS[0], _beginPntMS[1], 0);
            double distTo = mbMathUtils.segLengthSq3D(coords[0], coords[1], 0, _endPntMS[0], _endPntMS[1], 0);
            if (distFrom < tolSq || distTo < tolSq)
            {
                return true;
            }
            // Otherwise the squared distance to the segment decides; a negative result from
            // pntSegDistSq1 is treated as not on the slice.
            distSq = mbMathUtils.pntSegDistSq1(2, coords, _beginPntMS, _endPntMS, 1);
            if (distSq >= 0 && distSq < this.ToleranceMeters * this.ToleranceMeters)
            {
                return true;
            }
            return false;
        }

        internal void findWellBorePatchInformation(mbWell well, bool isVertWell, ArrayList patchInfo)
        {
            // For a vertical well, a slice that begins at that well adds nothing unless it is
            // slice 0, so the other slices touching the well are the ones that report it.
            if (isVertWell && _sliceIdx != 0 && _defObj1 is XSectDefObjWellbore && (_defObj1 as XSectDefObjWellbore).Well == well)
            {
                return;
            }

            // Patches must exist before their well-bore crossings can be found, so the model is
            // brought up to date first.
            _updateModel();
            foreach (XSectSliceWellCurve wellCrv in _wellCurves)
            {
                if (wellCrv.WellPath != well)
                {
                    continue;
                }
                foreach (XSectSlicePatch patch in _patches)
                {
                    patch.findWellBoreIntersections(wellCrv, patchInfo);
                }
            }
        }

        internal void notifyFindSoftWellPntsChanged(bool findSoftPnts)
        {
            // Curves are told only while cached results are current; when the slice is stale
            // nothing is forwarded.
            if (this._upToDate == true)
            {
                foreach (XSectSliceSurfCurve curve in _surfIntCrvs)
                {
                    curve.notifyFindSoftWellPntsChanged(findSoftPnts);
                }
            }
        }

        #region XSectSlice removed methods
        internal void removePoint(IXSectPoint pnt)
        {
            // A surface point is removed from the first SurfPoints entry that holds it, any entry
            // when its surface is null; RemoveRange with count 1 takes just that one point. The
            // removed event is raised even when the point was not found.
            if (pnt is XSectPointSurf)
            {
                mbSurfaceFeature surf = (pnt as XSectPointSurf).Surface;
                foreach (SurfPoints surfPnts in this._surfPnts)
                {
                    if (surf == null || surfPnts.Surface == surf)
                    {
                        int removeIdx = surfPnts.Points.IndexOf(pnt);
                        if (removeIdx != -1)
                        {
                            surfPnts.Points.RemoveRange(removeIdx, 1);
                            break;
                        }
                    }
                }
            }
            else if (pnt is XSectPointInt)
            {
                _surfIntPnts.Remove(pnt);
            }
            if (_notifyHandler != null)
            {
                _notifyHandler(this, new XSectEventRemovedPointArgs(this.CrossSection, this, pnt));
            }
        }
        internal void addPoint(IXSectPoint pnt)
        {
            // Counterpart of removePoint; a surface point whose surface has no SurfPoints entry is
            // not stored, though the added event is still raised.
            if (pnt is XSectPointSurf)
            {
                mbSurfaceFeature surf = (pnt as XSectPointSurf).Surface;
                foreach (SurfPoints surfPnts in this._surfPnts)
                {
                    if (surfPnts.Surface == surf)
                    {
                        surfPnts.Points.Add(pnt);
                        break;
                    }
                }
            }
            else if (pnt is XSectPointInt)
            {
                _surfIntPnts.Add(pnt);
            }
            if (_notifyHandler != null)
            {
                _notifyHandler(this, new XSectEventAddedPointArgs(this.CrossSection, this, pnt));
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Announces its own removal first, while CrossSection is still set, then tells end-well
        /// tops, disposes owned children and clears their lists. The fault-cone and annotation
        /// loops need each Dispose to take its entry out of the list, through
        /// notifyFaultConeCurveRemoved and notifyAnnotationRemoved; otherwise Count would never
        /// drop.
        /// </summary>
        public void Dispose()
        {
            IXSectPointWelltop[] pnts;
            XSectPointWelltop wellPnt;

            if (_notifyHandler != null)
            {
                _notifyHandler(this, new XSectEventRemovedArgs(this.CrossSection, this));
            }

            // Tops of each wellbore end are told that this slice is gone, so they drop their link
            // to it.
            if (_defObj1 != null && _defObj1 is XSectDefObjWellbore)
            {
                pnts = CrossSection.findWellPoints((_defObj1 as XSectDefObjWellbore).Well);
                foreach (IXSectPointWelltop pnt in pnts)
                {
                    wellPnt = (XSectPointWelltop)pnt;
                    wellPnt.notifySliceRemoved(this);
                }
            }
            if (_defObj2 != null && _defObj2 is XSectDefObjWellbore)
            {
                pnts = CrossSection.findWellPoints((_defObj2 as XSectDefObjWellbore).Well);
                foreach (IXSectPointWelltop pnt in pnts)
                {
                    wellPnt = (XSectPointWelltop)pnt;
                    wellPnt.notifySliceRemoved(this);
                }
            }
            foreach (XSectSliceSurfCurve curve in _surfIntCrvs)
            {
                curve.Dispose();
            }
            _surfIntCrvs.Clear();
            foreach (XSectSlicePatch patch in _patches)
            {
                patch.Dispose();
            }
            _patches.Clear();
            foreach (XSectPointInt pnt in _surfIntPnts)
            {
                pnt.Dispose();
            }
            _surfIntPnts.Clear();
            foreach (SurfPoints info in _surfPnts)
            {
                info.Dispose();
            }
            _surfPnts.Clear();
            foreach (XSectPoint pnt in _surfHangPoints)
            {
                pnt.Dispose();
            }
            _surfHangPoints.Clear();
            foreach (XSectSliceWellCurve wellCurve in _wellCurves)
            {
                wellCurve.Dispose();
            }
            _wellCurves.Clear();

            // since the pointers to these objects are now moved to the slice curve,
            // there is no arraylist to clear
            while (_faultConeCurves.Count > 0)
            {
                (_faultConeCurves[0] as XSectSliceFaultConeCurve).Dispose();
            }

            // since these are curves from trim curves, there is no 
            // api for deleting them.
            while (_annotations.Count > 0)
            {
                (_annotations[_annotations.Count - 1] as XSectSliceAnnotation).Dispose();
            }

            // Cleared last because the notifications above still read CrossSection and the end
            // wells; afterwards the methods that use _section throw NullReferenceException.
            _section = null;
            _beginPnt = null;
            _endPnt = null;
            _defObj1 = null;
            _defObj2 = null;
        }

        #endregion

        #region IXSectSlice internal methods
        public unsafe void getSliceUParamRange(ref double beginU, ref double endU)
        {
            // The model fills the range through pointers, so locals are used and then copied to
            // the ref parameters.
            double beginBoundU = 0;
            double endBoundU = 0;
            _section.getModel().getSlicesUParamRng(_sliceIdx, _sliceIdx, &beginBoundU, &endBoundU);
            beginU = beginBoundU;
            endU = endBoundU;
        }
        #endregion


        #region Private methods
        public unsafe void _updateModel()
        {
            // Returns at once when nothing changed or the slice is null, so queries can call this
            // freely.
            if (_upToDate == true || this.IsNull)
            {
                return;
            }

            DateTime beginTime = System.DateTime.Now;

            gsSS3DUtils.xSection model = _section.getModel();

            double beginBoundU = 0;
            double endBoundU = 0;
            // This u range bounds every model query below, limiting the results to this slice.
            model.getSlicesUParamRng(_sliceIdx, _sliceIdx, &beginBoundU, &endBoundU);

            mbCommonObjects.mbDoubleVector[] upperCrv = model.getUpperTrimCrv(beginBoundU, endBoundU);
            // Trim curves come back in model space and are converted in place to user space before
            // a new trim-curve object takes them.
            if (upperCrv.Length != 0)
            {
                foreach (mbDoubleVector vec in upperCrv)
                {
                    _section.Project.getCoordSystem().toUserSpace(vec, 3);
                }
                _upperTrimCrv = new XSectSliceTrimCurve(this, true);
                _upperTrimCrv.setTrimmingCurves(upperCrv);
            }
            else
            {
                _upperTrimCrv = null;
            }

            mbCommonObjects.mbDoubleVector[] lowerCrv = model.getLowerTrimCrv(beginBoundU, endBoundU);
            if (lowerCrv.Length != 0)
            {
                foreach (mbDoubleVector vec in lowerCrv)
                {
                    _section.Project.getCoordSystem().toUserSpace(vec, 3);
                }
                _lowerTrimCrv = new XSectSliceTrimCurve(this, false);
                _lowerTrimCrv.setTrimmingCurves(lowerCrv);
            }
            else
            {
                _lowerTrimCrv = null;
            }

            xSectInscnPnt[] inscnPnts = model.getIntersectionPoints(beginBoundU, endBoundU);

            // Set before the sub-updates so that any nested call to _updateModel, for example
            // through findIntersectionCrv, returns instead of recursing.
            _upToDate = true;

            // Surface points are synced first, because findPointsForSurface reads them while
            // curves are rebuilt.
            _updateSurfacePoints(model);

            ArrayList newPnts = new ArrayList();
            // Points before curves: _updateInscnCrvs seeds each curve with the intersection points
            // that include its surface, so those must already be current.
            _updateInscnPnts(inscnPnts, newPnts);

            ArrayList newCrvs = new ArrayList();
            _updateInscnCrvs(model, newPnts, newCrvs);

            xSectPatch[] patches = model.getPatches(beginBoundU, endBoundU);
            _updateInscnPatches(patches);

            // Every current curve and point gets notifyUpdateComplete, but only objects created in
            // this update get notifyCommandDone.
            foreach (XSectSliceSurfCurve curve in _surfIntCrvs) 
            {
                curve.notifyUpdateComplete();
            }

            foreach (XSectPointInt pnt in _surfIntPnts)
            {
                pnt.notifyUpdateComplete();
            }

            foreach (XSectSliceSurfCurve curve in newCrvs)
            {
                curve.notifyCommandDone();
            }

            foreach (XSectPointInt pnt in newPnts)
            {
                pnt.notifyCommandDone();
            }

            // Measured with DateTime.Now, so it is wall-clock time including anything the handlers
            // did.
            _updateTime += System.DateTime.Now - beginTime;
        }

        private void _updateSurfacePoints(gsSS3DUtils.xSection model)
        {
            // Two passes: drop entries whose surface has left the model, then add entries for new
            // surfaces. Dropping disposes the entry, which raises a removed event per point;
            // adding loads the surface's points on this slice and raises new-object events.
            mbSurfaceFeature[] surfaces = model.getSurfaces();
            ArrayList unusedInfo = new ArrayList();
            bool isFound;

            foreach (SurfPoints info in this._surfPnts)
            {
                isFound = false;
                foreach (mbSurfaceFeature surf in surfaces)
                {
                    if (surf == info.Surface)
                    {
                        isFound = true;
                        break;
                    }
                }
                if (!isFound)
                {
                    // Removal is deferred to a second list because removing from _surfPnts inside
                    // its own foreach would throw.
                    unusedInfo.Add(info);
                }
            }
            foreach (SurfPoints info in unusedInfo)
            {
                info.Dispose();
                _surfPnts.Remove(info);
            }

            foreach (mbSurfaceFeature surf in surfaces)
            {
                isFound = false;
                foreach (SurfPoints info in _surfPnts)
                {
                    if (info.Surface == surf)
                    {
                        isFound = true;
                        break;
                    }
                }
                if (!isFound)
                {
                    _surfPnts.Add(new SurfPoints(this, surf));
                }
            }
            return;
        }

        private unsafe void _updateInscnCrvs(gsSS3DUtils.xSection model, ArrayList newIntPnts, ArrayList newIntCrvs)
        {
            double beginBoundU = 0;
            double endBoundU = 0;
            model.getSlicesUParamRng(_sliceIdx, _sliceIdx, &beginBoundU, &endBoundU);

            // Unattached tops are rebuilt from scratch below, so earlier ones cannot linger.
            _unattachedTops.Clear();
            mbSurfaceFeature[] surfaces = model.getSurfaces();
            ArrayList keptCrvIdxs = new ArrayList();
            XSectSliceSurfCurve crv;
            // keptCrvIdxs collects the indices of the curves to keep, meaning
            // those whose surface is still in the model. The next loop removes every other curve.
            for (int idx = 0; idx < surfaces.Length; idx++)
            {
                // Records the index of the curve for each model surface. With curves [A, B, C] and
                // model surfaces {A, C}, the kept indices are {0, 2}, and B at index 1 is removed
                // by the next loop.
                crv = _findSliceCurve(surfaces[idx]);
                for (int idx2 = 0; idx2 < _surfIntCrvs.Count; idx2++)
                {
                    XSectSliceSurfCurve curve = _surfIntCrvs[idx2] as XSectSliceSurfCurve;
                    if (curve == crv)
                    {
                        keptCrvIdxs.Add(idx2);
                    }
                }
            }
            // Walks backwards so RemoveAt does not shift the indices still to be checked.
            for (int idx = _surfIntCrvs.Count - 1; idx >= 0; idx--)
            {
                if (!keptCrvIdxs.Contains(idx))
                {
                    crv = _surfIntCrvs[idx] as XSectSliceSurfCurve;
                    if (_notifyHandler != null)
                    {
                        _notifyHandler(this, new XSectEventRemovedArgs(this.CrossSection, crv));
                    }
                    crv.Dispose();
                    _surfIntCrvs.RemoveAt(idx);
                }
            }

            keptCrvIdxs.Clear();

            // Each entry pairs a surface with its intersection, which is then trimmed to this
            // slice's u range.
            xSectSurfInscn[] surfInscns = model.getSurfIntersections();

            ArrayList findPnts = new ArrayList();

            foreach (xSectSurfInscn surfInscn in surfInscns)
            {
                mbSurfaceFeature surf = surfInscn.getSurf();
                surf.getName();

                xSectSurfInscnCrv[] trimmedInscn = surfInscn.getTrimmedSurfaceInscn(beginBoundU, endBoundU);

                XSectSliceSurfCurve curve = _findSliceCurve(surf);

                // No trimmed piece in this slice means the surface's curve, if any, is announced
                // as removed and disposed.
                if (trimmedInscn.Length == 0)
                {
                    // this should actually be done after the surface is shifted.  Otherwise, it could be deleted prematurely
                    if (curve != null)
                    {
                        if (_notifyHandler != null)
                        {
                            _notifyHandler(this, new XSectEventRemovedArgs(this.CrossSection, curve));
                        }
                        curve.Dispose();
                        _surfIntCrvs.Remove(curve);
                        curve = null;
                    }
                }
                else if (curve == null)
                {
                    // A new curve is announced at once and also collected in newIntCrvs so that
                    // _updateModel can call notifyCommandDone on it.
                    curve = new XSectSliceSurfCurve(this, surf);
                    _surfIntCrvs.Add(curve);
                    newIntCrvs.Add(curve);
                    if (_notifyHandler != null)
                    {
                        _notifyHandler(this, new XSectEventNewArgs(this.CrossSection, curve));
                    }
                }

                if (curve != null && trimmedInscn.Length > 0)
                {
                    // The point list is seeded with the intersection points that touch this
                    // surface, then findPointsForSurface appends the accepted well, restored,
                    // surface and curve points.
                    findPnts.Clear();
                    foreach (XSectPointInt pnt in _surfIntPnts)
                    {
                        if (pnt.includesSurface(surf))
                        {
                            findPnts.Add(pnt);
                        }
                    }
                    findPointsForSurface(surf, findPnts);
                    curve.updateIntersection(trimmedInscn, findPnts);
                }
                else
                {
                    // With no curve on this slice, the surface's candidate points are still
                    // gathered, and the well tops among them are kept as unattached.
                    findPnts.Clear();
                    findPointsForSurface(surf, findPnts);
                    foreach (XSectPoint pnt in findPnts)
                    {
                        if (pnt is XSectPointWelltop)
                        {
                            _unattachedTops.Add(pnt);
                        }
                    }
                }
            }
            mbSurfaceFeature[] findSurfs = this.CrossSection.findSurfaces();
            // Only when the section's surface count differs from the curve count are empty curves
            // added for surfaces that lack one; these get no updateIntersection in this pass.
            if (findSurfs.Length != _surfIntCrvs.Count)
            {
                foreach (mbSurfaceFeature surf in findSurfs)
                {
                    XSectSliceSurfCurve curve = _findSliceCurve(surf);
                    if (curve == null)
                    {
                        curve = new XSectSliceSurfCurve(this, surf);
                        _surfIntCrvs.Add(curve);
                        newIntCrvs.Add(curve);
                        if (_notifyHandler != null)
                        {
                            _notifyHandler(this, new XSectEventNewArgs(this.CrossSection, curve));
                        }
                    }
                }
            }
        }

        private void _updateInscnPatches(xSectPatch[] patches)
        {
            // Old patches are disposed first so each rebuild starts with an empty list.
            foreach (XSectSlicePatch patch in _patches)
            {
                patch.Dispose();
            }
            _patches.Clear();

            ArrayList sortedSurfs = new ArrayList();
            // The sorted horizon list is what findLayerForPatch uses to give each patch its Layer,
            // or to leave it null.
            CrossSection.Project.findSortedHorizons(sortedSurfs);

            foreach (xSectPatch rawPatch in patches)
            {
                XSectSlicePatch patch = new XSectSlicePatch(this, rawPatch);
                patch.findLayerForPatch(sortedSurfs);
                _patches.Add(patch);
                if (_notifyHandler != null)
                {
                    _notifyHandler(this, new XSectEventNewArgs(this.CrossSection, patch));
                }
            }
        }

        private mbSurfaceFeature _findFirstSurf(ArrayList sortedSurfs, mbSurfaceFeature[] surfs)
        {
            // Returns the first surface in sortedSurfs order that also appears in surfs, or null;
            // the outer loop stops as soon as one is found.
            mbSurfaceFeature surf = null;
            for (int idx = 0; idx < sortedSurfs.Count && surf == null; idx++)
            {
                mbSurfaceFeature curSurf = sortedSurfs[idx] as mbSurfaceFeature;
                foreach (mbSurfaceFeature testSurf in surfs)
                {
                    if (testSurf == curSurf)
                    {
                        surf = testSurf;
                    }
                }
            }
            return surf;
        }

        private unsafe void _updateInscnPnts(xSectInscnPnt[] pnts, ArrayList newPnts)
        {
            // Old points go into unusedPnts; each model point then claims the closest old point of
            // the same kind that matches it. Claimed points are updated in place and kept,
            // unmatched model points become new objects, and whatever is left unclaimed is
            // announced as removed and disposed.
            ArrayList unusedPnts = _surfIntPnts.Clone() as ArrayList;

            _surfIntPnts.Clear();

            ArrayList intPnts = new ArrayList();
            XSectPointInt updatePnt = null;

            foreach (xSectInscnPnt pnt in pnts)
            {
                // find if point exists
                intPnts.Clear();
                // Candidates are only old points still unclaimed, so one old point cannot be
                // reused for two model points.
                this._findIntPntsForSlicePnt(pnt, unusedPnts, intPnts);
                if (intPnts.Count > 0)
                {
                    updatePnt = null;
                    double[] ptCoord = pnt.getCoords();
                    double x1 = ptCoord[0];
                    double y1 = ptCoord[1];
                    double z1 = ptCoord[2];
                    double closestdist = 1e38;
                    // Old points store user-space coordinates, so the model point is converted
                    // before distances are compared.
                    CrossSection.Project.getCoordSystem().toUserSpace3(&x1, &y1, &z1);

                    foreach (XSectPointInt testPnt in intPnts)
                    {
                        // A candidate without usable coordinates scores 1e37, still below the 1e38
                        // start value, so the first candidate always sets updatePnt and the
                        // replace call below has an object.
                        double dist = 1e37;
                        double[] testCoords = testPnt.getBaseCoords();
                        if (testCoords != null && testCoords.Length >= 3)
                        {
                            dist = mbMathUtils.segLengthSq3D(testCoords[0],testCoords[1],testCoords[2],
                                x1, y1, z1);
                        }
                        // Keeps the nearest candidate; with squared distances 4 and 1, the one at
                        // 1 is reused.
                        if (dist < closestdist)
                        {
                            closestdist = dist;
                            updatePnt = testPnt;
                        }
                    }
                    updatePnt.replace(pnt);
                    this._surfIntPnts.Add(updatePnt);
                    unusedPnts.Remove(updatePnt);
                }

                else
                {
                    // The model point's kind selects the class: a boundary point of one kind gives
                    // XSectPointIntBOP, of the other XSectPointIntUnconf, otherwise a plain
                    // XSectPointInt.
                    if (pnt.isHFBndryPnt())
                    {
                        updatePnt = new XSectPointIntBOP(this, pnt);
                    }
                    else if (pnt.isUBndryPnt())
                    {
                        updatePnt = new XSectPointIntUnconf(this, pnt);
                    }
                    else
                    {
                        updatePnt = new XSectPointInt(this, pnt);
                    }
                    newPnts.Add(updatePnt);
                    _surfIntPnts.Add(updatePnt);
                    if (_notifyHandler != null)
                    {
                        _notifyHandler(this, new XSectEventNewArgs(this.CrossSection, updatePnt));
                    }
                }
            }
            // Old points no model point claimed are announced as removed and disposed.
            foreach (XSectPointInt pnt in unusedPnts)
            {
                if (_notifyHandler != null)
                {
                    _notifyHandler(this, new XSectEventRemovedArgs(this.CrossSection, pnt));
                }
                pnt.Dispose();
                _surfIntPnts.Remove(pnt);
            }
        }

        private void _findAnnotationsForSlice()
        {
            // Every section annotation is offered to notifyNewAnnotation, which keeps only those
            // on this slice.
            IXSectAnnotation[] anns = _section.getAnnotations();
            XSectAnnotation internalAnn;
            foreach (IXSectAnnotation ann in anns)
            {
                internalAnn = (XSectAnnotation)ann;
                notifyNewAnnotation(internalAnn);
            }
        }

        internal unsafe void notifyNewAnnotation(XSectAnnotation ann)
        {
            // An annotation is attached only once; repeated offers are ignored.
            if (this.sliceContainsAnnotation(ann))
            {
                return;
            }
            double[] annCrds = ann.getBaseCoords();
            // The base coordinates need at least three entries; x and y are converted to model
            // space inside the annCrds array before the on-slice test.
            if (annCrds.Length > 2)
            {
                double pntX = annCrds[0];
                double pntY = annCrds[1];
                this._section.Project.getCoordSystem().toModelSpace2(&pntX, &pntY);
                annCrds[0] = pntX;
                annCrds[1] = pntY;
                if (this.isMSPntOnSlice(annCrds))
                {
                    XSectSliceAnnotation sliceAnn = new XSectSliceAnnotation(this, ann);
                    _annotations.Add(sliceAnn);
                    if (_notifyHandler != null)
                    {
                        // The event carries the section annotation, not the new slice wrapper.
                        _notifyHandler(this, new XSectEventNewArgs(this.CrossSection, ann));
                    }
                }
            }
        }

        internal void notifyAnnotationRemoved(XSectSliceAnnotation ann)
        {
            _annotations.Remove(ann);
        }

        private void _findIntPntsForSlicePnt(xSectInscnPnt slicePnt, ArrayList oldPnts, ArrayList intPnts)
        {
            // Kinds must agree before matches is asked: a BOP point pairs only with a boundary
            // point whose isHFBndryPnt is true, an Unconf point only with one whose isUBndryPnt is
            // true, and the other way round.
            foreach (XSectPointInt pnt in oldPnts)
            {
                if (pnt is IXSectPointIntBOP && !slicePnt.isHFBndryPnt())
                {
                    continue;
                }
                if (slicePnt.isHFBndryPnt() && !(pnt is IXSectPointIntBOP))
                {
                    continue;
                }
                if (pnt is IXSectPointIntUnconf && !slicePnt.isUBndryPnt())
                {
                    continue;
                }
                if (slicePnt.isUBndryPnt() && !(pnt is IXSectPointIntUnconf))
                {
                    continue;
                }
                if (pnt.matches(slicePnt))
                {
                    intPnts.Add(pnt);
                }
            }
        }

        private XSectSliceSurfCurve _findSliceCurve(mbSurfaceFeature surf)
        {
            foreach (XSectSliceSurfCurve curve in _surfIntCrvs)
            {
                if (curve.Surface == surf)
                {
                    return curve;
                }
            }
            return null;
        }

        private XSectPointInt[] _findIntersectionPoints(mbSurfaceFeature surf)
        {
            // Collects intersection points whose surfaces include surf; handleSurfaceChange uses
            // it to choose which points to tell.
            ArrayList pnts = new ArrayList();
            foreach (XSectPointInt pnt in _surfIntPnts)
            {
                if (pnt.includesSurface(surf))
                {
                    pnts.Add(pnt);
                }
            }
            XSectPointInt[] rtnPnts = new XSectPointInt[pnts.Count];
            pnts.CopyTo(rtnPnts);
            return rtnPnts;
        }

        internal ArrayList findPoint(XSectPoint pnt, mbSurfaceFeature surf, ref int idx)
        {
            // The surface must have an intersection curve on this slice; otherwise curve is null
            // and the call below throws NullReferenceException.
            IXSectSliceSurfCurve curve = this.findIntersectionCrv(surf);
            ArrayList curvePntInfo = new ArrayList();
            ArrayList pntsFound = null;
            curve.findIntersectionCurves(curvePntInfo);
            foreach (ArrayList curveInfo in curvePntInfo)
            {
                for (int findIdx = 0; findIdx < curveInfo.Count; findIdx++)
                {
                    // Returns the first polyline holding the same point reference and sets idx to
                    // its position; when none does, idx is -1 and the result is null.
                    if (curveInfo[findIdx] == pnt)
                    {
                        idx = findIdx;
                        pntsFound = curveInfo;
                        break;
                    }
                }
                if (pntsFound != null)
                {
                    break;
                }
            }
            if (pntsFound == null)
            {
                idx = -1;
            }
            return pntsFound;
        }

        internal void findSoftWellPoints(mbWell well, mbSurfaceFeature surf, ArrayList softPoints)
        {
            // method will still only find those points for a given well
            if (well != null && !this.isDerivedFrom(well))
            {
                return;
            }
            this._updateModel();
            // A null surface searches every intersection curve; otherwise only that surface's
            // curve.
            if (surf != null)
            {
                XSectSliceSurfCurve sectCrv = findIntersectionCrv(surf) as XSectSliceSurfCurve;
                if (sectCrv != null)
                {
                    sectCrv.findSoftWellPoints(well, softPoints);
                }
            }
            else
            {
                foreach (XSectSliceSurfCurve curve in _surfIntCrvs)
                {
                    curve.findSoftWellPoints(well, softPoints);
                }
            }
            // Hang points are appended after the curve points, filtered by the same surface and
            // well rules.
            foreach (XSectPointSoft pnt in _surfHangPoints)
            {
                if (pnt != null)
                {
                    if (surf == null || (surf != null && pnt.Surface == surf))
                    {
                        if (well == null || (well != null && pnt.Well == well))
                        {
                            softPoints.Add(pnt);
                        }
                    }
                }
            }
        }

        public void handleSurfaceChange(mbSurfaceFeature surf)
        {
            // A null surface means every surface changed. Dependent points and curves are told,
            // and the slice is marked stale so the next query rebuilds from the model.
            if (surf == null)
            {
                foreach (SurfPoints info in this._surfPnts)
                {
                    info.notifyTransformChanged();
                }
            }
            else
            {
                foreach (SurfPoints info in this._surfPnts)
                {
                    if (info.Surface == surf)
                    {
                        info.notifyTransformChanged();
                    }
                }
            }
            foreach (XSectSliceSurfCurve curve in _surfIntCrvs)
            {
                curve.notifySurfaceChanged(surf);
            }
            IXSectPointWelltop[] wellTops = this.findUnattachedWellPoints(null);
            foreach (IXSectPointWelltop topHang in wellTops)
            {
                XSectPointWelltop top = (XSectPointWelltop)topHang;
                top.notifyTransformChanged();
            }
            XSectPointInt[] intPnts = this._findIntersectionPoints(surf);
            foreach (XSectPointInt pnt in intPnts)
            {
                pnt.notifySurfaceChanged();
            }
            _upToDate = false;
        }

        public void handleRemoveWellCurve(XSectSliceWellCurve crv)
        {
            _wellCurves.Remove(crv);
        }

        public void handleRemoveProjectedPoint(XSectPoint pnt)
        {
            _projectedPoints.Remove(pnt);
        }

        public void handleAddProjectedPoint(XSectPoint pnt)
        {
            // The whole slice is sent a transform change before the point is recorded; adding the
            // same point twice keeps one entry.
            notifyTransformChanged();
            if (!_projectedPoints.Contains(pnt))
            {
                _projectedPoints.Add(pnt);
            }
        }

        public IXSectPoint[] findProjectedPoints()
        {
            // Same packing as in findPointsForSurface, three values per point, and the model
            // returns the indices of accepted points, which select the points to return.
            double[] coords = new double[_projectedPoints.Count * 3];
            for (int idx = 0; idx < _projectedPoints.Count; idx++)
            {
                (_projectedPoints[idx] as XSectPoint).getBaseCoordsMS().CopyTo(coords, idx * 3);
            }
            int[] results = this.getCrossSection().getModel().getIncludedPoints(coords);
            IXSectPoint[] rtnPnts = new IXSectPoint[results.Length];
            for (int idx = 0; idx < results.Length; idx++)
            {
                rtnPnts[idx] = _projectedPoints[results[idx]] as IXSectPoint;
            }
            return rtnPnts;
        }

        public bool isSurfInModel(mbObject obj)
        {
            // Wraps the raw object as a surface feature and returns false once Dispose has cleared
            // _section.
            mbSurfaceFeature surf = new mbSurfaceFeature(obj);
            return this._section != null && this._section.getModel() != null && this._section.getModel().isSurfInModel(surf);
        }

        internal XSectPointRestoredTop[] findIncludedRestoredTops(mbSurfaceFeature surf, mbWell well)
        {
            // Update first so the curves exist; a null surface collects restored tops from every
            // curve.
            _updateModel();
            ArrayList curves = new ArrayList();
            if (surf != null)
            {
                IXSectSliceSurfCurve curve = findIntersectionCrv(surf);
                if (curve != null)
                {
                    curves.Add(curve);
                }
            }
            else
            {
                curves.AddRange(findIntersectionCrvs());
            }

            ArrayList rstds = new ArrayList();
            foreach (XSectSliceSurfCurve curve in curves)
            {
                rstds.AddRange(curve.findIncludedRestoredTops(well));
            }
            XSectPointRestoredTop[] rt = new XSectPointRestoredTop[rstds.Count];
            rstds.CopyTo(rt);
            return rt;
        }

        internal void addWellHangPoint(XSectPointSoft pnt)
        {
            // Hang points are not checked for duplicates here.
            _surfHangPoints.Add(pnt);
        }

        internal void clearWellHangPoints()
        {
            _surfHangPoints.Clear();
        }

        internal XSectPointSoft[] getWellHangPoints()
        {
            XSectPointSoft[] pnts = new XSectPointSoft[_surfHangPoints.Count];
            _surfHangPoints.CopyTo(pnts);
            return pnts;
        }

        internal void notifyTransformBegin()
        {
            // Updates first so the objects being told about the transform are current before it
            // begins.
            if (!_upToDate)
            {
                _updateModel();
            }
            if (_upperTrimCrv != null)
            {
                _upperTrimCrv.notifyTransformBegin();
            }
            if (_lowerTrimCrv != null)
            {
                _lowerTrimCrv.notifyTransformBegin();
            }
            foreach (XSectSliceFaultConeCurve cone in _faultConeCurves)
            {
                cone.notifyTransformBegin();
            }

            foreach (XSectSliceSurfCurve surfCrv in _surfIntCrvs)
            {
                surfCrv.notifyTransformBegin();
            }

            foreach (XSectSlicePatch patch in _patches)
            {
                patch.notifyTransformBegin();
            }

            foreach (XSectSliceWellCurve wellCrv in _wellCurves)
            {
                wellCrv.notifyTransformBegin();
            }

            foreach (XSectPointInt pnt in _surfIntPnts)
            {
                pnt.notifyTransformBegin();
            }
            foreach (SurfPoints surfPnts in _surfPnts)
            {
                foreach (XSectPointSurf surfPnt in surfPnts.Points)
                {
                    surfPnt.notifyTransformBegin();
                }
            }

            // Surface-curve points on this slice are owned by the section, so they are fetched
            // from it each time.
            IXSectPointPolyline[] pntCurvePnts = _section.findSurfaceCurvePntsForSlice(this);
            foreach (IXSectPointPolyline pnt in pntCurvePnts)
            {
                XSectPointPolyline pntCurve = (XSectPointPolyline)pnt;
                pntCurve.notifyTransformBegin();
            }
            
            foreach (XSectSliceAnnotation ann in _annotations)
            {
                ann.notifyTransformBegin();
            }

            // Only tops of the end wells that lie on the slice are told.
            if (this._defObj1 != null && this._defObj1 is XSectDefObjWellbore)
            {
                IXSectPointWelltop[] wellTops = this._section.findWellPoints((this._defObj1 as XSectDefObjWellbore).Well);
                foreach (IXSectPointWelltop top in wellTops)
                {
                    XSectPointWelltop wellTopInternal = (XSectPointWelltop)top;
                    if (wellTopInternal.pntIsOnSlice(this))
                    {
                        wellTopInternal.notifyTransformBegin();
                    }
                }
            }
            if (this._defObj2 != null && this._defObj2 is XSectDefObjWellbore)
            {
                IXSectPointWelltop[] wellTops = this._section.findWellPoints((this._defObj2 as XSectDefObjWellbore).Well);
                foreach (IXSectPointWelltop top in wellTops)
                {
                    XSectPointWelltop wellTopInternal = (XSectPointWelltop)top;
                    if (wellTopInternal.pntIsOnSlice(this))
                    {
                        wellTopInternal.notifyTransformBegin();
                    }
                }
            }

            foreach (IXSectTransformablePoint polyPnt in _projectedPoints)
            {
                polyPnt.notifyTransformBegin();
            }

            // Hang points are dropped at the start of a transform; any added before
            // notifyTransformComplete receive that call at its end.
            this.clearWellHangPoints();
        }

        internal void notifyTransformComplete()
        {
            // Mirrors notifyTransformBegin without the update step, and also tells the current
            // hang points.
            if (_upperTrimCrv != null)
            {
                _upperTrimCrv.notifyTransformComplete();
            }
            if (_lowerTrimCrv != null)
            {
                _lowerTrimCrv.notifyTransformComplete();
            }
            foreach (XSectSliceFaultConeCurve cone in _faultConeCurves)
            {
                cone.notifyTransformComplete();
            }

            foreach (XSectSliceSurfCurve surfCrv in _surfIntCrvs)
            {
                surfCrv.notifyTransformComplete();
            }

            foreach (XSectSlicePatch patch in _patches)
            {
                patch.notifyTransformComplete();
            }

            foreach (XSectSliceWellCurve wellCrv in _wellCurves)
            {
                wellCrv.notifyTransformComplete();
            }

            foreach (XSectPointInt pnt in _surfIntPnts)
            {
                pnt.notifyTransformComplete();
            }
            foreach (SurfPoints surfPnts in _surfPnts)
            {
                foreach (XSectPointSurf surfPnt in surfPnts.Points)
                {
                    surfPnt.notifyTransformComplete();
                }
            }

            IXSectPointPolyline[] pntCurvePnts = _section.findSurfaceCurvePntsForSlice(this);
            foreach (IXSectPointPolyline pnt in pntCurvePnts)
            {
                XSectPointPolyline pntCurve = (XSectPointPolyline)pnt;
                pntCurve.notifyTransformComplete();
            }

            foreach (XSectSliceAnnotation ann in _annotations)
            {
                ann.notifyTransformComplete();
            }
            
            if (this._defObj1 != null && this._defObj1 is XSectDefObjWellbore)
            {
                IXSectPointWelltop[] wellTops = this._section.findWellPoints((this._defObj1 as XSectDefObjWellbore).Well);
                foreach (IXSectPointWelltop top in wellTops)
                {
                    XSectPointWelltop wellTopInternal = (XSectPointWelltop)top;
                    if (wellTopInternal.pntIsOnSlice(this))
                    {
                        wellTopInternal.notifyTransformComplete();
                    }
                }
            }
            if (this._defObj2 != null && this._defObj2 is XSectDefObjWellbore)
            {
                IXSectPointWelltop[] wellTops = this._section.findWellPoints((this._defObj2 as XSectDefObjWellbore).Well);
                foreach (IXSectPointWelltop top in wellTops)
                {
                    XSectPointWelltop wellTopInternal = (XSectPointWelltop)top;
                    if (wellTopInternal.pntIsOnSlice(this))
                    {
                        wellTopInternal.notifyTransformComplete();
                    }
                }
            }

            foreach (IXSectTransformablePoint polyPnt in _projectedPoints)
            {
                polyPnt.notifyTransformComplete();
            }

            foreach (XSectPointSoft pnt in _surfHangPoints)
            {
                pnt.notifyTransformComplete();
            }
        }

        internal void notifyTransformChanged()
        {
            // Tells the trim curves, cones, curves, patches, well curves, intersection and surface
            // points, polyline points and annotations; unlike begin and complete, it does not
            // reach end-well tops, projected points or hang points.
            if (_upperTrimCrv != null)
            {
                _upperTrimCrv.notifyTransformChanged();
            }
            if (_lowerTrimCrv != null)
            {
                _lowerTrimCrv.notifyTransformChanged();
            }
            foreach (XSectSliceFaultConeCurve cone in _faultConeCurves)
            {
                cone.notifyTransformChanged();
            }

            foreach (XSectSliceSurfCurve surfCrv in _surfIntCrvs)
            {
                surfCrv.notifyTransformChanged();
            }

            foreach (XSectSlicePatch patch in _patches)
            {
                patch.notifyTransformChanged();
            }

            foreach (XSectSliceWellCurve wellCrv in _wellCurves)
            {
                wellCrv.notifyTransformChanged();
            }

            foreach (XSectPointInt pnt in _surfIntPnts)
            {
                pnt.notifyTransformChanged();
            }
            foreach (SurfPoints surfPnts in _surfPnts)
            {
                foreach (XSectPointSurf surfPnt in surfPnts.Points)
                {
                    surfPnt.notifyTransformChanged();
                }
            }

            IXSectPointPolyline[] pntCurvePnts = _section.findSurfaceCurvePntsForSlice(this);
            foreach (IXSectPointPolyline pnt in pntCurvePnts)
            {
                XSectPointPolyline pntCurve = (XSectPointPolyline)pnt;
                pntCurve.notifyTransformChanged();
            }

            foreach (XSectSliceAnnotation ann in _annotations)
            {
                ann.notifyTransformChanged();
            }
        }

        // it is not necessary to call this prior to calling notifyUpdateComplete
        internal bool notifyCommandDone()
        {
            // The slice reports itself changed only when it is stale.
            if (!this._upToDate)
            {
                if (_notifyHandler != null)
                {
                    _notifyHandler(this, new XSectEventChangedArgs(this.CrossSection, this));
                }
            }
            // True when any child reported true; annotation results are not counted.
            bool stopFlag = false;

            foreach (XSectSliceFaultConeCurve fault in _faultConeCurves)
            {
                stopFlag |= fault.notifyCommandDone();
            }

            foreach (XSectSliceSurfCurve curve in _surfIntCrvs)
            {
                stopFlag |= curve.notifyCommandDone();
            }

            foreach (XSectSlicePatch patch in _patches)
            {
                stopFlag |= patch.notifyCommandDone();
            }

            foreach (XSectSliceWellCurve wellCrv in _wellCurves)
            {
                stopFlag |= wellCrv.notifyCommandDone();
            }

            foreach (XSectPointInt pnt in _surfIntPnts)
            {
                stopFlag |= pnt.notifyCommandDone();
            }
            foreach (SurfPoints surfPnt in _surfPnts)
            {
                foreach (XSectPointSurf surfPnt2 in surfPnt.Points)
                {
                    stopFlag |= surfPnt2.notifyCommandDone();
                }
            }

            foreach (XSectSliceAnnotation ann in _annotations)
            {
                ann.notifyCommandDone();
            }

            return stopFlag;
        }

        internal void notifyFaultConeCurveRemoved(XSectSliceFaultConeCurve curve)
        {
            // Called from a fault-cone curve's disposal; this is what lets Dispose's while loop
            // over _faultConeCurves end.
            _faultConeCurves.Remove(curve);
        }

        internal void notifyWelltopRemovedFromSlice(XSectPointWelltop top)
        {
            // Nothing happens when the top's surface has no intersection curve on this slice.
            IXSectSliceSurfCurve curve = this.findIntersectionCrv(top.Surface);
            if (curve != null)
            {
                (curve as XSectSliceSurfCurve).notifyWelltopRemovedFromSlice(top);
            }
        }

        #endregion
        #region IDebug

        public int[] draw(mbViewer viewer)
        {
            // Draws the slice for debugging and returns the ids from every drawn part; a null
            // viewer gives an empty array.
            if (viewer == null)
            {
                return new int[0];
            }

            mbIntVector vecs = new mbIntVector();
            int[] hashVals = null;

            this._updateModel();
            viewer.setColor(1.0, 0.0, 0.0);
            // Surface curves are drawn in the model's surface order, in red.
            mbSurfaceFeature[] surfs = _section.getModel().getSurfaces();

            foreach (mbSurfaceFeature surf in surfs)
            {
                surf.getName();
                IXSectSliceSurfCurve curve = this.findIntersectionCrv(surf);
                if (curve != null)
                {
                    hashVals = curve.draw(viewer);
                    if (hashVals != null)
                    {
                        vecs.AddRange(hashVals);
                    }
                }
            }
           
            if (_upperTrimCrv != null)
            {
                vecs.AddRange(_upperTrimCrv.draw(viewer));
            }

            if (_lowerTrimCrv != null)
            {
                vecs.AddRange(_lowerTrimCrv.draw(viewer));
            }

            foreach (XSectSlicePatch patch in _patches)
            {
                vecs.AddRange(patch.draw(viewer));
            }

            // Well curves in black, fault-cone curves in yellow, then annotations, projected
            // points and hang points each in their own color.
            viewer.setColor(0.0, 0.0, 0.0);
            foreach (XSectSliceWellCurve wellCurve in this._wellCurves)
            {
                hashVals = wellCurve.draw(viewer);
                if (hashVals != null)
                {
                    vecs.AddRange(hashVals);
                }
            }
            viewer.setColor(1.0, 1.0, 0.0);
            foreach (XSectSliceFaultConeCurve faultCurve in this._faultConeCurves)
            {
                hashVals = faultCurve.draw(viewer);
                if (hashVals != null)
                {
                    vecs.AddRange(hashVals);
                }
            }

            viewer.LightBlue();
            foreach (XSectSliceAnnotation ann in this._annotations)
            {
                vecs.AddRange(ann.draw(viewer));
            }
            viewer.Crimson();
            foreach (XSectPoint pnt in this._projectedPoints)
            {
                vecs.AddRange(pnt.draw(viewer));
            }
            viewer.DarkOrange();
            foreach (XSectPointSoft pnt in this._surfHangPoints)
            {
                vecs.AddRange(pnt.draw(viewer));
            }

            int[] rtnVecs = new int[vecs.Count];
            vecs.CopyTo(rtnVecs);
            return rtnVecs;
        }
        #endregion
        /// <summary>
        /// Holds one surface's user surface points that lie on the owning slice; they are loaded
        /// when the entry is created.
        /// </summary>
        private class SurfPoints
        {
            public mbSurfaceFeature Surface;
            public XSectSlice Slice;
            public ArrayList Points = new ArrayList();
            public SurfPoints(XSectSlice slice, mbSurfaceFeature surf)
            {
                this.Surface = surf;
                this.Slice = slice;
                loadPnts();
            }

            public void notifyTransformChanged()
            {
                foreach (IXSectTransformablePoint pnt in this.Points)
                {
                    pnt.notifyTransformChanged();
                }
            }

            public void Dispose()
            {
                // Each point is announced as removed before it is disposed, then the list is
                // emptied.
                foreach (XSectPointSurf pnt in Points)
                {
                    if (Slice._notifyHandler != null)
                    {
                        Slice._notifyHandler(Slice, new XSectEventRemovedArgs(Slice.CrossSection, pnt));
                    }
                    pnt.Dispose();
                }
                Points.Clear();
            }

            private unsafe void loadPnts()
            {
                // Reads the surface's single points and keeps those of surface-point type whose x
                // and y lie on the slice, announcing each new point.
                ArrayList singlePnts = new ArrayList();
                this.Surface.findSinglePoints(singlePnts);
                XSectPointSurf surfPnt = null;
                // One two-entry buffer is reused for every point, since isMSPntOnSlice reads only
                // x and y and the new point is built from the source point, not from the buffer.
                double[] intCrds = new double[2];
                foreach (mbSinglePoint singlePnt in singlePnts)
                {
                    if (singlePnt.getSinglePointType() == mbSinglePointEnum.surfacePnt)
                    {
                        double x = 0;
                        double y = 0;
                        double z = 0;
                        singlePnt.findCoords(&x, &y, &z);
                        intCrds[0] = x;
                        intCrds[1] = y;
                        // The coordinates go straight to the model-space test, with no conversion.
                        if (Slice.isMSPntOnSlice(intCrds))
                        {
                            mbSurfacePoint mbPnt = new mbSurfacePoint(singlePnt);
                            surfPnt = new XSectPointSurf(Slice, mbPnt);
                            Points.Add(surfPnt);
                            if (Slice._notifyHandler != null)
                            {
                                Slice._notifyHandler(Slice, new XSectEventNewArgs(Slice.CrossSection, surfPnt));
                            }
                        }
                    }
                }
            }
        }

    }
}

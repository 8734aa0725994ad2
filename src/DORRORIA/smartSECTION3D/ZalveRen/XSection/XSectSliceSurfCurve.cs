/*
 * Holds the curves along which one cross-section slice meets one surface, each kept as an ordered
 * list of section points, in two sets: base curves built from the raw intersection and transformed
 * curves copied from them for display and queries. updateIntersection builds the base set by
 * snapping each intersection vertex to a nearby hard point or creating a soft point. It then sorts
 * the curves by the distance of their first point to the slice end and inserts the remaining hard
 * points into the closest curve. The public queries first run the cross-section's transform engine
 * unless a transform has finished or is under way, then read the transformed set.
 * notifyTransformBegin, notifyTransformComplete and notifyTransformChanged rebuild, finish and
 * drop that set. The change flags set along the way are reported through the Notify event by
 * notifyCommandDone.
 */
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    using System;
    using System.Collections;

    using DORRORIA.smartSECTION3D.ZalveRen.Common;
    using DORRORIA.smartSECTION3D.ZalveRen.SS3D;
    using mbCommonObjects;

    /// <summary>
    /// Soft points created here are owned by this object and disposed with it. Every other point
    /// kind only gets a listener, which is removed again when the curves are cleared.
    /// </summary>
    public class XSectSliceSurfCurve : IXSectSliceSurfCurve, IDisposable, IDbgViewable, IXSectTransformable
    {
        /// <summary>
        /// Shared by every instance and used only in draw, where each model-space Z is multiplied
        /// by it after conversion, so a value of 2.0 draws a point at Z 150 at Z 300.
        /// </summary>
        static double _drawZScale = 1.0;
        
        public static double DrawZScale
        {
            get { return XSectSliceSurfCurve._drawZScale; }
            set { XSectSliceSurfCurve._drawZScale = value; }
        }

        /// <summary>
        /// Raised with removed args by Dispose, with changed args by notifyCommandDone and
        /// notifyFindSoftWellPntsChanged, and with new-point args by
        /// _addSoftWellPointsForWellCurve.
        /// </summary>
        private XSectEventHandler _notifyHandler;

        XSectSlice          _slice;
        mbSurfaceFeature    _surf;
        /// <summary>
        /// Base curves of SliceCurve, sorted by updateIntersection; this set holds the owned soft
        /// points and is the one cleared on model or surface changes.
        /// </summary>
        ArrayList           _baseCrvs           = new ArrayList();
        /// <summary>
        /// Transformed curves: filled from the base set by notifyTransformBegin or lazily by
        /// getTransIntCrvs and getTransMissingCrvs, replaced per kind by installTranCurves, and
        /// emptied by notifyTransformChanged. NumIntCrvs, getFirstPoint and getLastPoint fall back
        /// to the base set while it is empty.
        /// </summary>
        ArrayList           _transCrvs          = new ArrayList();
        /// <summary>
        /// Starts as an empty array rather than null, so getGapPolygons can clone it and draw can
        /// loop over it before setGapPolygons has run.
        /// </summary>
        ArrayList[]         _gapPolygons        = new ArrayList[0];
        /// <summary>
        /// True from construction and cleared only by notifyUpdateComplete; notifyCommandDone
        /// reports a change while it is set.
        /// </summary>
        bool                _updatePatches      = true;
        /// <summary>
        /// While true, updateIntersection rebuilds the curves from scratch; once
        /// notifyUpdateComplete clears it, updateIntersection only re-places intersection points
        /// until notifyModelChanged or notifySurfaceChanged sets it again.
        /// </summary>
        bool                _updateCurves       = true;
        /// <summary>
        /// Together with _transforming, decides whether a query must start a transform first:
        /// neither set means the transformed set is stale or was never built.
        /// </summary>
        bool                _transformed        = false;
        bool                _transforming       = false;
        /// <summary>
        /// Pending change still to be reported; notifyCommandDone clears it only when a handler is
        /// attached, so without listeners it stays set.
        /// </summary>
        bool                _changed            = true;

        /// <summary>
        /// One polyline of points; IsTrimmedRegion marks missing-section curves, and false marks
        /// ordinary intersection curves.
        /// </summary>
        class SliceCurve
        {
            public bool         IsTrimmedRegion = false;
            public ArrayList    Points          = new ArrayList();

            public SliceCurve(ArrayList pnts, bool isTrimmedRegion)
            {
                // AddRange copies the references into a new list, so later changes to the caller's
                // list do not alter this curve.
                Points.AddRange(pnts);
                IsTrimmedRegion = isTrimmedRegion;
            }

            /// <summary>
            /// Copies the point references into a new list: both curves share the same point
            /// objects, but removing or inserting in one list leaves the other unchanged.
            /// </summary>
            public SliceCurve(SliceCurve crv)
            {
                Points.AddRange(crv.Points);
                IsTrimmedRegion = crv.IsTrimmedRegion;
            }

            /// <summary>
            /// Orders curves by the squared distance from their first point to the given reference
            /// point. Curves with no points, or objects that are not SliceCurve, compare equal to
            /// everything.
            /// </summary>
            public class SortSurfCurves : System.Collections.IComparer
            {
                double[]    _begPntMS;

                public SortSurfCurves(double[] begPntMS)
                {
                    _begPntMS = begPntMS;
                }

                public int Compare(
                    object      x, 
                    object      y)
                {
                    SliceCurve NodeA = x as SliceCurve;
                    SliceCurve NodeB = y as SliceCurve;
                
                    if (NodeA != null && NodeB != null)
                    {
                        double[] crvBegAMS = (NodeA.Points.Count != 0) ? (NodeA.Points[0] as XSectPoint).getBaseCoordsMS() : null;
                        double[] crvBegBMS = (NodeB.Points.Count != 0) ? (NodeB.Points[0] as XSectPoint).getBaseCoordsMS() : null;
                        if (crvBegAMS != null && crvBegBMS != null)
                        {
                            // The dimension argument is 2, so only X and Y of the model-space
                            // coordinates enter the distance; e.g. first points at (3,4) and (6,8)
                            // from a reference at the origin give 25 and 100, so the first curve
                            // sorts earlier.
                            double dA = mbMathUtils.segLengthSq(2, crvBegAMS, _begPntMS);
                            double dB = mbMathUtils.segLengthSq(2, crvBegBMS, _begPntMS);
                            if (dA < dB)
                                return -1;
                            else if (dA > dB)
                                return 1;
                        }
                    }
                    return 0;
                }
            }
        }

        /// <summary>
        /// Both lists start empty and _updateCurves starts true, so the first updateIntersection
        /// call builds curves rather than only re-placing points.
        /// </summary>
        internal XSectSliceSurfCurve(
            XSectSlice          slice, 
            mbSurfaceFeature    surf)
        {
            _slice = slice;
            _surf = surf;
        }

        public event XSectEventHandler Notify
        {
            // Synchronized add and remove lock on the instance, so concurrent subscribe and
            // unsubscribe calls do not lose handlers.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _notifyHandler += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _notifyHandler -= value; }
        }

        public IXSectSlice Slice
        {
            get { return _slice; }
        }

        public mbSurfaceFeature Surface
        {
            get { return _surf; }
        }

        public int NumIntCrvs
        {
            // Counts trimmed curves too; it reads whichever set is in use and does not trigger a
            // transform.
            get { return _transCrvs.Count != 0 ? _transCrvs.Count : _baseCrvs.Count; }
        }

        /// <summary>
        /// Appends the live Points lists of the non-trimmed transformed curves, not copies, so a
        /// caller that edits them edits the curves. While a transform is under way no new transform
        /// is started and the current transformed lists are returned as they are.
        /// </summary>
        public void findIntersectionCurves(ArrayList curves)
        {
            if (!_transformed && !_transforming)
                _slice.getCrossSection().getTransformEngine().transformModel();
            foreach (SliceCurve crv in _transCrvs)
            {
                if (!crv.IsTrimmedRegion)
                    curves.Add(crv.Points);
            }

        }

        public void findMissingSectionCurves(ArrayList curves)
        {
            if (!_transformed && !_transforming)
                _slice.getCrossSection().getTransformEngine().transformModel();
            foreach (SliceCurve crv in _transCrvs)
            {
                if (crv.IsTrimmedRegion)
                    curves.Add(crv.Points);
            }

        }

        /// <summary>
        /// Keeps every point that is not soft, plus the first and last point when includeEndPnts is
        /// set. For a curve [soft A, int B, soft C, welltop D] with ends included the result is [A,
        /// B, D]; without ends it is [B, D].
        /// </summary>
        public void findStraightLineCurves(ArrayList curves, bool includeEndPnts)
        {
            if (!_transformed && !_transforming)
                _slice.getCrossSection().getTransformEngine().transformModel();
            ArrayList pts = new ArrayList();                //  used to pass the coords to the curve constructor
            int i;                                          //  complicated by making the new curve an array list.
            foreach (SliceCurve crv in _transCrvs)
            {
                if (!crv.IsTrimmedRegion)
                {
                    for (i = 0; i < crv.Points.Count; i++)
                    {
                        if (!(crv.Points[i] is IXSectPointSoft) ||
                            (includeEndPnts && (i == 0 || i == crv.Points.Count - 1)))
                            pts.Add(crv.Points[i]);
                    }
                    // A curve that contributes no points adds no empty list; pts is only replaced
                    // once it has been handed to the caller, so it is reused after an empty curve.
                    if (pts.Count != 0)
                    {
                        curves.Add(pts);
                        pts = new ArrayList();
                    }
                }
            }

        }

        /// <summary>
        /// Same filter as findStraightLineCurves, but only well-top points pass, plus the first and
        /// last point when includeEndPnts is set; a curve [soft A, welltop B, soft C] with ends
        /// gives [A, B, C], and without them [B].
        /// </summary>
        public void findWellCurves(
            ArrayList       curves, 
            bool            includeEndPnts)
        {
            if (!_transformed && !_transforming)
                _slice.getCrossSection().getTransformEngine().transformModel();
            ArrayList pts = new ArrayList();                //  used to pass the coords to the curve constructor
            int i;                                          //  complicated by making the new curve an array list.
            foreach (SliceCurve crv in _transCrvs)
            {
                if (!crv.IsTrimmedRegion)
                {
                    for (i = 0; i < crv.Points.Count; i++)
                    {
                        if (crv.Points[i] is IXSectPointWelltop ||
                            (includeEndPnts && (i == 0 || i == crv.Points.Count - 1)))
                            pts.Add(crv.Points[i]);
                    }
                    if (pts.Count != 0)
                    {
                        curves.Add(pts);
                        pts = new ArrayList();
                    }
                }
            }

        }

        /// <summary>
        /// Collects well tops, soft points and restored tops linked to the given well, from the
        /// transformed set when it has curves and the base set otherwise. It does not start a
        /// transform and returns an empty array when nothing matches.
        /// </summary>
        internal IXSectPoint[] findPointsOnWell(
            mbWell      well)
        {
            ArrayList crvs = _transCrvs.Count != 0 ? _transCrvs : _baseCrvs;
            ArrayList pts = new ArrayList();
            foreach (SliceCurve crv in crvs)
            {
                foreach (XSectPoint pnt in crv.Points)
                {
                    XSectPointWelltop top = pnt as XSectPointWelltop;
                    XSectPointSoft soft = pnt as XSectPointSoft;
                    XSectPointRestoredTop ret = pnt as XSectPointRestoredTop;
                    // && binds tighter than ||, so these are three separate type-and-well tests,
                    // any of which selects the point.
                    if (top != null && top.WellTop.getWell() == well ||
                        soft != null && soft.Well == well ||
                        ret != null && ret.Well == well)
                    {
                        pts.Add(pnt);
                    }
                }
            }
            IXSectPoint[] retPts = new IXSectPoint[pts.Count];
            if (pts.Count != 0)
                pts.CopyTo(retPts);
            return retPts;
        }

        public ArrayList[] getGapPolygons()
        {
            if (!_transformed && !_transforming)
                _slice.getCrossSection().getTransformEngine().transformModel();
            // Clone copies only the array, so the caller gets the same polygon lists and point
            // objects, but replacing entries in the returned array does not touch this object.
            return _gapPolygons.Clone() as ArrayList[];
        }

        /// <summary>
        /// Scans every point of the transformed curves for the smallest squared 3D distance to the
        /// given coordinates, using getCoords. Trimmed curves are included only when includeMSPnts
        /// is set. It returns null when the transformed set is empty, since it neither starts a
        /// transform nor falls back to the base curves.
        /// </summary>
        public IXSectPoint getClosestPoint(
            bool    includeMSPnts,
            double  xCoord,
            double  yCoord,
            double  zCoord)
        {
            // Starting at 1e38 lets any real point win the first comparison.
            double distSq = 1.0e+38;
            XSectPoint closePnt = null;
            double[] coords;
            double pntDistSq;
            foreach (SliceCurve crv in _transCrvs)
            {
                if (includeMSPnts || !crv.IsTrimmedRegion)
                {
                    foreach (XSectPoint pnt in crv.Points)
                    {
                        coords = pnt.getCoords();
                        pntDistSq = mbMathUtils.segLengthSq3D(xCoord, yCoord, zCoord,
                            coords[0], coords[1], coords[2]);
                        if (pntDistSq < distSq)
                        {
                            closePnt = pnt;
                            distSq = pntDistSq;
                        }
                    }
                }
            }
            return closePnt;
        }

        /// <summary>
        /// Uses the first curve, which after the sort in updateIntersection is the one whose first
        /// point lies nearest the slice end point. nextPnt gets the second point and stays
        /// unchanged when the curve has only one point; null comes back when there is no curve or
        /// the first curve is empty.
        /// </summary>
        public IXSectPoint getFirstPoint(
            ref IXSectPoint     nextPnt)
        {
            ArrayList crvs = _transCrvs.Count == 0 ? _baseCrvs : _transCrvs;
            if (crvs.Count != 0)
            {
                SliceCurve crv = crvs[0] as SliceCurve;
                if (crv.Points.Count != 0)
                {
                    if (crv.Points.Count > 1)
                        nextPnt = crv.Points[1] as IXSectPoint;
                    return crv.Points[0] as IXSectPoint;
                }
            }
            return null;

        }

        /// <summary>
        /// With exactly one curve, returns its last point and, if present, the one before it. With
        /// several curves, it picks the curve whose last point is farthest in XY from findEndsMS;
        /// e.g. squared distances of 9 and 25 select the second curve.
        /// </summary>
        public IXSectPoint getLastPoint( 
            ref IXSectPoint     nextPnt)
        {
            ArrayList crvs = _transCrvs.Count == 0 ? _baseCrvs : _transCrvs;
            if (crvs.Count == 1)
            {
                SliceCurve crvOne = crvs[0] as SliceCurve;
                if (crvOne.Points.Count > 0)
                {
                    if (crvOne.Points.Count > 1)
                        nextPnt = crvOne.Points[crvOne.Points.Count - 2] as IXSectPoint;
                    return crvOne.Points[crvOne.Points.Count - 1] as XSectPoint;
                }
                else 
                    return null;
            }

            double[] end = (Slice as XSectSlice).findEndsMS();
            // Starting at -1 means the first curve with points is always taken, even when its last
            // point lies exactly on the end point.
            double dist = -1.0;
            IXSectPoint retPnt = null;
            IXSectPoint retNextPnt = null;
            foreach (SliceCurve crv in crvs)
            {
                if (crv.Points.Count != 0)
                {
                    XSectPoint pnt = crv.Points[crv.Points.Count - 1] as XSectPoint;
                    double[] pntCoords = pnt.getBaseCoordsMS();
                    double distTmp = mbMathUtils.segLengthSq(2, pntCoords, end);
                    if (distTmp > dist)
                    {
                        dist = distTmp;
                        retPnt = pnt;
                        // A one-point curve has no neighbour, so retNextPnt is reset to null.
                        retNextPnt = (crv.Points.Count > 1) ? crv.Points[crv.Points.Count - 2] as IXSectPoint : null;
                    }
                }
            }
            // In the multi-curve case nextPnt is always overwritten, with null when no curve has
            // points, unlike the single-curve branch, which leaves it untouched.
            nextPnt = retNextPnt;
            return retPnt;
        }

        /// <summary>
        /// Rebuilds or refreshes the base curves from the surface intersection. pntsToAdd holds the
        /// hard points on the slice; those matched to curve vertices are removed from it by
        /// addCurve, and the rest are inserted afterwards.
        /// </summary>
        internal void updateIntersection( 
            //  list of curves where each curve is a list of cords.
            gsSS3DUtils.xSectSurfInscnCrv[] crvs,
            ArrayList       pntsToAdd) // Intersection pnts Intersection graph plotting pnts together
        {
            // When the curves are current, only the intersection points are re-placed and the
            // curves keep their shape.
            if (!_updateCurves)
            {
                _replaceIntersectionPnts(pntsToAdd);
                return;
            }

            double setTol = _slice.ToleranceMeters;
            // Distances are compared squared throughout, so a tolerance of 0.5 m gives 0.25.
            double setTolSq = Math.Pow(setTol, 2.0);
            foreach (gsSS3DUtils.xSectSurfInscnCrv crv in crvs)
                addCurve(crv, setTolSq, pntsToAdd);

            // Sorting happens after every curve is added and before the leftover points are
            // inserted, so addPntToCurves visits curves in distance order and, among curves that
            // fit, inserts into the first.
            double[] endMS = _slice.findEndsMS();
            SliceCurve.SortSurfCurves sortSurfCrvs = new SliceCurve.SortSurfCurves(endMS);
            _baseCrvs.Sort(sortSurfCrvs);
            addPntsToCurves(pntsToAdd);
            // Soft well points are attached only after hard points are in place, since
            // _addSoftWellPoints inspects each curve's first and last points.
            if (_slice.CrossSection.AddSoftWellPoints)
                _addSoftWellPoints();
        }

        /// <summary>
        /// Takes every XSectPointInt that is in pntsToAdd out of the base curves, then inserts the
        /// whole toAdd list again so each point lands at its current position, and finally
        /// reattaches boundary constraints because neighbours may have changed.
        /// </summary>
        private void _replaceIntersectionPnts(ArrayList pntsToAdd) // Intersection pnts Intersection graph plotting pnts together
        {
            ArrayList pnts = new ArrayList();
            ArrayList toAdd = new ArrayList(pntsToAdd);
            foreach (SliceCurve crv in _baseCrvs)
            {
                pnts.Clear();
                foreach (XSectPoint pnt in crv.Points)
                {
                    if (pnt is XSectPointInt && pntsToAdd.Contains(pnt))
                    {
                        pnts.Add(pnt);
                        if (!toAdd.Contains(pnt))
                            toAdd.Add(pnt);
                    }
                }
                // Removal runs after the inner loop because changing an ArrayList while
                // enumerating it makes the enumerator throw.
                foreach (XSectPoint pnt in pnts)
                    crv.Points.Remove(pnt);
            }
              if (toAdd.Count > 0)
                addPntsToCurves(toAdd);


            // Runs over every curve, not only the changed ones, since any insertion can change
            // which point precedes an intersection point.
            foreach (SliceCurve crv in _baseCrvs)
                updateBndryPairConstraintPnts(crv);
        }

        /// <summary>
        /// pnts holds user-space coordinates after toUserSpace, while x, y and z are converted back
        /// to model space for matching against hard points. New soft points are therefore built
        /// from user-space values.
        /// </summary>
        unsafe private void addCurve(
            gsSS3DUtils.xSectSurfInscnCrv     crv,
            double          tolSq,
            ArrayList       slicePnts) // Intersection pnts Intersection graph plotting pnts together
        {
            mbDoubleVector pnts = new mbDoubleVector(crv.getCoords());
            _slice.CrossSection.Project.getCoordSystem().toUserSpace(pnts, 3);
            ArrayList crvPnts = new ArrayList();
            
            int numPnts = pnts.Count / 3;
            for (int i = 0; i < numPnts; ++i)
            {
                // End vertices only snap to a hard point that coincides with them (within 1e-10
                // squared), while interior vertices accept anything within the squared slice
                // tolerance.
                double tol = (i == 0 || i == numPnts - 1) ? 0.0000000001 : tolSq;

                double x = pnts[i * 3];
                double y = pnts[i * 3 + 1];
                double z = pnts[i * 3 + 2];
                double distSq = 1.0e+38;
                _slice.CrossSection.Project.getCoordSystem().toModelSpace3(&x, &y, &z);
                // Returns the nearest remaining hard point and its squared distance, or null with
                // 1e38 when the list is empty.
                IXSectPoint intPnt = _findHardPnt(slicePnts, x, y, z, ref distSq);

                //  make sure the found intersection point is suitable, if not
                //  create a new soft point
                if (intPnt != null && distSq > tol)
                    intPnt = null;

                //  we don't want two points that are too close together or in the wrong direction
                //  to create a valid curve, so keep only the first one in a cluster and make
                //  sure it's ok as a curve.
                if (intPnt != null)
                {
                    // Skips the following vertices that lie no farther from the matched hard point
                    // than the matched vertex did, so one hard point stands for a cluster. With a
                    // match at 0.04 and next vertices at 0.01 and 0.09, the first is skipped and
                    // the loop stops before the second, which the outer loop handles next.
                    double[] pntCoords = (intPnt as XSectPoint).getBaseCoordsMS();
                    for (; i + 1 < numPnts; i++)
                    {
                        int j = (i + 1) * 3;
                        double[] nextPnt = new double[] { pnts[j], pnts[j + 1], pnts[j + 2] };
                        _slice.CrossSection.Project.getCoordSystem().toModelSpace3(nextPnt);
                        double distNextSq = mbVecUtils.xVecDistSq(pntCoords, nextPnt);

                        if (distNextSq > distSq)
                            break;
                    }
                }

                if (intPnt == null)
                {
                    // For curves of more than two vertices, a new soft point within the squared
                    // tolerance of the last kept point is dropped. At the final vertex it is kept
                    // instead and a preceding soft point is removed, so the curve still ends at
                    // the true end; two-vertex curves skip the test.
                    bool addPnt = true;
                    if (crvPnts.Count > 0 && numPnts != 2)
                    {
                        double[] lastPnt = (crvPnts[crvPnts.Count - 1] as XSectPoint).getBaseCoordsMS();
                        addPnt = mbMathUtils.segLengthSq3D(lastPnt[0], lastPnt[1], lastPnt[2], x, y, z) > tolSq;
                        if (!addPnt && i == numPnts - 1)
                        {
                            addPnt = true;
                            if (crvPnts[crvPnts.Count-1] is XSectPointSoft)
                                crvPnts.RemoveAt(crvPnts.Count - 1);
                        }
                    }

                    // i was not advanced on this path, so these are the user-space coordinates of
                    // the current vertex.
                    if (addPnt)
                        intPnt = new XSectPointSoft(_slice, _surf, null, 
                            pnts[i * 3],
                            pnts[i * 3 + 1],
                            pnts[i * 3 + 2]);
                }
                else
                {
                    // The listener lets pnt_Notify drop the point from the curves when it is
                    // removed. Taking it out of slicePnts stops later vertices from matching it
                    // and keeps addPntsToCurves from inserting it twice.
                    intPnt.Notify += new XSectEventHandler(pnt_Notify);
                    slicePnts.Remove(intPnt);
                }

                if (intPnt != null)
                    crvPnts.Add(intPnt);

            }

            if (crvPnts.Count != 0)
            {
                // Compares the XY distance of the first and last vertex to the slice start; e.g.
                // 100 for the first and 4 for the last reverses the curve, so every curve runs
                // from its end nearer the start.
                double[] begEnd = _slice.findStartPoint();
                double begDist = mbMathUtils.segLengthSq3D(pnts[0], pnts[1], 0.0, begEnd[0], begEnd[1], 0.0);
                double endDist = mbMathUtils.segLengthSq3D(pnts[pnts.Count - 3], pnts[pnts.Count - 2], 0.0,
                    begEnd[0], begEnd[1], 0.0);
                if (begDist > endDist)
                    crvPnts.Reverse();
                _changed = true;
                SliceCurve newCrv = new SliceCurve(crvPnts, false);
                _baseCrvs.Add(newCrv);
                // Constraints are attached only after reversal, because each intersection point
                // takes its neighbour from the final order.
                updateBndryPairConstraintPnts(newCrv);
            }
        }

        /// <summary>
        /// Each intersection point gets the point before it as neighbour, and the first point gets
        /// the second. For [A int, B soft, C int], A and C are both paired with B; a one-point
        /// curve passes null.
        /// </summary>
        private void updateBndryPairConstraintPnts(SliceCurve crv)
        {
            int n = crv.Points.Count;
            for (int i = 0; i < n; ++i)
            {
                XSectPointInt pnt = crv.Points[i] as XSectPointInt;
                if (pnt != null)
                {
                    int prevPntId = -1;
                    if (i != 0)
                        prevPntId = i - 1;
                    else if (i == 0 && n > 1)
                        prevPntId = 1;      // Since i = 0 chose the second pnt in the list as a neighbor.
                    XSectPoint prevPnt = (prevPntId != -1) ? crv.Points[prevPntId] as XSectPoint : null;
                    pnt.attachBndryConstraints(Surface, prevPnt);
                }
            }
        }
        internal bool empty()
        {
            // Looks only at base curves, so a curve set that is waiting for a transform still
            // counts as not empty.
            return _baseCrvs.Count == 0;
        }

        #region IDisposable Members

        /// <summary>
        /// Soft points belong to this object and are disposed. The other point kinds are shared, so
        /// the listener is removed from them and they are only dropped from the lists.
        /// </summary>
        public void Dispose()
        {
            // The removed event is raised first, while slice and surface are still set, so
            // listeners can read them.
            if (_notifyHandler != null)
                _notifyHandler(this, new XSectEventRemovedArgs(_slice.CrossSection, this));

            // Transformed lists are only cleared, and their points are neither disposed nor
            // unhooked here.
            _transCrvs.Clear();
            foreach (SliceCurve crv in _baseCrvs)
            {
                foreach (IXSectPoint pnt in crv.Points)
                {
                    //  destroy the object if the curve owns it, otherwise disconnect the listener
                    if (pnt is XSectPointSoft)
                        (pnt as IDisposable).Dispose();
                    else
                        pnt.Notify -= new XSectEventHandler(pnt_Notify);
                }
            }
            _baseCrvs.Clear();

            _slice = null;
            _surf = null;
        }

        #endregion

        internal void notifyModelChanged()
        {
            // Transformed state is dropped first, which also notifies the transformed points,
            // before the base points are disposed or unhooked.
            notifyTransformChanged();
            foreach (SliceCurve crv in _baseCrvs)
            {
                foreach (IXSectPoint pnt in crv.Points)
                {
                    //  destroy the object if the curve owns it, otherwise disconnect the listener
                    if (pnt is XSectPointSoft)
                        (pnt as IDisposable).Dispose();
                    else
                        pnt.Notify -= new XSectEventHandler(pnt_Notify);
                }
            }
            _baseCrvs.Clear();

            // Forces the next updateIntersection to rebuild the curves from scratch.
            _updateCurves = true;
        }

        internal void notifySurfaceChanged(
            mbSurfaceFeature    surface)
        {
            // Differs from notifyModelChanged in that each kept hard point is also told its
            // transform changed.
            notifyTransformChanged();
            foreach (SliceCurve crv in _baseCrvs)
            {
                foreach (XSectPoint pnt in crv.Points)
                {
                    //  destroy the object if the curve owns it, otherwise disconnect the listener
                    if (pnt is XSectPointSoft)
                        pnt.Dispose();
                    else
                    {
                        pnt.Notify -= new XSectEventHandler(pnt_Notify);
                        pnt.notifyTransformChanged();
                    }
                }
            }
            _baseCrvs.Clear();

            _updateCurves = true;
        }

        internal void notifyUpdateComplete()
        {
            // From here on updateIntersection only re-places intersection points, and
            // notifyCommandDone reports a change only when _changed is set.
            _updateCurves = false;
            _updatePatches = false;
        }

        /// <summary>
        /// Drops the well top from both sets without unhooking its listener or disposing it. Remove
        /// takes out only the first occurrence in each curve.
        /// </summary>
        internal void notifyWelltopRemovedFromSlice(
            XSectPointWelltop   top)
        {
            foreach (SliceCurve transCrv in _transCrvs)
            {
                if (transCrv.Points.Contains(top))
                    transCrv.Points.Remove(top);
            }
            foreach (SliceCurve crv in _baseCrvs)
            {
                if (crv.Points.Contains(top))
                    crv.Points.Remove(top);
            }
        }

        #region IDbgViewable Members

        /// <summary>
        /// Debug drawing: gap polygons in dark green, curves in a colour by feature type,
        /// missing-section curves in blue, then one point set per point kind. It returns the viewer
        /// object ids, an empty array when viewer is null.
        /// </summary>
        public int[] draw(
            mbViewer    viewer)
        {
            mbIntVector draws = new mbIntVector();

            if (viewer != null)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendFormat("Slice: {0}, Surf: {1}", (Slice as XSectSlice).Id, Surface.getName());
                string dispName = sb.ToString();

                ArrayList crvs = new ArrayList();
                // Called so that a transform runs before _transCrvs and _gapPolygons are read.
                findIntersectionCurves(crvs);
                
                mbIntVector numPnts = new mbIntVector();
                // A single count entry is reused for each draw call.
                numPnts.Add(0);
                
                if (_gapPolygons != null && _gapPolygons.Length > 0)
                {
                    viewer.setColor(0.0, 0.5, 0.0);
                    foreach (ArrayList crv in _gapPolygons)
                    {
                        if (crv.Count != 0)
                        {
                            mbDoubleVector coords = new mbDoubleVector();
                            foreach (IXSectPoint pnt in crv)
                                coords.AddRange(pnt.getCoords());
                            // Repeating the first point closes the polygon, so a triangle is drawn
                            // with 4 points; gap polygons are converted to model space but not
                            // Z-scaled.
                            coords.AddRange((crv[0] as IXSectPoint).getCoords());
                            Slice.CrossSection.Project.getCoordSystem().toModelSpace(coords, 3);

                            // Gap polygons pass the full point count, while the curve loops below
                            // pass one less than the point count.
                            numPnts[0] = coords.Count / 3;
                            int id = viewer.drawPntsAndEnds(coords, numPnts);
                            viewer.setObjectLogText(id, dispName);
                            draws.Add(id);
                        }
                    }
                }

                double red, green, blue;
                // Volume and original features draw green, all others red; trimmed curves are
                // switched to magenta inside the loop.
                if (Surface.getFeatureType() == mbFeatureEnum.FEATURE_VOLUME ||
                    Surface.getFeatureType() == mbFeatureEnum.FEATURE_ORIGINAL)
                {
                    red = blue = 0.0;
                    green = 1.0;
                }
                else
                {
                    red = 1.0;
                    blue = green = 0.0;
                }

                //  draw the intersection curves
                mbDoubleVector pnts = new mbDoubleVector();
                mbDoubleVector bopPntsCoords = new mbDoubleVector();
                mbDoubleVector uncfPntsCoords = new mbDoubleVector();
                mbDoubleVector pntsInt = new mbDoubleVector();
                mbDoubleVector pntsPoly = new mbDoubleVector();
                mbDoubleVector pntsSurface = new mbDoubleVector();
                mbDoubleVector pntsWell = new mbDoubleVector();
                mbDoubleVector pntsMissTop = new mbDoubleVector();
                mbDoubleVector pntsSoftWell = new mbDoubleVector();
                mbDoubleVector pntsRestoredTop = new mbDoubleVector();
                
                // Each transformed curve is drawn as a polyline. For non-trimmed curves each point
                // is also sorted into one bucket by type, where the first matching test wins, so
                // the order of the tests decides where a point that matches several goes. Soft
                // points without a well go into no bucket.
                foreach (SliceCurve crv in _transCrvs)
                {
                    ArrayList points = crv.Points;
                    pnts.Clear();

                    foreach (IXSectPoint pntCoords in points)
                    {
                        pnts.AddRange(pntCoords.getCoords());

                        if (!crv.IsTrimmedRegion)
                        {
                            if (pntCoords is XSectPointSoft)
                            {
                                if ((pntCoords as XSectPointSoft).Well != null)
                                    pntsSoftWell.AddRange(pntCoords.getCoords());
                            }
                            else if (pntCoords is XSectPointIntUnconf)
                                uncfPntsCoords.AddRange(pntCoords.getCoords());
                            else if (pntCoords is XSectPointIntBOP)
                                bopPntsCoords.AddRange(pntCoords.getCoords());
                            else if (pntCoords is XSectPointInt)
                                pntsInt.AddRange(pntCoords.getCoords());
                            else if (pntCoords is XSectPointPolyline)
                                pntsPoly.AddRange(pntCoords.getCoords());
                            else if (pntCoords is XSectPointSurf)
                                pntsSurface.AddRange(pntCoords.getCoords());
                            else if (pntCoords is XSectPointWelltop)
                            {
                                pntsWell.AddRange(pntCoords.getCoords());
                                // A well top also contributes its missing tops and their restored
                                // tops, even though those need not be on the curve.
                                foreach (XSectPointMissingTop missTop in (pntCoords as XSectPointWelltop).getMissingTops())
                                {
                                    pntsMissTop.AddRange(missTop.getCoords());
                                    foreach (XSectPointRestoredTop ret in missTop.findRestoredTops())
                                        pntsRestoredTop.AddRange(ret.getCoords());
                                }
                            }
                            else if (pntCoords is XSectPointRestoredTop)
                            {
                                pntsRestoredTop.AddRange(pntCoords.getCoords());
                            }
                        }
                    }
                    // Conversion to model space happens before Z scaling, so DrawZScale acts on
                    // model-space heights.
                    Slice.CrossSection.Project.getCoordSystem().toModelSpace(pnts, 3);   

                    for (int j = 0; j < pnts.Count; j += 3)
                        pnts[j + 2] *= DrawZScale;
                    
                    numPnts.Clear();
                    numPnts.Add(pnts.Count / 3 - 1);
                    if (crv.IsTrimmedRegion)
                        viewer.setColor(1.0, 0.0, 1.0);
                    else
                        viewer.setColor(red, green, blue);

                    int id = viewer.drawPntsAndEnds(pnts, numPnts);
                    viewer.setObjectLogText(id, dispName);
                    draws.Add(id);
                }

                // These trimmed curves were already drawn in magenta in the loop above; here they
                // are drawn again in blue, without log text.
                crvs.Clear();
                findMissingSectionCurves(crvs);

                viewer.Blue();
                foreach (ArrayList crv in crvs)
                {
                    pnts.Clear();
                    foreach (IXSectPoint pnt in crv)
                        pnts.AddRange(pnt.getCoords());
                    Slice.CrossSection.Project.getCoordSystem().toModelSpace(pnts, 3);
                    for (int j = 0; j < pnts.Count; j += 3)
                        pnts[j + 2] *= DrawZScale;

                    numPnts.Clear();
                    numPnts.Add(pnts.Count / 3 - 1);
                    draws.Add(viewer.drawPntsAndEnds(pnts, numPnts));
                }

                // Each non-empty bucket is converted, Z-scaled and drawn as a labelled point set
                // in its own colour; empty buckets produce no draw id.
                if (bopPntsCoords.Count != 0)
                {
                    viewer.Red();
                    Slice.CrossSection.Project.getCoordSystem().toModelSpace(bopPntsCoords, 3);
                    for (int i = 0; i < bopPntsCoords.Count; i += 3)
                        bopPntsCoords[i + 2] *= DrawZScale;
                    int id = viewer.drawPointSet(bopPntsCoords);
                    viewer.setObjectLogText(id, "Bop Pnts");
                    draws.Add(id);
                }
                if (uncfPntsCoords.Count != 0)
                {
                    viewer.Gold();
                    Slice.CrossSection.Project.getCoordSystem().toModelSpace(uncfPntsCoords, 3);
                    for (int i = 0; i < uncfPntsCoords.Count; i += 3)
                        uncfPntsCoords[i + 2] *= DrawZScale;
                    int id = viewer.drawPointSet(uncfPntsCoords);
                    viewer.setObjectLogText(id, "Unconformity Pnts");
                    draws.Add(id);
                }
                if (pntsInt.Count != 0)
                {
                    viewer.DarkGreen();
                    Slice.CrossSection.Project.getCoordSystem().toModelSpace(pntsInt, 3);
                    for (int i = 0; i < pntsInt.Count; i += 3)
                        pntsInt[i + 2] *= DrawZScale;
                    int id = viewer.drawPointSet(pntsInt);
                    viewer.setObjectLogText(id, "Intersection Pnts");
                    draws.Add(id);
                }
                if (pntsPoly.Count != 0)
                {
                    viewer.Orange();
                    Slice.CrossSection.Project.getCoordSystem().toModelSpace(pntsPoly, 3);
                    for (int i = 0; i < pntsPoly.Count; i += 3)
                        pntsPoly[i + 2] *= DrawZScale;
                    int id = viewer.drawPointSet(pntsPoly);
                    viewer.setObjectLogText(id, "Poly Pnts");
                    draws.Add(id);
                }
                if (pntsSurface.Count != 0)
                {
                    viewer.Purple();
                    Slice.CrossSection.Project.getCoordSystem().toModelSpace(pntsSurface, 3);
                    for (int i = 0; i < pntsSurface.Count; i += 3)
                        pntsSurface[i + 2] *= DrawZScale;
                    int id = viewer.drawPointSet(pntsSurface);
                    viewer.setObjectLogText(id, "Surface Pnts");
                    draws.Add(id);
                }
                if (pntsWell.Count != 0)
                {
                    viewer.DarkBlue();
                    Slice.CrossSection.Project.getCoordSystem().toModelSpace(pntsWell, 3);
                    for (int i = 0; i < pntsWell.Count; i += 3)
                        pntsWell[i + 2] *= DrawZScale;
                    int id = viewer.drawPointSet(pntsWell);
                    viewer.setObjectLogText(id, "Well Tops");
                    draws.Add(id);
                }
                if (pntsSoftWell.Count != 0)
                {
                    viewer.Yellow();
                    Slice.CrossSection.Project.getCoordSystem().toModelSpace(pntsSoftWell, 3);
                    for (int i = 0; i < pntsSoftWell.Count; i += 3)
                        pntsSoftWell[i + 2] *= DrawZScale;
                    int id = viewer.drawPointSet(pntsSoftWell);
                    viewer.setObjectLogText(id, "Soft Well Pnts");
                    draws.Add(id);
                }
                if (pntsMissTop.Count != 0)
                {
                    viewer.Magenta();
                    Slice.CrossSection.Project.getCoordSystem().toModelSpace(pntsMissTop, 3);
                    for (int i = 0; i < pntsMissTop.Count; i += 3)
                        pntsMissTop[i + 2] *= DrawZScale;
                    int id = viewer.drawPointSet(pntsMissTop);
                    viewer.setObjectLogText(id, "Missing Tops");
                    draws.Add(id);
                }
                if (pntsRestoredTop.Count != 0)
                {
                    viewer.Beige();
                    Slice.CrossSection.Project.getCoordSystem().toModelSpace(pntsRestoredTop, 3);
                    for (int i = 0; i < pntsRestoredTop.Count; i += 3)
                        pntsRestoredTop[i + 2] *= DrawZScale;
                    int id = viewer.drawPointSet(pntsRestoredTop);
                    viewer.setObjectLogText(id, "Restored Tops");
                    draws.Add(id);
                }
            }
            int[] retIds = new int[draws.Count];
            draws.CopyTo(retIds);
            return retIds;
        }

        #endregion

        #region IXSectTransformable Members

        /// <summary>
        /// Seeds the transformed set from the base set when it is empty, then hands out the live
        /// Points lists of non-trimmed curves so the transform can edit them in place.
        /// </summary>
        internal void getTransIntCrvs(ArrayList  curves)
        {
            if (_transCrvs.Count == 0)
            {
                foreach (SliceCurve crv in _baseCrvs)
                    _transCrvs.Add(new SliceCurve(crv));
            }
            foreach (SliceCurve crv in _transCrvs)
            {
                if (!crv.IsTrimmedRegion)
                    curves.Add(crv.Points);
            }
        }

        internal void getTransMissingCrvs(ArrayList  curves)
        {
            // The seeding is the same as in getTransIntCrvs, so whichever of the two runs first
            // builds the transformed set.
            if (_transCrvs.Count == 0)
            {
                foreach (SliceCurve crv in _baseCrvs)
                    _transCrvs.Add(new SliceCurve(crv));
            }
            foreach (SliceCurve crv in _transCrvs)
            {
                if (crv.IsTrimmedRegion)
                    curves.Add(crv.Points);
            }
        }

        /// <summary>
        /// Setting _transforming first keeps the queries from starting another transform while this
        /// one runs. The copies are rebuilt from the base set and every point is notified; each
        /// point must implement IXSectTransformable, or the foreach cast throws
        /// InvalidCastException.
        /// </summary>
        public void notifyTransformBegin()
        {
            _transforming = true;
            _transCrvs.Clear();
            foreach (SliceCurve crv in _baseCrvs)
                _transCrvs.Add(new SliceCurve(crv));
            foreach (SliceCurve crv in _transCrvs)
            {
                foreach (IXSectTransformable pnt in crv.Points)
                    pnt.notifyTransformBegin();
            }
        }

        public void notifyTransformComplete()
        {
            // After this, queries read the transformed set directly until notifyTransformChanged
            // clears _transformed.
            _transformed = true;
            _transforming = false;
            foreach (SliceCurve crv in _transCrvs)
            {
                foreach (IXSectTransformable pnt in crv.Points)
                    pnt.notifyTransformComplete();
            }
        }

        public void notifyTransformChanged()
        {
            // A change is flagged only when a finished transform is being dropped, not when none
            // had completed.
            if (_transformed)
            {
                _transformed = false;
                _changed = true;
            }
            // Points are notified before the list is cleared, since afterwards they are no longer
            // reachable here.
            foreach (SliceCurve crv in _transCrvs)
            {
                foreach (IXSectTransformable pnt in crv.Points)
                    pnt.notifyTransformChanged();
            }
            _transCrvs.Clear();
            _gapPolygons = new ArrayList[0];
        }

        public bool hasBeenTransformed()
        {
            return _transformed;
        }

        #endregion


        internal void installTranIntersectionCrvs(ArrayList newCrvs)
        {
            installTranCurves(newCrvs, false);
        }

        internal void installTranMissingSectionCrvs(ArrayList newCrvs)
        {
            installTranCurves(newCrvs, true);
        }

        /// <summary>
        /// Replaces only the transformed curves of the given kind and keeps the others: with 2
        /// intersection curves and 1 trimmed, installing 3 intersection lists leaves the trimmed
        /// one plus 3 new curves.
        /// </summary>
        private void installTranCurves(ArrayList newCrvs, bool isTrimmed)
        {
            // Removal is collected first because the foreach over _transCrvs would throw if the
            // list changed during enumeration.
            ArrayList crvsToRemove = new ArrayList();
            foreach (SliceCurve crv in _transCrvs)
            {
                if (crv.IsTrimmedRegion == isTrimmed)
                    crvsToRemove.Add(crv);
            }
            foreach (SliceCurve oldCrv in crvsToRemove)
                _transCrvs.Remove(oldCrv);

            foreach (ArrayList crv in newCrvs)
                _transCrvs.Add(new SliceCurve(crv, isTrimmed));
        }

        internal bool notifyCommandDone()
        {
            // Returns true while any flag is set, even without a handler. _updateCurves and
            // _updatePatches are not cleared here, so it keeps returning true until
            // notifyUpdateComplete.
            bool retval = _changed || _updateCurves || _updatePatches;
            if (_changed || _updateCurves || _updatePatches)
            {
                if (_notifyHandler != null)
                {
                    _changed = false;
                    _notifyHandler(this, new XSectEventChangedArgs(Slice.CrossSection, this));
                }
            }
            return retval;
        }

        /// <summary>
        /// Turning the option on attaches soft well points. Turning it off removes the soft points
        /// linked to a well, once and at the end raising a changed event if anything was touched.
        /// </summary>
        internal void notifyFindSoftWellPntsChanged(bool findSoftPnts)
        {
            bool changed = false;
            if (findSoftPnts)
                changed |= _addSoftWellPoints();
            else
            {
                ArrayList rmPnts = new ArrayList();
                ArrayList removed = new ArrayList();
                foreach (SliceCurve crv in _transCrvs)
                {
                    rmPnts.Clear();
                    // Only interior points of transformed curves are examined, and points wrapped
                    // in XSectPointTransform are unwrapped to reach the soft point inside.
                    for (int i = 1; i < crv.Points.Count - 1; ++i)
                    {
                        XSectPointSoft pnt = (crv.Points[i] as XSectPointSoft);
                        if (pnt == null)
                        {
                            XSectPointTransform transPnt = crv.Points[i] as XSectPointTransform;
                            if (transPnt != null)
                                pnt = transPnt.WrappedPoint as XSectPointSoft;
                        }
                        if (pnt != null && pnt.Well != null)
                            rmPnts.Add(crv.Points[i]);
                    }
                    // rmPnts holds the points as the curve holds them, wrapped or not. The soft point
                    // itself is kept for disposal.
                    foreach (XSectPoint pnt in rmPnts)
                    {
                        crv.Points.Remove(pnt);
                        removed.Add(pnt is XSectPointTransform ? (pnt as XSectPointTransform).WrappedPoint : pnt);
                        changed = true;
                    }
                }
                // In base curves a well-linked soft point at either end is kept and only loses its
                // well, so the curve keeps its end; interior ones are removed.
                foreach (SliceCurve crv in _baseCrvs)
                {
                    rmPnts.Clear();
                    for (int i = 0; i < crv.Points.Count; ++i)
                    {
                        XSectPointSoft pnt = crv.Points[i] as XSectPointSoft;
                        if (pnt != null && pnt.Well != null)
                        {
                            if (i == 0 || i == crv.Points.Count - 1)
                                pnt.setWell(null);
                            else
                                rmPnts.Add(pnt);
                        }
                    }
                    foreach (XSectPointSoft pnt in rmPnts)
                    {
                        crv.Points.Remove(pnt);
                        removed.Add(pnt);
                        changed = true;
                    }
                }
                // Disposal waits until both sets have been processed.
                foreach (XSectPointSoft pnt in removed)
                    pnt.Dispose();
            }
            if (changed && _notifyHandler != null)
                _notifyHandler(this, new XSectEventChangedArgs(Slice.CrossSection, this));
        }

        /// <summary>
        /// gapPolygons must not be null, since its Length is read. A change is flagged only for a
        /// different array of different length, so replacing 2 polygons with 2 others does not set
        /// _changed.
        /// </summary>
        internal void setGapPolygons(ArrayList[] gapPolygons)
        {
            if (gapPolygons != _gapPolygons && gapPolygons.Length != _gapPolygons.Length)
                _changed = true;
            _gapPolygons = gapPolygons;
        }

        /// <summary>
        /// Tries the base curves in order and stops at the first whose segment lies within
        /// tolerance of the point, where addPntToCurveInterior has already inserted it. Otherwise
        /// it inserts beside the vertex reported by the nearest curve, one index further when the
        /// point belongs after it: vertex 3 and after gives index 4.
        /// </summary>
        private void addPntToCurves(XSectPoint pnt)
        {
            double minDistSq = 1.0e+38;
            double pntDistSq = 0.0;
            int crvPnt = -1;
            int crvPntAfter = -1;
            bool pntCrdBeforePnt = true;
            bool tmpBeforePnt = true;
            SliceCurve close = null;
            foreach (SliceCurve crv in _baseCrvs)
            {
                if (addPntToCurveInterior(pnt, crv.Points, ref pntDistSq, ref crvPntAfter, ref tmpBeforePnt))
                {
                    // Clearing close keeps the point from being inserted a second time below.
                    close = null;
                    break;
                }
                else if (pntDistSq < minDistSq)
                {
                    close = crv;
                    minDistSq = pntDistSq;
                    crvPnt = crvPntAfter;
                    pntCrdBeforePnt = tmpBeforePnt;
                }
            }
            // When no curve reported a position, the point is not added and gets no listener.
            if (close != null && crvPnt != -1)
            {
                pnt.Notify += new XSectEventHandler(pnt_Notify);
                int insertPnt = pntCrdBeforePnt == true ? crvPnt : crvPnt + 1;
                close.Points.Insert(insertPnt, pnt);
            }
        }

        private void addPntsToCurves(
            ArrayList  pnts)
        {
            foreach (XSectPoint pnt in pnts)
            {
                //  don't add restored tops at this point, they are added later,
                //  adding them now could brake the associations to the original
                //  missing tops.
                if (pnt is XSectPointRestoredTop)
                    continue;
                // Points are placed one at a time, so each later point is placed against curves
                // that already contain the earlier ones.
                addPntToCurves(pnt);
            }
        }
        
        #region tricky method
            /// <summary>
            /// The first search, within the slice tolerance, inserts the point after the nearest
            /// segment's start and returns true. The second search, with an unlimited tolerance,
            /// only reports the nearest distance, a vertex index and whether the point belongs
            /// before or after it. A single-point curve compares XY distances to the slice end, and
            /// an empty curve reports -1 so callers ignore it.
            /// </summary>
            unsafe private bool addPntToCurveInterior(
            XSectPoint      pnt,
            ArrayList       curve,
            ref double      distSq,
            ref int         crvPnt,
            ref bool        beforePnt)
        {
            // The clone keeps the projection onto the slice from changing the point's own
            // coordinate array.
            double[] base1 = (pnt.getBaseCoordsMS().Clone()) as double[];
            Slice.projectPntToSlice(base1, true);

            double[] crv = new double[curve.Count * 3];
            for (int i = 0; i < curve.Count; ++i)
            {
                XSectPoint crvPnt1 = curve[i] as XSectPoint;
                double[] pntMS = crvPnt1.getBaseCoordsMS();
                for (int j = 0; j < 3; ++j)
                    crv[i * 3 + j] = pntMS[j];
            }

            int segNum = -1;
            double[] dists = new double[2];
            double dist = 0.0;
            // The first call is limited to the slice tolerance, so only points lying on a segment
            // are inserted here.
            int ret = mbMathUtils.pntPolyDist1(3, base1, crv, _slice.ToleranceMeters, &segNum, dists, &dist);
            if (ret <= 0 && segNum != -1)
            {
                pnt.Notify += new XSectEventHandler(pnt_Notify);
                curve.Insert(segNum + 1, pnt);
                return true;
            }

            ret = mbMathUtils.pntPolyDist1(3, base1, crv, 1e20, &segNum, dists, &dist);
            if (ret <= 0 && segNum != -1)
            {
                // distSq receives the dist output of pntPolyDist1 as it is.
                distSq = dist;
                if (segNum == 0)
                {
                    crvPnt = 0;
                    double[] end1 = new double[] { crv[0], crv[1], crv[2] };
                    double[] end2 = new double[] { crv[3], crv[4], crv[5] };
                    double distTmp = mbMathUtils.pntSegDistSq1(3, base1, end1, end2, 1);
                    // On the first segment the result of pntSegDistSq1 decides the side: exactly
                    // -1.0 places the point before vertex 0, any other value after it.
                    beforePnt = distTmp == -1.0 ? true : false;
                }
                else if (segNum == curve.Count - 2)
                {
                    crvPnt = curve.Count - 1;
                    double[] end1 = new double[] { crv[crvPnt * 3 - 3], crv[crvPnt * 3 - 2], crv[crvPnt * 3 - 1] };
                    double[] end2 = new double[] { crv[crvPnt * 3], crv[crvPnt * 3 + 1], crv[crvPnt * 3 + 2] };
                    double distTmp = mbMathUtils.pntSegDistSq1(3, base1, end1, end2, 1);
                    // On the last segment the test is inverted: a result other than -1.0 places
                    // the point before the last vertex.
                    beforePnt = distTmp != -1.0 ? true : false;
                }
                else
                {
                    // Both middle cases give insertion index segNum + 1: vertex segNum and after,
                    // or vertex segNum + 1 and before; e.g. segment 2 inserts at 3 either way.
                    crvPnt = segNum;
                    beforePnt = false;
                    if (dists[0] < 0.5)
                    {
                        crvPnt = segNum + 1;
                        beforePnt = true;
                    }
                }
                return false;
            }

            // A single-point curve has no segment. The point goes before it when nearer the slice
            // end in XY; e.g. distances of 3 and 5 from the end put it first.
            if (crv.Length == 3)
            {
                crvPnt = 0;
                distSq = mbMathUtils.segLengthSq3D(crv[0], crv[1], crv[2], base1[0], base1[1], base1[2]);
                double[] start = _slice.findEndsMS();
                double distBeg = mbMathUtils.segLengthSq3D(start[0], start[1], 0.0, base1[0], base1[1], 0.0);
                double distEnd = mbMathUtils.segLengthSq3D(start[0], start[1], 0.0, crv[0], crv[1], 0.0);
                beforePnt = distBeg < distEnd;
                return false;
            }

            // Empty curves, or curves where no segment was found, report 1e38 and -1, so
            // addPntToCurves never picks them.
            distSq = 1e+38;
            crvPnt = -1;
            return false;
        }
        #endregion

        /// <summary>
        /// Remove the point from the internal slice arrays when
        /// it is deleted.  Eliminates the need to recalculate
        /// all tops for each point that is deleted.
        /// </summary>
        /// <param name="source">Who called us.</param>
        /// <param name="args">What happened.</param>
        private void pnt_Notify(
            object              source, 
            XSectEventArgs      args)
        {
            // Only removal of intersection points is handled, and only base curves are updated.
            // Transformed lists keep the point until they are rebuilt.
            if (args is XSectEventRemovedArgs && args.Target is XSectPointInt)
            {
                XSectPointInt pnt = args.Target as XSectPointInt;
                foreach (SliceCurve crv in _baseCrvs)
                {
                    if (crv.Points.Contains(pnt))
                    {
                        crv.Points.Remove(pnt);
                        _changed = true;
                    }
                }
            }
        }

        private IXSectPoint _findHardPnt(
            ArrayList   pnts,
            double      xMS,
            double      yMS,
            double      zMS,
            ref double  distSq)
        {
            // Reset so the result reflects only this list; an empty list returns null with 1e38.
            distSq = 1e+38;
            IXSectPoint  ret = null;
            foreach (XSectPoint pnt in pnts)
            {
                double[] crdMS = pnt.getBaseCoordsMS();
                double d = (xMS - crdMS[0]) * (xMS - crdMS[0]) +
                    (yMS - crdMS[1]) * (yMS - crdMS[1]) + 
                    (zMS - crdMS[2]) * (zMS - crdMS[2]);
                if (d < distSq)
                {
                    distSq = d;
                    ret = pnt;
                }
            }
            return ret;
        }

        /// <summary>
        ///  Addition of soft points is being used to indicate a well has an extend
        ///  that intersects the surface.  This is easiest when the well lies along
        ///  one of the begin or end points.
        /// </summary>
        /// <returns>Model changed, update drawing.</returns>
        unsafe private bool _addSoftWellPoints()
        {
            // With both end objects defined, well ends are matched to the curves' end soft points.
            // With only a begin wellbore, the surface curves are intersected with the well's slice
            // curve; any other combination adds nothing.
            bool changed = false;

            //  might have changed the colors and drawing on the well curve
            //  but that is OK since this is a soft action anyway.
            notifyTransformChanged();

            IXSectDefObj beginObj = Slice.getBeginDefObject();
            IXSectDefObj endObj = Slice.getEndDefObject();
            XSectDefObjWellbore beginWell = (beginObj != null) ? beginObj as XSectDefObjWellbore : null;
            XSectDefObjWellbore endWell = (endObj != null) ? endObj as XSectDefObjWellbore : null;
            XSectDefObjWellPoint beginWellPnt = (beginObj != null) ? beginObj as XSectDefObjWellPoint : null;
            XSectDefObjWellPoint endWellPnt = (endObj != null) ? endObj as XSectDefObjWellPoint : null;
            if (beginObj != null && endObj != null)
            {
                if (beginWell != null)
                    changed |= _addSoftWellPointsForExtremeWell(beginWell.Well, !beginWell.TraverseTopToBottom);
                if (endWell != null)
                    changed |= _addSoftWellPointsForExtremeWell(endWell.Well, endWell.TraverseTopToBottom);
                if (beginWellPnt != null)
                    changed |= _addSoftWellPointForWellPntObj(beginWellPnt);
                if (endWellPnt != null)
                    changed |= _addSoftWellPointForWellPntObj(endWellPnt);
                return changed;
            }
            else if (beginObj != null && beginWell != null && endObj == null)
            {
                // Uses the base intersection curves of the well's own slice curve; each is
                // flattened to X, Y, Z triples before intersecting.
                XSectSliceWellCurve wlCrv = (_slice.findWellCurve(beginWell.Well) as XSectSliceWellCurve);
                if (wlCrv != null)
                {
                    ArrayList crvs = wlCrv.getBaseIntersectionCurves();
                    foreach (ArrayList pnts in crvs)
                    {
                        double[] crvCoords = new double[pnts.Count * 3];
                        int k = 0;
                        foreach (XSectSliceWellCurve.wellCrvPnt pnt in pnts)
                            pnt.Coords.CopyTo(crvCoords, k++ * 3);
                        changed |= _addSoftWellPointsForWellCurve(crvCoords, beginWell.Well);
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Checks the first and last point of each base curve. An end soft point with no well gets
        /// this well when the closest wellbore point is within 0.001 of it, squared in 3D or
        /// plainly in XY. An end at (100,200,-50) whose closest wellbore point is (100,200,-80) is
        /// linked, since its XY distance is 0.
        /// </summary>
        unsafe private bool _addSoftWellPointForWellPntObj(
            XSectDefObjWellPoint    defObj)
        {
            bool changed = false;
            mbWell well = defObj.Well;
            foreach (SliceCurve crv in _baseCrvs)
            {
                if (crv.Points.Count <= 0)
                    continue;
                for (int i = 0; i < 2; ++i)
                {
                    // With a one-point curve both passes test the same point; the second finds its
                    // well already set and skips it.
                    XSectPointSoft soft = (i == 0) ? crv.Points[0] as XSectPointSoft : crv.Points[crv.Points.Count - 1] as XSectPointSoft;
                    if (soft != null && soft.Well == null)
                    {
                        double[] coords = soft.getBaseCoordsMS();
                        double endX = coords[0];
                        double endY = coords[1];
                        double endZ = coords[2];
                        // The coordinates are passed by pointer and replaced with the closest
                        // point on the wellbore.
                        well.findClosestPntOnWellbore(&endX, &endY, &endZ);

                        double distCoordsXY = Math.Sqrt((endX - coords[0]) * (endX - coords[0]) +
                            (endY - coords[1]) * (endY - coords[1]));
                        double distToEndSq = mbMathUtils.segLengthSq3D(endX, endY, endZ, coords[0], coords[1], coords[2]);
                        if (distToEndSq < 0.001 || distCoordsXY < 0.001)
                        {
                            soft.setWell(well);
                            changed = true;
                        }
                    }
                }
            }
            return changed;
        }
        /// <summary>
        /// Compares the chosen end of the well path with the first and then last soft point of each
        /// base curve, in model space. The first match gets the well and ends the search, so at
        /// most one point is linked per call. Unlike the well-point case, a point that already has
        /// a well is not skipped.
        /// </summary>
        unsafe private bool _addSoftWellPointsForExtremeWell(
            mbWell      well, 
            bool        useFirst)
        {
            mbDoubleVector wPath = new mbDoubleVector();
            well.findWellPath(wPath);
            // A path of fewer than three values has no complete X, Y, Z triple to compare against.
            if (wPath.Count <= 2)
                return false;
            double wX, wY, wZ;
            if (useFirst)
            {
                wX = wPath[0]; wY = wPath[1]; wZ = wPath[2];
            }
            else
            {
                wX = wPath[wPath.Count - 3]; wY = wPath[wPath.Count - 2]; wZ = wPath[wPath.Count - 1];
            }

            bool isDeviated = well.isDeviated();
            
            foreach (SliceCurve crv in _baseCrvs)
            {
                if (crv.Points.Count <= 0)
                    continue;
                XSectPointSoft pnt = crv.Points[0] as XSectPointSoft;
                if (pnt != null)
                {
                    double[] crdBaseBeg = pnt.getBaseCoords();

                    //  simple check first
                    double x = crdBaseBeg[0];
                    double y = crdBaseBeg[1];
                    double z = crdBaseBeg[2];
                    _slice.CrossSection.Project.getCoordSystem().toModelSpace3(&x, &y, &z);
                    double distX = Math.Abs(x - wX);
                    double distY = Math.Abs(y - wY);
                    double distZ = Math.Abs(z - wZ);
                    // A per-axis box, not a distance: offsets of 0.09 in both X and Y pass
                    // although the horizontal distance is about 0.127.
                    if (distX < 0.1 && distY < 0.1)
                    {
                        // For a well that is not deviated only the horizontal position matters and
                        // Z is ignored.
                        if (!isDeviated || (distZ < 0.1))
                        {
                            pnt.setWell(well);
                            return true;
                        }
                    }
                }
                pnt = crv.Points[crv.Points.Count - 1] as XSectPointSoft;
                if (pnt != null)
                {
                    double[] crdBaseEnd = pnt.getBaseCoords();

                    //  simple check first
                    double x = crdBaseEnd[0];
                    double y = crdBaseEnd[1];
                    double z = crdBaseEnd[2];
                    _slice.CrossSection.Project.getCoordSystem().toModelSpace3(&x, &y, &z);
                    double distX = Math.Abs(x - wX);
                    double distY = Math.Abs(y - wY);
                    double distZ = Math.Abs(z - wZ);
                    if (distX < 0.1 && distY < 0.1)
                    {
                        if (!isDeviated || (distZ < 0.1))
                        {
                            pnt.setWell(well);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// For each base curve, intersects the curve with the well curve in model space. Every
        /// crossing that is not within tolerance in XY of a well top or restored top of this
        /// surface becomes a new soft point. It returns true when any soft point was made.
        /// </summary>
        unsafe private bool _addSoftWellPointsForWellCurve(
            double[]    curveCoords,
            mbWell      well)
        {
            bool changed = false;
            // Holds the squared tolerance, so a 2 m tolerance compares against 4.
            double distTol = _slice.ToleranceMeters * _slice.ToleranceMeters;
            mbDoubleVector newPnts = new mbDoubleVector();
            foreach (SliceCurve crv in _baseCrvs)
            {
                double[] crvCoords = new double[crv.Points.Count * 3];
                for (int i = 0; i < crv.Points.Count; ++i)
                {
                    // Base coordinates here are converted to model space below, unlike the MS
                    // getters used elsewhere.
                    double[] coords = (crv.Points[i] as IXSectPoint).getBaseCoords();
                    for (int j = 0; j < 3; ++j)
                        crvCoords[i * 3 + j] = coords[j];
                }
                ArrayList pnts = new ArrayList();
                // The well coordinates are converted into a copy, so curveCoords stays in user
                // space for the next curve.
                double[] wellCoords = new double[curveCoords.Length];
                // newPnts serves as scratch space for each conversion and is cleared between uses.
                newPnts.AddRange(curveCoords);
                Slice.CrossSection.Project.getCoordSystem().toModelSpace(newPnts, 3);
                newPnts.CopyTo(wellCoords);
                
                newPnts.Clear();
                newPnts.AddRange(crvCoords);
                Slice.CrossSection.Project.getCoordSystem().toModelSpace(newPnts, 3);
                newPnts.CopyTo(crvCoords);
                newPnts.Clear();
                pnts.Clear();
                // Intersection results are xPolyPolyIntPnt entries whose coords are gathered into
                // newPnts as triples.
                mbMathUtils.polyPolyInt(3, distTol, crvCoords, wellCoords, pnts);
                foreach (mbMathUtils.xPolyPolyIntPnt pnt in pnts)
                    newPnts.AddRange(pnt.coords);
                if (newPnts.Count > 0)
                {
                    // Tops are looked up only for curves with crossings, and restored tops count
                    // only when their missing top belongs to this surface.
                    ArrayList wellTops = new ArrayList();
                    well.findWellTops(Surface, wellTops);
                    ArrayList missTops = new ArrayList();
                    ArrayList restoredTops = new ArrayList();
                    well.findMissingTops(missTops);
                    foreach (mbMissingTop miss in missTops)
                    {
                        if (miss.getSurfaceFeature() == Surface)
                            miss.findRestoredTops(restoredTops);
                    }
                    wellTops.AddRange(restoredTops);

                    for (int i = 0; i < newPnts.Count; i += 3)
                    {
                        double x = newPnts[i];
                        double y = newPnts[i + 1];
                        double z = newPnts[i + 2];
                        bool foundTopAt = false;
                        for (int j = 0; j < wellTops.Count && !foundTopAt; ++j)
                        {
                            double xTop = 0.0; double yTop = 0.0; double zTop = 0.0;
                            (wellTops[j] as mbSinglePoint).findCoords(&xTop, &yTop, &zTop);
                            // Only X and Y are compared, so a top directly above or below a
                            // crossing still suppresses it.
                            if (mbMathUtils.segLengthSq3D(x, y, 0.0, xTop, yTop, 0.0) < distTol)
                                foundTopAt = true;
                        }
                        if (!foundTopAt)
                        {
                            // transform to user space for XSect internal representation.
                            _slice.CrossSection.Project.getCoordSystem().toUserSpace3(&x, &y, &z);
                            XSectPointSoft pntNew = new XSectPointSoft(_slice, Surface, well, x, y, z);
                            double soft_dist = 0; int soft_crP = -1; bool soft_B = true;
                            // addPntToCurveInterior inserts the point only when it lies within
                            // tolerance of a segment; the nearest-position outputs are discarded,
                            // but the new event is raised and a change reported either way.
                            addPntToCurveInterior(pntNew, crv.Points, ref soft_dist, ref soft_crP, ref soft_B);
                            if (_notifyHandler != null)
                                _notifyHandler(this, new XSectEventNewArgs(Slice.CrossSection, pntNew));
                            changed = true;
                        }
                    }
                    newPnts.Clear();
                }
            }
            return changed;
        }

        internal void findSoftWellPoints(
            mbWell      well,
            ArrayList   softPoints)
        {
            // A transform is started as in the other queries, but the soft points are read from
            // the base curves.
            if (!_transformed && !_transforming)
                _slice.getCrossSection().getTransformEngine().transformModel();
            foreach (SliceCurve crv in _baseCrvs)
            {
                foreach (XSectPoint pnt in crv.Points)
                {
                    XSectPointSoft soft = pnt as XSectPointSoft;
                    if (soft != null && soft.Well != null)
                    {
                        // A null well selects every soft point linked to any well.
                        if (well == null || (well != null && well == soft.Well))
                            softPoints.Add(soft);
                    }
                }
            }
        }

        internal bool pntIsInCrv(
            XSectPointWelltop top)
        {
            // Compares by reference and looks only at base curves.
            foreach (SliceCurve crv in _baseCrvs)
            {
                foreach (XSectPoint pnt in crv.Points)
                {
                    if (top == pnt)
                        return true;
                }
            }
            return false;
        }

        internal XSectPointRestoredTop[] findIncludedRestoredTops(mbWell well)
        {
            ArrayList retPnts = new ArrayList();
            // Reads base curves only; a null well returns every restored top found, and an empty
            // array comes back when none match.
            foreach (SliceCurve crv in _baseCrvs)
            {
                foreach (XSectPoint pnt in crv.Points)
                {
                    XSectPointRestoredTop ret = pnt as XSectPointRestoredTop;
                    if (ret != null)
                    {
                        if (well == null || (ret.Well == well))
                            retPnts.Add(pnt);
                    }
                }
            }
            XSectPointRestoredTop[] retArray = new XSectPointRestoredTop[retPnts.Count];
            retPnts.CopyTo(retArray);
            return retArray;
        }
    }
}

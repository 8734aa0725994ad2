using System;
using System.Collections.Generic;
using System.Linq;
using cosmo;
using gsSS3DCommon;
using cosmo.MathUtils;

namespace garmeVel
{
    /// <summary>
    /// This transform can be used to transform by hanging from an map based stratigraphic datum surface.  
    /// The implementation looks for surface curves that overlap the surface being used as the datum.  If it
    /// finds one it transforms from the top.  If it can't then it try to figure out where the surface is below that
    /// point on the line and transforms from the datum.  
    /// </summary>
    /// <remarks>
    /// Caveats
    /// - When a point is transformed it is transformed by a fixed amount.  That can result in a surface being slightly compressed
    ///   or expanded to keep its integrity.
    /// - If you make the distance between the points bigger, it can use this change to hang the tops more consistently, 
    ///   however in this case it can bunch up points together.  If you do, the transform will remove the surface curve crossing
    ///   on that slice you can fix that by deleting and recreating your cross section
    /// - If you hang from a layer that has a large amount of erosion on it, you might get some unexpected results where
    ///   layers below that get eroded also.  
    /// </remarks>
    public class XSectTranStratDatum : XSectTranSurface, IMbObserver
    {
        private Surface _surf;
        private double _hangZ;
        private double _origFactor = -1;
        private bool _resetExtend = false;
        private List<double> _zVals = new List<double>();
        private SS3DMbObserver _observer;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="section">Cross section that the transform is on</param>
        /// <param name="surf">Surface object being used for the datum</param>
        /// <param name="zCoord">hang depth to transform to</param>
        public XSectTranStratDatum(XSection section, Surface surf, double zCoord)
            : base(section)
        {
            _surf = surf;
            _hangZ = zCoord;
            // The observer reports changes to and deletion of the datum surface through
            // handleMbEvent.
            _observer = new SS3DMbObserver(this, surf);
            // Unhooked in Dispose. Without that, the section would keep this transform alive.
            Section.NotifyXSect += this.CrossSection_Notify;
        }
        /// <summary>
        /// Gets the surface being used for the datum
        /// </summary>
        public Surface Surface { get { return _surf; } }
        /// <summary>
        /// Gets the hang depth
        /// </summary>
        public double HangDepth { get { return _hangZ; } }

        /// <summary>
        /// Dispose of this transform
        /// </summary>
        public override void Dispose()
        {
            if (Section != null)
            {
                Section.NotifyXSect -= this.CrossSection_Notify;
            }
            if (_observer != null)
            {
                _observer.Dispose();
            }
            _observer = null;
            IXSectSlice[] slices = Section != null ? Section.findSlices() : new IXSectSlice[0];
            foreach (IXSectSlice slice in slices)
            {
                XSectSlice slc = (XSectSlice)slice;
                // Soft well hang points made by this transform are removed so they do not outlive
                // it.
                slc.clearWellHangPoints();
            }
            if (_surf != null)
            {
                // Surface extrapolation settings are restored on dispose. These flags are only
                // read here.
                if (_resetExtend == true)
                {
                    _surf.setExtrapolateToVolumeOfInterest(false);
                }
                else if (_origFactor != -1)
                {
                    _surf.setExtrapolationFactor(_origFactor);
                }
            }
            _surf = null;
            base.Dispose();
        }

        #region Setup data point cache
        /// <summary>
        /// Create a cache of start point and transform data points for this slice.  The implementation looks for surface curves that
        /// overlap the surface being used as the datum.  If it finds one, it transforms from the top.  If it can't then it try to figure 
        /// out where the surface is below that point on the line and transforms from the datum.   
        /// </summary>
        /// <param name="slice">Slice that has the well intersections</param>
        /// <param name="tranPnts">The transform cache for the slice</param>
        override internal ITransformData createCache(XSectSlice slice, TransformPointCache tranPnts)
        {
            SurfTransformData td = new SurfTransformData(slice);
            td.sliceStPnt = slice.findStartPoint();
            XSectSliceSurfCurve curve = slice.findIntersectionCrv(_surf.getSystemId()) as XSectSliceSurfCurve;
            if (curve != null)
            {
                List<List<XSectPoint>> pointLists = new List<List<XSectPoint>>();
                curve.findIntersectionCurves(pointLists);
                // For each point list
                double distSq = 0.0;
                // Starts below any real squared distance so the first valid point is always
                // accepted.
                double prevMax = -1.0;
                foreach (List<XSectPoint> pointList in pointLists)
                {
                    foreach (IXSectTransformablePoint pnt in pointList)
                    {
                        // Create a new point and add it
                        SurfTransformDataPoint dataPnt = createCachePoint(tranPnts, slice,
                            true, pnt, td.sliceStPnt, ref distSq);
                        // Keep only points that move strictly farther from the slice start, so the
                        // cache stays sorted by DistSq. Duplicates and points that double back are
                        // dropped.
                        if( dataPnt != null && distSq > prevMax)
                        {
                            td.cache.Add(dataPnt);
                            prevMax = distSq;
                        }
                    }
                }
            }
            // See if there is an unattached well intersection point
            addUnattachedWellTops(slice, tranPnts, td.cache, td.sliceStPnt);
            // Make sure the hang curve is extended to the slice edges if you can
            extendHangCurveToSliceBnds(slice, tranPnts, td.cache);

            return td;
        }
        /// <summary>
        /// Implementation to add a dealt with well tops if they are not attached to the surface on the currunt slice.
        /// It figures out where the well top is closest and furtherst away from the start point and adds
        /// these points to the cache potentially at the front and end of the cache.  The points are computed using
        /// the method in this class to compute them.  
        /// </summary>
        /// <param name="slice">Slice that has the well intersections</param>
        /// <param name="tranPnts">The transform cache for the slice</param>
        /// <param name="dataPnts">The cache</param>
        /// <param name="st">The starting point of the slice</param>
        private void addUnattachedWellTops(XSectSlice slice, TransformPointCache tranPnts, List<SurfTransformDataPoint> dataPnts, cosmo.Point2 st)
        {
            IXSectPointWelltop[] wellPntsUnattached = slice.findUnattachedWellPoints(Surface);
            IXSectTransformablePoint minTransformPoint = null;
            IXSectTransformablePoint maxTransformPoint = null;
            // Starts as a very large sentinel so any real squared distance replaces it.
            double minDistToPnt = 1E38;
            double maxDistToPnt = -1.0;
            foreach(IXSectPointWelltop wPnt in wellPntsUnattached)
            {
                XSectPointWelltop welltop = (XSectPointWelltop)wPnt;
                Point3 tranPntC = welltop.getTransCoords();
                double distPt = st.distanceSquared(CosmoExtensions.ToPoint2(tranPntC));
                // Compared as squared distances, which keeps the same order as real distances
                // without a square root.
                if (distPt < minDistToPnt)
                {
                    minDistToPnt = distPt;
                    minTransformPoint = welltop;
                }
                if (distPt > maxDistToPnt)
                {
                    maxDistToPnt = distPt;
                    maxTransformPoint = welltop;
                }
            }
            if (minTransformPoint != null)
            {
                // An unattached well top is put at the front only if it lies nearer the start than
                // the current first cached point.
                if (dataPnts.Count == 0 || (dataPnts.Count > 0 && dataPnts[0].DistSq > minDistToPnt ))
                {
                    double dummy = 0.0;
                    SurfTransformDataPoint dataPnt = createCachePoint(tranPnts, slice,
                        true, minTransformPoint, st, ref dummy);
                    dataPnts.Insert(0, dataPnt);
                }
            }
            // The cache is not empty here because maxTransformPoint being set means
            // minTransformPoint was set, and a point was inserted if the cache was empty. The
            // farthest top is appended only when it lies beyond the last cached point, so the cache
            // stays sorted.
            if( maxTransformPoint != null && dataPnts[dataPnts.Count - 1].DistSq < maxDistToPnt)
            {
                double dummy1 = 0.0;
                SurfTransformDataPoint dataPnt = createCachePoint(tranPnts, slice,
                    true, maxTransformPoint, st, ref dummy1);
                    dataPnts.Add(dataPnt);
            }
        }

        /// <summary>
        /// Extend the hang curve to the slice edges if you can.  It basically extrapolates the
        /// hang depth of the surface to the slice end. 
        /// </summary>
        /// <param name="slice">slice in question</param>
        /// <param name="dataPnts">The cache</param>
        private void extendHangCurveToSliceBnds(XSectSlice slice, TransformPointCache tranPnts, List<SurfTransformDataPoint> dataPnts)
        {
            // Get the start point and end coordinates start
            Point2 st = slice.findStartPoint();
            Point2 end = slice.findEndPoint();
            // Get the distance on the well this current slice is at.  
            double sliceBase = 0;
            double sliceEnd = 0;
            slice.getSliceDistances(ref sliceBase, ref sliceEnd);
            int currSliceIdx = slice.getSliceIdx();
            XSectSlice lastSlice = null;
            XSectSlice firstSlice = null;
            IXSectTransformablePoint lastNeiPnt = null;
            IXSectTransformablePoint firstNeiPnt = null;
            double baseMDSlicebaseLast = 0.0;
            double baseZLast = 0.0;
            double sliceBaseLastBase = 0.0;
            double baseMDSlicebaseFirst = 0.0;
            double baseZFirst = 0.0;
            double firstBase = 0.0;
            bool neighborLeft = false;
            bool neighborRight = false;
            IXSectSlice[] slcs = null;
            // For each slice before this one
            // The first slice is the first slice we have found with a hang point
            // to the left.  
            if (dataPnts.Count == 0 || dataPnts[0].DistSq != 0.0)
            {
                neighborLeft = true;
                // Create a bunch of variables that track back the distance from the left slice
                // end point to this slice in 3D space.  
                slcs = Section.findSlices();
                for (int i = currSliceIdx - 1; i >= 0; i--)
                {
                    XSectSlice currSlice = slcs[i] as XSectSlice;
                    IXSectPoint pnt = null;
                    lastNeiPnt = currSlice.getLastPointForSurf(Surface, ref pnt) as IXSectTransformablePoint;
                    // If we found a point on this surface for this slice.   
                    if (lastNeiPnt != null)
                    {
                        lastSlice = slcs[i] as XSectSlice;
                        Point3 coord = lastNeiPnt.getTransCoords();
                        double lastNeiPntTranDepth = coord.z;

                        // Remove the offset already applied to the last neighbor's point
                        XSectTranSurface.SurfTransformData lastNeiData = getCacheForSlice(currSlice) as XSectTranSurface.SurfTransformData;
                        if (lastNeiData != null)
                        {
                            double zOffsetLast = _findZOffset(lastNeiData, coord, true);
                            lastNeiPntTranDepth -= zOffsetLast;
                        }

                        Point2 stNei = lastSlice.findStartPoint();
                        // Figure out the slice base and slice end distance for the well slice length in 3D so that we can use it
                        // to interpolate to the slice end
                        double distLastNei = CosmoExtensions.ToPoint2(coord).distance(stNei);
                        double distLastEndBase = 0.0;
                        double distLastEndEnd = 0.0;
                        lastSlice.getSliceDistances(ref distLastEndBase, ref distLastEndEnd);
                        // Distance along the whole section is the neighbour slice's base distance
                        // plus the point's planar distance from that slice's start. This keeps it
                        // in the same units as sliceBase and sliceEnd.
                        baseMDSlicebaseLast = distLastEndBase + distLastNei;
                        // Compute z difference between datum and transformed depth
                        baseZLast = _hangZ - lastNeiPntTranDepth;
                        sliceBaseLastBase = lastNeiPntTranDepth;
                        break;
                    }
                }
            }
            // Follow the same logic for _last_ slice rather than _first_. 

            double sliceLength = st.distanceSquared(end);
            // DistSq values are squared distances, so the slice end is compared with the squared
            // slice length, not the plain length.
            if (dataPnts.Count == 0 || dataPnts[dataPnts.Count - 1].DistSq != sliceLength)
            {
                neighborRight = true;
                if (slcs == null)
                {
                    slcs = Section.findSlices();
                }
                for (int i = currSliceIdx + 1; i < slcs.Length; i++)
                {
                    XSectSlice currSlice = slcs[i] as XSectSlice;
                    IXSectPoint pnt = null;
                    firstNeiPnt = currSlice.getFirstPointForSurf(Surface, ref pnt) as IXSectTransformablePoint;
                    if (firstNeiPnt != null)
                    {
                        firstSlice = slcs[i] as XSectSlice;
                        Point3 coord = firstNeiPnt.getTransCoords();
                        double firstNeiPntTranDepth = coord.z;
                        double z = 0.0;
                        // For the right neighbour the offset comes from the shared transform point
                        // cache rather than the neighbour's slice cache, so it is removed only if
                        // that point has already been hung.
                        if (tranPnts.contains(firstNeiPnt, out z))
                        {
                            firstNeiPntTranDepth -= z;
                        }

                        Point2 stNei = firstSlice.findStartPoint();
                        double distFirstNei = CosmoExtensions.ToPoint2(coord).distance(stNei);
                        double distFirstEndBase = 0.0;
                        double distFirstEndEnd = 0.0;
                        firstSlice.getSliceDistances(ref distFirstEndBase, ref distFirstEndEnd);
                        baseMDSlicebaseFirst = distFirstEndBase + distFirstNei;
                        baseZFirst = _hangZ - firstNeiPntTranDepth;
                        firstBase = firstNeiPntTranDepth;
                        break;
                    }
                }
            }

            // Add first "fake" point to the cache one either because we found a neighbor on the left or we found no surfaces
            // that have a point on this well. 
            if (neighborLeft == true)
            {
                SurfTransformDataPoint stPntTSP = null;
                // With no left neighbour, the first cached point is copied flat to the slice
                // start. Otherwise a right-neighbour value is used.
                if (lastNeiPnt == null)
                {
                    // No first neighbor point
                    if (dataPnts.Count != 0)
                    {
                        SurfTransformDataPoint dstPt = dataPnts[0];
                        Point3 hangPnt = new Point3(st.x, st.y, dstPt.Coord.z);
                        stPntTSP = new SurfTransformDataPoint(0.0, dstPt.Offset, hangPnt, dstPt.Orientation);
                    }
                    else if (firstNeiPnt != null)
                    {
                        Point3 hangPnt = new Point3(st.x, st.y, firstBase);
                        // As in every branch, the point is inserted below, where stPntTSP is not
                        // null.
                        stPntTSP = new SurfTransformDataPoint(0.0, baseZFirst, hangPnt, true);
                    }
                }
                else
                {
                    double stPntDist = -1.0;
                    double stPntOffset = 0.0;
                    double stPntZ = 0.0;
                    if (dataPnts.Count != 0)
                    {
                        SurfTransformDataPoint dstPt = dataPnts[0];
                        // The cache stores squared distance from the slice start, so the square
                        // root is taken before adding sliceBase to get section distance.
                        stPntDist = sliceBase + Math.Sqrt(dstPt.DistSq);
                        stPntOffset = dstPt.Offset;
                        stPntZ = dstPt.Coord.z;
                    }
                    else if (firstNeiPnt != null)
                    {
                        stPntDist = baseMDSlicebaseFirst;
                        stPntOffset = baseZFirst;
                        stPntZ = firstBase;
                    }
                    else
                    {
                        Point3 hangPnt = new Point3(st.x, st.y, sliceBaseLastBase);
                        stPntTSP = new SurfTransformDataPoint(0.0, baseZLast, hangPnt, true);
                    }
                    if (stPntDist != -1.0)
                    {
                        // Linear interpolation along the section: t is 0 at the left neighbour's
                        // hang point and 1 at this slice's first point, so evaluating at sliceBase
                        // gives the datum at this slice's start. Example: neighbour at 100, first
                        // point at 140, sliceBase 120 gives t = 0.5 and an offset halfway between
                        // the two. If stPntDist equals baseMDSlicebaseLast the divisor is zero.
                        double t = (sliceBase - baseMDSlicebaseLast) / (stPntDist - baseMDSlicebaseLast);
                        double newOffset = baseZLast + t * (stPntOffset - baseZLast);
                        double newZ = sliceBaseLastBase + t * (stPntZ - sliceBaseLastBase);
                        Point3 hangPnt = new Point3(st.x, st.y, newZ);
                        stPntTSP = new SurfTransformDataPoint(0.0, newOffset, hangPnt, true);
                    }
                }
                if (stPntTSP != null)
                {
                    dataPnts.Insert(0, stPntTSP);
                }
            }

            // Add value to the end
            if (neighborRight == true)
            {
                SurfTransformDataPoint stPntTSP = null;
                // With no right neighbour, the last cached point is held flat to the slice end
                // using the same offset and depth.
                if (firstNeiPnt == null && dataPnts.Count != 0)
                {
                    SurfTransformDataPoint dstPt = dataPnts[dataPnts.Count - 1];
                    Point3 hangPnt = new Point3(end.x, end.y, dstPt.Coord.z);
                    stPntTSP = new SurfTransformDataPoint(sliceLength, dstPt.Offset, hangPnt, dstPt.Orientation);
                }
                else
                {
                    // Find two points to compare and figure out how to space it
                    double stPntDist = -1.0;
                    double stPntOffset = 0.0;
                    double stPntZ = 0.0;
                    // With a right neighbour but an empty cache, no end point is added here. The
                    // empty-cache fallback below handles that case.
                    if (dataPnts.Count != 0)
                    {
                        SurfTransformDataPoint dstPt = dataPnts[dataPnts.Count - 1];
                        stPntDist = sliceBase + Math.Sqrt(dstPt.DistSq);
                        stPntOffset = dstPt.Offset;
                        stPntZ = dstPt.Coord.z;

                        // Extrapolates or interpolates toward the right neighbour's first point. t
                        // is 0 at this slice's last cached point and 1 at the neighbour, evaluated
                        // at sliceEnd. Example: last point at 200, neighbour at 260, sliceEnd 230
                        // gives t = 0.5.
                        double t = (sliceEnd - stPntDist) / (baseMDSlicebaseFirst - stPntDist);
                        double newOffset = stPntOffset + t * (baseZFirst - stPntOffset);
                        double newZ = stPntZ + t * (firstBase - stPntZ);
                        Point3 hangPnt = new Point3(end.x, end.y, newZ);
                        stPntTSP = new SurfTransformDataPoint(sliceLength, newOffset, hangPnt, true);
                    }
                }
                if (stPntTSP != null)
                {
                    dataPnts.Add(stPntTSP);
                }
            }

            // This is rare but it can happen when a hang datum's surface curve only covers 
            // a portion of the slice and there is no other surface curves with valid wells
            // so we need to figure out where that hang datum lies between the polygon
            // edges and push those to the cache.
            if (dataPnts.Count == 0)
            {
                double maxZRange;
                double minZRange;
                Section.Model.getZRange(out minZRange, out maxZRange);
                Point3 refPnt = new Point3();
                Point3 p1 = new Point3(st.x, st.y, maxZRange);
                Point3 p2 = new Point3(st.x, st.y, minZRange);
                if (Surface.getClosestBoundaryPointToSegment(p1, p2, ref refPnt))
                {
                    double offset = _hangZ - refPnt.z;
                    Point3 coord = new Point3(st.x, st.y, refPnt.z);
                    dataPnts.Add(new SurfTransformDataPoint(0, offset, coord, true));
                }
                p1 = new Point3(end.x, end.y, maxZRange);
                p2 = new Point3(end.x, end.y, minZRange);
                if (Surface.getClosestBoundaryPointToSegment(p1, p2, ref refPnt))
                {
                    double offset = _hangZ - refPnt.z;
                    Point3 coord = new Point3(end.x, end.y, refPnt.z);
                    dataPnts.Add(new SurfTransformDataPoint(sliceLength, offset, coord, true));
                }
            }
        }

        /// <summary>
        /// Figure out the point to hang to based on the point passed in.  If the point was already transformed, look at the transform to figure out
        /// how far up / down you are moving to hang this.   Otherwise figure that your going to do down the same distance.
        /// </summary>
        /// <param name="tranPnts">Transform cache</param>
        /// <param name="slice">Slice transform point is on</param>
        /// <param name="thisSlice">If this is the first point that shows up on this slice</param>
        /// <param name="pnt">The point</param>
        /// <param name="stPnt">The starting point for the slice</param>
        /// <param name="distSq">The distance from this point to the slice start on the plane</param>
        /// <returns>The cache point to hang</returns>
        private SurfTransformDataPoint createCachePoint(TransformPointCache tranPnts, XSectSlice slice, bool thisSlice,
            IXSectTransformablePoint pnt, Point2 stPnt, ref double distSq)
        {
            Point3 coord = pnt.getTransCoords();
            Point3 tFinal = CosmoExtensions.Clone(coord);
            double tOffset = 0.0;
            // If this point was already hung, its stored offset is removed first. This makes
            // offset2 relative to the untransformed depth, and repeated passes do not stack
            // offsets.
            if (tranPnts.contains(pnt, out tOffset))
            {
                tFinal.z -= tOffset;
            }
            // The offset moves this depth onto the hang depth. Example: hang at 1000 with the
            // point at 1200 gives -200.
            double offset2 = _hangZ - tFinal.z;
            // This is returned through the ref parameter so callers can order and filter points by
            // distance from the slice start.
            distSq = stPnt.distanceSquared(CosmoExtensions.ToPoint2(tFinal));
            return new SurfTransformDataPoint(distSq, offset2, tFinal, true);
        }

        /// <summary>
        /// If the thing we are hanging to, goes away, we need to create virtual lines / virtual tops for it so things don't
        /// jump around randomly. 
        /// </summary>
        private void _convertToVirtualHangs()
        {
            IXSectDefObj[] objs = Section.findPath();
            double hng = this.HangDepth;
            IList<Point3> pnts = new List<Point3>();
            foreach (IXSectDefObj o in objs)
            {
                if (o is XSectDefObjPoint || o is XSectDefObjWellPoint)
                {
                    Point2[] coords = o.getPath();
                    // The surface depth is sampled at the path's point.
                    if (coords.Length >= 1)
                    {
                        IList<double> zVals = _surf.getZValues(coords[0]);
                        if (zVals.Count > 0)
                        {
                            double zVal = zVals[0];
                            // Each virtual datum keeps the current offset fixed, so objects stay
                            // where they were after the surface is gone.
                            new XSectTranVirtualDatum(Section, o, hng - zVal);
                            zVals.Clear();
                        }
                    }
                }
                else if (o is XSectDefObjWellbore)
                {
                    XSectDefObjWellbore wbDef = o as XSectDefObjWellbore;
                    double zVal = 0.0;
                    IXSectPointWelltop[] pnts2 = Section.findWellPoints(_surf, wbDef.Well);
                    if (pnts2.Length > 0)
                    {
                        // A datum well top on this well is preferred. Otherwise the well path's
                        // intersection with the surface is used, and failing that, the surface
                        // depth below the first path point.
                        zVal = hng - pnts2[0].getBaseCoords().z;
                    }
                    else
                    {
                        pnts = wbDef.Well.getWellPath();
                        IList<Point3> pnts3 = _surf.intersectCurve(pnts);
                        if (pnts3.Count == 0 && pnts.Count > 0)
                        {
                            IList<double> zValues = _surf.getZValues(CosmoExtensions.ToPoint2(pnts[0]));
                            if (zValues.Count > 0)
                            {
                                pnts3.Insert(0, new Point3(pnts[0].x, pnts[0].y, zValues[0]));
                            }
                        }
                        if (pnts3.Count > 0)
                        {
                            zVal = hng - pnts3[0].z;
                        }
                    }
                    // A zero offset is treated as nothing to hold, so no virtual datum is created.
                    if (zVal != 0.0)
                    {
                        new XSectTranVirtualDatum(Section, o, zVal);
                    }
                    pnts.Clear();
                }
            }
        }
        #endregion 

        #region Do certain actions in the transform
        /// <summary>
        /// A notification for when the CrossSectionHangToSurface calls the observer to order the curves for this
        /// transform when its applied.  Basically, this is order the curves so that the surface is first so that 
        /// it has the best chance to be hung onto.  If that fails, then it will try to hang things based on well tops
        /// etc. 
        /// </summary>
        override protected IList<IXSectSliceSurfCurve> orderSurfaceCurves(IList<IXSectSliceSurfCurve> srfCrvs)
        {
            // The list is copied, so the caller's list is not reordered.
            IList<IXSectSliceSurfCurve> surfCrvsList = srfCrvs.ToList();
            foreach (IXSectSliceSurfCurve srfCrv in surfCrvsList)
            {
                if (srfCrv.Surface.EqualsCosmo(Surface))
                {
                    // Changing the list inside foreach would fail on the next step, but the method
                    // returns right after, so enumeration never continues.
                    surfCrvsList.Remove(srfCrv);
                    surfCrvsList.Insert(0, srfCrv);
                    return surfCrvsList;
                }
            }
            return surfCrvsList;
        }

        /// <summary>
        /// Hang the surface curve 
        /// </summary>
        /// <param name="surfCrv">Surface curve to transform</param>
        /// <param name="tranPnts">The global cache for diffs</param>
        /// <param name="data">XsectTran Surface Data.  This has data points of distances</param>
        internal override void _transformSurfaceCurve(XSectSliceSurfCurve surfCrv, TransformPointCache tranPnts, SurfTransformData data)
        {
            // Only apply this if the surface underneath the curve is the surface we are applying the
            // transform to. 
            if (surfCrv.SurfaceSystemId != Surface.getSystemId()
                || surfCrv.getGapPolygons().Count > 0)
            {
                // Otherwise just let the base class handle it.
                base._transformSurfaceCurve(surfCrv, tranPnts, data);
                return;
            }
            // Go ahead and hang from the surface
            List<List<XSectPoint>> pointLists = new List<List<XSectPoint>>();
            surfCrv.findIntersectionCurves(pointLists);
            // Always false here, because curves with gap polygons returned above. So
            // XSectPointSoft points are never added to the cache by this method.
            bool gapPolyFound = surfCrv.getGapPolygons().Count > 0;
            foreach (List<XSectPoint> pointList in pointLists)
            {
                if (pointList.Count == 0) continue;
                // Hang to the hang depth
                double zTo = HangDepth;
                for (int i = 0; i < pointList.Count; i++)
                {
                    // Determine Z to Hang to and z based on the original well distance
                    IXSectTransformablePoint pnt = pointList[i];
                    // A point already hung by an earlier curve keeps its first offset.
                    if (tranPnts.contains(pnt))
                    {
                        continue;
                    }
                    Point3 tCoords = pnt.getTransCoords();
                    // The offset that brings this point to the hang depth. After the next line,
                    // tCoords.z equals HangDepth.
                    double z = zTo - tCoords.z;

                    // Set the new depth cooordinate which seems to be the distance from the top of the well and not 
                    // the original depth. 
                    tCoords.z += z;

                    // Missing tops tied to this point are shifted by the same offset, so they stay
                    // with it.
                    _offsetAttachedMissingTops(pnt, z, tranPnts);
                    if (gapPolyFound || !(pnt is XSectPointSoft)) // Special case for XSectPointSoft, do not include in cache
                    {
                        tranPnts.addPoint(pnt, z);
                    }
                }
            }
        }

        /// <summary>
        /// This method is used only if the hang curve cannot find a surface the transform is hanging to.  When
        /// this happens, the code needs to determin how to transform wells based on intersections with the surface.
        /// </summary>
        /// <param name="currSlice">Current slice that has the curve and the well</param>
        /// <param name="tranPnts">The global cache for diffs</param>
        /// <param name="data">XsectTran Surface Data.  This has data points of distances</param>
        internal override void _transformWellCurves(XSectSlice currSlice, TransformPointCache tranPnts, SurfTransformData data)
        {
            // Clear out hang pionts that we create on this pass only
            currSlice.clearWellHangPoints();
            IXSectSliceWellCurve[] wCrvs = currSlice.findWellCurves();
            // If  there are well intersections look for ones that don't have a
            // surface intersection
            if (wCrvs.Length > 0)
            {
                // Create a copy of the cache to compare the points to
                List<Point3> pnts = null;
                int surfId = Surface.getSystemId();
                foreach (IXSectSliceWellCurve wCrvTemp in wCrvs)
                {
                    XSectSliceWellCurve wCurv = (XSectSliceWellCurve)wCrvTemp;
                    Well well = wCurv.WellPath;
                    // If this well has a surface curve intersection, skip it.  It will get
                    // handled in the transformSurfaceCurve 
                    XSectSliceSurfCurve sCrv = currSlice.findIntersectionCrv(surfId) as XSectSliceSurfCurve;
                    // Wells that already cross the datum curve on this slice are hung by
                    // _transformSurfaceCurve.
                    if ( sCrv != null )
                    {
                        IList<IXSectPoint> wPnts = sCrv.findPointsOnWell(well);
                        if (wPnts.Count > 0)
                            continue;
                    }
                    else
                    {
                        // If there is a surface intersection point that is not tied to the surface
                        // we watn to use that instead of this.
                        IXSectPointWelltop[] pSrvs = currSlice.getCrossSection().findWellPoints(this.Surface, well);
                        bool srfClose = false;
                        foreach (IXSectPointWelltop twPnt in pSrvs)
                        {
                            XSectPointWelltop wPnt = (XSectPointWelltop)twPnt;
                            // A datum well top lying on this slice takes priority over building
                            // soft hang points for this well.
                            if (currSlice.isPntOnSlice(wPnt.getBaseCoords().ToPoint2()))
                            {
                                srfClose = true;
                                break;
                            }
                        }
                        if (srfClose == true)
                        {
                            // Force if to revert back to the surface with the transform
                            continue;
                        }
                    }
                    // The cache coordinates are copied once, lazily, and only when some well needs
                    // them. Every well on the slice is then compared with the same snapshot.
                    if (pnts == null)
                    {
                        pnts = new List<Point3>(data.cache.Count);
                        for (int i = 0; i < data.cache.Count; i++)
                        {
                            SurfTransformDataPoint dataPnt = data.cache[i];
                            pnts.Add(dataPnt.Coord.Clone());
                        }
                    }
                    List<List<Point3MD>> curves = wCurv.getTransIntersectionCurves();
                    Point3MD lastPnt = null;
                    bool foundClose = false;
                    for (int i = 0; i < curves.Count; i++)
                    {
                        // For points starting on well, add them to the well hang list
                        // if they are suppose to be hung
                        IList<Point3MD> wellPath = curves[i];
                        if (wellPath.Count == 0) continue;
                        Point3MD currPnt = wellPath[0];
                        // When consecutive segments share a measured depth, the well curve was
                        // split by a gap. The gap's bridging segment is then checked against the
                        // datum line.
                        if (lastPnt != null && lastPnt.md != CosmoExtensions.getWellTopMdNotSetValue() &&
                            lastPnt.md == currPnt.md)
                        {
                            // First point found after gap, ensure its not on the surface
                            List<Point3> srfSegment = new List<Point3>();
                            srfSegment.Add(CosmoExtensions.Clone(lastPnt));
                            srfSegment.Add(CosmoExtensions.Clone(currPnt));
                            IEnumerable<ClosePointPair3> closeToSrf = Section.Project.getMathUtils().polygonMinimumDistance(srfSegment, pnts, 0.001, 0.0, true);
                            foreach (ClosePointPair3 pair in closeToSrf)
                            {
                                foundClose = true;
                                Point3 pntRev = CosmoExtensions.Clone(lastPnt);

                                // Soft points are made in untransformed coordinates. The
                                // transformed position is then overwritten with the match on the
                                // datum line plus this transform's offset.
                                Section.getTransformEngine().revTransPointFromTransform(this, currSlice, ref pntRev);
                                XSectPointSoft pntSoft = new XSectPointSoft(currSlice, Surface, well, pntRev);
                                pntSoft.setMeasuredDepth(lastPnt.md, true);
                                pntSoft.setTrimmedPoint(true);
                                pntSoft.notifyTransformBegin();
                                currSlice.addWellHangPoint(pntSoft);
                                Point3 pntTran = pntSoft.getTransCoords();
                                pntTran.Assign(pair.getPolygon1Coords());
                                pntTran.z += _findZOffset(data, pntTran, true);
                            }
                        }
                        lastPnt = wellPath[wellPath.Count - 1];
                        List<Point3> wellPath3d = new List<Point3>(wellPath.Count);
                        for (int j = 0; j < wellPath.Count; j++)
                        {
                            wellPath3d.Add(CosmoExtensions.ToPoint3(wellPath[j]));
                        }
                        IEnumerable<ClosePointPair3> closeToPoints = Section.Project.getMathUtils().polygonMinimumDistance(wellPath3d, pnts, 0.001, 0.0, true);
                        foreach (ClosePointPair3 pair in closeToPoints)
                        {
                            foundClose = true;
                            Point3 pntRev = CosmoExtensions.Clone(pair.getPolygon1Coords());

                            Section.getTransformEngine().revTransPointFromTransform(this, currSlice, ref pntRev);
                            XSectPointSoft pntSoft = new XSectPointSoft(currSlice, Surface, well, pntRev);
                            pntSoft.setTrimmedPoint(true);
                            pntSoft.notifyTransformBegin();
                            currSlice.addWellHangPoint(pntSoft);
                            Point3MD p1 = wellPath[pair.getPolygon1SegmentIndex()];
                            Point3MD p2 = wellPath[pair.getPolygon1SegmentIndex() + 1];
                            // Ensure lines not connected to the surface have a measured depth set.
                            if (p1.md != CosmoExtensions.getWellTopMdNotSetValue() && p2.md != CosmoExtensions.getWellTopMdNotSetValue())
                            {
                                // Measured depth is interpolated along the matched segment by the
                                // pair weight, but only when both ends have a measured depth set.
                                pntSoft.setMeasuredDepth(p1.md + pair.getPolygon1Weight() * (p2.md - p1.md), true);
                            }
                            // Set the depth coordinate to how far we transformed it
                            Point3 pntTran = pntSoft.getTransCoords();
                            pntTran.Assign(pair.getPolygon1Coords());
                            pntTran.z += _findZOffset(data, pntTran, true);
                        }
                    }
                    // A vertical well that never reaches the datum line is extended straight down
                    // to the project's minimum z to find where it would cross.
                    if (CosmoExtensions.isDeviatedExt(wCurv.WellPath) == false && foundClose == false && lastPnt != null)
                    {
                        Point3 minCoord = new Point3();
                        Point3 maxCoord = new Point3();
                        Section.Project.getMinMaxBox(ref minCoord, ref maxCoord);
                        // The well's last point is the end of its last non-empty segment. A well
                        // with no points on this slice has nothing to extend.
                        Point3MD lastPoint = lastPnt;
                        IList<Point3> srfSegment = new List<Point3>();
                        srfSegment.Add(new Point3(lastPoint.x, lastPoint.y, lastPoint.z));
                        srfSegment.Add(new Point3(lastPoint.x, lastPoint.y, minCoord.z));
                        IEnumerable<ClosePointPair3> closeToSrf = Section.Project.getMathUtils().polygonMinimumDistance(srfSegment, pnts, 0.001, 0.0, true);

                        foreach (ClosePointPair3 pair in closeToSrf)
                        {
                            Point3 pntRev = CosmoExtensions.Clone(pair.getPolygon1Coords());
                            Section.getTransformEngine().revTransPointFromTransform(this, currSlice, ref pntRev);
                            XSectPointSoft pntSoft = new XSectPointSoft(currSlice, Surface, well, pntRev);
                            pntSoft.setTrimmedPoint(true);
                            pntSoft.notifyTransformBegin();
                            currSlice.addWellHangPoint(pntSoft);
                            if (lastPoint.md != CosmoExtensions.getWellTopMdNotSetValue())
                            {
                                // Measured depth is extended by the vertical drop past the well's
                                // end, minus any distance inside gap transforms. On a vertical
                                // well, vertical depth and measured depth grow together.
                                double diffZ = Math.Abs(pair.getPolygon1Coords().z - lastPoint.z);
                                double totalGap = 0.0;
                                // Determine if diffZ is a gap distance or a vertical distance
                                IXSectTransform[] xForms = Section.getTransformEngine().getTransforms();
                                foreach (IXSectTransform xForm in xForms)
                                {
                                    XSectTransform transform = (XSectTransform)xForm;
                                    if (transform as XSectTranGap != null)
                                    {
                                        XSectTranGap gap = transform as XSectTranGap;
                                        Point3 pCoord = CosmoExtensions.Clone(pair.getPolygon1Coords());
                                        pCoord.z = lastPoint.z;
                                        // Both ends are reverse-transformed into each gap
                                        // transform's own coordinates, so findDistInGaps measures
                                        // in that space.
                                        Section.getTransformEngine().revTransPointFromToTransform(this, gap, currSlice, ref pCoord);
                                        double pz1 = pCoord.z;
                                        pCoord.z = pair.getPolygon1Coords().z;
                                        Section.getTransformEngine().revTransPointFromToTransform(this, gap, currSlice, ref pCoord);
                                        double pz2 = pCoord.z;
                                        totalGap += gap.findDistInGaps(currSlice, pCoord.x, pCoord.y, pz1, pz2);
                                    }
                                }
                                pntSoft.setMeasuredDepth(lastPoint.md + diffZ - totalGap, true);
                            }

                            Point3 pntTran = pntSoft.getTransCoords();
                            pntTran.Assign(pair.getPolygon1Coords());
                            pntTran.z += _findZOffset(data, pntTran, true);
                        }
                    }
                }
            }
            // The base pass runs after the soft hang points are added, so it can use them.
            base._transformWellCurves(currSlice, tranPnts, data);
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// IMbObserver event needed to do a couple of things
        /// 1 - If the surface is removed, it wants to convert the transform to virtual hang so it doesn't look like
        ///     it jumped around a lot
        /// 2 - Notify that we need to retransform if the surface changed. 
        /// </summary>
        public void handleMbEvent(Event evnt, ModelObject obj)
        {
            if (Section == null || Section.getTransformEngine() == null)
                return;

            // Only events for the datum surface matter.
            if (obj.EqualsCosmo(_surf))
            {
                if (evnt as DeletedEvent != null)
                {
                    // Virtual hangs are skipped when there is no project, but the transform is
                    // always disposed.
                    if (Section.Project != null)
                    {
                        // Only do this when the project is open, since it could be
                        // closing and deleting all the objects
                        _convertToVirtualHangs();
                    }
                    Dispose();
                }
                else if (evnt.IsGeometryChangedEvent())
                {
                    Section.notifyTransformChanged();
                }
            }
        }


        private void CrossSection_Notify(object source, XSectEventArgs args)
        {
            XSectEventSurfRemovedArgs rem = args as XSectEventSurfRemovedArgs;
            if (rem != null)
            {
                if (rem.Surface.EqualsCosmo(_surf))
                {
                    // The same conversion as a surface deletion, but triggered by removing the
                    // surface from this section.
                    _convertToVirtualHangs();
                    Dispose();
                }
            }
        }

        #endregion 
    }
}

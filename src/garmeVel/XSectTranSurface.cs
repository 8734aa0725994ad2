using System;
using System.Collections.Generic;

using cosmo;
using gsSS3DCommon;

namespace garmeVel
{
    public abstract class XSectTranSurface : XSectTransform, IXSectTransform
    {
        internal class SurfTransformData : ITransformData
        {
            private XSectSlice _slice;
            public Point2 sliceStPnt;
            public List<SurfTransformDataPoint> cache = new List<SurfTransformDataPoint>();

            public SurfTransformData(XSectSlice slice)
            {
                _slice = slice;
            }

            public XSectSlice Slice
            {
                get{ return _slice; }
            }

        }

        internal class SurfTransformDataPoint
        {
            public double DistSq;
            public double Offset;
            public Point3 Coord;
            public bool Orientation;

            public SurfTransformDataPoint(double distSq, double offset, Point3 coord, bool orien)
            {
                DistSq = distSq;
                Offset = offset;
                Coord = coord.Clone();
                Orientation = orien;
            }
        }

        internal class SortCacheValues : IComparer<SurfTransformDataPoint>
        {
            private int _greaterThan;
            private int _lessThan;

            public SortCacheValues(bool increasing)
            {
                if (increasing)
                {
                    _lessThan = -1;
                    _greaterThan = 1;
                }
                else
                {
                    _lessThan = 1;
                    _greaterThan = -1;
                }
            }

            /// <summary>
            /// Ties on DistSq put Orientation true before false when increasing, which is the order
            /// _findZOffset expects when it checks the next entry for the other orientation.
            /// </summary>
            public int Compare(SurfTransformDataPoint pnt1, SurfTransformDataPoint pnt2)
            {
                if (pnt1 != null && pnt2 != null)
                {
                    if (pnt1.DistSq < pnt2.DistSq)
                        return _lessThan;
                    else if (pnt1.DistSq > pnt2.DistSq)
                        return _greaterThan;
                    else if (pnt1.DistSq == pnt2.DistSq)
                    {
                        if (pnt1.Orientation && !pnt2.Orientation)
                            return _lessThan;
                        else if (!pnt1.Orientation && pnt2.Orientation)
                            return _greaterThan;
                    }
                }
                // Null items and items equal in both DistSq and Orientation compare as equal.
                return 0;
            }

        }


        // This is a class to keep track of Points added to the surface curve as part of the transform.  It
        // is specifially for Gap Polygons
        private class SurfCrvPnt
        {
            public XSectPoint BeforePoint;
            public XSectPoint AfterPoint;

            public List<XSectPoint> AddedPoints = new List<XSectPoint>();

            public SurfCrvPnt(XSectPoint before, XSectPoint after)
            {
                BeforePoint = before;
                AfterPoint = after;
            }

            public void addPoint(XSectPoint pnt)
            {
                AddedPoints.Add(pnt);
            }

            // We want to be able to connect multiple paired points together
            internal XSectPoint findWrappedPnt(IXSectPoint prevPnt, IXSectPoint currPnt, Point3 pt)
            {
                if (prevPnt == BeforePoint || prevPnt == AfterPoint || currPnt == BeforePoint || currPnt == AfterPoint)
                {
                    foreach (var addPnt in AddedPoints)
                    {
                        var wrapPt = addPnt.getTransCoords();
                        if (wrapPt.x == pt.x && wrapPt.y == pt.y)
                        {
                            return addPnt;
                        }
                    }
                }
                return null;
            }
        }


        private class SurfCrvPnts
        {
            private List<SurfCrvPnt> pnts = new List<SurfCrvPnt>();

            public SurfCrvPnts()
            {
            }

            // When doing the gap polygons for the surface, we have to know about any added curves as well.  To do it
            // accurately with lower symbol before upper symbol we need to keep track of curve points on the surface iteself
            // as well as any added just to do the gap polygons.
            public SurfCrvPnt findCrvPnt(XSectPoint before, XSectPoint after)
            {
                foreach (var crvPnt in pnts)
                {
                    if (before == crvPnt.BeforePoint && after == crvPnt.AfterPoint)
                    {
                        return crvPnt;
                    }
                }
                return null;
            }

            // We need to update the array for when we change stuff, but it doesn't go away till the transformations are complete, so
            // we need to be able to remove it when appropriate.
            public void removePoint(SurfCrvPnt pnt)
            {
                pnts.Remove(pnt);
            }

            // Add the point after the surface crv transform for easy retreival
            public void addPoint(SurfCrvPnt pnt)
            {
                pnts.Add(pnt);
            }

            // Need to find if there is a point we can wrap with
            internal XSectPoint findWrappedPnt(IXSectPoint prevPnt, IXSectPoint currPnt, Point3 pt)
            {
                // If the point we are looking for is connected to an added surface crv pnt, add it as well
                foreach (var pnt in pnts)
                {
                    var wrapPnt = pnt.findWrappedPnt(prevPnt, currPnt, pt);
                    if (wrapPnt != null)
                    {
                        return wrapPnt;
                    }
                }
                return null;
            }
        }

        public XSectTranSurface(XSection section) : base(section)
        {
            // Each surface transform registers itself with the section's engine on construction
            // and is removed again in Dispose.
            this.Section.getTransformEngine().addTransform(this);
        }

        internal override void applyTransformL(XSectSlice slice, TransformPointCache tranPnts, XSectTransform.ITransformData cacheData)
        {
            if (slice == null)
            {
                if (Section.getTransformEngine().ThrowOnInvalidTransform)
                    throw new InvalidTransform("Transforms may only work with XSectSlice objects");
                return;
            }

            // This is null when cacheData is not a SurfTransformData, and every step below
            // dereferences it.
            var data = cacheData as XSectTranSurface.SurfTransformData;

            // The order matters: surface curves record their points in tranPnts before gap
            // polygons and well tops read it, which keeps a shared point from being offset twice.
            _transformCompositeData(slice, tranPnts, data);
            _transformTrimCrvs(slice, tranPnts, data);
            _transformSurfCrvs(slice, tranPnts, data);
            _transformSurfCrvPatches(slice, tranPnts, data);
            _transformWellCurves(slice, tranPnts, data);
            _transformExcludedWellTops(slice, tranPnts, data);
            _transformAnnotationObjects(slice, tranPnts, data);
        }

        public virtual void Dispose()
        {
            if (this.Section != null)
            {
                this.Section.getTransformEngine().removeTransform(this);
            }
        }

        protected virtual IList<IXSectSliceSurfCurve> orderSurfaceCurves(IList<IXSectSliceSurfCurve> srfCrvs)
        {
            return srfCrvs;
        }


        internal override double findZOffset(XSectTransform.ITransformData data, Point3 pnt)
        {
            var tranData = data as XSectTranSurface.SurfTransformData;
            return _findZOffset(tranData, pnt, true);
        }


        internal double _findZOffset(XSectTranSurface.SurfTransformData data, Point3 pnt, bool orientation)
        {
            // Offsets are looked up by squared distance from the slice start point, so the cache
            // must be sorted by DistSq in increasing order for the scan below to work.
            var distSq = pnt.ToPoint2().distanceSquared(data.sliceStPnt);

            XSectTranSurface.SurfTransformDataPoint currItem = null;
            XSectTranSurface.SurfTransformDataPoint lastItem = null;

            for (var index = 0; index < data.cache.Count; index++)
            {
                currItem = data.cache[index];

                // An exact distance match can hold two entries, one for each orientation; this
                // prefers the entry whose Orientation matches the request and otherwise returns
                // the first one found.
                if (currItem.DistSq == distSq)
                {
                    if ((currItem.Orientation != orientation) && (index != data.cache.Count - 1))
                    {
                        var nextItem = data.cache[index + 1];
                        if (nextItem.DistSq == distSq && nextItem.Orientation == orientation)
                        {
                            return nextItem.Offset;
                        }
                    }

                    return currItem.Offset;
                }
                else if (currItem.DistSq > distSq)
                {
                    // A point before the first cached entry takes the first offset unchanged, with
                    // no extrapolation.
                    if (index == 0)
                    {
                        return currItem.Offset;
                    }

                    // Rather than doing a for strictly by distance we need to do it 
                    // by the square root of the distance
                    var lastDist = Math.Sqrt(lastItem.DistSq);
                    // Interpolation is linear in true distance, not squared distance. For example,
                    // entries at DistSq 100 and 400 with offsets 0 and 30 give distances 10 and
                    // 20, so DistSq 225 (distance 15) returns 15.
                    var currDist = Math.Sqrt(currItem.DistSq) - lastDist;
                    var distOffset = currItem.Offset - lastItem.Offset;

                    var srtDist = (distOffset / currDist) * (Math.Sqrt(distSq) - lastDist);
                    return lastItem.Offset + srtDist;
                }

                lastItem = currItem;
            }

            // A point past the last cached entry keeps the last offset, and an empty cache gives
            // zero offset.
            if (lastItem != null)
            {
                return lastItem.Offset;
            }

            return 0.0;
        }

        // Composite values
        internal virtual void _transformCompositeData(XSectSlice slice, TransformPointCache tranPnts, XSectTranSurface.SurfTransformData data)
        {
            var compPnts = slice.getCrossSection().getTransformEngine().getCompData(slice);
            var transAns = _transformPntsCrv(data, compPnts);

            compPnts.Clear();
            compPnts.AddRange(transAns);
        }

        internal virtual void _transformTrimCrvs(XSectSlice slice, TransformPointCache tranPnts, XSectTranSurface.SurfTransformData data)
        {
            var trimCrvs = new List<XSectSliceTrimCurve>();

            if (slice.getUpperTrimCurve() != null)
            {
                trimCrvs.Add(slice.getUpperTrimCurve() as XSectSliceTrimCurve);
            }
            if (slice.getLowerTrimCurve() != null)
            {
                trimCrvs.Add(slice.getLowerTrimCurve() as XSectSliceTrimCurve);
            }
            if (trimCrvs.Count == 0)
                return;

            var newTrimCrvs = new List<List<Point3>>();
            foreach(var trimCrv in trimCrvs)
            {
                if (trimCrv != null)
                {
                    var trimCrvAry = trimCrv.getTransTrimCrvs();
                    newTrimCrvs.Clear();
                    foreach (List<Point3> thisTrimCrv in trimCrvAry)
                    {
                        var rtnAns = _transformPntsCrv(data, thisTrimCrv);
                        newTrimCrvs.Add(rtnAns.Clone());
                    }

                    trimCrv.installTranIntersectionCrvs(newTrimCrvs);
                }
            }
        }

        internal List<Point3> _transformPntsCrv(XSectTranSurface.SurfTransformData data, List<Point3> crv)
        {
            Point3 lastPnt = null;
            var rtnAns = new List<Point3>();

            for (int index = 0; index < crv.Count; index++)
            {
                Point3 currPnt = crv[index].Clone();

                if (index != 0)
                {
                    // Need to find out if there are points between the hanging positions and interpolate the
                    // hang MD while adding the points

                    var addedPnts = _findHangPntsBetween(lastPnt, currPnt, data);

                    foreach (var addedPnt in addedPnts)
                    {
                        rtnAns.Add(new Point3(addedPnt.x, addedPnt.y, addedPnt.z + addedPnt.md));
                    }
                }

                // The untransformed copy is kept so the next segment is interpolated in pre-offset
                // space.
                lastPnt = currPnt.Clone();

                var offset = _findZOffset(data, currPnt, true);
                currPnt.z += offset;
                rtnAns.Add(currPnt);
            }

            return rtnAns;
        }

        private void _transformSurfCrvs(XSectSlice slice, TransformPointCache tranPnts, XSectTranSurface.SurfTransformData data)
        {
            IList<IXSectSliceSurfCurve> surfaceCrvs = slice.findIntersectionCrvs();

            surfaceCrvs = orderSurfaceCurves(surfaceCrvs);

            foreach (XSectSliceSurfCurve surfCurve in surfaceCrvs)
            {
                _transformSurfaceCurve(surfCurve, tranPnts, data);
            }
        }

        internal virtual void _transformSurfaceCurve(XSectSliceSurfCurve surfCrv, TransformPointCache tranPnts, XSectTranSurface.SurfTransformData data)
        {
            var orgIntSrfcCrvs = new List<List<XSectPoint>>();

            surfCrv.findIntersectionCurves(orgIntSrfcCrvs);
            surfCrv.findMissingSectionCurves(orgIntSrfcCrvs);

            XSectSlice currSlice = surfCrv.Slice as XSectSlice;
            Surface currSurface = surfCrv.Surface;
            SurfCrvPnts surfCrvPnts = new SurfCrvPnts();

            List<XSectPoint> addedTransPnts = new List<XSectPoint>();

            XSectPoint lastPoint = null;
            Point3 lastPnt = null;
            
            // We must be able to add hanging pnts where the top of an added curve intersects the surface curve.
            // We need to identify those added curve points so that we don't include them as points to hang.
            foreach (var srfcCrv in orgIntSrfcCrvs)
            {
                if (srfcCrv.Count == 0)
                    continue;

                // In order to transform a surface curve point correctly we need to know what the hang offset
                // value is for the point and the point in world coordinates.  Then we can calculate the offset
                // and it will be applied that to both.
                for (var index = 0; index < srfcCrv.Count; index++)
                {
                    var xsectPnt = srfcCrv[index];
                    Point3 transXSectPnt = xsectPnt.getTransCoords().Clone();

                    var hangOffset = 0.0;

                    // If the point has already been transformed correctly assume that the originaly value is correct
                    // so that we add this value back on when we have finished.
                    if (tranPnts.contains(xsectPnt, out hangOffset))
                    {
                        transXSectPnt.z -= hangOffset;
                    }

                    if (index != 0)
                    {
                        // Need to find out if there are points between the hanging positions and interpolate the
                        // hang MD while adding the points

                        var addedPnts = _findHangPntsBetween(lastPnt, transXSectPnt, data);

                        // A SurfCrvPnt is recorded only when points were inserted, so gap polygons
                        // can later wrap onto those inserted points.
                        SurfCrvPnt crvPnt = addedPnts.Count == 0 ? null : new SurfCrvPnt(lastPoint, xsectPnt);

                        if (crvPnt != null)
                            surfCrvPnts.addPoint(crvPnt);

                        for (var addedIndex = 0; addedIndex < addedPnts.Count; addedIndex++)
                        {
                            Point3 newPnt = addedPnts[addedIndex].Clone();

                            // We need to convert them back to xsection space so that when we apply the transforms
                            // to them again everything works correctly.
                            Section.getTransformEngine().revTransPointFromTransform(this, currSlice, ref newPnt);

                            XSectPointSoft newXsectPnt = new XSectPointSoft(currSlice, currSurface, null, newPnt);
                            crvPnt.addPoint(newXsectPnt);
                            Point3 newTransPnt = newXsectPnt.getTransCoords();
                            newTransPnt.z = addedPnts[addedIndex].z + addedPnts[addedIndex].md;
                            addedTransPnts.Add(newXsectPnt);
                        }
                    }

                    lastPnt = transXSectPnt;
                    lastPoint = xsectPnt;

                    // Shared points are offset only once; _offsetAttachedMissingTops and tranPnts
                    // use the same offset so attached tops move with the point.
                    if (!tranPnts.contains(xsectPnt))
                    {
                        var transPnt = xsectPnt.getTransCoords();
                        var offset = _findZOffset(data, transPnt, true);
                        transPnt.z += offset;

                        _offsetAttachedMissingTops(xsectPnt, offset, tranPnts);
                        tranPnts.addPoint(xsectPnt, offset);
                    }

                    addedTransPnts.Add(xsectPnt);
                }

                // Now install the Surface Curve intersections
                srfcCrv.Clear();
                srfcCrv.AddRange(addedTransPnts);
                addedTransPnts.Clear();
            }

            surfCrv.installTranIntersectionCrvs(orgIntSrfcCrvs);
            _transformGapPolygons(surfCrv, tranPnts, data, surfCrvPnts);
        }

        private void _transformGapPolygons(IXSectSliceSurfCurve surfCrv, TransformPointCache tranPnts, XSectTranSurface.SurfTransformData data, SurfCrvPnts addedPnts)
        {
            var gapPolys = surfCrv.getGapPolygons();

            if (gapPolys.Count == 0)
                return;

            XSectSlice currSlice = surfCrv.Slice as XSectSlice;
            XSectPointGap lastPoint = null;

            List<XSectPointGap> addedTransPnts = new List<XSectPointGap>();
            List<XSectPointGap> newGapPnts = new List<XSectPointGap>();

            Point3 lastPnt = null;

            foreach (var gapPoly in gapPolys)
            {
                for (var index = 0; index < gapPoly.Count; index++)
                {
                    var gapPnt = gapPoly[index];
                    var transLastGapPnt = gapPnt.getTransCoords();
                    Point3 transGapPnt = transLastGapPnt.Clone();

                    var hangOffset = 0.0;
                    bool alreadyTransed = false;

                    if (tranPnts.contains(gapPnt, out hangOffset))
                    {
                        transGapPnt.z -= hangOffset;
                        alreadyTransed = true;
                    }

                    // Upper and lower gap points take their orientation from IsUpperPoint. Only
                    // lower points look for a pair among the points inserted on this polygon.
                    bool orientation = gapPnt.IsUpperPoint;

                    if (index != 0)
                    {
                        // Need to find out if there are points between the hanging positions and interpolate the
                        // hang MD while adding the points

                        var hangPnts = _findHangPntsBetween(lastPnt, transGapPnt, data);

                        for (var addedIndex = 0; addedIndex < hangPnts.Count; addedIndex++)
                        {
                            Point3 newPnt = hangPnts[addedIndex].Clone();

                            // We need to convert them back to xsection space so that when we apply the transforms
                            // to them again everything works correctly.
                            Section.getTransformEngine().revTransPointFromTransform(this, currSlice, ref newPnt);

                            // There is no existing paired point warpping is unnecessary
                            // For Smoothing we need to wrap with the existing paired point
                            // This is only true for lower points.  Upper points are not smoothed
                            XSectPointGap pairedPnt = (orientation ? null : findPairedPnt(newGapPnts, newPnt));
                            // Inserted gap points wrap the matching point added on the surface
                            // curve when one exists at the same x and y, so the gap edge shares
                            // that vertex.
                            var wrappedPnt = addedPnts.findWrappedPnt(lastPoint.WrappedPoint, gapPnt.WrappedPoint, newPnt);

                            XSectPointGap newXsectPnt = new XSectPointGap(currSlice, wrappedPnt, pairedPnt, orientation);
                            var newTransPnt = newXsectPnt.getTransCoords();

                            newTransPnt.Assign(hangPnts[addedIndex]);
                            newTransPnt.z += hangPnts[addedIndex].md;
                            addedTransPnts.Add(newXsectPnt);

                            // When a pair is found it is linked to the new point and removed from
                            // the list, so each inserted point is paired at most once.
                            if (pairedPnt != null)
                            {
                                pairedPnt.PairedPoint = newXsectPnt;
                                newGapPnts.Remove(pairedPnt);
                            }
                            else
                            {
                                newGapPnts.Add(newXsectPnt);
                            }
                        }
                    }

                    if (!alreadyTransed)
                    {
                        // transGapPnt holds the pre-offset z, so the offset is looked up there and
                        // applied to the stored transformed coordinate.
                        transLastGapPnt.z += _findZOffset(data, transGapPnt, orientation);
                    }

                    addedTransPnts.Add(gapPnt);
                    lastPnt = transGapPnt.Clone();
                    lastPoint = gapPnt;
                }

                // Now install the Surface Curve intersections
                gapPoly.Clear();
                gapPoly.AddRange(addedTransPnts);
                addedTransPnts.Clear();
                newGapPnts.Clear();
            }
        }

        private XSectPointGap findPairedPnt(List<XSectPointGap> newGapPnts, Point3 pt)
        {
            foreach (var pnt in newGapPnts)
            {
                var transPnt = pnt.getTransCoords();
                if (transPnt.x == pt.x && transPnt.y == pt.y)
                {
                    return pnt;
                }
            }

            return null;
        }

        private List<Point3MD> _findHangPntsBetween(Point3 stPnt, Point3 endPnt, XSectTranSurface.SurfTransformData data)
        {
            List<Point3MD> introHangPnts = new List<Point3MD>();

            // The cached entries are ordered by squared distance from the slice start, so the
            // range check is done on squared values.
            var distSq = stPnt.ToPoint2().distanceSquared(data.sliceStPnt);
            var endDistSq = endPnt.ToPoint2().distanceSquared(data.sliceStPnt);

            List<XSectTranSurface.SurfTransformDataPoint> introPnts = new List<XSectTranSurface.SurfTransformDataPoint>();
            _findCachedValsBetween(distSq, endDistSq, data, introPnts);            

            foreach (var pnt in introPnts)
            {
                // The distance must be taken care of in terms of actual distance, not relative to a squared distance
                // like everything else.
                var fullDist = Math.Sqrt(endDistSq) - Math.Sqrt(distSq);
                var currDist = Math.Sqrt(pnt.DistSq) - Math.Sqrt(distSq);

                // Inserted points are spaced by the ratio of true distances. For example, with
                // endpoints at distances 10 and 20 and an entry at 15, percDist is 0.5 and z is
                // the midpoint. When both ends are the same distance, fullDist is zero.
                var percDist = currDist / fullDist;
                var z = stPnt.z + percDist * (endPnt.z - stPnt.z);

                introHangPnts.Add(new Point3MD(pnt.Coord.x, pnt.Coord.y, z, pnt.Offset));
            }
            
            return introHangPnts;
        }

        private void _findCachedValsBetween(double lastDistSq, double currDistSq, XSectTranSurface.SurfTransformData data, List<XSectTranSurface.SurfTransformDataPoint> introPnts)
        {
            // This means that we are going inwards toward the wellbore...
            double minDistSqr = lastDistSq;
            double maxDistSqr = currDistSq;
            bool inverse = false;

            // When the segment runs toward the slice start, the range is swapped and the result is
            // reversed, so inserted points follow the direction of travel.
            if (currDistSq < lastDistSq)
            {
                minDistSqr = currDistSq;
                maxDistSqr = lastDistSq;
                inverse = true;
            }

            bool betweenPoints = false;

            // Have to check in case we are in multiple intersections at once
            double lastPnt = -1.0;

            for (int index = 0; index < data.cache.Count; index++)
            {
                var thisPnt = data.cache[index];
                if (betweenPoints)
                {
                    // Both range bounds are exclusive; entries equal to either endpoint are not
                    // inserted, because the endpoints get their own offset.
                    if (thisPnt.DistSq < maxDistSqr)
                    {
                        introPnts.Add(thisPnt);
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    if (thisPnt.DistSq > minDistSqr)
                    {
                        // lastPnt is only set on the first hit, so this check only skips an entry
                        // whose DistSq equals -1.
                        if ((thisPnt.DistSq < maxDistSqr) && (thisPnt.DistSq != lastPnt))
                        {
                            betweenPoints = true;
                            introPnts.Add(thisPnt);
                            lastPnt = thisPnt.DistSq;
                        }
                        else
                            break;
                    }
                }
            }

            if (inverse)
            {
                introPnts.Reverse();
            }
        }

        private void _transformSurfCrvPatches(XSectSlice currSlice, TransformPointCache tranPnts, XSectTranSurface.SurfTransformData data)
        {
            var surfPatches = currSlice.findPatches();

            Point3 lastTransFillPnt = null;
            List<Point3> newFillPnts = new List<Point3>();

            foreach (var surfPatch in surfPatches)
            {
                var currPatch = surfPatch as XSectSlicePatch;
                var transFillPnts = currPatch.getTransFillPolygon();
                for (int index = 0; index < transFillPnts.Length; index++)
                {
                    Point3 pnt = transFillPnts[index].Clone();

                    if (index != 0)
                    {
                        // Need to find out if there are points between the hanging positions and interpolate the
                        // hang MD while adding the points

                        var addedPnts = _findHangPntsBetween(lastTransFillPnt, pnt, data);

                        for (var addedIndex = 0; addedIndex < addedPnts.Count; addedIndex++)
                        {
                            newFillPnts.Add(new Point3(addedPnts[addedIndex].x, addedPnts[addedIndex].y, addedPnts[addedIndex].z + addedPnts[addedIndex].md));
                        }                        
                    }

                    newFillPnts.Add(new Point3(pnt.x, pnt.y, pnt.z + _findZOffset(data, pnt, true)));

                    // Need to find out if there are points between the hanging positions and interpolate the
                    // hang MD while adding the points
                    if (index == transFillPnts.Length - 1)
                    {
                        var addedPnts = _findHangPntsBetween(pnt, transFillPnts[0].Clone(), data);

                        for (var addedIndex = 0; addedIndex < addedPnts.Count; addedIndex++)
                        {
                            newFillPnts.Add(new Point3(addedPnts[addedIndex].x, addedPnts[addedIndex].y, addedPnts[addedIndex].z + addedPnts[addedIndex].md));
                        }
                    }

                    lastTransFillPnt = pnt.Clone();
                }

                // A patch with no fill points keeps its existing polygon.
                if (newFillPnts.Count > 0)
                {
                    var transPnts = newFillPnts.CloneToArray();
                    newFillPnts.Clear();
                    currPatch.setTransFillPolygon(transPnts);
                }
            }
        }

        internal virtual void _transformWellCurves(XSectSlice currSlice, TransformPointCache tranPnts, XSectTranSurface.SurfTransformData data)
        {
            IXSectSliceWellCurve[] wellCrvs = currSlice.findWellCurves();
            var startPnt = currSlice.findStartPoint();

            List<Point3MD> introPnts = new List<Point3MD>();

            Point3MD lastPnt = null;
            Point3MD xsectPnt;
            var lastDist = 0.0;
            var currDist = 0.0;

            foreach (IXSectSliceWellCurve wellCrv in wellCrvs)
            {
                var wellc = (XSectSliceWellCurve)wellCrv;
                var intWellCrvs = wellc.getTransIntersectionCurves();

                foreach (var intWellCrv in intWellCrvs)
                {
                    for (int index = 0, icount = intWellCrv.Count; index < icount; index++)
                    {
                        var worldPnt = intWellCrv[index];
                        xsectPnt = worldPnt.Clone();

                        // Distances here are true, unsquared distances from the slice start point
                        // and are used only to interpolate MD for inserted points.
                        currDist = xsectPnt.ToPoint2().distance(startPnt);

                        if (index != 0)
                        {
                            var addedPnts = _findHangPntsBetween(lastPnt, xsectPnt, data);

                            for (int addIndex = 0; addIndex < addedPnts.Count; addIndex++)
                            {
                                // which should be interpolated based on a distance ratio
                                var addedPnt = new Point3(addedPnts[addIndex].x, addedPnts[addIndex].y, addedPnts[addIndex].z + addedPnts[addIndex].md);
                                var addedDist = addedPnts[addIndex].ToPoint2().distance(startPnt) - lastDist;
                                // An inserted point's MD is interpolated by distance. For example,
                                // with MD 100 at distance 0, MD 200 at distance 10 and the
                                // inserted point at distance 4, MD is 140. When both vertices are
                                // the same distance from the start point, the divisor is zero.
                                var addedMD = lastPnt.md + (xsectPnt.md - lastPnt.md) * (addedDist / (currDist - lastDist));
                                introPnts.Add(new Point3MD(addedPnt, addedMD));
                            }
                        }

                        // The original point is added before its z is offset, so the offset is
                        // applied after interpolation has already used the unshifted copy in
                        // xsectPnt.
                        introPnts.Add(worldPnt);
                        worldPnt.z += _findZOffset(data, xsectPnt, true);

                        lastPnt = xsectPnt.Clone();
                        lastDist = currDist;
                    }

                    intWellCrv.Clear();
                    intWellCrv.AddRange(introPnts);
                    introPnts.Clear();
                }
            }
        }
        
        private void _transformExcludedWellTops(XSectSlice currSlice, TransformPointCache tranPnts, XSectTranSurface.SurfTransformData data)
        {
            IXSectPointWelltop[] excWellPnts= currSlice.findWellPoints();

            foreach (IXSectPointWelltop wellPnt in excWellPnts)
            {
                var wellTop = (XSectPointWelltop)wellPnt;

                // After using the cache to transform the first set of intersections
                // we need to make sure we don't transform it again....
                
                if (!tranPnts.contains(wellTop))
                {
                    var transPnt = wellTop.getTransCoords();
                    var offset = _findZOffset(data, transPnt, true);
                    transPnt.z += offset;
                    tranPnts.addPoint(wellTop, offset);
                }
            }

            var projPnts = currSlice.findProjectedPoints();
            foreach (IXSectPoint xsectPnt in projPnts)
            {
                var xsectPoint = (XSectPoint)xsectPnt;

                // After using the cache to transform the first set of intersections
                // we need to make sure we don't transform it again....

                if (!tranPnts.contains(xsectPoint))
                {
                    var transPnt = xsectPoint.getTransCoords();
                    var offset = _findZOffset(data, transPnt, true);
                    transPnt.z += offset;
                    tranPnts.addPoint(xsectPoint, offset);
                }
            }
        }

        private void _transformAnnotationObjects(XSectSlice currSlice, TransformPointCache tranPnts, XSectTranSurface.SurfTransformData data)
        {
            IXSectSliceAnnotation[] annoObjs = currSlice.getAnnotations();

            foreach (IXSectSliceAnnotation annoObj in annoObjs)
            {
                XSectSliceAnnotation currAnnoObj = (XSectSliceAnnotation)annoObj;
                var pnts = currAnnoObj.getTransCoords();

                for (int index = 0; index < pnts.Count; index++)
                {
                    // Annotation points are only offset; no points are inserted between them.
                    pnts[index].z += _findZOffset(data, pnts[index], true);
                }
            }
        }

    }
}

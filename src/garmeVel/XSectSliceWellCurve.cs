using System;
using System.Collections.Generic;
using ClassLib;
using cosmo;
using gsSS3DCommon;
using System.Linq;

namespace garmeVel
{
    /// <summary>
    /// Exception type for transforms that cannot be applied.
    /// </summary>
    public class InvalidTransform : Exception
    {
        public InvalidTransform(string message) : base(message) { }
    }

    /// <summary>
    /// The part of one well path that lies on one slice, with points projected onto the slice's
    /// line and measured depth kept. Base curves hold the projection. Transformed curves add the
    /// projected well's DeltaZ and are rebuilt lazily.
    /// </summary>
    public class XSectSliceWellCurve : IXSectSliceWellCurve
    {
        private XSectEventHandler _notifySliceWellCurveHandler = null;
        private XSectSlice _slice = null;
        private Well _well = null;
        private XSectProjectedWell _projWell = null;
        private XSectDefObjWellbore _wellObj = null;
        private List<List<Point3MD>> _baseCrvs = new List<List<Point3MD>>();
        private List<List<Point3MD>> _transCrvs = new List<List<Point3MD>>();
        private Boolean _transformed = false;

        public event XSectEventHandler NotifySliceWellCurve
        {
            add
            {
                _notifySliceWellCurveHandler += value;
            }
            remove
            {
                _notifySliceWellCurveHandler -= value;
            }
        }

        // class constructor - does not assume that itself is valid on the slice provided
        internal XSectSliceWellCurve(XSectDefObjWellbore wellObj, XSectSlice slice)
        {
            _projWell = null;
            _wellObj = wellObj;
            _slice = slice;
            _well = wellObj.Well;
            _transformed = false;
            _findSubsetOnSlice();
        }

        // class constructor - does not assume that itself is valid on the slice provided
        internal XSectSliceWellCurve(XSectProjectedWell wellProj, XSectSlice slice, Well well, List<Point3MD> coords)
        {
            _projWell = wellProj;
            _wellObj = null;
            _slice = slice;
            _well = well;

            // The coordinates are cloned, so later changes by the caller do not affect this curve.
            _baseCrvs.Add(coords.Clone());

            _transformed = false;
        }

        public IXSectSlice Slice
        {
            get
            {
                return _slice;
            }
        }

        public Well WellPath
        {
            get
            {
                return _well;
            }
        }

        public XSectProjectedWell ProjectedWell
        {
            get
            {
                return _projWell;
            }
        }

        public XSectDefObjWellbore WellObject
        {
            get
            {
                return _wellObj;
            }
        }

        public List<List<Point3MD>> getIntersectionCurves()
        {
            // Reading the curves before the slice has been transformed makes the whole model
            // transform run first.
            if (!_transformed)
                _slice.getCrossSection().getTransformEngine().transformModel();
            // A clone is returned so callers cannot change the cached curves.
            return _transCrvs.Clone();
        }

        public List<List<Double>> getMeasuredDepths()
        {
            if (!_transformed)
                _slice.getCrossSection().getTransformEngine().transformModel();
            List<List<Double>> ret = new List<List<double>>();
            List<Double> cur;
            foreach (List<Point3MD> c in _transCrvs)
            {
                cur = new List<double>();
                foreach (Point3MD pnt in c)
                {
                    cur.Add(pnt.md);
                }
                ret.Add(cur);
            }
            return ret;
        }

        public void Dispose()
        {
            // The projected well is told before the event fires, so it stops tracking this curve.
            if (_projWell != null)
                _projWell.notifyWellCrvRemoved(this);
            if (_slice != null)
            {
                if (_notifySliceWellCurveHandler != null)
                    _notifySliceWellCurveHandler(this, new XSectEventRemovedArgs(_slice.CrossSection, this));

                _slice = null;
                _well = null;
                _baseCrvs.Clear();
                _transCrvs.Clear();

            }
        }

        public int[] draw(mbViewer viewer)
        {
            return new int[0];
        }

        internal List<List<Point3MD>> getTransIntersectionCurves()
        {
            // Curves are built only when the cache is empty. notifyTransformBegin and
            // notifyTransformChanged clear it to force a rebuild. For example, with DeltaZ 5, z
            // 100 becomes 105.
            if (_transCrvs.Count == 0 && _baseCrvs.Count != 0)
            {
                List<Point3MD> curTOut;
                double delZ;
                int j;
                Point3MD p;
                foreach (List<Point3MD> curTIn in _baseCrvs)
                {
                    curTOut = new List<Point3MD>(curTIn.Count);
                    _transCrvs.Add(curTOut);
                    delZ = (_projWell != null) ? _projWell.DeltaZ : 0;
                    for (j = 0; j < curTIn.Count; j++)
                    {
                        p = curTIn[j].Clone();
                        p.z += delZ;
                        curTOut.Add(p);
                    }
                }
            }
            return _transCrvs;
        }

        internal List<List<Point3MD>> getBaseIntersectionCurves()
        {
            return _baseCrvs;
        }

        public void notifyTransformBegin()
        {
            _transCrvs.Clear();
            getTransIntersectionCurves();
        }

        public void notifyTransformComplete()
        {
            _transformed = true;
        }

        public void notifyTransformChanged()
        {
            // The cache is cleared only after a completed transform. Changes arriving
            // mid-transform leave the curves being built alone.
            if (_transformed)
            {
                _transCrvs.Clear();
                _transformed = false;
            }
        }

        public bool hasBeenTransformed()
        {
            return _transformed;
        }

        void _findSubsetOnSlice()
        {
            // find subset of _wellObj.Well.getWellPath() that passes through slice
            double sliceTolerance = 1E-10;
            Point2 sliceBeginPoint = _slice.findStartPoint();
            Point2 sliceEndPoint = _slice.findEndPoint();
            IList<Point3MD> wellPath = _wellObj.findIncludedWellPath(true);
            List<Point3MD> curTOut = _projectPoints(sliceBeginPoint, sliceEndPoint, wellPath, sliceTolerance);

            // An empty projection adds no curve and fires no event.
            if (curTOut.Count != 0)
            {
                _baseCrvs.Add(curTOut);
                fireChangedSliceWellCurve();
            }
        }

        // takes a well path (ordered Ascending or Descending along MD), and projects the points onto the 
        // slice such that measured depth is maintained continuously
        // does NOT check that the projected points are contained within the bounds of the slice because
        // a large slice may contain multiple portions of this wellpath on the slice and still get a 
        // proper projection.  It is up to the calling function to only pass in a well path that is 
        // only partially on the slice.
        List<Point3MD> _projectPoints(Point2 sliceBegin, Point2 sliceEnd, IList<Point3MD> wellPath, double tol)
        {
            return _projectPointsNew(sliceBegin, sliceEnd, wellPath, tol);
        }

        // This algorithm is just simple projection onto the line segment.
        // There are cases where this is incorrect due to a number of problems
        // - The parameter may not be linear with MD in the well path leading to under-sampling on the segment
        // - There may be a kink in the cross section due to parameter needing to do a "jump"
        // - Does not guarantee closure near the end or the beginning of the segment
        List<Point3MD> _projectPointsNew(Point2 sliceBegin, Point2 sliceEnd, IList<Point3MD> wellPath, double tol)
        {
            List<Point3MD> curTOut = new List<Point3MD>();
            double mdBegin, mdEnd;
            GetMinMaxMD(out mdBegin, out mdEnd);

            LineSegment sliceSegment = CosmoExtensions.CreateLineSegment(sliceBegin, sliceEnd);

            int i = -1;
            foreach (Point3MD wpt in wellPath)
            {
                ++i;
                // A NaN bound means that end is unlimited. Each bound is inclusive.
                if (double.IsNaN(mdBegin) || (wpt.md >= mdBegin))
                {
                    if (double.IsNaN(mdEnd) || (wpt.md <= mdEnd))
                    {
                        Point2 localPoint = wpt.ToPoint2();
                        double parm = sliceSegment.GetParmAtMinDist(localPoint);
                        // The parameter is clamped to 0..1, so points beyond the slice ends
                        // collapse onto the endpoints instead of extending the line.
                        if (parm < 0.0)
                            parm = 0.0;
                        if (parm > 1.0)
                            parm = 1.0;

                        double projX, projY;
                        sliceSegment.GetPointFromParm(out projX, out projY, parm);


                        // Only x and y are projected. The point's z and md are kept unchanged.
                        curTOut.Add(new Point3MD(projX, projY, wpt.z, wpt.md));
                    }
                }
            }
            return curTOut;
        }

        // This algorithm goes and sees if any end points lands on the segment
        // In addition, it goes along the segment to see if the points on the segment
        // project to any at MD's on the wellpath 
        List<Point3MD> _projectPointsOld(Point2 sliceBegin, Point2 sliceEnd, IList<Point3MD> wellPath, double tol)
        {
            LineSegment sliceSegment = CosmoExtensions.CreateLineSegment(sliceBegin, sliceEnd);

            double mdBegin, mdEnd;
            GetMinMaxMD(out mdBegin, out mdEnd);

            Point2 sectionStartPoint = sliceBegin;
            Point2 sectionEndPoint = sliceEnd;

            List<Point3MD> ret = new List<Point3MD>();

            bool capturedFirstPoint = false;
            for (int iWpath = 0; iWpath < wellPath.Count; ++iWpath)
            {
                Point2 wellPnt = wellPath[iWpath].ToPoint2();

                if (!capturedFirstPoint)
                {
                    // Tolerances here are compared against squared distances.
                    if (sectionStartPoint.distanceSquared(wellPnt) < tol)
                    {
                        capturedFirstPoint = true;
                    }
                    else if (sectionEndPoint.distanceSquared(wellPnt) < tol)
                    {
                        capturedFirstPoint = true;
                        Point2 temp = sectionStartPoint;
                        // The slice endpoints are swapped when the well reaches the end point
                        // first, so the walk always runs from the point it entered at.
                        sectionStartPoint = sectionEndPoint;
                        sectionEndPoint = temp;
                    }
                    else if (iWpath != 0)
                    {
                        // cannot capture the first point, so see if the last well segment "cuts" our points properly
                        Point2 lastWellPt = wellPath[iWpath - 1].ToPoint2();
                        LineSegment localLine = CosmoExtensions.CreateLineSegment(lastWellPt, wellPnt);
                        Point2 testPt = null;
                        double parm = 0.0;
                        if (!localLine.IsDegenerate)
                        {
                            parm = localLine.GetParmAtMinDist(sectionStartPoint);
                            if ((parm >= 0.0) && (parm <= 1.0))
                            {
                                testPt = sectionStartPoint;
                            }
                            else
                            {
                                parm = localLine.GetParmAtMinDist(sectionEndPoint);
                                if ((parm >= 0.0) && (parm <= 1.0))
                                {
                                    testPt = sectionEndPoint;
                                }
                            }
                        }

                        // "test" to make sure this test point is within the tolerance
                        if (testPt != null)
                        {
                            double dist = localLine.GetDistSqFromParmAndPoint(testPt, parm);
                            if (dist > tol)
                                testPt = null;
                        }

                        // interpolate a point in z and md, and insert into the return vector
                        if (testPt != null)
                        {
                            capturedFirstPoint = true;
                            // z and md are interpolated linearly along the well segment with the
                            // parameter where the slice endpoint cuts it. For example, with parm
                            // 0.5 between md 100 and 120, md is 110.
                            double zVal = wellPath[iWpath - 1].z + (wellPath[iWpath].z - wellPath[iWpath - 1].z) * parm;
                            double mdVal = wellPath[iWpath - 1].md + (wellPath[iWpath].md - wellPath[iWpath - 1].md) * parm;
                            ret.Add(new Point3MD(testPt.x, testPt.y, zVal, mdVal));

                            // This is a reference comparison. It checks which endpoint was hit,
                            // and the endpoints are swapped to match.
                            if ((object)testPt == (object)sectionEndPoint)
                            {
                                sectionEndPoint = sectionStartPoint;
                                sectionStartPoint = testPt;
                            }
                        }
                    }

                    // check if now on the segment
                    if (capturedFirstPoint)
                    {
                        double parm = sliceSegment.GetParmAtMinDist(wellPnt);
                        double projX, projY;
                        sliceSegment.GetPointFromParm(out projX, out projY, parm);

                        ret.Add(new Point3MD(projX, projY, wellPath[iWpath].z, wellPath[iWpath].md));
                    }
                }
                else    // capturedFirstPoint = true
                {
                    double parm = sliceSegment.GetParmAtMinDist(wellPnt);
                    // A small margin outside 0..1 accepts points that sit on the slice ends within
                    // rounding error.
                    if ((parm >= -1E-05) && (parm <= 1.00001))
                    // there's no need to add a result if the parameter is not in the bounds (because we may be exiting
                    // the well path
                    {
                        double projX, projY;
                        sliceSegment.GetPointFromParm(out projX, out projY, parm);
                        ret.Add(new Point3MD(projX, projY, wellPath[iWpath].z, wellPath[iWpath].md));
                    }
                    else if (iWpath != 0)
                    {
                        // done with the well path either because we found the last point
                        // or we exited portion of the well path we're projecting ... so 
                        //  Create a new segment with the last point and the current point,
                        // and find where section end point cuts this segment, 
                        // and add it to ret if within tolerance
                        // and add the current point, and leave

                        Point2 lastWellPt = wellPath[iWpath - 1].ToPoint2();
                        if (lastWellPt.distanceSquared(sectionEndPoint) < tol)
                            // you've reached the end ... however this point should be already on the LOS curve
                            break;

                        LineSegment localLine = CosmoExtensions.CreateLineSegment(lastWellPt, wellPnt);
                        if (!localLine.IsDegenerate)
                        {
                            parm = localLine.GetParmAtMinDist(sectionEndPoint);
                            if ((parm >= 0.0) && (parm <= 1.0))
                            {
                                double dist = localLine.GetDistSqFromParmAndPoint(sectionEndPoint, parm);
                                if (dist <= tol)
                                {
                                    double zVal = wellPath[iWpath - 1].z + (wellPath[iWpath].z - wellPath[iWpath - 1].z) * parm;
                                    double mdVal = wellPath[iWpath - 1].md + (wellPath[iWpath].md - wellPath[iWpath - 1].md) * parm;
                                    ret.Add(new Point3MD(sectionEndPoint.x, sectionEndPoint.y, zVal, mdVal));
                                }
                            }
                        }
                        break;
                    }
                }
            }

            return ret;
        }

        void GetMinMaxMD(out double minMD, out double maxMD)
        {
            IXSectDefObj begin = _slice.getBeginDefObject();
            IXSectDefObj end = _slice.getEndDefObject();
            // When the slice has an end definition object, both bounds are NaN and the md range is
            // unlimited.
            if (end != null)
            {
                // NOT IMPLEMENTED
                minMD = Double.NaN;
                maxMD = Double.NaN;
                return;
            }
            double mdBegin = _slice.findStartMD();
            double mdEnd = _slice.findEndMD();

            // The slice's md limits apply only when this curve's wellbore is the slice's begin
            // object. Otherwise the range is unlimited.
            if (begin != _wellObj)
            {
                mdBegin = Double.NaN;
                mdEnd = Double.NaN;
            }


            bool mdNotSet = double.IsNaN(mdBegin) || double.IsNaN(mdEnd);
            // The bounds are ordered, so slices whose md runs in either direction work.
            minMD = mdNotSet ? Double.NaN : Math.Min(mdBegin, mdEnd);
            maxMD = mdNotSet ? Double.NaN : Math.Max(mdBegin, mdEnd);
        }

        [Obsolete]
        void DebugPoint(String name, int index, Point3MD point)
        {
            Point2 startPoint = _slice.findStartPoint();
        }

        void fireChangedSliceWellCurve()
        {
            if (_notifySliceWellCurveHandler != null)
                _notifySliceWellCurveHandler(this, new XSectEventChangedArgs(Slice.CrossSection, this));
        }

        List<Point3MD> _findBeginWellCrvWithinTol(IList<Point3MD> wellPath, Point2 pnt)
        {
            // PathTolFactor is squared because distances here are compared squared.
            double sliceTolerance = XSectDefObjWellbore.PathTolFactor * XSectDefObjWellbore.PathTolFactor;
            List<Point3MD> ret = new List<Point3MD>();
            for (int i = 0; i < wellPath.Count; i++)
            {
                Point2 p2 = new Point2(wellPath[i].x, wellPath[i].y);
                double dist = pnt.distanceSquared(p2);
                // Collection stops at the first point outside tolerance, so only the leading run
                // of nearby points is returned.
                if (dist >= sliceTolerance)
                    break;
                ret.Add(wellPath[i]);
            }
            return ret;
        }

    }
}

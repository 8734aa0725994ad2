/*
 * Keeps the curves along which one surface crosses a cross-section slice, each an ordered list of
 * slice points, in two layers. The first updateIntersection after creation or a model change
 * builds base curves from coordinate polylines: it reuses nearby hard points, creates soft points
 * elsewhere and threads in leftover points. notifyTransformBegin copies the base curves into
 * transformed curves, and the install methods replace the transformed ones with intersection or
 * trimmed sets. Several readers first run the cross-section's transform when no pass has finished
 * or is running. Model, surface and transform changes discard derived state and report it through
 * the NotifySliceSurfCurve event.
 */
namespace garmeVel
{
    #region -- include --

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ClassLib;
    using cosmo;
    using gsSS3DCommon;
    using System.Collections;

    #endregion // include

    public class XSectSliceSurfCurve : IXSectSliceSurfCurve, IDisposable, IDbgViewable, IXSectTransformable
    {
        /// <summary>
        /// The owning slice, which supplies the cross-section, project, tolerance and start point.
        /// Dispose sets it to null.
        /// </summary>
        private XSectSlice _slice;
        /// <summary>
        /// Per-well caches filled lazily by findIncludedRestoredTops and findSoftWellPoints. They
        /// are keyed by well system id, and key -1 holds the points of every well. Both are cleared
        /// when the base curves are discarded; the soft-point cache is also cleared when soft well
        /// points are switched.
        /// </summary>
        private readonly Dictionary<int, List<IXSectPointRestoredTop>> _wellRestoredTops = new Dictionary<int, List<IXSectPointRestoredTop>>();
        private readonly Dictionary<int, List<XSectPointSoft>> _wellSoftPoints = new Dictionary<int, List<XSectPointSoft>>();
        /// <summary>
        /// System id of the surface, or -1 when there is none. The Surface property looks the
        /// object up through the project on every read.
        /// </summary>
        private int _surfSystemId = -1;
        /// <summary>
        /// Curves built from intersection coordinates. They outlive transform passes and are
        /// cleared only by a model change or Dispose.
        /// </summary>
        private readonly List<SliceCurve> _baseCrvs = new List<SliceCurve>();
        /// <summary>
        /// Curves for the current transform pass. notifyTransformBegin rebuilds them from the base
        /// curves over the same point objects, and notifyTransformChanged empties them.
        /// </summary>
        private readonly List<SliceCurve> _transCrvs = new List<SliceCurve>();
        /// <summary>
        /// Replaced by setGapPolygons and reset to a new empty list by notifyTransformChanged.
        /// </summary>
        private List<List<XSectPointGap>> _gapPolygons = new List<List<XSectPointGap>>();
        /// <summary>
        /// Set when a transform pass completes and cleared by notifyTransformChanged. Together with
        /// _transforming, which is true only between notifyTransformBegin and
        /// notifyTransformComplete, it decides whether readers call transformModel.
        /// </summary>
        private bool _transformed;
        private bool _transforming;
        /// <summary>
        /// True until updateIntersection builds the base curves. While it is false,
        /// updateIntersection only re-seats intersection points, and notifyModelChanged sets it
        /// back to true.
        /// </summary>
        private bool _updateCurves = true;

        /// <summary>
        /// Only the surface's system id is kept, not the object. A null surface leaves the id at
        /// -1, so Surface returns null.
        /// </summary>
        internal XSectSliceSurfCurve(XSectSlice slice, Surface surf)
        {
            _slice = slice;
            if (surf != null)
            {
                _surfSystemId = surf.getSystemId();
            }
        }

        /// <summary>
        /// Raised with changed args when curves or their points change, with new args for each soft
        /// well point created, and with removed args from Dispose.
        /// </summary>
        public event XSectEventHandler NotifySliceSurfCurve;

        public IXSectSlice Slice
        {
            get
            {
                return _slice;
            }
        }

        /// <summary>
        /// Resolved on every read. A missing id, slice, cross-section or project, an unknown id, or
        /// an object that is not a Surface all give null.
        /// </summary>
        public Surface Surface
        {
            get
            {
                if (_surfSystemId == -1)
                {
                    return null;
                }
                if (_slice == null)
                {
                    return null;
                }
                var xcs = _slice.CrossSection;
                if (xcs == null)
                {
                    return null;
                }

                var project = xcs.Project;
                if (project == null)
                {
                    return null;
                }

                var surf = project.getObjectForSystemId(_surfSystemId);
                if (surf == null)
                {
                    return null;
                }
                var surface = surf as Surface;
                if (surface == null)
                {
                    return null;
                }
                return surface;
            }
        }

        public int SurfaceSystemId
        {
            get
            {
                return _surfSystemId;
            }
            private set
            {
                if (_surfSystemId == value)
                {
                    return;
                }
                _surfSystemId = value;
            }
        }

        /// <summary>
        /// Counts the transformed curves when any exist, trimmed ones included, and otherwise
        /// counts the base curves.
        /// </summary>
        public int NumIntCrvs
        {
            get
            {
                if (_transCrvs.Count !=0)
                {
                    return _transCrvs.Count;
                }
                return _baseCrvs.Count;
            }
        }

        /// <summary>
        /// Appends a copy of each non-trimmed transformed curve's points to curves. The transform
        /// is forced first because notifyTransformChanged clears the transformed list whenever a
        /// pass is invalidated.
        /// </summary>
        public void findIntersectionCurves(List<List<XSectPoint>> curves)
        {
            // force all points to be transformed
            if (!_transformed && !_transforming)
            {
                 this._slice.getCrossSection().getTransformEngine().transformModel();
            }
            foreach (var crv in _transCrvs)
            {
                if (crv.IsTrimmedRegion)
                {
                    continue;
                }
                curves.Add(crv.Points.ToList());
            }
        }

        /// <summary>
        /// Works like findIntersectionCurves but keeps only curves flagged as trimmed regions,
        /// which come from installTranMissingSectionCrvs.
        /// </summary>
        public void findMissingSectionCurves(List<List<XSectPoint>> curves)
        {
            // force all points to be transformed
            if (!_transformed && !_transforming)
            {
                 this._slice.getCrossSection().getTransformEngine().transformModel();
            }
            foreach (var crv in _transCrvs)
            {
                if (!crv.IsTrimmedRegion)
                {
                    continue;
                }
                curves.Add(crv.Points.ToList());
            }
        }

        /// <summary>
        /// Reduces each non-trimmed transformed curve to its non-soft points, plus its first and
        /// last points when includeEndPnts is set. A curve that contributes no points adds no list.
        /// Example: the points [soft, P, soft, soft], where P is not soft, give [soft0, P, soft3]
        /// with includeEndPnts and [P] without it.
        /// </summary>
        public void findStraightLineCurves(List<List<IXSectPoint>> curves, bool includeEndPnts)
        {
            // force all points to be transformed
            if (!_transformed && !_transforming)
            {
                 this._slice.getCrossSection().getTransformEngine().transformModel();
            }

            var pts = new List<IXSectPoint>();
            foreach (var crv in _transCrvs)
            {
                if (crv.IsTrimmedRegion)
                {
                    continue;
                }
                int i = 0; 
                foreach (var pt in crv.Points)
                {
                    if (!(pt is IXSectPointSoft) ||
                        (includeEndPnts && (i == 0 || i == crv.PointCount - 1)))
                    {
                        pts.Add(pt);
                    }
                    i++;
                }
                if (pts.Count != 0)
                {
                    curves.Add(pts);
                    // A fresh list is started only after the current one has been handed to
                    // curves, so every added list is a distinct object.
                    pts = new List<IXSectPoint>();
                }
            }
        }

        /// <summary>
        /// Works like findStraightLineCurves but keeps IXSectPointWelltop points rather than every
        /// non-soft point. End points are again added only when includeEndPnts is set.
        /// </summary>
        public void findWellCurves(List<List<IXSectPoint>> curves, bool includeEndPnts) 
        {
            // force all points to be transformed
            if (!_transformed && !_transforming)
            {
                 this._slice.getCrossSection().getTransformEngine().transformModel();
            }
            var pts = new List<IXSectPoint>();

            foreach (var crv in _transCrvs)
            {
                if (crv.IsTrimmedRegion)
                {
                    continue;
                }
                int i = 0;
                foreach (var pt in crv.Points)
                {
                    var top = pt as IXSectPointWelltop;            
                    if (top != null || (includeEndPnts && (i == 0 || i == crv.PointCount - 1)))
                    {
                        pts.Add(pt);
                    }
                    i++;
                }
                if (pts.Count != 0)
                {
                    curves.Add(pts);
                    pts = new List<IXSectPoint>();
                }
            }
        }

        /// <summary>
        /// Collects welltop, soft and restored-top points tied to the given well, comparing the
        /// well by reference. It reads the transformed curves when any exist and the base curves
        /// otherwise, and it does not start a transform.
        /// </summary>
        internal IList<IXSectPoint> findPointsOnWell(Well well)
        {
            IEnumerable<SliceCurve> slicesToCheck;
            if (_transCrvs.Any())
            {
                slicesToCheck = _transCrvs;
            }
            else
            {
                slicesToCheck = _baseCrvs;
            }

            var ret = new List<IXSectPoint>();

            foreach (var crv in slicesToCheck)
            {
                foreach (var pnt in crv.Points)
                {
                    var wellTop = pnt as XSectPointWelltop;
                    var wellSoft = pnt as XSectPointSoft;
                    var wellRestored = pnt as XSectPointRestoredTop;

                    if ((wellTop != null && wellTop.WellTop.getWell() == well) ||
                        (wellSoft != null && wellSoft.Well == well) ||
                        (wellRestored != null && wellRestored.Well == well))
                    {
                        ret.Add(pnt);
                    }
                }
            }
            return ret;
        }
      
        /// <summary>
        /// Returns a new outer list, so callers cannot replace the stored polygons, although the
        /// inner lists are shared.
        /// </summary>
        public List<List<XSectPointGap>> getGapPolygons()
        {
            // force all points to be transformed
            if (!_transformed && !_transforming)
            {
                 this._slice.getCrossSection().getTransformEngine().transformModel();
            }
            return _gapPolygons.ToList();
        }

        /// <summary>
        /// Searches the transformed curves only, so it returns null when none exist; trimmed curves
        /// count only when includeMSPnts is set. Both coord and each point are mapped with
        /// transformToModelSpace and compared by squared distance, and the 1e38 start lets the
        /// first point always win the first comparison.
        /// </summary>
        public IXSectPoint getClosestPoint(bool includeMSPnts, Point3 coord)
        {
            Point3 base_coord = _slice.CrossSection.Project.transformToModelSpace(coord);
            double min = 1e38;
            XSectPoint minPnt = null;

            foreach (var crv in _transCrvs)
            {
                if (!includeMSPnts && crv.IsTrimmedRegion)
                {
                    continue;
                }
                foreach (var pnt in crv.Points)
                {
                    var pntCoord = _slice.CrossSection.Project.transformToModelSpace(pnt.getCoords());
                    double dist = pntCoord.distanceSquared(base_coord);
                    if (dist < min)
                    {
                        minPnt = pnt;
                        min = dist;
                    }
                }
            }  
            return minPnt;
        }
 
        /// <summary>
        /// Uses the first curve of the transformed list when that list is non-empty, and of the
        /// base list otherwise. nextPnt receives the second point only when the curve has more than
        /// one point; otherwise it keeps the caller's value. The result is null when there are no
        /// curves or the first curve is empty.
        /// </summary>
        public IXSectPoint getFirstPoint(ref IXSectPoint nextPnt)
        {
            //first look in the transformed curves... if empty look in base curves
            IEnumerable<SliceCurve> crvs;
            if (_transCrvs.Any())
            {
                crvs = _transCrvs;
            }
            else
            {
                crvs = _baseCrvs;
            }
            if (crvs.Any())
            {
                var crv = crvs.First();
                if (crv.Points.Any())
                {
                    if (crv.PointCount > 1)
                    {
                        nextPnt = crv.GetPointAt(1);
                    }
                    return crv.Points.First();
                }
            }
        return null;
        }

        /// <summary>
        /// With exactly one curve, returns its last point and sets nextPnt to the point before it
        /// when there is one. Otherwise each non-empty curve's last point is measured in 2D base
        /// coordinates from the slice start, and the farthest one wins. nextPnt then becomes that
        /// curve's second-to-last point or null, and with no curves both results are null.
        /// </summary>
        public IXSectPoint getLastPoint(ref IXSectPoint nextPnt)
        {
            IList<SliceCurve> crvs;
            if (_transCrvs.Any())
            {
                crvs = _transCrvs;
            }
            else
            {
                crvs = _baseCrvs;
            }

            if (crvs.Count == 1)
            {
                // single curve, so just get last point
                var crv = crvs[0];
                if (crv.Points.Any())
                {
                    if (crv.PointCount > 1)
                    {
                        nextPnt = crv.GetPointAt(crv.PointCount - 2);
                    }
                    return crv.Points.Last();
                }
                else
                {
                    return null;
                }
            }

            // loop over all curves and find farthest last point
            Point2 begPnt = this.Slice.findStartPoint();
            this.Slice.findEndPoint();
            double maxDist = -1;
            IXSectPoint farthestLastPnt = null;
            IXSectPoint farthestNextPnt = null;
            foreach (var crv in crvs)
            {
                if (!crv.Points.Any())
                {
                    continue;
                }
                var xsp = crv.Points.Last();
                var crvLastPnt = xsp.getBaseCoords();
                var dist = begPnt.distanceSquared(crvLastPnt.ToPoint2());
                // The strict comparison keeps the earlier curve when two last points lie equally
                // far away. Example: last points at squared distances 4 and 9 select the second
                // curve.
                if (dist > maxDist)
                {
                    maxDist = dist;
                    farthestLastPnt = xsp;
                    farthestNextPnt = crv.PointCount > 1 ? crv.GetPointAt(crv.PointCount - 2) : null;
                }
            }
            nextPnt = farthestNextPnt;
            return farthestLastPnt;
        }

        /// <summary>
        /// On the first call after creation or a model change, each polyline becomes a base curve
        /// and the curves are sorted. Leftover points from pntsToAdd are then inserted, followed by
        /// soft well points when the cross-section asks for them. Later calls only re-seat
        /// intersection points. addCurve removes the hard points it matches from pntsToAdd, so the
        /// list shrinks in place before the leftovers are inserted.
        /// </summary>
        internal void updateIntersection(
            IList<List<Point3>> crvs,
            List<XSectPoint> pntsToAdd)
        {
            if (!_updateCurves)
            {
                _replaceIntersectionPnts(pntsToAdd);
                return;
            }
            _updateCurves = false;
            // The user tolerance is squared first and then passed through transformToModelSpace,
            // because addCurve compares squared model-space distances against it.
            double tolSq = Math.Pow(_slice.ToleranceUser, 2);
            double tolSqMS = _slice.CrossSection.Project.transformToModelSpace(tolSq);
            foreach (var crv in crvs)
            {
                addCurve(crv, tolSqMS, true, pntsToAdd);
            }
            // sort them
            {
                // Sorts base curves by the squared 2D distance of their first point from the slice
                // start, nearest first, so getFirstPoint's first curve is the one that begins
                // nearest the start. The insertion of leftover points comes after this sort.
                var sortByDist = new SliceCurve.SortSurfCurves(_slice.findStartPoint());
                _baseCrvs.Sort(sortByDist);

                // now add any of the remaining soft and well points
                addPntsToCurves(pntsToAdd);

                // Soft well points are added last, after every curve exists and has received its
                // leftover points.
                if (_slice.CrossSection.AddSoftWellPoints)
                {
                    _addSoftWellPoints();
                }
            }
        }

        /// <summary>
        /// Re-seats intersection points on later updates. Every XSectPointInt in pntsToAdd is
        /// inserted by addPntsToCurves at its nearest position. Those already in a base curve are
        /// removed first, so none appears twice. Boundary constraints are then re-attached for all
        /// base curves. Without XSectPointInt entries nothing changes.
        /// </summary>
        private void _replaceIntersectionPnts(List<XSectPoint> pntsToAdd)
        {
            // temp list to hold grouping
            var pnts = new List<XSectPoint>();

            // get all the int point that have been attached to the given intersection curves
            var xpi = pntsToAdd.OfType<XSectPointInt>().ToList();
            if (!xpi.Any())
            {
                return;
            }

            // first remove any that have the same id
            foreach (var crv in _baseCrvs)
            {
                // Matches are collected during the scan and removed afterwards, because the
                // curve's list cannot change while it is being enumerated.
                pnts.Clear();
                foreach (var xsp in crv.Points)
                {
                    var xpiPnt = xsp as XSectPointInt;
                    if (xpiPnt != null && xpi.Contains(xpiPnt))
                    {
                        pnts.Add(xpiPnt);
                        if (!xpi.Contains(xpiPnt))
                        {
                            xpi.Add(xpiPnt);
                        }
                    }
                }
                foreach (var xsp in pnts)
                {
                    crv.RemovePoint(xsp);
                }
            }

            if (xpi.Count > 0)
            {
                addPntsToCurves(xpi.Cast<XSectPoint>());
            }

            //update constraints
            foreach (var  crv in _baseCrvs)
            {
                updateBndryPairConstraintPnts(crv);  
            }
        }

        /// <summary>
        /// Turns one polyline into a base curve. Each coordinate is matched against the nearest
        /// remaining point in slicePnts. A match within tolerance is used in place of the
        /// coordinate and removed from slicePnts; otherwise a soft point may be created. The
        /// finished curve is oriented away from the slice start, gets boundary constraints and
        /// raises a change event.
        /// </summary>
        private void addCurve(List<Point3> crv, double tolSqMS, bool tolInMS, List<XSectPoint> slicePnts)
        {
            var pnts = new List<XSectPoint>();
            int pts = crv.Count;
            // for each point try to find a close match 
            for (int i = 0; i < pts; i++) 
            {
                //we want better results for start and end points
                double tolSqMSInner =
                    (i == 0 || i == pts - 1)
                    ? 1e-10
                    : tolSqMS;

                var xsPnt = _slice.CrossSection.Project.transformToModelSpace(crv[i]);
                // look for a hard match
                double distSQ = 1e38;
                // End coordinates use a near-zero squared tolerance of 1e-10, so a curve end
                // adopts a hard point only when it sits on it; interior coordinates use tolSqMS.
                // distSQ is the squared model-space distance to the nearest candidate, and it
                // stays 1e38 with a null result when slicePnts is empty.
                var xsp = _findHardPnt(slicePnts, crv[i], out distSQ, true);
                if (xsp != null && distSQ > tolSqMSInner)
                {
                    xsp = null; // too far away
                }
                if (xsp != null)
                {
                    // The loop below skips the following coordinates that lie no farther from the
                    // hard point than distSQ and stops at the first one farther away, which the
                    // outer loop then handles. Example: for a match at squared distance 0.04, a
                    // next coordinate at 0.01 is skipped and one at 0.09 starts the next step.
                    var p1 = _slice.CrossSection.Project.transformToModelSpace(
                        xsp.getBaseCoords());
                    // assume all points between starting hard point
                    // and next hard point are also hard
                    for (; (i + 1) < pts; i++)
                    {
                        int mergeIdx = i + 1;
                        var p2 = _slice.CrossSection.Project.transformToModelSpace(
                            crv[mergeIdx]);
                            double d2 = p1.distanceSquared(p2); 
                            if (d2 > distSQ)
                        {
                            break;
                        }
                    }
                }
                if (xsp == null)
                {
                    // make sure pnt is not too close to last
                    bool tooClose = true;
                    // When tooClose is true, a soft point is made. It stays true for the first
                    // coordinate and for two-point polylines; otherwise it is true only when the
                    // coordinate lies farther than tolSqMS from the last kept point.
                    if (pnts.Count > 0 && pts != 2)
                    {
                        var p1 =
                            _slice.CrossSection.Project.transformToModelSpace(
                                pnts[pnts.Count - 1].getBaseCoords());
                        tooClose = p1.distanceSquared(xsPnt) > tolSqMS;
                        // On the final coordinate a near neighbour is still kept, so the curve
                        // keeps its end. A soft predecessor is removed in its favour, while a hard
                        // one stays alongside it.
                        if (!tooClose && i == (pts - 1))
                        {
                            tooClose = true; // must be a closed loop, so we need two points
                            if (pnts[pnts.Count - 1] is XSectPointSoft)
                            {
                                // we're okay to stomp over it
                                pnts.RemoveAt(pnts.Count - 1);
                            }
                        }
                    }
                    // create a new soft pnt
                    if (tooClose)
                    {
                        xsp = new XSectPointSoft(_slice, Surface, null, crv[i]);
                    }
                }
                else
                {
                    // The reused hard point is subscribed so that its removal reaches pnt_Notify.
                    // It is taken out of slicePnts so that no later coordinate or curve can claim
                    // it and addPntsToCurves does not insert it again.
                    xsp.NotifyPoint += pnt_Notify;
                    slicePnts.Remove(xsp);
                }

                if (xsp != null)
                {
                    pnts.Add(xsp);
                }
            }

            // add the new curve
            if (pnts.Count!=0)    
            {
                // Orientation uses the raw 2D ends of the polyline, not the chosen points.
                // Example: with the start at (0,0) and polyline ends at (10,0) and (2,0),
                // distToBeg is 100 and distToEnd is 4, so the points are reversed to begin near
                // the start.
                var begPnt = Slice.findStartPoint();
                var distToBeg = begPnt.distanceSquared(crv[0].ToPoint2());
                var distToEnd = begPnt.distanceSquared(crv[crv.Count - 1].ToPoint2());
                if (distToBeg > distToEnd)
                {
                    pnts.Reverse();
                }
                var newCrv = new SliceCurve(this, pnts, false);
                _baseCrvs.Add(newCrv);
                updateBndryPairConstraintPnts(newCrv);

                fireChangedSliceSurfCurve();
            }
        }

        private void fireChangedSliceSurfCurve()
        {
            if (this.NotifySliceSurfCurve != null)
            {
                this.NotifySliceSurfCurve(this,
                                           new XSectEventChangedArgs(Slice.CrossSection, this));
            }
        }

        /// <summary>
        /// Attaches each XSectPointInt to the surface's boundary constraints together with one
        /// neighbour: the previous point, or the second point for the first one. Example: in a
        /// three-point curve, index 0 pairs with 1 and index 2 pairs with 1; a one-point curve
        /// passes null.
        /// </summary>
        private void updateBndryPairConstraintPnts(SliceCurve crv)
        {
            int pts = crv.PointCount;
            for (int i = 0; i < pts; i++ )
            {
                var xpi = crv.GetPointAt(i) as XSectPointInt;
                if (xpi == null)
                {
                    continue;
                }
                int  pairIdx = -1;
                if (i != 0)
                {
                    pairIdx = i - 1;
                }
                else if (i == 0 && pts > 1)
                {
                    pairIdx = 1;
                }
                var xp = pairIdx != -1 ? crv.GetPointAt(pairIdx) : null;
                xpi.attachBndryConstraints(Surface, xp);  
            }
        }

        internal bool empty()
        {
            return _baseCrvs.Count == 0;
        }

        /// <summary>
        /// Raises the removed event before anything is cleared, so handlers still see this object
        /// intact. Afterwards the slice is null and the id is -1, so Surface returns null and
        /// members that dereference the slice fail.
        /// </summary>
        public void Dispose()
        {
            if (this.NotifySliceSurfCurve != null)
            {
                this.NotifySliceSurfCurve(this,
                                           new XSectEventRemovedArgs(_slice.CrossSection, this));
            }

            // Transformed curves hold the same point objects as the base curves, so they are
            // cleared without touching the points. Soft points are disposed and other points are
            // unsubscribed through the base curves only.
            _transCrvs.Clear();
            foreach (var crv in _baseCrvs)
            {
                foreach (var pnt in crv.Points)
                {
                    if (pnt is XSectPointSoft)
                    {
                        pnt.Dispose();
                    }
                    else
                    {
                        pnt.NotifyPoint -= pnt_Notify;
                    }
                }
            }
            _baseCrvs.Clear();

            _wellRestoredTops.Clear();
            _wellSoftPoints.Clear();
            _slice = null;
            _surfSystemId = -1;
        }

        internal void notifyModelChanged()
        {
            // Transformed state is dropped first, while the transformed curves still reach their
            // points. Base points are then disposed if soft, or unsubscribed and told of the
            // transform change.
            notifyTransformChanged();
            // kill all points
            foreach (var crv in _baseCrvs)
            {
                foreach (var pnt in crv.Points)
                {
                    if (pnt is XSectPointSoft)
                    {
                        // HACK: stomping them
                        pnt.Dispose();
                    }
                    else
                    {
                        pnt.NotifyPoint -= pnt_Notify;
                        pnt.notifyTransformChanged();
                    }
                }
            }
            if (_baseCrvs.Any())
            {
                _baseCrvs.Clear();
                _wellRestoredTops.Clear();
                _wellSoftPoints.Clear();
                // The change event fires only when curves had been built.
                if (!_updateCurves)
                {
                    fireChangedSliceSurfCurve();
                }
            }
            // _updateCurves is turned back on, even when the last build found no curves, so the
            // next updateIntersection rebuilds them.
            _updateCurves = true;
        }

        internal void notifySurfaceChanged(Surface surface)
        {
            // Handled as a full model change, so the next updateIntersection rebuilds every curve.
            notifyModelChanged();
        }

        /// <summary>
        /// Removes the welltop from both curve lists without raising a change event.
        /// </summary>
        internal void notifyWelltopRemovedFromSlice(XSectPointWelltop top)
        {
            foreach (var crv in _transCrvs)
            {
                if (crv.Points.Contains(top))
                {
                    crv.RemovePoint(top);
                }
            }
            foreach (var crv in _baseCrvs)
            {
                if (crv.Points.Contains(top))
                {
                    crv.RemovePoint(top);
                }
            }
        }

        public static double DrawZScale { get; set; } = 1;

        /// <summary>
        /// Draws nothing and returns an empty id array.
        /// </summary>
        public int[] draw(mbViewer viewer)
        {
            return new int[] { };
        }

        /// <summary>
        /// Starts a pass by rebuilding the transformed curves as new lists over the base curves'
        /// point objects, keeping each trimmed flag, and by telling every point that the pass has
        /// begun. Setting _transforming first stops readers from calling transformModel again while
        /// the pass runs.
        /// </summary>
        public void notifyTransformBegin()
        {
            _transforming = true;

            _transCrvs.Clear();
            foreach (var crv in _baseCrvs)
            {
                _transCrvs.Add(new SliceCurve(this, crv));
            }
            foreach (var crv in _transCrvs)
            {
                foreach (var pnt in crv.Points)
                {
                    pnt.notifyTransformBegin();
                }
            }
        }

        /// <summary>
        /// Ends the pass and tells every point in the transformed curves, including any installed
        /// during the pass, that it completed. From then on readers use the transformed curves
        /// without transforming again.
        /// </summary>
        public void notifyTransformComplete()
        {
            _transformed = true;
            _transforming = false;
            foreach (var crv in _transCrvs)
            {
                foreach (var pnt in crv.Points)
                {
                    pnt.notifyTransformComplete();
                }
            }
        }

        /// <summary>
        /// Invalidates a pass. It clears _transformed, notifies the transformed points before their
        /// list is dropped, and discards the transformed curves and gap polygons. One change event
        /// follows if any of these held state.
        /// </summary>
        public void notifyTransformChanged()
        {
            bool fireChanged = false;
            if (_transformed)
            {
                _transformed = false;
                fireChanged = true;
            }
            foreach (var crv in _transCrvs)
            {
                foreach (var pnt in crv.Points)
                {
                    pnt.notifyTransformChanged();
                }
            }
            if (_transCrvs.Any())
            {
                _transCrvs.Clear();
                fireChanged = true;
            }
            if (_gapPolygons.Any())
            {
                _gapPolygons = new List<List<XSectPointGap>>();
                fireChanged = true;
            }

            if (fireChanged)
            {
                fireChangedSliceSurfCurve();
            }
        }

        public bool hasBeenTransformed()
        {
            return _transformed;
        }

        /// <summary>
        /// Replaces the transformed curves of one kind, non-trimmed here and trimmed in the next
        /// method, and leaves the other kind in place.
        /// </summary>
        internal void installTranIntersectionCrvs(List<List<XSectPoint>> newCrvs)
        {
            installTranCurves(newCrvs, false);
        }

        internal void installTranMissingSectionCrvs(List<List<XSectPoint>> newCrvs)
        {
            installTranCurves(newCrvs, true);
        }

        /// <summary>
        /// Matching curves are gathered first and removed afterwards, because _transCrvs cannot
        /// change while it is enumerated. Each new curve copies its point list into a fresh list.
        /// </summary>
        private void installTranCurves(List<List<XSectPoint>> newCrvs, bool isTrimmed)
        {
            var crvs = new List<SliceCurve>();
            foreach (var crv in _transCrvs)
            {
                if (crv.IsTrimmedRegion == isTrimmed)
                {
                    crvs.Add(crv);
                }
            }
            foreach (var crv in crvs)
            {
                _transCrvs.Remove(crv);
            }
            foreach (var crv in newCrvs)
            {
                _transCrvs.Add(new SliceCurve(this, crv, isTrimmed));
            }
        }

        /// <summary>
        /// Switches soft well points on or off. Switching on adds them through _addSoftWellPoints.
        /// Switching off removes well-linked soft points from curve interiors and disposes them,
        /// while soft end points of base curves stay but lose their well. The soft-point cache is
        /// cleared either way, and one changed event follows any change.
        /// </summary>
        internal void notifyFindSoftWellPntsChanged(bool findSoftPnts)
        {
            bool fireChanged = false;
            _wellSoftPoints.Clear();
            if (findSoftPnts)
            {
                fireChanged |= _addSoftWellPoints();
            }
            else
            {
                var tmpList = new List<XSectPointSoft>();
                var delPnts = new List<XSectPointSoft>();
                // first do transform curves
                foreach (var crv in _transCrvs)
                {
                    tmpList.Clear();
                    // Indices 1 to PointCount-2 leave the end points of transformed curves in
                    // place. A soft point may appear directly or wrapped in an
                    // XSectPointTransform.
                    for (int i = 1; i < crv.PointCount - 1; i++)
                    {
                        var sp = crv.GetPointAt(i) as XSectPointSoft;
                        if (sp == null)
                        {
                            var xfp = crv.GetPointAt(i) as XSectPointTransform;
                            if (xfp != null)
                            {
                                sp = xfp.WrappedPoint as XSectPointSoft;
                            }
                        }
                        if (sp != null && sp.Well != null)
                        {
                            tmpList.Add(sp);
                        }
                    }
                    foreach (var sp in tmpList)
                    {
                        // The curve may hold the wrapper rather than the soft point, so the entry
                        // to remove matches either form.
                        crv.RemovePoint(crv.Points.First(p => p == sp || (p as XSectPointTransform)?.WrappedPoint == sp));
                        delPnts.Add(sp);
                        fireChanged = true;
                    }
                }
                // next do base curves
                foreach (var crv in _baseCrvs)
                {
                    tmpList.Clear();
                    for (int i = 0; i < crv.PointCount; i++)
                    {
                        var sp = crv.GetPointAt(i) as XSectPointSoft;
                        if (sp != null && sp.Well != null)
                        {
                            if (i == 0 || i == (crv.PointCount - 1))
                            {
                                // keep the soft point .. which we should only do if there is no loop back
                                sp.setWell(null);
                            }
                            else
                            {
                                tmpList.Add(sp);
                            }
                        }
                    }
                    foreach (var sp in tmpList)
                    {
                        crv.RemovePoint(sp);
                        delPnts.Add(sp);
                        fireChanged = true;
                    }
                }
                // Disposal waits until both passes have taken the points out of their curves.
                foreach (var sp in delPnts)
                {
                    sp.Dispose();
                }
            }
            if (fireChanged && this.NotifySliceSurfCurve != null)
            {
                this.NotifySliceSurfCurve(this,
                                           new XSectEventChangedArgs(Slice.CrossSection, this));
            }
        }

        internal void setGapPolygons(List<List<XSectPointGap>> gapPolygons)
        {
            bool fireChanged = false;
            // A change is reported only when the number of polygons differs. A replacement with
            // the same count is stored but raises no event, and so is one made during a transform
            // pass, where the event would mark the slice stale and rebuild its transformed parts.
            if (gapPolygons != _gapPolygons)
            {
                if (gapPolygons.Count != _gapPolygons.Count)
                {
                    fireChanged = true;
                }
            }
            _gapPolygons = gapPolygons;
            if (fireChanged && !_transforming)
            {
                fireChangedSliceSurfCurve();
            }
        }

        /// <summary>
        /// Offers pnt to each base curve in turn, and the first curve that takes it within
        /// tolerance ends the search. Otherwise the curve with the smallest reported distance
        /// receives it next to the reported point. If there are no base curves, or no curve reports
        /// a usable index, the point is not added.
        /// </summary>
        private void addPntToCurves(XSectPoint pnt)
        {
            double crntDist = 1e38;
            double curDist = 0;
            int closestPnt = -1;
            int closestEndPnt = -1;
            bool closestPntIsBeforePnt = true;
            bool curPntIsBeforePnt = true;
            SliceCurve curve = null;
            foreach (var crv in _baseCrvs)
            {
                if (addPntToCurveInterior(pnt, crv, true, ref curDist, ref closestEndPnt, ref curPntIsBeforePnt))
                {
                    curve = null;
                    break;
                }
                if (curDist < crntDist)
                {
                    curve = crv;
                    crntDist = curDist;
                    closestPnt = closestEndPnt;
                    closestPntIsBeforePnt = curPntIsBeforePnt;
                }
            }
            if (curve != null && closestPnt != -1)
            {
                pnt.NotifyPoint += pnt_Notify;
                // Example: for an interior segment between points 2 and 3, u 0.3 gives crvPnt 3
                // marked before and u 0.7 gives crvPnt 2 marked after; both insert at index 3.
                var index = closestPntIsBeforePnt ? closestPnt : closestPnt + 1;
                curve.InsertPoint(index, pnt);
            }
        }

        /// <summary>
        /// Inserts each point through addPntToCurves and skips restored tops and surface points.
        /// </summary>
        private void addPntsToCurves(IEnumerable<XSectPoint> pnts)
        {
            foreach (var xsp in pnts)
            {
                // these are already attached
                if (xsp is XSectPointRestoredTop || xsp is XSectPointSurf)
                {
                    continue;
                }
                addPntToCurves(xsp);
            }

        }

        /// <summary>
        /// Converts pnt, projected onto the slice, and the curve's points to model space, then
        /// tests the polyline. Within the slice tolerance, the point is inserted right after the
        /// segment start crvPr and true is returned. Otherwise nothing is inserted, and the ref
        /// values report the squared distance, a neighbouring point index and whether pnt belongs
        /// before that point.
        /// </summary>
        private bool addPntToCurveInterior(XSectPoint pnt, SliceCurve sliceCurve, bool distINMS, ref double distSqMS, ref int crvPnt, ref bool beforePnt)
        {
            var base_pnt = pnt.getBaseCoords();
            Slice.projectPntToSlice(ref base_pnt.x, ref base_pnt.y);
            var model_pnt = _slice.CrossSection.Project.transformToModelSpace(base_pnt);

            var pc = sliceCurve.Points.Select(xsp => _slice.CrossSection.Project.transformToModelSpace(xsp.getBaseCoords())).ToList();

            int crvPr = -1;
            double u = 0;
            double distSq = 0;
            // The tolerance goes through transformToModelSpace so that it is measured in the same
            // space as the converted coordinates.
            double toleranceMS = _slice.CrossSection.Project.transformToModelSpace(_slice.ToleranceUser);
            bool ret = model_pnt.findClosestPointOnPolygon(pc, toleranceMS, ref crvPr, ref u, ref distSq);
            if (ret && crvPr != -1)
            {
                pnt.NotifyPoint += pnt_Notify;
                sliceCurve.InsertPoint(crvPr + 1, pnt);
                return true;
            }

            // find the closest points on the line segments
            ret = model_pnt.findClosestPointOnPolygon(pc, 1e20, ref crvPr, ref u, ref distSq);
            // The second search uses 1e20, which effectively lifts the tolerance, to find the
            // nearest segment at any distance.
            if (ret && crvPr != -1)
            {
                distSqMS =  distSq;

                // On the first or last segment, a projection parameter outside 0..1 means the
                // point lies beyond that curve end, so it goes before the first point or after the
                // last one. Inside the segment it goes between the segment's two points.
                if (crvPr == 0 )
                {
                    // Example: a point beyond the first point gives crvPnt 0 marked before, which
                    // inserts at index 0. A point inside the first segment is marked after and
                    // inserts at index 1.
                    crvPnt = 0;
                    var p0 = pc[0].Clone();
                    var p1 = pc[1].Clone();
                    var seg = p0.CreateLineSegment(p1);
                    var param = seg.GetParmAtMinDist(model_pnt);
                    if (param < 0 || param > 1)
                    {
                        beforePnt = true;
                    }
                    else
                    {
                        beforePnt = false;
                    }
                }
                else if (crvPr == sliceCurve.PointCount - 2)
                {
                    // Example: with five points the last segment is crvPr 3 and crvPnt becomes 4.
                    // A point outside the segment is marked after and appended at index 5, and a
                    // point inside it is marked before and inserted at index 4.
                    crvPnt = sliceCurve.PointCount - 1;
                    var p0 = pc[crvPnt - 1].Clone();
                    var p1 = pc[crvPnt].Clone();
                    var seg = p0.CreateLineSegment(p1);
                    var param = seg.GetParmAtMinDist(model_pnt);
                    if (param < 0 || param > 1)
                    {
                        beforePnt = false;
                    }
                    else
                    {
                        beforePnt = true;
                    }
                }
                else
                {
                    // Either branch makes addPntToCurves insert at index crvPr+1.
                    crvPnt = crvPr;
                    beforePnt = false;
                    if (u < 0.5)
                    {
                        crvPnt = crvPr + 1;
                        beforePnt = true;
                    }
                }
                return false;
            }
            else
            {
                // not currently projectable
                if (pc.Count == 1)
                {
                    // A one-point curve has no segment, so the new point goes before it when its
                    // base position is nearer the slice start than the curve point converted back
                    // from model space.
                    crvPnt = 0;
                    distSqMS = pc[0].distanceSquared(model_pnt);
                    var beg_pnt = _slice.findStartPoint();
                    var distOrig = beg_pnt.distanceSquared(base_pnt.ToPoint2());
                    // HACK: this is a hack cuz the mouse pointer is going to be off what people see cuz of vert exag
                    var distTran = beg_pnt.distanceSquared(_slice.CrossSection.Project.transformFromModelSpace(pc[0]).ToPoint2());

                    beforePnt = distOrig < distTran;
                    return false;
                }
                else
                {
                    // Any other case without a projection reports 1e38 and -1, so addPntToCurves
                    // never picks this curve.
                    distSqMS = 1e38;
                    crvPnt = -1;
                    return false;
                }
            }
        }

        /// <summary>
        /// Acts only on removal of an XSectPointInt. The point is removed from every base curve
        /// that holds it, and a single change event is raised; transformed curves are left as they
        /// are.
        /// </summary>
        private void pnt_Notify(object source, XSectEventArgs args)
        {
            if (args is XSectEventRemovedArgs && args.Target is XSectPointInt)
            {
                var removed = args.Target as XSectPointInt;

                bool fireEvent = false;
                foreach (var crv in _baseCrvs)
                {
                    if (!crv.Points.Contains(removed))
                    {
                        continue;
                    }
                    crv.RemovePoint(removed);
                    fireEvent = true;
                }
                if (fireEvent)
                {
                    fireChangedSliceSurfCurve();
                }
            }
        }

        /// <summary>
        /// Linear search for the candidate nearest to pt by squared model-space distance. Ties keep
        /// the earlier candidate.
        /// </summary>
        private XSectPoint _findHardPnt(List<XSectPoint> pnts, Point3 pt, out double distSq, bool ptInUS)
        {
            distSq = 1e38;
            var pntMS = _slice.CrossSection.Project.transformToModelSpace(pt);
            XSectPoint ret = null;
            foreach (var xsp in pnts)
            {
                Point3 toolCoord = _slice.CrossSection.Project.transformToModelSpace(xsp.getBaseCoords());
                // measure distance in model space to be consistent b/ how curves are stored
                double dsq = pntMS.distanceSquared(toolCoord);
                if (dsq < distSq)
                {
                    distSq = dsq;
                    ret = xsp;
                }
            }
            return ret;
        }


        /// <summary>
        /// What happens depends on the objects that define the slice ends. With both ends defined,
        /// wellbore ends link their well to a matching soft curve end, and well-point ends link
        /// soft end points that lie on the wellbore. With only a wellbore at the start, new soft
        /// points are created where the base curves cross that well's intersection curves. Any
        /// other combination changes nothing, and the result tells whether anything changed.
        /// </summary>
        private bool _addSoftWellPoints()
        {
            bool fireChanged = false;
            // Transformed state is dropped first, so the next read transforms again from the
            // updated base curves.
            notifyTransformChanged();
            var begObj = Slice.getBeginDefObject();
            var endObj = Slice.getEndDefObject();
            var beginDefObj = begObj != null ? begObj as XSectDefObjWellbore : null;
            var endDefObj = endObj != null ? endObj as XSectDefObjWellbore : null;

            var beginPntObj = begObj != null ? begObj as XSectDefObjWellPoint : null;
            var endPntObj = endObj != null ? endObj as XSectDefObjWellPoint : null;

            if (begObj != null && endObj != null)
            {
                if (beginDefObj != null)
                {
                    // The begin well passes the negated TraverseTopToBottom and the end well
                    // passes it unchanged, so the same flag selects opposite ends of the well
                    // path.
                    fireChanged |= _addSoftWellPointsForExtremeWell(beginDefObj.Well, !beginDefObj.TraverseTopToBottom);
                }
                if (endDefObj != null)
                {
                    fireChanged |= _addSoftWellPointsForExtremeWell(endDefObj.Well, endDefObj.TraverseTopToBottom);
                }
                if (beginPntObj != null)
                {
                    fireChanged |= _addSoftWellPointForWellPntObj(beginPntObj);
                }
                if (endPntObj != null)
                {
                    fireChanged |= _addSoftWellPointForWellPntObj(endPntObj);
                }
            }
            else if (begObj != null && beginDefObj != null && endObj == null)
            {
                var wellCurve = _slice.findWellCurve(beginDefObj.Well) as XSectSliceWellCurve;
                if (wellCurve != null)
                {
                    foreach (var curveCoords in wellCurve.getBaseIntersectionCurves())
                    {
                        fireChanged |= _addSoftWellPointsForWellCurve(curveCoords, beginDefObj.Well);
                    }
                    
                }
            }
            return fireChanged;
        }

        /// <summary>
        /// Checks the first and last point of each non-empty base curve. A soft point with no well
        /// is linked when its projection onto the wellbore lies within 0.001, tested as either a
        /// squared 3D distance or a plain 2D distance. Example: a point 0.02 off in x only gives
        /// distSq 0.0004 and is linked.
        /// </summary>
        private bool _addSoftWellPointForWellPntObj(XSectDefObjWellPoint defObj)
        {
            bool dataChanged = false;
            var well = defObj.Well;
            foreach (var crv in _baseCrvs)
            {
                if (crv.PointCount <= 0)
                {
                    continue;
                }
                for (int i = 0; i < 2; i++)
                {
                    var sp = i == 0
                        ? crv.Points.First() as XSectPointSoft
                        : crv.Points.Last() as XSectPointSoft;
                    if (sp == null || sp.Well != null)
                    {
                        continue;
                    }
                    var spCoord = sp.getBaseCoords();
                    var spCoordOnWell = spCoord.Clone();
                    well.findClosestPntOnWellbore(ref spCoordOnWell);
                    var dist2D = spCoordOnWell.ToPoint2().distance(spCoord.ToPoint2());
                    var distSq = spCoordOnWell.distanceSquared(spCoord);
                    if (distSq < 0.001 || dist2D < 0.001)
                    {
                        sp.setWell(well);
                        dataChanged = true;
                    }
                }
            }
            return dataChanged;
        }

        /// <summary>
        /// Compares the first path point when useFirst is set, and the last one otherwise. A match
        /// needs x and y within 0.1, and z too only for a deviated well. Curves are checked in
        /// order, start point before end point, and only the first matching point is linked.
        /// </summary>
        private bool _addSoftWellPointsForExtremeWell(Well well, bool useFirst)
        {
            var wellPath = well.getWellPath();
            // Wells with no path points are skipped.
            if (wellPath.Count == 0)
            {
                return false;
            }

            double x; double y; double z;
            if (useFirst)
            {
                x = wellPath[0].x;
                y = wellPath[0].y;
                z = wellPath[0].z;
            }
            else
            {
                x = wellPath[wellPath.Count - 1].x;
                y = wellPath[wellPath.Count - 1].y;
                z = wellPath[wellPath.Count - 1].z;
            }

            bool isDeviated = well.isDeviatedExt();
            // see if a start or end point is at this position
            foreach(var curveBaseObj in _baseCrvs)
            {
                if ((curveBaseObj.PointCount) <= 0)
                 {
                     continue;
                 }
                var sp = curveBaseObj.Points.First() as XSectPointSoft;
                if (sp != null)
                {
                    var spCoord = sp.getBaseCoords();
                    var diffX = Math.Abs(spCoord.x - x);
                    var diffY = Math.Abs(spCoord.y - y);
                    var diffZ = Math.Abs(spCoord.z - z);
                    if (diffX < 0.1 && diffY < 0.1
                         && ( !isDeviated ||  diffZ < 0.1))
                    {
                        sp.setWell(well);
                        return true;
                    }
                }
                var ep = curveBaseObj.Points.Last() as XSectPointSoft;
                if (ep != null)
                {
                    var epCoord = ep.getBaseCoords();
                    var diffX = Math.Abs(epCoord.x - x);
                    var diffY = Math.Abs(epCoord.y - y);
                    var diffZ = Math.Abs(epCoord.z - z);
                    if (diffX < 0.1 && diffY < 0.1 
                        &&  (! isDeviated ||  diffZ < 0.1))
                    {
                        ep.setWell(well);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Intersects each base curve with the well's curve using the squared user tolerance. A
        /// soft point is created at each crossing that is not within that tolerance, measured in
        /// 2D, of a hard point. Each new point is offered to addPntToCurveInterior and announced
        /// with a new-point event.
        /// </summary>
        private bool _addSoftWellPointsForWellCurve(IList<Point3MD> curveCoords, Well well)
        {
            bool gotOne = false;
            // Squared without model-space conversion. The intersection and the closeness test both
            // work on base coordinates.
            var tolSq = _slice.ToleranceUser * _slice.ToleranceUser;
            var softPntLocs = new List<Point3>();
            var wellPntLocs = curveCoords.Cast<Point3>().ToList();

            foreach (var crv in _baseCrvs)
            {
                var baseCoords = crv.Points.Select(xsp => xsp.getBaseCoords()).ToList();
                var mathUtils = this.Slice.CrossSection.Project.getMathUtils();
                var iPoints = mathUtils.calculateIntersection(tolSq, baseCoords, wellPntLocs);

                foreach (var iPnt in iPoints)
                {
                    softPntLocs.Add(iPnt.getPoint());
                }
                if (softPntLocs.Count > 0)
                {
                    var hard = new List<cosmo.Point>();
                    // Hard points are the well's tops for this surface plus the restored tops of
                    // missing tops whose surface id equals this one.
                    hard.AddRange(well.getWellTops(Surface).Cast<cosmo.Point>());               
                    var missingTops = well.getMissingTops();
                    var restoredTops = new List<RestoredTop>();
                    foreach (var missingTop in missingTops)
                    {
                        if (SurfaceSystemId == missingTop.getSurface().getSystemId())
                        {
                            restoredTops.AddRange(missingTop.getRestoredTops());
                        }
                    }
                    hard.AddRange(restoredTops.Cast<cosmo.Point>());

                    for (int i = 0; i < softPntLocs.Count; i++)
                    {
                        bool isClose = false;
                        for (int j = 0; j < hard.Count && !isClose; j++)
                        {
                            var coord = hard[j].getCoords();
                            if (softPntLocs[i].ToPoint2().distanceSquared(coord.ToPoint2()) < tolSq)
                            {
                                isClose = true;
                            }
                        }
                        if (!isClose)
                        {
                            var newSoftPoint = new XSectPointSoft(_slice, Surface, well, softPntLocs[i]);
                            double dist = 0;
                            int crvPnt = -1;
                            bool beforePnt = true;
                            addPntToCurveInterior(newSoftPoint, crv, true, ref dist, ref crvPnt, ref beforePnt);
                            if (this.NotifySliceSurfCurve != null)
                            {
                                this.NotifySliceSurfCurve(this,
                                                           new XSectEventNewArgs(Slice.CrossSection, newSoftPoint));
                            }
                            gotOne = true;
                        }
                    }
                    // Cleared per curve, so crossings found on one curve are never inserted into
                    // the next.
                    softPntLocs.Clear();
                }
            }
            return gotOne;
        }

        /// <summary>
        /// Returns the soft points linked to the given well, or to any well when the id is -1,
        /// taken from the base curves. The list is cached per id, and the same instance is returned
        /// until the cache is cleared, so all callers share it.
        /// </summary>
        internal List<XSectPointSoft> findSoftWellPoints(int wellSystemId)
        {
            // force all points to be transformed
            if (!_transformed && !_transforming)
            {
                 this._slice.getCrossSection().getTransformEngine().transformModel();
            }
            List<XSectPointSoft> ret;
            if (_wellSoftPoints.TryGetValue(wellSystemId, out ret))
            {
                return ret;
            }
            ret = new List<XSectPointSoft>();
            foreach (var crv in _baseCrvs)
            {
                foreach (var pnt in crv.Points)
                {
                    var soft = pnt as XSectPointSoft;
                    if (soft != null && soft.Well != null)
                    {
                        if (wellSystemId == -1 || soft.Well.getSystemId() == wellSystemId)
                        {
                            ret.Add(soft);
                        }
                    }
                }
            }
            _wellSoftPoints[wellSystemId] = ret;
            return ret;
        }

        /// <summary>
        /// Reference search through the base curves only.
        /// </summary>
        internal bool pntIsInCrv(XSectPointWelltop top)
        {
            foreach (var crv in _baseCrvs)
            {
                foreach (var pnt in crv.Points)
                {
                    if (top == pnt)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same per-id caching and the same -1 rule as findSoftWellPoints, applied to
        /// restored-top points, and triggers no transform.
        /// </summary>
        internal List<IXSectPointRestoredTop> findIncludedRestoredTops(int wellSystemId)
        {
            List<IXSectPointRestoredTop> ret;
            if (_wellRestoredTops.TryGetValue(wellSystemId, out ret))
            {
                return ret;
            }
            ret = new List<IXSectPointRestoredTop>();
            foreach (var crv in _baseCrvs)
            {
                foreach (var restoredTop in crv.Points.OfType<XSectPointRestoredTop>())
                {
                    if (restoredTop != null && restoredTop.Well != null)
                    {
                        if (wellSystemId == -1 ||
                            restoredTop.Well.getSystemId() == wellSystemId)
                        {
                            ret.Add(restoredTop);
                        }
                    }
                }
            }
            _wellRestoredTops[wellSystemId] = ret;
            return ret;
        }

        private Point3 getModelSpaceCoords(XSectPoint xsp)
        {
            return _slice.CrossSection.Project.transformToModelSpace(xsp.getBaseCoords());
        }

        /// <summary>
        /// An ordered point list with a trimmed-region flag. Both constructors copy the incoming
        /// points into a new list, so curves never share a list but may share point objects. Points
        /// exposes the live list, so it cannot be modified while it is enumerated.
        /// </summary>
        private class SliceCurve
        {
            private XSectSliceSurfCurve _sliceSurfCurve;
            public IEnumerable<XSectPoint> Points
            {
                get
                {
                    return _points;
                }
            }

            /// <summary>
            /// False for base curves built by addCurve. True marks curves installed by
            /// installTranMissingSectionCrvs, which findMissingSectionCurves returns and the other
            /// finders skip.
            /// </summary>
            public bool IsTrimmedRegion;

            public int PointCount
            {
                get
                {
                    return _points.Count;
                }
            }

            private readonly List<XSectPoint> _points = new List<XSectPoint>();

            public SliceCurve(XSectSliceSurfCurve sliceSurfCurve, List<XSectPoint> pnts, bool isTrimmedRegion)
            {
                _sliceSurfCurve = sliceSurfCurve;
                addPoints(pnts);
                IsTrimmedRegion = isTrimmedRegion;
            }

            public SliceCurve(XSectSliceSurfCurve sliceSurfCurve, SliceCurve crv)
            {
                _sliceSurfCurve = sliceSurfCurve;
                addPoints(crv.Points);
                IsTrimmedRegion = crv.IsTrimmedRegion;
            }

            public XSectPoint GetPointAt(int idx)
            {
                return _points[idx];
            }
            
            private void addPoints(IEnumerable<XSectPoint> points)
            {
                _points.AddRange(points);
            }

            public void InsertPoint(int idx, XSectPoint point)
            {
                _points.Insert(idx, point);
            }

            /// <summary>
            /// Removes only the first occurrence and ignores a point that is not present.
            /// </summary>
            public void RemovePoint(XSectPoint point)
            {
                _points.Remove(point);
            }

            /// <summary>
            /// Orders curves by the squared 2D distance of their first base point from the given
            /// start, nearest first. A null or empty curve compares equal to any other curve.
            /// </summary>
            public class SortSurfCurves : IComparer<SliceCurve>
            {
                Point2 _begPnt;
                public SortSurfCurves(Point2 begPnt)
                {
                    _begPnt = begPnt;
                }

                public int Compare(SliceCurve x, SliceCurve y)
                {
                    if (x != null && y != null)
                    {
                        var begX = x.Points.Any() ? x.Points.First().getBaseCoords() : null;
                        var begY = y.Points.Any() ? y.Points.First().getBaseCoords() : null;
                        if (begX != null && begY != null)
                        {
                            double dX = begX.ToPoint2().distanceSquared(_begPnt);
                            double dY = begY.ToPoint2().distanceSquared(_begPnt);
                            if (dX < dY)
                            {
                                return -1;
                            }
                            if (dX > dY)
                            {
                                return 1;
                            }
                        }
                    }
                    return 0;
                }
            }
        }
    }
}

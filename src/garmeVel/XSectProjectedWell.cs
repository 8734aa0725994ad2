/*
 * Projects a well path onto a cross-section along a horizontal azimuth and keeps the results as
 * one curve per slice piece of the wellbore plus one point per surface intersection. Work is lazy:
 * updateProjection computes once and sets _computed. Azimuth, MD-range and line-of-section changes
 * go through _clearProjection, which disposes curves and points and raises NotifyProjectedWell.
 * Surface events from the SS3DMbObserver are queued by system ID in _changedSurfsIDs and
 * re-intersected on the next updateProjection instead of forcing a full rebuild. The curve and
 * point getters call updateProjection first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cosmo;

namespace garmeVel
{
    using gsSS3DCommon;

    public class XSectProjectedWell: 
        IXSectProjectedWell, 
        IDisposable, 
        IDbgViewable, 
        IMbObserver
    {
        public event XSectEventHandler NotifyProjectedWell;
        /* Design notes:
         * The data provided by the cosmo SDK are not facilitating wrapping them
         * inside X-section objects nicely.  All projection results are raw
         * collections, without well and surface indices.
         * In the case of the wellbore, the result of the projection is
         * an array of SliceCurve objects, which contain arrays of coordinates
         * and one slice index.  That means that one cannot form a unique array
         * containing the full shape of the wellbore.  Instead, we need to form
         * an array of curves, and tack the wellbore array on the Slice object,
         * to make our bookkeeping tractable.
         * The projection of tops is also not trivial.  The Well.intersectSurface()
         * method projects each top along the well heading, but just to compute
         * pinchout intersections.  It doesn't convey the projected coordinates of
         * the top on the  cross-section, or any information about the cross-section
         * whatsoever.  Instead, we need to project each top individually against
         * each cross-section.
         */

        public XSectProjectedWell(XSection section, Well wellPath, double azimuth)
        {
            init(section, wellPath, azimuth);
        }

        public XSectProjectedWell(XSection section, Well wellPath, double azimuth, 
            double mdBegin, double mdEnd, bool userNotFeet)
        {
            // Running setMDRange before init is harmless here: the lists start empty and _computed
            // is false, so nothing is torn down and no event fires while _section is still null.
            setMDRange(mdBegin, mdEnd, userNotFeet);
            init(section, wellPath, azimuth);
        }

        private void init(XSection section, Well wellPath, double azimuth)
        {
            _section = section;
            _wellPath = wellPath;
            _projectionAz = azimuth;

            // The direction vector must exist before any projection uses it.
            _computeProjectionDirection();

            // The observer watches the surfaces present at construction; later surfaces are added
            // through notifySurfaceAdded.
            var surfaces = section.findSurfaces();
            _observer = new SS3DMbObserver(this, surfaces.ToArray());
        }

        public void Dispose()
        {
            // The observer is disposed first, so surface events cannot queue work during teardown.
            _observer.Dispose();
            // The projection is cleared while _section is still set, because the changed event it
            // may raise reads CrossSection.
            _clearProjection();

            if (_section != null)
            {
                _section.removeProjectedWell(this);
            }

            _section = null;
            _wellPath = null;
        }

        public override string ToString()
        {
            // Returns the well name, or the default type name after Dispose.
            if (_wellPath != null)
            {
                return _wellPath.getName();
            }

            return base.ToString();
        }

        public IXSection CrossSection
        {
            get
            {
                return _section;
            }
        }

        public Well WellPath
        {
            get
            {
                return _wellPath;
            }
        }

        public IXSectSliceWellCurve[] getSliceWellCurves()
        {
            updateProjection();
            
            return _crvs.Cast<IXSectSliceWellCurve>().ToArray();
        }

        public IXSectPoint[] getProjectedPoints()
        {
            updateProjection();

            // The output is ordered per point: the point, then all of its missing tops, then each
            // missing top's restored tops. For example, top A with missing tops M1 and M2 gives A,
            // M1, M2, then M1's restored tops, then M2's.
            var pnts = new List<IXSectPoint>();
            foreach (var pnt in _points)
            {
                pnts.Add(pnt);
                var welltop = pnt as XSectPointWelltop;
                if (welltop != null)
                {
                    var missingTops = welltop.findMissingTops();
                    pnts.AddRange(missingTops);
                    foreach (var missingTop in missingTops)
                    {
                        var miss = (XSectPointMissingTop)missingTop;
                        pnts.AddRange(miss.findRestoredTops());
                    }
                }
            }

            return pnts.ToArray();
        }

        public IXSectPoint[] getProjectedPoints(Surface surf)
        {
            updateProjection();

            var pnts = new List<IXSectPoint>();
            foreach (var pnt in _points)
            {
                // A point matching the surface is kept, and a missing top on that surface is kept
                // even when its parent top lies on another surface. Restored tops are not included
                // here.
                if (pnt.Surface == surf)
                {
                    pnts.Add(pnt);
                }

                // now include missings which may be associated with the rests but not surface.
                var welltop = pnt as XSectPointWelltop;
                if (welltop != null)
                {
                    var missingTops = welltop.findMissingTops();
                    foreach (var missingTop in missingTops)
                    {
                        var miss = (XSectPointMissingTop)missingTop;
                        if (miss.Surface == surf)
                        {
                            pnts.Add(miss);
                        }
                    }
                }
            }

            return pnts.ToArray();
        }

        public IXSectPointWelltop createWellPoint(
            Surface surf, Point3 coord, double md, bool userNotFeet)
        {
            /* The passed coords are specified in theCrossSection's coordinate system
             * which has a vertical dimension that was transformed to display the
             * truth.  Thes y coordinate of the cross section could be wrong up to 
             * that y-coordinate that would draw the top horizontal on the section
             * when vertically scaled (normally a +/-50 ft true vertical depth value).
             * Remove the true math bug and position the top vertically on the 
             * horizontal projecting it to the well line in x,y
             */

            var pnt = coord.Clone();
            // This reverse transform takes the point from display coordinates back to model space.
            // projectPntToWell then moves its x,y onto the well path.
            CrossSection.TransformEngine.revTransformPoint(ref pnt);
            projectPntToWell(ref pnt);  // we don't care about the result - the pnt is updated
            // If projectPntToWell finds no closest pair, pnt stays at the reverse-transformed
            // coordinates and the top is made there.
            return createWellPointRealSpace(surf, pnt, md, userNotFeet);
        }

        public IXSectPointWelltop createWellPointRealSpace(
            Surface surf, Point3 coord, double md, bool userNotFeet)
        {
            WellTop newTop = null;
            // The not-set sentinel makes the top from coordinates alone. Any other value pairs the
            // coordinates with that MD.
            if (md == CosmoExtensions.getWellTopMdNotSetValue())
            {
                newTop = WellPath.makeWellTop(coord, surf);
            }
            else
            {
                newTop = WellPath.makeWellTop(new Point3MD(coord, md), surf);
            }

            // The new top is reordered on the well before it is wrapped as a projected point.
            WellPath.reorderWellTop(newTop);

            return _createProjectedTop(newTop);
        }

        public IXSectPointWelltop createWellPoint(Surface surf, Point3 coord)
        {
            // Passes the not-set MD sentinel, so the top is placed from coordinates only.
            return createWellPoint(
                surf, coord, CosmoExtensions.getWellTopMdNotSetValue(), true);
        }

        
        public IXSectPointWelltop createWellPointRealSpace(Surface surf, Point3 coord)
        {
            return createWellPointRealSpace(
                surf, coord, CosmoExtensions.getWellTopMdNotSetValue(), true);
        }

        public IXSectPointMissingTop createMissingTop(WellTop wellTop, Horizon surf, double percentGap)
        {
            // Searches the current projected points without calling updateProjection. It returns
            // null when no point wraps the given top, for example before the first projection or
            // after a clear.
            foreach (var pnt in _points)
            {
                var wtPnt = pnt as XSectPointWelltop;
                if (wtPnt != null && wtPnt.WellTop == wellTop)
                {
                    return wtPnt.newMissingTop(surf, percentGap);
                }
            }
            return null;
        }

        public double ProjectionAzimuth
        {
            get
            {
                return _projectionAz;
            }

            set
            {
                // Unlike DeltaZ, this always recomputes and clears, even when the value is
                // unchanged.
                _projectionAz = value;
                _computeProjectionDirection();
                _clearProjection();
            }
        }

        public Point2 ProjectionVector
        {
            get
            {
                return _projDir.Clone();
            }
        }

        public double DeltaZ
        {
            get
            {
                return _deltaZ;
            }

            set
            {
                // DeltaZ does not clear the projection. It only tells each point, each curve and
                // then the section that the transform changed, and it does nothing for an equal
                // value.
                if (value != _deltaZ)
                {
                    _deltaZ = value;
                    foreach (var point in _points)
                    {
                        point.notifyTransformChanged();
                    }
                    foreach (var crv in _crvs)
                    {
                        crv.notifyTransformChanged();
                    }
                    _section.notifyTransformChanged();
                }
            }
        }

        public void setMDRange(double beginMD, double endMD, bool userNotFeet)
        {
            // The range is stored as given and cleared only on a real change. Passing -1, -1 this
            // way acts like clearMDRange.
            if (beginMD != _beginMD || endMD != _endMD)
            {
                _beginMD = beginMD;
                _endMD = endMD;
                _clearProjection();
            }
        }

        public void getMDRange(ref double beginMD, ref double endMD, bool userNotFeet)
        {
            // Only the begin value is tested for the -1 "no range" sentinel; when it is unset,
            // both outputs become -1.
            if (_beginMD != -1)
            {
                beginMD = _beginMD;
                endMD = _endMD;
            }
            else
            {
                beginMD = -1;
                endMD = -1;
            }
        }

        /// <summary>
        /// Does nothing when no range is set, so no needless rebuild or event occurs.
        /// </summary>
        public void clearMDRange()
        {
            if (_beginMD != -1)
            {
                _beginMD = -1;
                _endMD = -1;
                _clearProjection();
            }
        }

        public bool projectPntToLOS(ref Point3 pt, ref int sliceIdx)
        {
            updateProjection();
            var refPnt = pt.Clone();
            Point3 projPnt = new Point3();
            int projSliceIdx = -1;
            // The model projects along _projDir. pt and sliceIdx are overwritten only on success;
            // on failure the caller's values are left as they were.
            bool ok = _section.Model.projectPntToLOS(
                refPnt, _projDir, ref projPnt, ref projSliceIdx);
            if (ok)
            {
                sliceIdx = projSliceIdx;
                pt.x = projPnt.x;
                pt.y = projPnt.y;
                pt.z = projPnt.z;
            }

            return ok;
        }

        public bool projectPntToWell(ref Point3 pt)
        {
            updateProjection();

            // Builds a long horizontal segment through pt along the projection direction, one end
            // on each side at pt.z. It takes the closest point pair between the full well path and
            // that segment, then moves pt to the coordinate reported for the first polygon, the
            // well path.
            var charLength = new List<Point3>();
            
            Point2 projDir = _projDir.Clone();
            
            projDir = projDir.length() / projDir;
            // The half-length is ten characteristic XY sizes; for example, a size of 100 gives a
            // segment from pt minus 1000 to pt plus 1000 along the direction.
            double distFromPnt = 
                CosmoExtensions.findCharacteristicXYSizeUS(_section.Project) * 10;   
                
            /* find a line segment that's a long distance along the proposed
             * projection, and another line segment that's a long distance
             * in the opposite direction.
             */
            Point2 projPnt = pt.ToPoint2();
            projPnt += -1 * distFromPnt * projDir;
            charLength.Add(new Point3(projPnt.x, projPnt.y, pt.z));

            // projPnt is reset to pt before stepping the other way, because the first step moved
            // it.
            projPnt.x = pt.x;
            projPnt.y = pt.y;
            projPnt += distFromPnt * projDir;
            charLength.Add(new Point3(projPnt.x, projPnt.y, pt.z));

            // make sure to use the full well path, since we're just
            // getting the (x,y) location for projection.
            var wellPath = WellPath.getWellPath();

            var minDistPair =  CosmoExtensions.getMathUtils(_section.Project)
                .polygonMinimumDistance(wellPath, charLength, 0.0, 1e38, false);
            bool isOnWell = false;
            // When no pair is found the method returns false and leaves pt untouched.
            if (minDistPair.Any())
            {
                isOnWell = true;
                var first = minDistPair.First();
                pt.Assign(first.getPolygon1Coords());  
            } 

            return isOnWell;
        }

        private void _clearProjection()
        {
            // This loop never removes from _crvs itself. It ends only because the slice handling
            // or the curve's Dispose takes the curve out, for example through
            // notifyWellCrvRemoved.
            while (_crvs.Count > 0)
            {
                XSectSliceWellCurve crv = _crvs[_crvs.Count-1];

                var slice = crv.Slice as XSectSlice;
                slice.handleRemoveWellCurve(crv);


                crv.Dispose();
            }
            // As with curves, this loop relies on the point's slice removal or Dispose taking it
            // out of _points, for example through notifyPointRemoved.
            while (_points.Count > 0)
            {
                var pnt = _points[0];
                var slices = pnt.getInternalSlices();
                foreach (var slice in slices)
                {
                    slice.handleRemoveProjectedPoint(pnt);
                }
                pnt.Dispose();
            }
            // Reset comes last, so the changed event fires after teardown and only if a projection
            // had been computed.
            resetComputed();
        }

        private void resetComputed()
        {
            // The event fires only on the computed-to-uncleared transition, so repeated clears
            // raise it once.
            if (_computed)
            {
                _computed = false;
                fireChangedProjectedWell();
            }
        }

        private void fireChangedProjectedWell()
        {
            if (NotifyProjectedWell != null)
            {
                NotifyProjectedWell(this, new XSectEventChangedArgs(CrossSection, this));
            }
        }

        public void notifyLOSChanged()
        {
            // A line-of-section change invalidates every curve and point, so the whole projection
            // is rebuilt on next use.
            _clearProjection();
        }
 
        public void notifyWellCrvRemoved(XSectSliceWellCurve crv)
        {
            _crvs.Remove(crv);
        }

        internal void notifySurfaceAdded(Surface surf)
        {
            // The new surface is queued and observed, and it is intersected lazily. If no
            // projection exists yet, the next full projection picks it up from findSurfaces.
            _changedSurfsIDs.Add(surf.getSystemId());
            _observer.observe(surf);
            fireChangedProjectedWell();
        }

        internal void notifySurfaceRemoved(Surface surf)
        {
            _observer.unobserve(surf);
            // Matching points are collected first and removed in a second pass, because _points
            // cannot change while it is being enumerated. Curves are left alone.
            var remPnts = new List<XSectPoint>();
            foreach (var pnt in _points)
            {
                if (pnt.Surface.EqualsCosmo(surf))
                {
                    var slices = pnt.getInternalSlices();
                    foreach (var slice in slices)
                    {
                        slice.handleRemoveProjectedPoint(pnt);
                    }
                    remPnts.Add(pnt);
                }
            }

            foreach (var pnt in remPnts)
            {
                _points.Remove(pnt);
                pnt.Dispose();
            }
        }

        internal void notifyPointRemoved(XSectPoint pnt)
        {
            _points.Remove(pnt);
        }

        // friendly internal methods, allow public access from other XSect classes and interfaces
        internal void updateProjection()
        {
            // Queued surfaces are applied only on top of an existing projection; otherwise the
            // full projection below covers every section surface.
            if (_computed && _changedSurfsIDs.Any())
            {
                _updateChangedSurfs();
            }
            
            if (_computed)
            {
                return;
            }

            _computed = true;     // set early to break of recursion from model calls
            // The queue is dropped because the full projection intersects all current surfaces
            // anyway.
            _changedSurfsIDs.Clear();
            var slices = _section.findSlices();

            _projectWellbore(slices);
            _projectTops(slices);
        }

        private void _projectWellbore(IXSectSlice[] slices)
        {
            // The path is clipped to the stored MD range, where -1 bounds are passed through as
            // the unset values.
            IList<Point3MD> wellPath2 = CosmoExtensions.GetClippedWellPathMD(
                _wellPath, _beginMD, _endMD);                                  // in model coordinates

            var modelProjCrv = _section.Model.projectCrvToLOS(wellPath2, _projDir);
            // The projected curve is split into pieces, each tagged with one slice index.
            var crvsInSlices = _section.Model.breakCrvAtSlices(modelProjCrv);
            foreach (var inCrv in crvsInSlices)
            {
                // Pieces whose index falls outside the slice array are dropped. For example, with
                // 3 slices, indices -1 and 3 produce no curve.
                if (inCrv.getSliceIdx() >= 0 && inCrv.getSliceIdx() < slices.Length)
                {
                    var slice = slices[inCrv.getSliceIdx()] as XSectSlice;
                    var crv = new XSectSliceWellCurve(this, slice, _wellPath, inCrv.getCoords());

                    slice.AddWellCurve(crv);
                    _crvs.Add(crv);
                }
            }

            // The section is told to refresh transforms once all curves are registered.
            _section.notifyTransformChanged();
        }

        private void _projectTops(IXSectSlice[] slices)
        {
            var surfs = CrossSection.findSurfaces();

            foreach (var surf in surfs)
            {
                var pnts = WellPath.intersectSurface(surf);
                foreach (var pnt in pnts)
                {
                    // An intersection that carries a well top becomes a well-top point; a bare
                    // intersection becomes a soft point at its coordinates.
                    if (pnt.getTop() != null)
                    {
                        _createProjectedTop(pnt.getTop());
                    }
                    else
                    {
                        _createProjectedSoftPoint(slices, surf, pnt.getCoords());
                    }
                }
            }
        }

        private void _createProjectedSoftPoint(IXSectSlice[] slices, Surface surf, Point3 pt)
        {
            bool projDone = false;
            Point3 projPnt = new Point3();
            XSectSlice slice = null;
            int sliceIdx = -1;
            
            // The slice index from the model is used without a range check here, unlike in
            // _createProjectedTop.
            projDone = _section.Model.projectPntToLOS(
                pt, _projDir, ref projPnt, ref sliceIdx);
            if (projDone)
            {
                slice = slices[sliceIdx] as XSectSlice;
            }
            else
            {
                // On failure the projected position falls back to the unprojected intersection.
                projPnt = pt.Clone();
            }

            XSectPointSoft newPnt = null; 
            // Only a point that has a slice is registered with it; a failed projection yields a
            // point owned by the section and on no slice.
            if (slice != null)
            {
                newPnt  = new XSectPointSoft(slice, surf, WellPath, projPnt);  
                slice.handleAddProjectedPoint(newPnt);               
            }
            else
            {
                newPnt = new XSectPointSoft(_section, surf, WellPath, projPnt);
            }

            newPnt.setProjectedWell(this);
            // The real-space coordinates are always the original intersection, whichever projected
            // position was used.
            newPnt.setCoordsRealSpace(pt.Clone());
            _points.Add(newPnt);
        }

        private XSectPointWelltop _createProjectedTop(WellTop top)
        {
            // The point is added to _points before projecting, so it is tracked even when
            // projection fails.
            var pnt = new XSectPointWelltop(_section, top);
            pnt.setProjectedWell(this);
            _points.Add(pnt);

            bool projDone = false;
            int projSlice = -1;
            Point3 projPnt = new Point3();  // in model coordinates
            
            var realSpace = top.getCoords().Clone();  

            XSectSlice slice = null;
            projDone = _section.Model.projectPntToLOS(realSpace, _projDir, ref projPnt, ref projSlice);
            if (projDone)
            {
                // Slices are fetched here rather than passed in, because this is also reached from
                // createWellPointRealSpace.
                IXSectSlice[] slices = CrossSection.findSlices();
                // An out-of-range index leaves slice null, and the point is then given a null
                // slice.
                if (projSlice >= 0 && projSlice < slices.Length )
                {
                    slice = slices[projSlice] as XSectSlice;
                }
                pnt.setProjectedTopSlice(slice);
            }
            else
            {
                projPnt = realSpace;
            }

            return pnt;
        }

        private void _updateChangedSurfs()
        {
            if (!_changedSurfsIDs.Any())
            {
                return;
            }

            var slices = _section.findSlices();
            
            foreach (var id in _changedSurfsIDs)
            {
                // IDs whose surface no longer resolves, such as deleted ones, are skipped.
                var surf = _section.Project.getObjectForSystemId(id) as Surface;
                if (surf != null)
                {
                    var pnts = WellPath.intersectSurface(surf);
                    foreach (var pnt in pnts)
                    {
                        if (pnt.getTop() != null)
                        {
                            // have top, return the top pnt otherwise, return a soft pnt
                            // check list, if point does not exist, add, if it does return existing top
                            bool found = false;
                            // Well tops are matched with EqualsCosmo against existing well-top
                            // points, so a surface change does not duplicate tops.
                            foreach (var p in _points)
                            {
                                var tp = p as XSectPointWelltop;
                                if (tp != null && tp.WellTop.EqualsCosmo(pnt.getTop()))
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                _createProjectedTop(pnt.getTop());
                            }
                        }
                        else
                        {
                            //Add a soft point at the intersection for SS3D
                            _createProjectedSoftPoint(slices, surf, pnt.getCoords());
                        }
                    }

                }
            }
            _changedSurfsIDs.Clear();
        }
        
        /// <summary>
        /// Converts an azimuth in degrees to an x,y unit vector, with x from the sine and y from
        /// the cosine. For example, 0 gives (0, 1) and 90 gives (1, 0).
        /// </summary>
        private void _computeProjectionDirection()
        {
            double theta = (Math.PI / 180) * _projectionAz;  // degrees to radians
            _projDir = new Point2(Math.Sin(theta), Math.Cos(theta));
        }

        public void handleMbEvent(cosmo.Event evnt, ModelObject obj)
        {
            // Only geometry changes on a Surface are handled; all other events are ignored.
            if (evnt.IsGeometryChangedEvent() && obj is Surface)
            {
                var surf = obj as Surface;
                var remPnts = new List<XSectPoint>();
                foreach (var pnt in _points)
                {
                    // Only soft points on that surface are dropped, since their position came from
                    // the old geometry. Well-top points stay, because they wrap existing tops.
                    if (pnt is XSectPointSoft && pnt.Surface.EqualsCosmo(surf))
                    {
                        foreach (var slice in pnt.getInternalSlices())
                        {
                           slice.handleRemoveProjectedPoint(pnt);
                        }
                        remPnts.Add(pnt);
                    }          
                }

                foreach (var pnt in remPnts)
                {
                    pnt.Dispose();  // will remove invalid soft point(s) from the list when disposed
                    _points.Remove(pnt);
                }

                // A surface is queued and announced once until updateProjection drains the queue.
                if (!_changedSurfsIDs.Contains(surf.getSystemId()))
                {
                    _changedSurfsIDs.Add(surf.getSystemId());
                    fireChangedProjectedWell();
                }
            }
        }

        #region IDbgViewable Members

        public int[] draw(mbViewer viewer)
        {
           // Draws nothing and returns an empty handle array.
           return new int[0];
        }

        #endregion

        private XSection _section;
        private Well _wellPath;
        private double _projectionAz;
        private double _deltaZ;
        /// <summary>
        /// Curves per slice piece; filled by _projectWellbore and emptied by _clearProjection.
        /// </summary>
        private List<XSectSliceWellCurve> _crvs = new List<XSectSliceWellCurve>();
        /// <summary>
        /// Holds well-top and soft points, and also well-top points made through
        /// createWellPointRealSpace.
        /// </summary>
        private List<XSectPoint> _points = new List<XSectPoint>();
        /// <summary>
        /// True once updateProjection has run, and false again only after _clearProjection.
        /// </summary>
        private bool _computed;
        /// <summary>
        /// Horizontal unit vector derived from _projectionAz by _computeProjectionDirection.
        /// </summary>
        private Point2 _projDir;
        /// <summary>
        /// -1 in both range fields means no MD range is set.
        /// </summary>
        private double _beginMD = -1;
        private double _endMD = -1;
        private List<int> _changedSurfsIDs = new List<int>(); // for deferred projection of surfaces
        private SS3DMbObserver _observer;
    }
}

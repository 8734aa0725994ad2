/*
 * Wraps a model missing top and a faulting-pair intersection as cross-section points.
 * XSectPointMissingTop takes its slices and coordinates from the well top it is linked to. It
 * keeps a lazily rebuilt list of restored-top points: geometry events only mark the list stale.
 * The next read of RestoredTops adds wrappers for new model tops and disposes wrappers whose tops
 * are gone, telling the section and first slice. XSectPointIntBOP holds the control points that
 * constrain its faulting pair near the intersection and observes each one so that deletions drop
 * it from its list. A caller can also override those points with a single point at new
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cosmo;
using gsSS3DCommon;
using ControlPoint = cosmo.Boundary.ControlPoint;

namespace garmeVel
{
    public class XSectPointMissingTop : XSectPoint, IXSectPointMissingTop, IMbObserver
    {
        /// <summary>
        /// The model object this point stands for. Dispose sets it to null, after which
        /// deleteFromModel does nothing.
        /// </summary>
        MissingTop _missingTop;
        XSectPointWelltop _linkedTop;
        /// <summary>
        /// False means _restoredTops may not match the model. UpdateRestoredTops sets it true
        /// before resyncing.
        /// </summary>
        bool _restoredTopsValid;
        List<XSectPointRestoredTop> _restoredTops = new List<XSectPointRestoredTop>();
        /// <summary>
        /// Watches only _missingTop and hands its events to handleMbEvent. A null value marks the
        /// point as disposed, so the body of Dispose runs once.
        /// </summary>
        SS3DMbObserver _observer;

        /// <summary>
        /// Wraps an existing missing top. The projected well is taken from the linked top, so the
        /// restored-top wrappers made in setProjectedWell share it.
        /// </summary>
        internal XSectPointMissingTop(XSection section, XSectPointWelltop linkedTop, MissingTop missingTop)
            : base(section)
        {
            _missingTop = missingTop;
            _linkedTop = linkedTop;
            if (linkedTop.ProjectedWell != null)
            {
                setProjectedWell(linkedTop.ProjectedWell);
            }
            // A projected top has built its restored tops in setProjectedWell above, after the
            // well was set. They are marked stale here, so the next access checks them again.
            notifyRestoredTopsChanged();
            _observer = new SS3DMbObserver(this, new ModelObject[] { _missingTop });
        }

        /// <summary>
        /// Creates a new missing top in the model from the linked top's WellTop for the given
        /// horizon and gap, then sets up as the other constructor does.
        /// </summary>
        internal XSectPointMissingTop(XSection section, XSectPointWelltop wellTop,
            Horizon surf, double percentGap)
            : base(section)
        {
            _missingTop = wellTop.WellTop.makeMissingTop(surf, percentGap);
            _linkedTop = wellTop;
            if (wellTop.ProjectedWell != null)
            {
                setProjectedWell(wellTop.ProjectedWell);
            }
            notifyRestoredTopsChanged();
            _observer = new SS3DMbObserver(this, new ModelObject[] { _missingTop });
        }

        public MissingTop MissingTop
        {
            get
            {
                return _missingTop;
            }
        }

        /// <summary>
        /// Reads and writes the link held by the model object, not _linkedTop, which the slice and
        /// coordinate methods use; setting it leaves _linkedTop unchanged.
        /// </summary>
        public WellTop LinkedTop
        {
            get
            {
                return _missingTop.getLinkedWellTop();
            }
            set
            {
                _missingTop.setLinkedWellTop(value);
            }
        }

        public override Surface Surface
        {
            get
            {
                return _missingTop.getSurface();
            }
        }

        public double PercentGap
        {
            get
            {
                return _missingTop.getPercentGap();
            }
            set
            {
                // Clamps to the range 0 to 1 before storing: 1.3 becomes 1.0 and -0.2 becomes 0.0.
                double perc = value;
                perc = Math.Max(0.0, perc);
                perc = Math.Min(perc, 1.0);
                _missingTop.setPercentGap(perc);
            }
        }

        /// <summary>
        /// Every read resyncs a stale list first, so callers get wrappers for the tops the model
        /// reports at that moment.
        /// </summary>
        List<XSectPointRestoredTop> RestoredTops
        {
            get
            {
                UpdateRestoredTops();
                return _restoredTops;
            }
        }

        /// <summary>
        /// Deletes the model object only; handleMbEvent disposes this point when the resulting
        /// DeletedEvent arrives.
        /// </summary>
        public void deleteFromModel()
        {
            if (_missingTop != null)
            {
                _missingTop.deleteFromModel();
            }
        }

        /// <summary>
        /// The removed event is fired while the point is still whole; then the observer, each
        /// restored-top wrapper and the model reference are released before base.Dispose.
        /// </summary>
        public override void Dispose()
        {
            if (_observer != null)
            {
                fireNotifyPoint(new XSectEventRemovedArgs(CrossSection, this));
                if (_observer != null)
                {
                    _observer.Dispose();
                }
                _observer = null;
                foreach ( XSectPointRestoredTop restTop in _restoredTops )
                {
                    restTop.Dispose();
                }
                _restoredTops.Clear();
                _missingTop = null;
                base.Dispose();
            }
        }

        /// <summary>
        /// No dependent data is cleared here.
        /// </summary>
        internal override void clearDependentData()
        {
        }


        /// <summary>
        /// Passes the well on to each restored-top wrapper. Reading RestoredTops resyncs a stale
        /// list first; the base call has already set ProjectedWell, so wrappers created in that
        /// pass get the well inside UpdateRestoredTops and again from this loop.
        /// </summary>
        internal override void setProjectedWell(IXSectProjectedWell projWell)
        {
            base.setProjectedWell(projWell);
            foreach ( XSectPointRestoredTop restTop in RestoredTops )
            {
                restTop.setProjectedWell( projWell );
            }
        }

        /// <summary>
        /// Matches model tops to wrappers with EqualsCosmo in both directions, so the work grows
        /// with the product of the two counts. The flag is set before the pass, so a nested read of
        /// RestoredTops during the pass does not start a second pass.
        /// </summary>
        void UpdateRestoredTops()
        {
            if (_restoredTopsValid)
            {
                return;
            }
            _restoredTopsValid = true;
            IList<cosmo.RestoredTop> restTops = _missingTop.getRestoredTops();
            List<XSectPointRestoredTop> origRestTops = new List<XSectPointRestoredTop>();
            origRestTops.AddRange( _restoredTops );
            foreach ( cosmo.RestoredTop restTop in restTops )
            {
                bool found = false;
                foreach ( XSectPointRestoredTop xRestTop in _restoredTops )
                {
                    if (xRestTop.RestoredTop.EqualsCosmo(restTop))
                    {
                        found = true;
                        break;
                    }
                }
                // A model top with no wrapper gets one. With a projected well, the wrapper is also
                // added to the first slice as a projected point; the section is told about it in
                // every case.
                if (!found)
                {
                    XSection sect = CrossSection as XSection;
                    XSectPointRestoredTop xRestTop = new XSectPointRestoredTop( 
                        sect, this, restTop );
                    _restoredTops.Add(xRestTop);
                    if (ProjectedWell != null)
                    {
                        xRestTop.setProjectedWell(ProjectedWell);
                        IEnumerable<IXSectSlice> slices = getSlices();
                        if (slices.Any())
                        {
                            XSectSlice Slice = slices.First() as XSectSlice;
                            Slice.handleAddProjectedPoint(xRestTop);
                        }
                    }
                    sect.notifyNewPointXSect(xRestTop);
                }
            }

            // The second pass walks a snapshot taken before the first pass, so wrappers added just
            // now are never checked for removal. Any wrapper whose restored top the model no
            // longer reports is dropped from the list and from the first slice, and disposed.
            foreach ( XSectPointRestoredTop xRestTop in origRestTops )
            {
                bool found = false;
                foreach ( cosmo.RestoredTop restTop in restTops )
                {
                    if (xRestTop.RestoredTop.EqualsCosmo( restTop ))
                    {
                        found = true;
                        break;
                    }
                }
                // found is true when the top is still present, so only wrappers with no
                // matching model top are removed here.
                if (!found )
                {
                    _restoredTops.Remove(xRestTop);
                    // Removal mirrors addition: the first slice drops the projected point only
                    // when a projected well is set, and the wrapper is disposed either way.
                    if (ProjectedWell != null)
                    {
                        IEnumerable<IXSectSlice> slices = getSlices();
                        if (slices.Any())
                        {
                            XSectSlice Slice = slices.First() as XSectSlice;
                            Slice.handleRemoveProjectedPoint(xRestTop);
                        }
                    }
                    xRestTop.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletion of the missing top disposes this point; a geometry change only marks the
        /// restored tops stale, so the next read rebuilds them.
        /// </summary>
        public void handleMbEvent(cosmo.Event evnt, ModelObject obj)
        {
            if (evnt is DeletedEvent)
            {
                Dispose();
            }
            else if (evnt.IsGeometryChangedEvent())
            {
                notifyRestoredTopsChanged();
            }
        }

        void notifyRestoredTopsChanged()
        {
            _restoredTopsValid = false;
        }

        /// <summary>
        /// Begin and complete go through RestoredTops, which may resync before forwarding; each
        /// wrapper is told before the base point.
        /// </summary>
        public override void notifyTransformBegin()
        {
            foreach (XSectPointRestoredTop restTop in RestoredTops)
            {
                restTop.notifyTransformBegin();
            }
            base.notifyTransformBegin();
        }

        public override void notifyTransformComplete()
        {
            foreach (XSectPointRestoredTop restTop in RestoredTops)
            {
                restTop.notifyTransformComplete();
            }
            base.notifyTransformComplete();
        }

        /// <summary>
        /// Uses _restoredTops directly, so unlike begin and complete it forwards to the current
        /// wrappers without resyncing.
        /// </summary>
        public override void notifyTransformChanged()
        {
            foreach (XSectPointRestoredTop restTop in _restoredTops)
            {
                restTop.notifyTransformChanged();
            }
            base.notifyTransformChanged();
        }

        /// <summary>
        /// Slice membership and coordinates all come from the linked well top, so this point sits
        /// where that top sits.
        /// </summary>
        public override bool pntIsOnSlice(IXSectSlice slice)
        {
            return _linkedTop.pntIsOnSlice( slice );
        }

        public override IEnumerable<IXSectSlice> getSlices()
        {
            return _linkedTop.getSlices();
        }

        internal override IEnumerable<XSectSlice> getInternalSlices()
        {
            return _linkedTop.getInternalSlices();
        }

        public override IXSectSlice getOtherSlice(IXSectSlice slice)
        {
            return _linkedTop.getOtherSlice(slice);
        }

        /// <summary>
        /// ToArray returns a new array, so callers cannot change the internal list through it.
        /// </summary>
        public IXSectPointRestoredTop[] findRestoredTops()
        {
            return RestoredTops.ToArray();
        }

        public override Point3 getBaseCoords()
        {
            return _linkedTop.getBaseCoords();
        }

        public override Point3 getBaseCoordsMS()
        {
            return _linkedTop.getBaseCoordsMS();
        }

        public override Point3 getCoordsRealSpace()
        {
            return _linkedTop.getCoordsRealSpace();
        }
    }

    public class XSectPointIntBOP : XSectPointInt, IXSectPointIntBOP, IMbObserver
    {
        /// <summary>
        /// Faulting pair read from the intersection in replace; the delegate observer sets it to
        /// null if the pair is deleted.
        /// </summary>
        Faulting _hfPair;
        DelegateMbObserver _hfPairObserver;
        /// <summary>
        /// Control points constraining the pair near this point; index 0 is the one moved by
        /// setCoordsRealSpace. Each point added is observed, so handleMbEvent can drop it on
        /// deletion.
        /// </summary>
        IList<ControlPoint> _cPnts = new List<ControlPoint>();
        SS3DMbObserver _observer;

        internal XSectPointIntBOP(XSectSlice slice, cosmo.CrossSection.IntersectionPoint slicePnt)
            : base(slice, slicePnt)
        {
            // Starts out observing nothing; control points are observed as they are made or found.
            _observer = new SS3DMbObserver(this, new ModelObject[] { });
        }
        
        /// <summary>
        /// Unobserves and forgets the control points without deleting them from the model, then
        /// releases both observers.
        /// </summary>
        public override void Dispose()
        {
            if (_observer != null)
            {
                foreach (ControlPoint cp in _cPnts)
                {
                    _observer.unobserve(cp);
                }
                _cPnts.Clear();
                _observer.Dispose();
                _observer = null;
                if (_hfPairObserver != null)
                {
                    _hfPairObserver.Dispose();
                }
            }
            base.Dispose();
        }

        public Faulting BndryPair
        {
            get
            {
                return _hfPair;
            }
        }

        /// <summary>
        /// Takes transformed coordinates, reverses the section transform on a copy to get
        /// real-space coordinates, and applies them as setCoordsRealSpace does.
        /// </summary>
        public void setCoords(cosmo.Point3 coord)
        {
            Point3 adjustCoord = coord.Clone();
            Slice.CrossSection.TransformEngine.revTransformPoint( ref adjustCoord );
            setCoordsRealSpace(adjustCoord);
        }

        public void setCoordsRealSpace(cosmo.Point3 coord)
        {
            cosmo.Point3 adjustCoord = coord.Clone();
            // Snaps x and y of the copy onto the slice, leaving the caller's point unchanged.
            Slice.projectPntToSlice(ref adjustCoord.x, ref adjustCoord.y);

            // Find the point before or after this point in the slice
            IEnumerable<IXSectSlice> slices = getSlices();
            List<XSectPoint> intPnts = null;
            int index = -1;
            foreach ( XSectSlice slice in slices )
            {
                // findPoint returns that slice's points on the faulted surface and sets index to
                // this point's position; the first slice that returns a list is used.
                intPnts = slice.findPoint(this, _hfPair.getFaultedSurface(),
                    ref index);
                if (intPnts != null)
                {
                    break;
                }
            }
            Point3 sliceOrientVec = null;

            if (intPnts != null && intPnts.Count > 1)
            {
                // The neighbour is the previous point, or the next one when this point is first:
                // with index 0 it is intPnts[1], and with index 3 it is intPnts[2].
                XSectPoint otherPnt = index == 0 ? intPnts[1] :
                intPnts[index - 1];
                if (otherPnt != null)
                {
                    // The vector from this point to the neighbour, in model space, becomes the
                    // control point's orientation.
                    sliceOrientVec = otherPnt.getBaseCoordsMS() - getBaseCoordsMS();
                    sliceOrientVec = sliceOrientVec.length() / sliceOrientVec;
                }
            }

            // About to do an overriden constraint - first clean up existing one.
            ControlPoint pnt = null;
            if ( _cPnts.Count != 0 )
            {
                pnt = _cPnts[0];
                // Extra points are deleted until one is left. The loop depends on each deletion
                // removing _cPnts[1] from the list, which handleMbEvent does when the DeletedEvent
                // for that observed point arrives.
                while (_cPnts.Count > 1)
                {
                    _cPnts[1].deleteFromModel();
                }
                // The kept point is moved rather than recreated.
                pnt.setCoords(adjustCoord);
            }
            else
            {
                // Create the override constraint
                pnt = _hfPair.makeControlPoint(adjustCoord);
                // Observed so that its later deletion removes it from _cPnts through
                // handleMbEvent.
                _observer.observe(pnt);
                _cPnts.Add(pnt);
            }
            if (sliceOrientVec != null)
            {
                pnt.setOrientation(sliceOrientVec);
            }
        }


        /// <summary>
        /// Each point is unobserved before it is deleted from the model, and the list is cleared
        /// once at the end.
        /// </summary>
        public void clearConstraint()
        {
            foreach (ControlPoint cPoint in _cPnts)
            {
                _observer.unobserve(cPoint);
                cPoint.deleteFromModel();
            }
            _cPnts.Clear();
        }

        /// <summary>
        /// Constrained while any control point is held, whether it was made by setCoordsRealSpace
        /// or found by attachBndryConstraints.
        /// </summary>
        public bool isConstrained()
        {
            return _cPnts.Count != 0;
        }

        public cosmo.Boundary.ControlPoint getConstraintPoint()
        {
            return _cPnts.Count == 0 ? null : _cPnts[0];
        }

        /// <summary>
        /// Drops the held control points from the list and the observer without deleting them. When
        /// base.replace returns false, the faulting pair is read from the new intersection. The old
        /// pair observer is disposed before a fresh one is made, so one watches at a time.
        /// </summary>
        internal override bool replace(cosmo.CrossSection.IntersectionPoint pnt)
        {
            // Clear constraint point
            foreach (ControlPoint cp in _cPnts)
            {
                _observer.unobserve(cp);
            }
            _cPnts.Clear();

            if (!base.replace(pnt))
            {
                _hfPair = pnt.getBoundary() as Faulting;
                if (_hfPairObserver != null)
                {
                    _hfPairObserver.Dispose();
                }
                _hfPairObserver = new DelegateMbObserver((Event e, ModelObject o) =>
                    {
                        if (e is DeletedEvent)
                        {
                            _hfPair = null;
                        }
                    }, new ModelObject[] { _hfPair });
                return false;
            }
            return true;
        }


        /// <summary>
        /// Acts only when the given surface is the pair's faulted surface and a pair is held;
        /// otherwise the held control points stay as they are.
        /// </summary>
        internal override void attachBndryConstraints(Surface surface,
            XSectPoint oPnt)
        {
            if (_hfPair != null && surface.EqualsCosmo(_hfPair.getFaultedSurface()))
            {
                // surface is the faulted surface, other fault is the fault.
                // Probably don't need this check but it's safe 
                string surfName = _hfPair.getFaultedSurface().getName();
                string faultName = _hfPair.getFault().getName();
                cosmo.Point3 intPoint = getBaseCoords();
                Point3 orientVector = null;
                if ( oPnt != null ) { 
                    // we want to align the orientation with the normal vector.
                    // We know the normals for the HF pair. To find
                    // which direction perpendicular to the line, we minus the 
                    // position of the intersect point from the "other" point.

                    // Note: we want to use the transformed coordinates, since
                    // these will be transformed back when the constraints are created.
                    cosmo.Point3 otherPoint = oPnt.getBaseCoordsMS();
                    cosmo.Point3 intPointMS = Slice.CrossSection.Project.transformToModelSpace(intPoint);
                    cosmo.Point3 diffVector;
                    diffVector = otherPoint - intPointMS;
                    // unitize
                    diffVector = diffVector.length() / diffVector;
                    orientVector = diffVector.Clone();
                }

                // Make sure we delete any old ones.
                foreach (ControlPoint cp in _cPnts)
                {
                    _observer.unobserve(cp);
                }
                _cPnts.Clear();

                // Calculate the search radius for "nearest" constraint points.
                // Make it 5% of the size of the whole model.
                double searchRadius = surface.getProject().findCharacteristicZSizeUS() * .05;
                // Example: a characteristic size of 200 gives a radius of 10; a size of 10 gives
                // 0.5, which this floor raises to 1.
                searchRadius = Math.Max( searchRadius, 1 );
                if (orientVector != null)
                {
                    // The list returned by the pair replaces _cPnts. Each point in it is observed
                    // below, so that its deletion shrinks _cPnts.
                    _cPnts = _hfPair.getControlPoints(intPoint, searchRadius, orientVector);
                }
                else
                {
                    _cPnts = _hfPair.getControlPoints(intPoint, searchRadius);
                }
                foreach (ControlPoint cp in _cPnts)
                {
                    _observer.observe(cp);
                }
            }
        }

        /// <summary>
        /// Only deletions are handled: the deleted object is unobserved and, if it is a control
        /// point, removed from _cPnts by EqualsCosmo match.
        /// </summary>
        public void handleMbEvent(cosmo.Event evnt, ModelObject target)
        {
            if (evnt is DeletedEvent)
            {
                _observer.unobserve(target);
                ControlPoint controlPnt = target as ControlPoint;
                if (controlPnt != null)
                {
                    _cPnts.RemoveCosmo(controlPnt);
                }
            }
        }
    }
}

/*
 * Presents a well top from the cosmo model as a cross-section point, with lazily rebuilt caches of
 * its base coordinates, the slices it lies on and the missing-top points attached to it. An
 * observer on the well top drives invalidation: a geometry-change event clears every cache that is
 * set and fires one change notification, and a deleted event disposes the point. getBaseCoords,
 * getSlices and getMissingTops each rebuild their cache on the next call after it is cleared, so
 * callers need no separate refresh step. Display-space coordinate edits convert into real space,
 * write through setCoordsRealSpace, and convert the result back. With a projected well set, slice
 * membership comes from projecting onto the line of section rather than from testing each slice.
 */
using System;
using System.Collections.Generic;
using cosmo;
using System.Linq;
using gsSS3DCommon;

namespace garmeVel
{
    /// <summary>
    /// handleMbEvent is the IMbObserver callback that the observer created in the constructor
    /// invokes for the wrapped well top.
    /// </summary>
    public class XSectPointWelltop : XSectPoint, IXSectPointWelltop, IMbObserver
    {
        private WellTop _wellTop = null;
        /// <summary>
        /// Real-space position cached by getBaseCoords; null means it is not computed yet or
        /// projection failed, and while it stays null each getBaseCoords call computes it again.
        /// </summary>
        private Point3 _baseCoords = null;
        /// <summary>
        /// Model-space counterpart of _baseCoords, always set and cleared together with it.
        /// </summary>
        private Point3 _baseCoordsMS = null;
        /// <summary>
        /// Slices holding this point; rebuilt by _updateSlices or setProjectedTopSlice and emptied
        /// by clearDependentData.
        /// </summary>
        private List<XSectSlice> _slices = new List<XSectSlice>();
        /// <summary>
        /// Cross-section wrappers for the well top's missing tops, owned by this point and disposed
        /// with it.
        /// </summary>
        private List<XSectPointMissingTop> _missingTops = new List<XSectPointMissingTop>();
        /// <summary>
        /// False makes the next getMissingTops or findMissingTops resync _missingTops with the
        /// model.
        /// </summary>
        private bool _missingTopsUpToDate = false;
        /// <summary>
        /// False makes the next getSlices recheck slice membership, but only while no projected
        /// well is set.
        /// </summary>
        private bool _slicesUpdated = false;
        
        /// <summary>
        /// Besides observing, a non-null value marks the point as not yet disposed, which Dispose
        /// checks.
        /// </summary>
        private SS3DMbObserver _observer;

        // ---------------------
        // Construction

        internal XSectPointWelltop(XSection section, WellTop welltop) : base(section)
        {
            _wellTop = welltop;
            // observer will automatically clean itself up when model gets removed
            _observer = new SS3DMbObserver(this, new ModelObject[] { _wellTop });
        }

        // -----------------------
        // Class Properties
        // -----------------------
        
        public WellTop WellTop
        {
            get
            {
                return _wellTop;
            }
        }

        public Point ModelPoint
        {
            get
            {
                // Without a well top a new default Point is returned, never null.
                if (_wellTop != null)
                    return _wellTop;
                return new Point();
            }
        }

        public override Surface Surface
        {
            get
            {
                if (_wellTop != null)
                    return _wellTop.getSurface();
                else
                    return null;
            }
        }

        public double MeasuredDepth
        {
            get
            {
                // The not-set sentinel stands for "no MD": it is returned when there is no well
                // top or the top has no MD.
                double md = CosmoExtensions.getWellTopMdNotSetValue();
                if (_wellTop != null)
                {
                    if (_wellTop.hasMeasuredDepth())
                        md = _wellTop.getMeasuredDepth();
                }

                return md;
            }
            set
            {
                double md = value;

                if (_wellTop != null)
                {
                    // Assigning the sentinel clears the MD on the well top rather than storing it;
                    // without a well top the value is dropped.
                    if (md != CosmoExtensions.getWellTopMdNotSetValue())
                    {
                        _wellTop.setMeasuredDepth(md);
                    }
                    else
                    {
                        _wellTop.clearMeasuredDepth();
                    }
                }
            }
        }

        // -----------------------
        // Public Functions
        // -----------------------

        // new function as needed by XSectPointKBS
        public Point3 setCoords(Point3 coord, double md)
        {
            // The MD is written before the coordinates, then the display-space overload does the
            // rest.
            MeasuredDepth = md;
            return (setCoords(coord));
        }

        public Point3 setCoordsRealSpace(Point3 coord, double md)
        {
            MeasuredDepth = md;
            return (setCoordsRealSpace(coord));
        }

        public Point3 setCoords(Point3 coord)
        {
            // Null tells the caller nothing was written because there is no well top.
            if (_wellTop == null)
                return null;

            // transform to real space
            IXSectSlice slice1 = getSlices().FirstOrDefault();
            // Cloned because transformCoordsToRealSpace works by ref and would otherwise change
            // the caller's point.
            Point3 trueCoord = coord.Clone();
            transformCoordsToRealSpace(slice1, ref trueCoord);
            
            // set cosmo
            Point3 newTrueCoord = setCoordsRealSpace(trueCoord);

            // transform to display space
            if (newTrueCoord != null)
            {
                // Fetched again rather than reused, since getSlices may rebuild the slice list if
                // the write invalidated it.
                slice1 = getSlices().FirstOrDefault();
                CrossSection.TransformEngine.transformPoint(slice1, ref newTrueCoord);
            }
            return newTrueCoord;
        }

        public Point3 setCoordsRealSpace(Point3 coord)
        {
            // Moving the top can change its place in the well, so the well is asked to reorder it
            // right after the write.
            _wellTop.setCoords(coord);
            _wellTop.getWell().reorderWellTop(_wellTop);

            // Returns a copy of the input, not coordinates read back from the model.
            return coord.Clone();
        }

        public override Point3 getCoordsRealSpace()
        {
            return _wellTop.getCoords();
        }

        /// <summary>
        /// NaN removes the constraint and any other value sets it; a fault surface maps to vertical
        /// separation, a horizon to missing section, and other surface types are ignored. Example:
        /// a horizon top with val 12.5 calls setMissingSection(12.5).
        /// </summary>
        public void addOrRemoveConstraint(double val)
        {
            if (_wellTop == null)
                return;

            Surface surf = _wellTop.getSurface();

            if (surf is cosmo.Fault)
            {
                if (Double.IsNaN(val))
                    _wellTop.removeVerticalSeparationValue();
                else
                    _wellTop.setVerticalSeparation(val);
            }
            else if (surf is cosmo.Horizon)
            {
                if (Double.IsNaN(val))
                    _wellTop.removeMissingSectionValue();
                else
                    _wellTop.setMissingSection(val);
            }
        }

        // ---------------------
        // Private / Friend Functions
        // ---------------------
        public void deleteFromModel()
        {
            if (_wellTop != null)
                _wellTop.deleteFromModel();
        }

        public override void Dispose()
        {
            if (_observer != null)
            {
                // The removed event fires before any teardown, so listeners still see the point
                // with its well top and missing tops.
                fireNotifyPoint(new XSectEventRemovedArgs(CrossSection, this));

                if (_observer != null)
                    _observer.Dispose();
            
                // Missing tops belong to this point, so they are disposed and dropped with it.
                foreach (XSectPointMissingTop mt in _missingTops)
                {
                    mt.Dispose();
                }
                _missingTops.Clear();
            
                _missingTopsUpToDate = false;
                // With the observer cleared, a second Dispose call does nothing.
                _observer = null;
                _wellTop = null;
                _baseCoords = null;
                _baseCoordsMS = null;
                base.Dispose();
            }
        }

        internal override void clearDependentData()
        {
            // Only slice membership is dropped; the coordinate and missing-top caches are kept.
            _slices.Clear(); 
            // do not need to clear out the point-slice information as the slice
            // information has already been cleaned up
        }

        public IXSectPointMissingTop newMissingTop(Horizon surf, double percentGap)
        {
            // The wrapper is found afterwards by matching against the model object that
            // makeMissingTop returned.
            MissingTop mt = WellTop.makeMissingTop(surf, percentGap);

            var mts = getMissingTops();

            // Searches from the end, where _updateMissingTops appends new wrappers; returns null
            // when none matches.
            for (int imt = mts.Count - 1; imt >= 0; --imt)
            {
                var missingTop = mts[imt];

                if (missingTop.MissingTop.EqualsCosmo(mt))
                    return missingTop;
            }

            return null; // something went wrong
        }

        public IXSectPointMissingTop[] findMissingTops()
        {
            _updateMissingTops();
            // Returns a new array, unlike getMissingTops, which hands out the live list.
            return _missingTops.Cast<IXSectPointMissingTop>().ToArray();
        }

        internal List<XSectPointMissingTop> getMissingTops()
        {
            _updateMissingTops();
            return _missingTops;
        }

        // ----------------------
        // Internal / Private Function
        // ----------------------
        public void handleMbEvent(cosmo.Event evnt, ModelObject obj)
        {
            // Only caches that were actually set count, so at most one change notification is
            // fired per event, and none if nothing was cached.
            if (evnt.IsGeometryChangedEvent())
            {
                bool anythingChanged = false;
                // modified event - force everything to recalc when you need it
                if (_transCoords != null)
                {
                    _transCoords = null;
                    anythingChanged = true;
                }
                if (_transformed)
                {
                    _transformed = false;
                    anythingChanged = true;
                }

                if (_baseCoords != null)
                {
                    _baseCoords = null;
                    anythingChanged = true;
                }
                if (_baseCoordsMS != null)
                {
                    _baseCoordsMS = null;
                    anythingChanged = true;
                }
                if (_slicesUpdated)
                {
                    _slicesUpdated = false;
                    anythingChanged = true;
                }
                if (_missingTopsUpToDate)
                {
                    _missingTopsUpToDate = false;
                    anythingChanged = true;
                }

                if (anythingChanged)
                {
                    fireChangedPoint();
                }
            }
            else if (evnt is DeletedEvent)
            {
                // removed event - inform all and clean up
                Dispose();
            }

        }

        private void _updateMissingTops()
        {
            if (_missingTopsUpToDate)
                return;

            // Marked up to date before the rebuild, so a call back into getMissingTops during it
            // returns the list as it stands instead of starting a second rebuild.
            _missingTopsUpToDate = true;

            IList<MissingTop> mtIList = WellTop.getMissingTop();

            // 2 passes: looking for new points and then removing out of date points

            // copy the points and iterate instead (since will be changing_missingTops)
            var prevMissingTops = new List<XSectPointMissingTop>();
            prevMissingTops.AddRange(_missingTops);
            bool found;
            // First pass adds wrappers for model missing tops with no match; second pass disposes
            // wrappers whose model object is gone. Example: model {A,B} and wrappers {B,C} end as
            // {B,A}, with C removed and B kept.
            foreach (MissingTop mt in mtIList)
            {
                found = false;
                foreach(XSectPointMissingTop oldMT in prevMissingTops)
                {
                    if (oldMT.MissingTop.EqualsCosmo(mt))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    XSection xsect = CrossSection as XSection;
                    var xsectMT = new XSectPointMissingTop(xsect, this, mt);
                    _missingTops.Add(xsectMT);
                    // With a projected well the new wrapper is attached to it and added to the
                    // first slice, as this point is.
                    if (ProjectedWell != null)
                    {
                        xsectMT.setProjectedWell(this.ProjectedWell);
                        XSectSlice xsl = getSlices().FirstOrDefault() as XSectSlice;
                        if (xsl != null)
                            xsl.handleAddProjectedPoint(xsectMT);
                    }
                    
                    // The cross-section is told of the new point after it is fully set up.
                    xsect.notifyNewPointXSect(xsectMT);
                }
            }

            bool isInCosmo;
            foreach(var oldMT in prevMissingTops)
            {
                isInCosmo = false;
                foreach (MissingTop mt in mtIList)
                {
                    if (oldMT.MissingTop.EqualsCosmo(mt))
                    {
                        isInCosmo = true;
                        break;
                    }
                }
                if (!isInCosmo)
                {
                    // this missing top doesn't exist in Cosmo anymore so remove it from the slice
                    // and dispose it
                    _missingTops.Remove(oldMT);
                    // Mirrors the add path: only a projected point was registered on the slice, so
                    // only then is it removed from it.
                    if (ProjectedWell != null)
                    {
                        XSectSlice xsl = getSlices().FirstOrDefault() as XSectSlice;
                        if (xsl != null)
                            xsl.handleRemoveProjectedPoint(oldMT);
                    }
                    oldMT.Dispose();
                }
            }
        }

        public override void notifyTransformBegin()
        {
            // getMissingTops resyncs first, so newly added missing tops also get the begin
            // notification.
            foreach (var mt in getMissingTops())
            {
                mt.notifyTransformBegin();
            }
            base.notifyTransformBegin();
        }

        public override void notifyTransformComplete()
        {
            foreach (var mt in getMissingTops())
            {
                mt.notifyTransformComplete();
            }
            base.notifyTransformComplete();
        }

        public override void notifyTransformChanged()
        {
            // Unlike begin and complete, this uses the current list without resyncing.
            foreach (var mt in _missingTops)
            {
                mt.notifyTransformChanged();
            }
            base.notifyTransformChanged();
        }

        public override bool pntIsOnSlice(IXSectSlice slice)
        {
            // A slice that is not an XSectSlice becomes null through the cast and so is not found.
            return getSlices().Contains(slice as XSectSlice);
        }

        public override IEnumerable<IXSectSlice> getSlices()
        {
            _updateSlices();
            return _slices.Cast<IXSectSlice>();
        }

        internal override IEnumerable<XSectSlice> getInternalSlices()
        {
            return _slices;
        }

        /// <summary>
        /// Returns the first slice other than the given one, or the given one when it is the only
        /// slice, or null when there are none. Example: {S1,S2} with S1 gives S2; {S1} with S1
        /// gives S1.
        /// </summary>
        public override IXSectSlice getOtherSlice(IXSectSlice slice)
        {
            bool foundIt = false;
            foreach (XSectSlice xsl in getSlices())
            {
                if (xsl != slice)
                    return xsl;
                if (xsl == slice)
                    foundIt = true;
            }
            if (foundIt)
                return slice;
            return null;
        }

        public override Point3 getBaseCoords()
        {
            if (_baseCoords == null)
            {
                bool validCoord = true;
                Point3 wpoint = _wellTop.getCoords();
                if (ProjectedWell != null)
                {
                    int sliceInd = -1;
                    // Projection moves wpoint onto the line of section and reports which slice it
                    // landed on; on failure both caches stay null, so the next call projects
                    // again.
                    validCoord = (ProjectedWell as XSectProjectedWell).projectPntToLOS(ref wpoint, ref sliceInd);
                    if (validCoord)
                    {
                        IXSectSlice[] slices = CrossSection.findSlices();
                        // An index outside the slice array yields a null slice rather than an
                        // exception here.
                        XSectSlice slice = (sliceInd >= 0) && (sliceInd < slices.Length) ? slices[sliceInd] as XSectSlice : null;
                        setProjectedTopSlice(slice);
                    }
                }
                if (validCoord)
                {
                    _baseCoords = wpoint.Clone();
                    // Derived at the same time as the real-space copy, so the two caches always
                    // describe the same point.
                    _baseCoordsMS = CrossSection.Project.transformToModelSpace(_baseCoords);
                }
                else
                {
                    _baseCoordsMS = null;
                    _baseCoords = null;
                }
            }

            if (_baseCoords != null)
                return _baseCoords.Clone();
            return null;
        }

        public override Point3 getBaseCoordsMS()
        {
            if (_baseCoordsMS == null)
            {
                // getBaseCoords fills both caches, so this reuses its projection logic.
                getBaseCoords();
            }

            if (_baseCoordsMS != null)
                return _baseCoordsMS.Clone();
            return null;
        }

        internal override void setProjectedWell(IXSectProjectedWell projWell)
        {
            // Missing tops get the projected well before this point does.
            foreach (XSectPointMissingTop mt in getMissingTops())
            {
                mt.setProjectedWell(projWell);
            }
            base.setProjectedWell(projWell);
        }

        /// <summary>
        /// Leaves the given slice as the only one; every other slice drops this point and its
        /// missing tops. If the slice was not already held, it is added and receives them. Example:
        /// {S1} with S2 removes the point from S1 and adds it to S2.
        /// </summary>
        internal void setProjectedTopSlice(XSectSlice slice)
        {
            // A copy is taken because _slices is replaced while iterating.
            var keepSlices = getSlices().Cast<XSectSlice>().ToList();
            this._slices = new List<XSectSlice>();
            foreach (var k in keepSlices)
            {
                if (k != slice)
                {
                    k.handleRemoveProjectedPoint(this);
                    foreach (var mt in getMissingTops())
                    {
                        k.handleRemoveProjectedPoint(mt);
                    }
                }
                else
                {
                    this._slices.Add(k);
                }
            }
            if (this._slices.Count == 0)
            {
                slice.handleAddProjectedPoint(this);
                this._slices.Add(slice);
                foreach (var mt in getMissingTops())
                {
                    slice.handleAddProjectedPoint(mt);
                }
            }
        }

        internal void handleLOSChange()
        {
            // Only flags; the recomputation happens on the next getSlices.
            _slicesUpdated = false;
        }

        internal void notifySliceRemoved(XSectSlice slice)
        {
            // Called from the slice side, so the slice is not notified back.
            _slices.Remove(slice);
        }

        internal void _updateSlices()
        {
            // With a projected well, membership is owned by setProjectedTopSlice, so nothing is
            // done here.
            if ((!_slicesUpdated) && (ProjectedWell == null))
            {
                // Set before the work so nested calls into getSlices do not rebuild again.
                _slicesUpdated = true;
                // Membership is tested in plan view: only x and y of the base point are used.
                Point2 pnt2 = getBaseCoords().ToPoint2();

                // detect slice where no point is
                List<XSectSlice> popSlices = new List<XSectSlice>();
                foreach (XSectSlice xsl in _slices)
                {
                    if (!xsl.isPntOnSlice(pnt2))
                        popSlices.Add(xsl);
                }
                // Removal happens after the scan, since _slices cannot change while it is being
                // enumerated.
                foreach(XSectSlice xsl in popSlices)
                {
                    _slices.Remove(xsl);
                    xsl.notifyWelltopRemovedFromSlice(this);
                }
                   
                // detect slice where point could be
                IXSectSlice[] allSlices = CrossSection.findSlices();
                // Only slices derived from this top's own well are added, matched by the well's
                // system id.
                int myWellSysId = _wellTop.getWell().getSystemId();
                foreach (var slice in allSlices)
                {
                    XSectSlice xsl = (XSectSlice)slice;
                    if (xsl.isDerivedFrom(myWellSysId) && !_slices.Contains(xsl))
                    {
                        if (xsl.isPntOnSlice(pnt2))
                        {
                            _slices.Add(xsl);
                        }
                    }
                }
            }
        }

        public override string ToString()
        {
            // Joins the base text, well name, surface name and base coordinates with ", ",
            // skipping empty leading text. Example: empty base text, well W1 and surface H1 give
            // "{W1, H1}".
            string text = base.ToString();
            if (_wellTop != null)
            {
                Well well = _wellTop.getWell();
                if (well != null)
                {
                    if (!string.IsNullOrEmpty(text))
                        text += ", ";
                    text += well.getName();
                }
                Surface surf = _wellTop.getSurface();
                if (surf != null)
                {
                    if (!string.IsNullOrEmpty(text))
                        text += ", ";
                    text += surf.getName();
                }
            }
            if (_baseCoords != null)
            {
                if (!string.IsNullOrEmpty(text))
                    text += ", ";
                text += _baseCoords.ToStringExt();
            }
            return "{" + text + "}";
        }

    }
}

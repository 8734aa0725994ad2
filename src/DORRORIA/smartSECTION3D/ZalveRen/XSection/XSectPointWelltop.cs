/*
 * Wraps a model well top as a cross-section point and keeps the cross-section view in step with
 * it. An observer created in the constructor forwards model events to handleMbEvent. A geometry
 * change clears the cached coordinates and recomputes which slices the point lies on. Missing-top
 * events add or drop the child XSectPointMissingTop wrappers. Base coordinates are computed lazily
 * from the well top and cached in both model and user space. For a projected well they come from
 * projecting onto the line of section, which also picks the one slice the point joins through
 * setProjectedTopSlice. Unprojected points are matched against slices derived from their well in
 * _updateSlices.
 */
using System.Collections;
using System.Collections.Generic;
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using DORRORIA.smartSECTION3D.ZalveRen.XSection.Common;
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection {
    public class XSectPointWelltop : XSectPoint, IXSectPointWelltop, IMbObserver {
        private mbWellTop _wellTop;
        private double[] _baseCoords;
        private double[] _baseCoordsMS;
        private ArrayList _slices;
        private ArrayList _missingTops;
        private bool _slicesUpdated;
        private SS3DMbObserver _observer;
        /// <summary>
        /// The lists are created before notifyMissingTopAdded runs, so missing tops that already
        /// exist on the well top get their wrapper points at construction time.
        /// </summary>
        internal XSectPointWelltop(XSection section, mbWellTop welltop) : base(section) {
            _slices = new ArrayList();
            _missingTops = new ArrayList();
            _wellTop = welltop;
            _observer = new SS3DMbObserver(this, _wellTop);
            notifyMissingTopAdded();
        }
        public mbWellTop WellTop {
            get {
                return _wellTop;
            }
        }
        public mbPoint ModelPoint {
            get {
                if (_wellTop != null && !_wellTop.isNull()) {
                    return _wellTop.getPoint();
                }
                return new mbPoint();
            }
        }
        public override mbSurfaceFeature Surface {
            get {
                if (_wellTop != null && !_wellTop.isNull()) {
                    return _wellTop.getSurfaceFeature();
                }
                return new mbSurfaceFeature();
            }
        }
        /// <summary>
        /// The well top stores depth in model units, and this converts it to user units. The
        /// not-set sentinel is returned unconverted, so callers can still compare the result with
        /// getMdNotSetValue. With no live well top the sentinel itself is returned.
        /// </summary>
        public unsafe double MeasuredDepth {
            get {
                double val = mbWellTop.getMdNotSetValue();
                if (_wellTop != null && !_wellTop.isNull()) {
                    val = _wellTop.getMdValue();
                }
                if (val != mbWellTop.getMdNotSetValue()) {
                    CrossSection.Project.getCoordSystem().scaleZDistToUS(&val);
                }
                return val;
            }
            // This mirrors the getter: the value is converted to model units unless it is the
            // sentinel, and it is silently dropped when there is no live well top.
            set {
                double actVal = value;
                if (actVal != mbWellTop.getMdNotSetValue()) {
                    CrossSection.Project.getCoordSystem().scaleZDistToMS(&actVal);
                }
                if (_wellTop != null && !_wellTop.isNull()) {
                    _wellTop.setMdValue(actVal);
                }
            }
        }
        /// <summary>
        /// The depth is written before the position, and it is written even when the position call
        /// returns null for a missing well top.
        /// </summary>
        public double[] setCoords(double xCoord, double yCoord, double zCoord,
            double md) {
            MeasuredDepth = md;
            return setCoords(xCoord, yCoord, zCoord);
        }
        public double[] setCoordsRealSpace(double xCoord, double yCoord, double zCoord,
            double md) {
            MeasuredDepth = md;
            return setCoordsRealSpace(xCoord, yCoord, zCoord);
        }
        /// <summary>
        /// Takes coordinates in transformed section space, maps them back to real space through the
        /// first slice, writes them, and maps the written position forward again. Returns null when
        /// there is no well top. The first slice is looked up again after the write, so the forward
        /// mapping uses the slice list as it stands at that moment.
        /// </summary>
        public double[] setCoords(double xCoord, double yCoord, double zCoord) {
            XSectSlice topSlice;
            double x, y, z;
            double[] res;
            if (_wellTop == null) {
                return null;
            }
            topSlice = (_slices.Count > 0) ? _slices[0] as XSectSlice : null;
            x = xCoord;
            y = yCoord;
            z = zCoord;
            transformCoordsToRealSpace(topSlice, ref x, ref y, ref z);
            res = setCoordsRealSpace(x, y, z);
            if (res != null && res.Length == 3) {
                topSlice = (_slices.Count > 0) ? _slices[0] as XSectSlice : null;
                x = res[0];
                y = res[1];
                z = res[2];
                CrossSection.TransformEngine.transformPoint(topSlice, ref x, ref y, ref z);
                res[0] = x;
                res[1] = y;
                res[2] = z;
            }
            return res;
        }
        /// <summary>
        /// Converts user space to model space and writes the well top. It then has the well reorder
        /// this top among its tops and returns the model position converted back to user space. It
        /// does not check _wellTop for null itself.
        /// </summary>
        public unsafe double[] setCoordsRealSpace(double xCoord, double yCoord, double zCoord) {
            double x = xCoord;
            double y = yCoord;
            double z = zCoord;
            CrossSection.Project.getCoordSystem().toModelSpace3(&x, &y, &z);
            _wellTop.setCoords(x, y, z);
            _wellTop.getWell().reorderWelltop(_wellTop);
            CrossSection.Project.getCoordSystem().toUserSpace3(&x, &y, &z);
            return new double[3] { x, y, z };
        }
        /// <summary>
        /// Reads the well top on every call, unlike getBaseCoords, which caches its result.
        /// </summary>
        public override unsafe double[] getCoordsRealSpace() {
            double[] res;
            double x, y, z;
            _wellTop.findCoords(&x, &y, &z);
            res = new double[3] { x, y, z };
            CrossSection.Project.getCoordSystem().toUserSpace3(res);
            return res;
        }
        public void deleteFromModel() {
            if (_wellTop != null) {
                _wellTop.deleteFromModel();
            }
        }
        /// <summary>
        /// _observer doubles as a disposed flag, so a second call does nothing. The removal event
        /// fires while the well top and the missing-top children are still set, and the children
        /// are disposed before the base class.
        /// </summary>
        public override void Dispose() {
            if (_observer != null) {
                this.fireNotify(new XSectEventRemovedArgs(CrossSection, this));
                if (_observer != null) {
                    _observer.Dispose();
                }
                foreach (XSectPointMissingTop mTop in _missingTops) {
                    mTop.Dispose();
                }
                _missingTops.Clear();
                _observer = null;
                _wellTop = null;
                _baseCoords = null;
                _baseCoordsMS = null;
                base.Dispose();
            }
        }
        internal override void clearDependentData() {
            _slices.Clear();
        }
        /// <summary>
        /// Creates the model missing top, then searches the existing wrappers newest first for the
        /// one that wraps it. The result is null if no wrapper has been made for it yet.
        /// </summary>
        public IXSectPointMissingTop newMissingTop(mbSurfaceFeature surf, double percentGap,
            string gapPropName) {
            mbProperty prop = CrossSection.Project.findProperty(gapPropName);
            mbMissingTop mt = WellTop.newMbMissingTop(surf, prop, percentGap);
            for (int i = _missingTops.Count - 1; i >= 0; i--) {
                IXSectPointMissingTop mtop = _missingTops[i] as IXSectPointMissingTop;
                if (mtop.MissingTop == mt) {
                    return mtop;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns a copy, so callers cannot change the internal list.
        /// </summary>
        public IXSectPointMissingTop[] findMissingTops() {
            IXSectPointMissingTop[] res = new IXSectPointMissingTop[_missingTops.Count];
            _missingTops.CopyTo(res);
            return res;
        }
        /// <summary>
        /// Returns the live list itself, so changes made by internal callers affect this point.
        /// </summary>
        internal ArrayList getMissingTops() {
            return _missingTops;
        }
        /// <summary>
        /// A geometry change drops both the base and the transformed caches and clears
        /// _slicesUpdated, so _updateSlices really recomputes rather than returning early.
        /// </summary>
        public void handleMbEvent(mbEvent evnt, mbObservable obj) {
            if (evnt is mbGeometryChanged) {
                _transCoords = null;
                _transformed = false;
                _baseCoords = null;
                _baseCoordsMS = null;
                _changed = true;
                _objChanged = true;
                _slicesUpdated = false;
                _updateSlices();
            } else if (evnt is mbWellTopMissingTopAdded) {
                notifyMissingTopAdded();
            } else if (evnt is mbWellTopMissingTopRemoved) {
                notifyMissingTopRemoved();
            } else if (evnt is mbRemoved) {
                this.Dispose();
            }
        }
        /// <summary>
        /// Compares the well top's current missing tops with the existing wrappers and builds a
        /// wrapper only for each unmatched one. When the point is projected, the new wrapper gets
        /// the projected well and is registered on the point's first slice before the section is
        /// told of it.
        /// </summary>
        private void notifyMissingTopAdded() {
            ArrayList allTops = new ArrayList();
            WellTop.findMissingTops(allTops);
            foreach (mbMissingTop top in allTops) {
                bool exist = false;
                foreach (XSectPointMissingTop existingTop in _missingTops) {
                    if (existingTop.MissingTop == top) {
                        exist = true;
                        break;
                    }
                }
                if (exist == false) {
                    XSection sect = CrossSection as XSection;
                    XSectPointMissingTop mTop = new XSectPointMissingTop(sect, this, top);
                    _missingTops.Add(mTop);
                    if (ProjectedWell != null) {
                        mTop.setProjectedWell(ProjectedWell);
                        if (_slices.Count != 0) {
                            XSectSlice topSlice = _slices[0] as XSectSlice;
                            topSlice.handleAddProjectedPoint(mTop);
                        }
                    }
                    sect.notifyNewPoint(mTop);
                }
            }
        }
        /// <summary>
        /// Works on a copy of the wrapper list. Each wrapper still backed by a model missing top is
        /// struck from the copy. Removing from the list being enumerated is followed at once by
        /// break, so the enumerator never advances after the change. Whatever remains is
        /// unregistered from the first slice when projected, then disposed.
        /// </summary>
        private void notifyMissingTopRemoved() {
            ArrayList allTops = new ArrayList();
            WellTop.findMissingTops(allTops);
            ArrayList tops = new ArrayList();
            tops.AddRange(_missingTops);
            foreach (mbMissingTop top in allTops) {
                foreach (XSectPointMissingTop xsTop in tops) {
                    if (xsTop.MissingTop == top) {
                        tops.Remove(xsTop);
                        break;
                    }
                }
            }
            foreach (XSectPointMissingTop xsTop in tops) {
                _missingTops.Remove(xsTop);
                if (ProjectedWell != null) {
                    if (_slices.Count != 0) {
                        XSectSlice topSlice = _slices[0] as XSectSlice;
                        topSlice.handleRemoveProjectedPoint(xsTop);
                    }
                }
                xsTop.Dispose();
            }
        }
        /// <summary>
        /// Children are notified before the base class in each of these three transform callbacks.
        /// </summary>
        public override void notifyTransformBegin() {
            foreach (XSectPointMissingTop point in _missingTops) {
                point.notifyTransformBegin();
            }
            base.notifyTransformBegin();
        }
        public override void notifyTransformComplete() {
            foreach (XSectPointMissingTop point in _missingTops) {
                point.notifyTransformComplete();
            }
            base.notifyTransformComplete();
        }
        public override void notifyTransformChanged() {
            foreach (XSectPointMissingTop point in _missingTops) {
                point.notifyTransformChanged();
            }
            base.notifyTransformChanged();
        }
        /// <summary>
        /// Refreshes membership first, so the answer reflects the current geometry.
        /// </summary>
        public override bool pntIsOnSlice(IXSectSlice slice) {
            _updateSlices();
            return _slices.Contains(slice);
        }
        public override IXSectSlice[] getSlices() {
            if (_slices.Count > 0) {
                IXSectSlice[] res = new IXSectSlice[_slices.Count];
                _slices.CopyTo(res);
                return res;
            }
            return new IXSectSlice[0];
        }
        /// <summary>
        /// Returns the first slice that differs from the given one. With slices [A, B], passing A
        /// gives B; with [A] alone it gives A back; with an empty list it gives null.
        /// </summary>
        public override IXSectSlice getOtherSlice(IXSectSlice slice) {
            bool found = false;
            foreach (XSectSlice tSlice in _slices) {
                if (tSlice != slice) {
                    return tSlice;
                }
                if (tSlice == slice) {
                    found = true;
                }
            }
            if (found) {
                return slice;
            }
            return null;
        }
        /// <summary>
        /// For a projected well, the model position is projected onto the line of section, and
        /// sliceIndex picks the top slice. An index out of range gives null, which removes the
        /// point from every slice. A failed projection caches empty arrays rather than null, so
        /// callers get length-0 results until a geometry change clears the cache.
        /// </summary>
        public override unsafe double[] getBaseCoords() {
            if (_baseCoords == null) {
                bool isValid = true;
                double xCoord = 0.0, yCoord = 0.0, zCoord = 0.0;
                int sliceIndex = -1;
                _wellTop.findCoords(&xCoord, &yCoord, &zCoord);
                if (ProjectedWell != null) {
                    XSectProjectedWell projWell = ProjectedWell as XSectProjectedWell;
                    isValid = projWell.projectPntToLOS(true, ref xCoord, ref yCoord, ref zCoord,
                        ref sliceIndex);
                    IXSectSlice[] slices = CrossSection.findSlices();
                    XSectSlice topSlice = (sliceIndex >= 0 && sliceIndex < slices.Length) ?
                        slices[sliceIndex] as XSectSlice : null;
                    setProjectedTopSlice(topSlice);
                }
                if (isValid) {
                    _baseCoordsMS = new double[3] { xCoord, yCoord, zCoord };
                    CrossSection.Project.getCoordSystem().toUserSpace3(&xCoord, &yCoord,
                        &zCoord);
                    _baseCoords = new double[3] { xCoord, yCoord, zCoord };
                } else {
                    _baseCoordsMS = new double[0];
                    _baseCoords = new double[0];
                }
            }
            // A clone is returned, so callers cannot alter the cache.
            return _baseCoords.Clone() as double[];
        }
        /// <summary>
        /// Both caches are filled together by getBaseCoords, so this single call is enough.
        /// </summary>
        public override double[] getBaseCoordsMS() {
            if (_baseCoordsMS == null) {
                getBaseCoords();
            }
            return _baseCoordsMS.Clone() as double[];
        }
        /// <summary>
        /// Missing tops get the projected well before the base class records it.
        /// </summary>
        internal override void setProjectedWell(IXSectProjectedWell projWell) {
            foreach (XSectPointMissingTop top in _missingTops) {
                top.setProjectedWell(projWell);
            }
            base.setProjectedWell(projWell);
        }
        /// <summary>
        /// Keeps at most the given slice; every other slice has this point and its missing tops
        /// removed. If the given slice is not null and was not present, it is added with them.
        /// </summary>
        internal void setProjectedTopSlice(XSectSlice slice) {
            ArrayList oldSlices = _slices;
            _slices = new ArrayList();
            foreach (XSectSlice sSlice in oldSlices) {
                if (sSlice != slice) {
                    sSlice.handleRemoveProjectedPoint(this);
                    foreach (XSectPointMissingTop top in _missingTops) {
                        sSlice.handleRemoveProjectedPoint(top);
                    }
                } else {
                    _slices.Add(sSlice);
                }
            }
            if (_slices.Count == 0 && slice != null) {
                slice.handleAddProjectedPoint(this);
                _slices.Add(slice);
                foreach (XSectPointMissingTop top in _missingTops) {
                    slice.handleAddProjectedPoint(top);
                }
            }
        }
        /// <summary>
        /// Resetting the flag makes the following _updateSlices call rescan instead of returning
        /// early.
        /// </summary>
        internal void handleLOSChange() {
            _slicesUpdated = false;
            _updateSlices();
        }
        /// <summary>
        /// Only drops the reference; unlike setProjectedTopSlice, it makes no
        /// handleRemoveProjectedPoint calls.
        /// </summary>
        internal void notifySliceRemoved(XSectSlice slice) {
            _slices.Remove(slice);
        }
        /// <summary>
        /// Projected tops get their slice from getBaseCoords, so only unprojected tops are matched
        /// against slices here. _slicesUpdated limits this to once until handleLOSChange or a
        /// geometry change resets it.
        /// </summary>
        internal void _updateSlices() {
            double[] coords;
            // Base coordinates are fetched before the early return. A projected point therefore
            // still refreshes its cache and its projected top slice here even though the
            // membership scan is skipped.
            coords = getBaseCoordsMS();
            if (_slicesUpdated || ProjectedWell != null) {
                return;
            }
            // The flag is set before scanning, so repeated calls do no work until it is reset.
            _slicesUpdated = true;
            ArrayList removedSlices = new ArrayList();
            foreach (XSectSlice slice in _slices) {
                if (slice.isMSPntOnSlice(coords) == false) {
                    removedSlices.Add(slice);
                }
            }
            // Slices the point no longer lies on are collected first and removed afterwards,
            // because _slices cannot be changed while it is being enumerated. Each removed slice
            // is told so.
            foreach (XSectSlice slice in removedSlices) {
                _slices.Remove(slice);
                slice.notifyWelltopRemovedFromSlice(this);
            }
            {
                IXSectSlice[] allSlices = CrossSection.findSlices();
                foreach (IXSectSlice inewSlice in allSlices) {
                    XSectSlice newSlice = inewSlice as XSectSlice;
                    // Only slices derived from this top's well are candidates. Slices are added
                    // without any notification, unlike the removals above.
                    if (newSlice.isDerivedFrom(_wellTop.getWell()) &&
                        !_slices.Contains(newSlice) && newSlice.isMSPntOnSlice(coords)) {
                        _slices.Add(newSlice);
                    }
                }
            }
        }
    }
}

/*
 * Applies a virtual datum: it shifts the Z of everything drawn on slices that touch a chosen
 * definition object by a set offset. It registers itself with the section's transform engine when
 * built and unregisters in Dispose. Per slice, createCache records how the slice touches the
 * object, its end points and its length. applyTransformL then walks each kind of slice geometry
 * and adds _findZOffset to every Z. That offset is the full amount when both slice ends are the
 * object, or only its begin end is. Otherwise it tapers linearly from full at the touching end to
 * zero at the other. Points recorded in the TransformPointCache are skipped, so a point reached
 * through more than one kind of geometry is shifted once.
 */
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using DORRORIA.smartSECTION3D.ZalveRen.XSection.Common;
using mbCommonObjects;
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection {
    public class XSectTranVirtualDatum : XSectTransform, IXSectTransform, System.IDisposable {
        private IXSectDefObj _defObj;
        private double _offset;
        public XSectTranVirtualDatum(XSection section, IXSectDefObj offsetObject,
            double offset) : base(section) {
            _defObj = offsetObject;
            _offset = offset;
            Section.getTransformEngine().addTransform(this);
        }
        public double Offset {
            get {
                return _offset;
            }
            // The section is notified only when the value actually changes.
            set {
                if (value != _offset) {
                    _offset = value;
                    Section.notifyTransformChanged();
                }
            }
        }
        public IXSectDefObj OffsetObject {
            get {
                return _defObj;
            }
        }
        /// <summary>
        /// The slice length is measured with the same segLength(2, ...) call that _findZOffset uses
        /// for a point's distance, so the ratio there compares like with like.
        /// </summary>
        internal override XSectTransform.ITransformData createCache(XSectSlice slice, TransformPointCache tranPnts) {
            VirtTransformData retData = new VirtTransformData(slice);
            retData._sType = _findSliceType(slice);
            retData._stPnt = slice.findStartPoint();
            retData._endPnt = slice.findEndPoint();
            retData._segLen = mbMathUtils.segLength(2, retData._stPnt,
                retData._endPnt);
            return retData;
        }
        /// <summary>
        /// A null slice throws or is ignored, depending on the engine's ThrowOnInvalidTransform
        /// setting. Slices that do not touch the offset object are left unchanged.
        /// </summary>
        internal override void applyTransformL(XSectSlice slice, TransformPointCache tranPnts,
            XSectTransform.ITransformData dataCache) {
            VirtTransformData tData;
            SliceType sType;
            if (slice == null) {
                if (Section.getTransformEngine().ThrowOnInvalidTransform) {
                    throw new InvalidTransform("Transforms may only work with XSectSlice objects");
                }
                return;
            }
            tData = dataCache as VirtTransformData;
            sType = _findSliceType(slice);
            if (sType == SliceType.None) {
                return;
            }
            _transformCompositeData(slice, tranPnts, tData);
            _transformTrimCrvs(slice, tranPnts, tData);
            _transformSurfCrvs(slice, tranPnts, tData);
            _transformPatches(slice, tranPnts, tData);
            _transformFaultConeCurves(slice, tranPnts, tData);
            _transformWellCurves(slice, tranPnts, tData);
            _transformExcludedWellTops(slice, tranPnts, tData);
            _transformAnnotationObjects(slice, tranPnts, tData);
        }
        public void Dispose() {
            if (Section != null) {
                Section.getTransformEngine().removeTransform(this);
            }
            _defObj = null;
        }
        internal override double findZOffset(XSectTransform.ITransformData data, double[] pnt) {
            VirtTransformData tData = data as VirtTransformData;
            return _findZOffset(tData, pnt[0], pnt[1]);
        }
        /// <summary>
        /// Worked example for a Begin slice with offset 10, length 100, and a point 25 from the
        /// start point: 10 * (1 - 25/100) = 7.5. The point gets 10 at the start and 0 at the end.
        /// End slices measure from the end point instead, so the full offset sits there. A
        /// zero-length slice gets no offset rather than a division by zero.
        /// </summary>
        private double _findZOffset(VirtTransformData tData, double xCoord, double yCoord) {
            double[] pnt;
            double len;
            if (tData._sType == SliceType.None) {
                return 0.0;
            }
            if (tData._sType == SliceType.Full) {
                return _offset;
            }
            pnt = new double[2] { xCoord, yCoord };
            if (tData._segLen == 0.0) {
                return 0.0;
            }
            len = 0.0;
            if (tData._sType == SliceType.Begin) {
                len = mbMathUtils.segLength(2, tData._stPnt, pnt);
            } else {
                len = mbMathUtils.segLength(2, tData._endPnt, pnt);
            }
            return _offset * (1.0 - (len / tData._segLen));
        }
        /// <summary>
        /// A slice whose begin object is the offset object is Full when its end object is the
        /// offset object too or there is no end object, and Begin otherwise.
        /// </summary>
        private SliceType _findSliceType(XSectSlice slice) {
            if (slice == null || ((_defObj != slice.getBeginDefObject()) &&
                (_defObj != slice.getEndDefObject()))) {
                return SliceType.None;
            }
            if (_defObj == slice.getBeginDefObject()) {
                if (slice.getEndDefObject() == null || slice.getEndDefObject() == _defObj) {
                    return SliceType.Full;
                }
                return SliceType.Begin;
            }
            return SliceType.End;
        }
        /// <summary>
        /// The composite data is a flat list of x, y, z triples, and each Z is written back through
        /// the indexer.
        /// </summary>
        private void _transformCompositeData(XSectSlice slice, TransformPointCache tranPnts,
            VirtTransformData tData) {
            mbDoubleVector comp = slice.getCrossSection().getTransformEngine().getCompData(slice);
            for (int i = 0; i < comp.Count; i += 3) {
                comp[i + 2] = comp[i + 2] + _findZOffset(tData, comp[i], comp[i + 1]);
            }
        }
        /// <summary>
        /// Either trim curve may be absent. Each curve holds several flat x, y, z arrays, and their
        /// Z values are raised in the arrays that getTransTrimCrvs returns.
        /// </summary>
        private void _transformTrimCrvs(XSectSlice slice, TransformPointCache tranPnts,
            VirtTransformData tData) {
            System.Collections.ArrayList trimCrvs = new System.Collections.ArrayList();
            if (slice.getUpperTrimCurve() != null) {
                trimCrvs.Add(slice.getUpperTrimCurve());
            }
            if (slice.getLowerTrimCurve() != null) {
                trimCrvs.Add(slice.getLowerTrimCurve());
            }
            if (trimCrvs.Count == 0) {
                return;
            }
            foreach (XSectSliceTrimCurve trimCurve in trimCrvs) {
                double[][] trans = trimCurve.getTransTrimCrvs();
                foreach (double[] tran in trans) {
                    for (int i = 0; i < tran.Length; i += 3) {
                        tran[i + 2] += _findZOffset(tData, tran[i], tran[i + 1]);
                    }
                }
            }
        }
        /// <summary>
        /// Intersection and missing-section curve points already in the cache are skipped. Each
        /// shifted point is recorded with its offset unless it is an XSectPointSoft, so soft points
        /// are not recorded. Gap polygon points are shifted but never recorded. Well hang points
        /// are shifted on every pass without a cache check.
        /// </summary>
        private void _transformSurfCrvs(XSectSlice slice, TransformPointCache tranPnts,
            VirtTransformData tData) {
            IXSectSliceSurfCurve[] crvs = slice.findIntersectionCrvs();
            System.Collections.ArrayList allPts = new System.Collections.ArrayList();
            foreach (IXSectSliceSurfCurve iCrv in crvs) {
                XSectSliceSurfCurve crv = iCrv as XSectSliceSurfCurve;
                allPts.Clear();
                crv.findIntersectionCurves(allPts);
                crv.findMissingSectionCurves(allPts);
                foreach (System.Collections.ArrayList pts in allPts) {
                    foreach (IXSectTransformablePoint iPnt in pts) {
                        if (!tranPnts.contains(iPnt)) {
                            double[] coords = iPnt.getTransCoords();
                            double offset = _findZOffset(tData, coords[0], coords[1]);
                            coords[2] += offset;
                            _offsetAttachedMissingTops(iPnt, offset, tranPnts);
                            if (!(iPnt is XSectPointSoft)) {
                                tranPnts.addPoint(iPnt, offset);
                            }
                        }
                    }
                }
                System.Collections.ArrayList[] gaps = crv.getGapPolygons();
                foreach (System.Collections.ArrayList gap in gaps) {
                    for (int i = 0; i < gap.Count; i++) {
                        XSectPoint pnt = gap[i] as XSectPoint;
                        if (!tranPnts.contains(pnt)) {
                            double[] coords = pnt.getTransCoords();
                            coords[2] = coords[2] + _findZOffset(tData, coords[0], coords[1]);
                        }
                    }
                }
            }
            XSectPointSoft[] wellTops = slice.getWellHangPoints();
            foreach (XSectPointSoft wTop in wellTops) {
                double[] coords = wTop.getTransCoords();
                double offset = _findZOffset(tData, coords[0], coords[1]);
                coords[2] += offset;
            }
        }
        private void _transformPatches(XSectSlice slice, TransformPointCache tranPnts,
            VirtTransformData tData) {
            IXSectSlicePatch[] patches = slice.findPatches();
            foreach (IXSectSlicePatch iPatch in patches) {
                XSectSlicePatch patch = iPatch as XSectSlicePatch;
                double[] trans = patch.getTransFillPolygon();
                for (int i = 0; i < trans.Length; i += 3) {
                    trans[i + 2] += _findZOffset(tData, trans[i], trans[i + 1]);
                }
            }
        }
        /// <summary>
        /// The shifted coordinates are written back with setCoords.
        /// </summary>
        private void _transformFaultConeCurves(XSectSlice slice, TransformPointCache tranPnts,
            VirtTransformData tData) {
            IXSectSliceFaultConeCurve[] crvs = slice.findFaultConeCurves();
            foreach (IXSectSliceFaultConeCurve iCrv in crvs) {
                XSectSliceFaultConeCurve crv = iCrv as XSectSliceFaultConeCurve;
                COCurveDouble[] trans = crv.getTransIntersectionCurves();
                foreach (COCurveDouble tran in trans) {
                    double[] coords = tran.getCoords();
                    for (int i = 0; i < coords.Length; i += 3) {
                        coords[i + 2] += _findZOffset(tData, coords[i], coords[i + 1]);
                    }
                    tran.setCoords(coords);
                }
            }
        }
        private void _transformWellCurves(XSectSlice slice, TransformPointCache tranPnts,
            VirtTransformData tData) {
            IXSectSliceWellCurve[] crvs = slice.findWellCurves();
            foreach (IXSectSliceWellCurve iCrv in crvs) {
                XSectSliceWellCurve crv = iCrv as XSectSliceWellCurve;
                System.Collections.ArrayList trans = crv.getTransIntersectionCurves();
                foreach (System.Collections.ArrayList tran in trans) {
                    foreach (XSectSliceWellCurve.wellCrvPnt pnt in tran) {
                        pnt.Coords[2] += _findZOffset(tData, pnt.Coords[0], pnt.Coords[1]);
                    }
                }
            }
        }
        /// <summary>
        /// Well points and projected points are each shifted once and recorded with their offset,
        /// so other passes in the same run skip them.
        /// </summary>
        private void _transformExcludedWellTops(XSectSlice slice, TransformPointCache tranPnts,
            VirtTransformData tData) {
            IXSectPointWelltop[] excluded = slice.findWellPoints();
            foreach (IXSectPointWelltop iWell in excluded) {
                XSectPointWelltop well = iWell as XSectPointWelltop;
                if (!tranPnts.contains(well)) {
                    double[] coords = well.getTransCoords();
                    double offset = _findZOffset(tData, coords[0], coords[1]);
                    coords[2] += offset;
                    tranPnts.addPoint(well, offset);
                }
            }
            IXSectPoint[] proj = slice.findProjectedPoints();
            foreach (IXSectPoint iPnt in proj) {
                XSectPoint pnt = iPnt as XSectPoint;
                if (!tranPnts.contains(pnt)) {
                    double[] coords = pnt.getTransCoords();
                    double offset = _findZOffset(tData, coords[0], coords[1]);
                    coords[2] += offset;
                    tranPnts.addPoint(pnt, offset);
                }
            }
        }
        private void _transformAnnotationObjects(XSectSlice currSlice, TransformPointCache tranPnts, VirtTransformData data) {
            IXSectSliceAnnotation[] allAnnos = currSlice.getAnnotations();
            foreach (IXSectSliceAnnotation iAnno in allAnnos) {
                XSectSliceAnnotation anno = iAnno as XSectSliceAnnotation;
                SS3DPoint[] pnts = anno.getTransCoords();
                for (int i = 0; i < pnts.Length; i++) {
                    pnts[i].Z += _findZOffset(data, pnts[i].X, pnts[i].Y);
                }
            }
        }
        /// <summary>
        /// Full, Begin and End describe how a slice touches the offset object; None means it does
        /// not touch it.
        /// </summary>
        private enum SliceType {
            Full, Begin, End, None
        }
        /// <summary>
        /// Per-slice cache filled by createCache and read by _findZOffset.
        /// </summary>
        private class VirtTransformData : XSectTransform.ITransformData {
            public double[] _stPnt;
            public double[] _endPnt;
            public double _segLen;
            public SliceType _sType;
            private XSectSlice _slice;
            public VirtTransformData(XSectSlice slice) {
                _slice = slice;
            }
            public XSectSlice Slice {
                get {
                    return _slice;
                }
            }
        }
    }
}

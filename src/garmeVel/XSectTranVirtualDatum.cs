using System.Collections.Generic;
using System.Linq;

using gsSS3DCommon;

namespace garmeVel
{
    /// <summary>
    /// This transform type is effectively identical to XSectTranDatum, with one 
    /// major exception.  The VirtuaDatum when applied to an XSectSlice will cause
    /// all objects along the left boundary or right boundary edge actually to 
    /// move.  This allows the left and right edges of an XSectSlice to all be
    /// aligned to the virtual datum.
    /// </summary>
    public class XSectTranVirtualDatum : XSectTransform, IXSectTransform
    {
        /// <summary>
        /// Enumeration for determining the SliceType
        /// </summary>
        private enum SliceType
        {
            Full,   //!< Both left and right ends of the slice use this #IXSectDefObj as the datum

            Begin,  //!< Only the left edge of the slice uses this #IXSectDefObj as the datum
            End,    //!< Only the right edge of the slice uses this #IXSectDefObj as the datum

            None,
        }

        /// <summary>
        /// Private class to temporarily cache data about a virtual datum
        /// </summary>
        private class VirtTransformData : ITransformData
        {
            /// <summary>
            /// Only X and Y are used for distances along the slice.
            /// </summary>
            public cosmo.Point2     _stPnt;        //!< Cached start point of the slice.  @note the "Z" value is garbage
            public cosmo.Point2     _endPnt;       //!< Cached end point of the slice.  @note the "Z" value is garbage
            public double           _segLen;        //!< Cached distance between start and end points
            public SliceType        _sType;         //!< Cached SliceType

            private XSectSlice      _slice;

            public VirtTransformData(XSectSlice slice)
            {
                _slice = slice;
            }
            
            public XSectSlice Slice { get { return _slice; } }
        }

        private IXSectDefObj    _defObj;        //!< The wrapped object for this virtual datum
        private double          _offset;        //!< The offset distance for the wrapped _defObj when used as a virtual datum

        /// <summary>
        /// cTor.
        /// </summary>
        /// <param name="section">Owning CrossSection</param>
        /// <param name="offsetObject">Wrapped IXSectDefObj for this datum</param>
        /// <param name="offset">Offset magnitude</param>
        public XSectTranVirtualDatum(XSection section, 
                                     IXSectDefObj offsetObject,
                                     double offset)
                                     : base(section)
        {
            _defObj = offsetObject;
            _offset = offset;

            // Registration happens during construction, so the engine can use this object before
            // any code that runs after the constructor.
            Section.getTransformEngine().addTransform(this);
        }

        /// <summary>
        /// The Offset magnitude for the Wrapped _defObj.
        /// </summary>
        public double Offset
        {
            get
            {
                return _offset;
            }
            set
            {
                // Setting an equal value does not tell the section, so it avoids a needless new
                // transform pass.
                if (value != _offset)
                {
                    _offset = value;
                    Section.notifyTransformChanged();
                }
            }
        }

        /// <summary>
        /// The Wrapped IXSectDefObj for this transform
        /// </summary>
        public IXSectDefObj OffsetObject { get { return _defObj; } }


        //**********************************************************************
        // Private/Internal methods

        /// <summary>
        /// See parent documentation
        /// </summary>
        internal override ITransformData createCache(XSectSlice slice,
                                                     TransformPointCache tranPnts)
        {
            VirtTransformData tranData = new VirtTransformData(slice);

            // The slice type and end points are cached once per slice, so each point's offset
            // needs only a distance and no datum lookups.
            tranData._sType  = _findSliceType(slice);
            tranData._stPnt = slice.findStartPoint();
            tranData._endPnt= slice.findEndPoint();
            // Distance between the 2D end points only. A zero length is handled in _findZOffset.
            tranData._segLen = tranData._stPnt.distance(tranData._endPnt);

            return tranData;
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        internal override void applyTransformL(XSectSlice slice,
                                               TransformPointCache tranPnts,
                                               ITransformData dataCache)
        {
            // A transform with no slice either throws or does nothing, depending on the engine's
            // setting.
            if (slice == null)
            {
                if (Section.getTransformEngine().ThrowOnInvalidTransform)
                {
                    throw (new InvalidTransform("Transforms may only work with XSectSlice objects"));
                }
                return;
            }

            VirtTransformData tData = dataCache as VirtTransformData;

            // First determine if this transform even applies to the given slice
            SliceType slcType = _findSliceType(slice);
            if (slcType == SliceType.None)
                return;

            // The Composite data for a slice
            _transformCompositeData(slice, tranPnts, tData);

            // The Trim Curves for a slice
            _transformTrimCrvs(slice, tranPnts, tData);

            // The Intersection curves for a slice.  This will also transform the gap and missing curves.
            _transformSurfCrvs(slice, tranPnts, tData);

            // Patches
            _transformPatches(slice, tranPnts, tData);

            // Well Curves
            _transformWellCurves(slice, tranPnts, tData);

            // Missing Tops
            _transformExcludedWellTops(slice, tranPnts, tData);

            // Next, Modify out annotation objects
            _transformAnnotationObjects(slice, tranPnts, tData);
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        new public virtual void Dispose()
        {
            // Removal from the engine happens only while the section is still set, and the wrapped
            // object is always dropped.
            if (Section != null)
            {
                Section.getTransformEngine().removeTransform(this);
            }
            _defObj = null;
        }

        /// <summary> 
        /// See parent documentation
        /// </summary>
        internal override double findZOffset(ITransformData data,
                                             cosmo.Point3 pnt)
        {
            VirtTransformData tData = data as VirtTransformData;
            return _findZOffset(tData, pnt.ToPoint2());
        }

        /// <summary>
        /// Dedicated method for determining the Z offset for a given point in the 
        /// XSection space.
        /// </summary>
        /// <param name="tData">Cached data for the XSectSlice containing the point</param>
        /// <param name="coord">The XSection point of interest</param>
        /// <returns> The distance the point should actually be offset from the 
        /// virtual datum.</returns>
        private double _findZOffset(VirtTransformData tData,
                                    cosmo.Point2 coord)
        {
            if (tData._sType == SliceType.None)
                return 0;

            // A Full slice shifts every point by the whole offset, with no blending along the
            // slice.
            if (tData._sType == SliceType.Full)
                return _offset;

            // A zero-length slice would divide by zero below, so it gets no shift at all rather
            // than a partial one.
            if (tData._segLen == 0)
                return 0;

            double dist = 0;
            if (tData._sType == SliceType.Begin)
            {
                dist = tData._stPnt.distance(coord);
            }
            else
            {
                dist = tData._endPnt.distance(coord);
            }
            // Linear blend along the slice: the full offset at the datum end, falling to zero at
            // the far end. For example, with an offset of 10, a length of 100 and a point 25 from
            // the datum end, the shift is 10 * (1 - 25/100) = 7.5. Distance is measured as a
            // straight line, so a point beyond the far end gets a shift of the opposite sign.
            return (_offset * (1 - (dist / tData._segLen)));
        }

        /// <summary>
        /// Convenience method for determining the relationship between a slice
        /// and this transform object.  This is necessary to account for the fact
        /// that the same DefObject can be used as both the left and right 
        /// end datum for a single slice.
        /// </summary>
        /// <param name="slice">Slice about which to inquire</param>
        private SliceType _findSliceType(XSectSlice slice)
        {
            // None means this datum is neither end of the slice, so every point on it keeps its Z.
            if (slice == null || (_defObj != slice.getBeginDefObject() && _defObj != slice.getEndDefObject()))
                return SliceType.None;

            if (_defObj == slice.getBeginDefObject())
            {
                // When the slice has no end datum, or this datum is also its end, the datum
                // governs the whole slice, so it is shifted by the whole offset rather than blended.
                if (slice.getEndDefObject() == null || slice.getEndDefObject() == _defObj)
                    return SliceType.Full;
                return SliceType.Begin;
            }
            // This is reached only when the datum is the end object and not the begin object.
            return SliceType.End;
        }

        /// <summary>
        /// Convenience method for performing XSectSlice composite transforms.
        /// </summary>
        /// <param name="currSlice">Slice to transform.</param>
        /// <param name="tranPnts">Point storage cache.</param>
        private void _transformCompositeData(XSectSlice slice,
                                             TransformPointCache tranPnts,
                                             VirtTransformData tData)
        {
            List<cosmo.Point3> compData = slice.getCrossSection().getTransformEngine().getCompData(slice);

            for (int i = 0; i < compData.Count; ++i)
            {
                // Composite data is shifted in place, one blended offset per point.
                compData[i].z += _findZOffset(tData, compData[i].ToPoint2());
            }
        }

        /// <summary>
        /// Convenience method for performing XSectSlice trim curve transforms.
        /// </summary>
        /// <param name="currSlice">Slice to transform.</param>
        /// <param name="tranPnts">Point storage cache.</param>
        private void _transformTrimCrvs(XSectSlice slice,
                                        TransformPointCache tranPnts,
                                        VirtTransformData tData)
        {
            List<XSectSliceTrimCurve> trimCrvs = new List<XSectSliceTrimCurve>();
            if (slice.getUpperTrimCurve() != null) trimCrvs.Add(slice.getUpperTrimCurve() as XSectSliceTrimCurve);
            if (slice.getLowerTrimCurve() != null) trimCrvs.Add(slice.getLowerTrimCurve() as XSectSliceTrimCurve);

            if (trimCrvs.Count == 0)
                return;

            List<List<cosmo.Point3>> trimPntList = new List<List<cosmo.Point3>>();
            foreach (XSectSliceTrimCurve trimCrv in trimCrvs)
            {
                // We don't actually want to modify these trim curves in place - because we
                // can never actually TRIM off the existing point data until they are drawn.
                List<List<cosmo.Point3>> currTrimCrv = trimCrv.getTransTrimCrvs();
                // The buffer is reused for each trim curve. This is only sound if
                // installTranIntersectionCrvs copies the outer list it is given.
                trimPntList.Clear();
                foreach (List<cosmo.Point3> partialCrv in currTrimCrv)
                {
                    List<cosmo.Point3> transCur = new List<cosmo.Point3>();
                    for (int i = 0; i < partialCrv.Count; ++i)
                    {
                        // Points are cloned so the stored trimmed curves are not changed. Only the
                        // copies get the offset.
                        transCur.Add(partialCrv[i].Clone());

                        // Modify the transformed point in place
                        transCur[i].z += _findZOffset(tData, transCur[i].ToPoint2());
                    }
                    trimPntList.Add(transCur);
                }
                // Then add this transformed group of points to a list of transformed points
                // for the missing curve.
                trimCrv.installTranIntersectionCrvs(trimPntList);
            }
        }

        /// <summary>
        /// Convenience method for performing XSectSlice intersection curve transforms.
        /// </summary>
        /// <param name="currSlice">Slice to transform.</param>
        /// <param name="tranPnts">Point storage cache.</param>
        private void _transformSurfCrvs(XSectSlice slice,
                                    TransformPointCache tranPnts,
                                    VirtTransformData tData)
        {
            // Handle the intersection curves
            IXSectSliceSurfCurve[] sliceCrvs = slice.findIntersectionCrvs();
            List<List<XSectPoint>> tranPntList = new List<List<XSectPoint>>();
            foreach (IXSectSliceSurfCurve sliceCrv in sliceCrvs)
            {
                XSectSliceSurfCurve curCrv = sliceCrv as XSectSliceSurfCurve;

                // First handle the intersection curves. 
                tranPntList.Clear();

                curCrv.findIntersectionCurves(tranPntList);
                curCrv.findMissingSectionCurves(tranPntList);

                foreach (List<XSectPoint> pntGroup in tranPntList)
                {
                    foreach (IXSectTransformablePoint pnt in pntGroup)
                    {
                        // Only transform a point once
                        if (!tranPnts.contains(pnt))
                        {
                            cosmo.Point3 transCoords = pnt.getTransCoords();
                            double z = _findZOffset(tData, transCoords.ToPoint2());
                            // getTransCoords is changed in place here, so the shift builds on
                            // whatever earlier transforms have already left in the transformed
                            // coordinates.
                            transCoords.z += z;

                            // Transform any missing tops associated w/ this point as well
                            _offsetAttachedMissingTops(pnt, z, tranPnts);

                            // the soft points are special, and don't actually belong in the list of points that
                            // may require minimization.
                            if (!(pnt is XSectPointSoft))
                                tranPnts.addPoint(pnt, z);
                        }
                    }
                }

                // Now deal with the gaps
                List<List<XSectPointGap>> gapPntList = curCrv.getGapPolygons();
                foreach (List<XSectPointGap> gapList in gapPntList)
                {
                    for (int i = 0; i < gapList.Count; ++i)
                    {
                        XSectPoint pnt = gapList[i];
                        // Gap points are checked against the cache but not added to it, so a gap
                        // point reached twice in this pass is shifted twice.
                        if (!tranPnts.contains(pnt))
                        {
                            cosmo.Point3 pntCoords = pnt.getTransCoords();
                            pntCoords.z += _findZOffset(tData, pntCoords.ToPoint2());
                        }
                    }
                }
            }
            // Now deal with any well hang points
            {
                XSectPointSoft[] points = slice.getWellHangPoints();
                // Hang points are shifted every time, without the cache check, so each call moves
                // them again.
                foreach (XSectPointSoft hangPoint in points)
                {
                    cosmo.Point3 transCoords = hangPoint.getTransCoords();
                    double z = _findZOffset(tData, transCoords.ToPoint2());

                    transCoords.z += z;
                }
            }
        }

        /// <summary>
        /// Convenience method for performing XSectSlice surface patch transforms.
        /// </summary>
        /// <param name="currSlice">Slice to transform.</param>
        /// <param name="tranPnts">Point storage cache.</param>
        private void _transformPatches(XSectSlice slice,
                                       TransformPointCache tranPnts,
                                       VirtTransformData tData)
        {
            IXSectSlicePatch[] patches = slice.findPatches();
            foreach (IXSectSlicePatch pIfce in patches)
            {
                XSectSlicePatch patch = pIfce as XSectSlicePatch;
                IList<cosmo.Point3> fillPoly = patch.getTransFillPolygon();
                for (int i = 0; i < fillPoly.Count; ++i)
                {
                    fillPoly[i].z += _findZOffset(tData, fillPoly[i].ToPoint2());
                }
            }
        }

        /// <summary>
        /// Convenience method for performing XSectSlice well intersection curve
        /// transforms.
        /// </summary>
        /// <param name="currSlice">Slice to transform.</param>
        /// <param name="tranPnts">Point storage cache.</param>
        private void _transformWellCurves(XSectSlice slice,
                                          TransformPointCache tranPnts,
                                          VirtTransformData tData)
        {
            IXSectSliceWellCurve[] wellCrvs = slice.findWellCurves();

            foreach (IXSectSliceWellCurve ifce in wellCrvs)
            {
                XSectSliceWellCurve wellCrv = ifce as XSectSliceWellCurve;
                // We don't actually want to modify these intersection curve data points IN PLACE - because we
                // can never actually TRIM off the existing point data until they are drawn.
                List<List<cosmo.Point3MD>> transCrvs = wellCrv.getTransIntersectionCurves();
                foreach (List<cosmo.Point3MD> crv in transCrvs)
                {
                    // Modify the actual transformed point coordinates.
                    foreach (cosmo.Point3MD pnt in crv)
                    {
                        pnt.z += _findZOffset(tData, pnt.ToPoint2());
                    }
                }
            }
        }

        /// <summary>
        /// Convenience method for performing XSectSlice well point (missing top/
        /// restored top) transforms.
        /// </summary>
        /// <param name="currSlice">Slice to transform.</param>
        /// <param name="tranPnts">Point storage cache.</param>
        private void _transformExcludedWellTops(XSectSlice slice,
                                                TransformPointCache tranPnts,
                                                VirtTransformData tData)
        {
            // First the normal wellpoints
            IXSectPointWelltop[] wellPnts = slice.findWellPoints();
            foreach (IXSectPointWelltop ifce in wellPnts)
            {
                XSectPointWelltop wellPnt = ifce as XSectPointWelltop;

                if (!tranPnts.contains(wellPnt))
                {
                    cosmo.Point3 transCoords = wellPnt.getTransCoords();
                    double z = _findZOffset(tData, transCoords.ToPoint2());
                    transCoords.z += z;

                    // The applied Z is saved with the point so that later stages can read back how
                    // far it moved.
                    tranPnts.addPoint(wellPnt, z);
                }
            }

            // Now modify the projected points
            IXSectPoint[] projPnts  = slice.findProjectedPoints();
            foreach (IXSectPoint ifce in projPnts)
            {
                XSectPoint pnt = ifce as XSectPoint;

                if (!tranPnts.contains(pnt))
                {
                    // Transform the Floating points that indicate that need to project onto a WELL in the proper coordinate space
                    cosmo.Point3 floatCoords = pnt.getTransCoords();
                    double z = _findZOffset(tData, floatCoords.ToPoint2());
                    floatCoords.z += z;

                    tranPnts.addPoint(pnt, z);
                }
            }
        }

        /// <summary>
        /// Convenience method for performing XSectSlice annotation (IXSectAnnotation)
        /// transforms.
        /// </summary>
        /// <param name="currSlice">Slice to transform.</param>
        /// <param name="tranPnts">Point storage cache.</param>
        private void _transformAnnotationObjects(XSectSlice currSlice,
                                                 TransformPointCache tranPnts,
                                                 VirtTransformData data)
        {
            IXSectSliceAnnotation[] annotations = currSlice.getAnnotations();
            foreach (IXSectSliceAnnotation ifce in annotations)
            {
                XSectSliceAnnotation annotation = ifce as XSectSliceAnnotation;
                IList<cosmo.Point3MD> coords = annotation.getTransCoords();
                for (int i = 0; i < coords.Count; ++i)
                {
                    coords[i].z += _findZOffset(data, coords[i].ToPoint2());
                }
            }
        }
    }
}                       // End namespace section

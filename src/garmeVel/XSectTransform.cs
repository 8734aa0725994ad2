/*
 * Shared base for cross-section transforms that shift points vertically. A subclass supplies
 * per-slice data through createCache and the offset for a point through findZOffset.
 * applyTransform walks the slices and builds that data once per slice index in an array cache.
 * transformPoint adds the offset and revTransformPoint subtracts it. TransformPointCache records
 * the points already shifted during one pass, so restored tops reached more than once are moved
 * once.
 */
using System.Collections.Generic;

using cosmo;

using ClassLib;
using ClassLib.EventLogger;
using gsSS3DCommon;

namespace garmeVel
    {
    public abstract class XSectTransform
        {
        private XSection _section;

        #region ctors
        public XSectTransform(XSection section)
            {
            _section = section;
            }
        #endregion // ctors

        internal interface ITransformData
            {
            XSectSlice Slice
                {
                get;
                }
            }

        public XSection Section
            {
            get { return _section; }
            }

        internal void applyTransform(IXSectSlice[] slices)
            {
            // One record per call, shared by all slices in this pass, so a point reached from two
            // slices is shifted only once.
            TransformPointCache tranPnts = new TransformPointCache();

            foreach (IXSectSlice slice in slices)
                {
                XSectSlice xslice = (XSectSlice)slice;
                // Cache data is built even for null slices, but only non-null slices are
                // transformed.
                ITransformData data = createCacheForSlice(xslice, tranPnts);                
                if (!xslice.IsNull)
                    applyTransformL(xslice, tranPnts, data);
                }
            }

        internal abstract void applyTransformL(XSectSlice slice, TransformPointCache tranPnts, ITransformData data);

        /// <summary>
        /// Without a usable slice, the point uses the first slice containing its plan position, or
        /// else the closest slice. For example, an offset of 25 moves z -1000 to -975.
        /// </summary>
        public void transformPoint(IXSectSlice slice, ref Point3 coord)
            {
            XSectSlice xslice = slice as XSectSlice;

            if (xslice == null)
                {
                Point2 pt2 = coord.ToPoint2();
                IXSectSlice[] slices = Section.findSlicesForPoint(pt2);

                if (slices.Length > 0)
                    xslice = slices[0] as XSectSlice;
                else
                    {
                    xslice = Section.findClosestSlice(pt2) as XSectSlice;
                    }
                }


            if (xslice == null)
                return;

            ITransformData data = getCacheForSlice(xslice);
            double zOffset = findZOffset(data, coord);
            coord.z += zOffset;
            }

        internal abstract double findZOffset(ITransformData data, Point3 pnt);


        /// <summary>
        /// Unlike transformPoint, this has no closest-slice fallback, so a point outside every
        /// slice is left unchanged.
        /// </summary>
        public void revTransformPoint(IXSectSlice slice, ref Point3 coord)
            {
            XSectSlice xslice = slice as XSectSlice;
            if (xslice == null)
                {
                IXSectSlice[] slices = Section.findSlicesForPoint(coord.ToPoint2());
                if (slices.Length > 0)
                    xslice = slices[0] as XSectSlice;
                }

            if (xslice == null)
                return;

            ITransformData data = getCacheForSlice(xslice);
            // The offset is computed at the point's current, transformed z.
            double zOffset = findZOffset(data, coord);
            coord.z -= zOffset;
            }

        internal void _offsetAttachedMissingTops(IXSectTransformablePoint pnt, double zOffset, TransformPointCache tranPnts)
            {
            // Only well-top points carry attached missing tops.
            XSectPointWelltop wellPnt = pnt as XSectPointWelltop;
            if (wellPnt == null)
                {
                return;
                }

            List<XSectPointMissingTop> missingTops = wellPnt.getMissingTops();
            foreach (XSectPointMissingTop mt in missingTops)
                {
                // we own dangling top, translate it up/down the curve
                mt.getTransCoords().z += zOffset;
                IXSectPointRestoredTop[] restPnts = mt.findRestoredTops();

                // Restored tops are shifted only if this pass has not already moved them, and each
                // one is then recorded so it is not shifted again.
                foreach (IXSectPointRestoredTop rest in restPnts)
                    {
                    XSectPointRestoredTop rpt = (XSectPointRestoredTop)rest;

                    if (!(tranPnts.contains(rpt)))
                        {
                        rpt.getTransCoords().z += zOffset;
                        tranPnts.addPoint(rpt, zOffset);
                        }
                    }
                }
            }

        #region caching

        /// <summary>
        /// The next use builds a new array sized to the section's current slice count.
        /// </summary>
        internal void clearCache()
            {
            cacheData = null;
            }

        ITransformData[] cacheData;

        /// <summary>
        /// The array is allocated on first use, one entry per slice, and indexed by slice index. An
        /// existing entry is reused, so createCache runs at most once per slice until clearCache.
        /// </summary>
        private ITransformData createCacheForSlice(XSectSlice slice, TransformPointCache tranPnts)
            {
            if (cacheData == null)
                {
                IXSectSlice[] slices = Section.findSlices();
                cacheData = new ITransformData[slices.Length];
                }

            ITransformData retval = cacheData[slice.getSliceIdx()];
            if (retval == null)
                {
                retval = createCache(slice, tranPnts);
                cacheData[slice.getSliceIdx()] = retval;
                }
            return retval;
            }

        /// <summary>
        /// Missing data triggers a full model transform, which fills the cache through
        /// applyTransform. If the entry is still missing afterwards, a warning is logged and null
        /// returned.
        /// </summary>
        internal ITransformData getCacheForSlice(XSectSlice slice)
            {
            if (slice == null)
                return null;

            if (cacheData == null || cacheData[slice.getSliceIdx()] == null)
                {
                _section.getTransformEngine().transformModel();
                }

            if (cacheData == null)
                return null;

            ITransformData retval = cacheData[slice.getSliceIdx()];

            if (retval == null)
                {
                EventLogger.Logger.LogWarningEvent("garmeVel.XSectTransform.getCacheForSlice", "Null cache for slice " + slice.getSliceIdx());
                return null;
                }

            return retval;
            }

        internal abstract ITransformData createCache(XSectSlice slice, TransformPointCache tranPnts);
        #endregion // caching
        }

    #region helpers
    /// <summary>
    /// Maps each point shifted in a transform pass to the offset it received.
    /// </summary>
    class TransformPointCache
        {
        class PointInfo
            {
            private IXSectTransformablePoint _point;
            public IXSectTransformablePoint Point
                {
                get { return _point; }
                }
            private double _offset;
            public double Offset
                {
                get { return _offset; }
                set { _offset = value; }
                }
            public PointInfo(IXSectTransformablePoint pnt, double offset)
                {
                _point = pnt;
                _offset = offset;
                }            
            }

        Dictionary<IXSectTransformablePoint, PointInfo> _points = new Dictionary<IXSectTransformablePoint, PointInfo>();

        public TransformPointCache()
            {
            }

        /// <summary>
        /// The first offset recorded for a point is kept, and later calls for the same point are
        /// ignored.
        /// </summary>
        public void addPoint(IXSectTransformablePoint pnt, double offset)
            {
            double val = 0;
            if (!contains(pnt, out val))
                {
                _points[pnt] = new PointInfo(pnt, offset);
                }
            }

        public bool contains(IXSectTransformablePoint pnt)
            {
            double val=0;
            return contains(pnt, out val);
            }

        /// <summary>
        /// On a miss, the offset is set to 0 and false is returned.
        /// </summary>
        public bool contains(IXSectTransformablePoint pnt, out double offset)
            {
            PointInfo info;
            if (_points.TryGetValue(pnt, out info))
                {
                offset = info.Offset;
                return true;                    
                }
            else
                {
                offset = 0;
                return false;
                }
            }
        }
    #endregion
    }

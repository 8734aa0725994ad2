/*
 * Base for z-offset transforms of a cross-section. Subclasses build per-slice cache data and
 * compute a point's z offset, while this class stores the caches in an array indexed by slice
 * index and applies offsets forward or in reverse. applyTransform walks the given slices with one
 * shared TransformPointCache. It creates cache data for every slice but transforms only non-null
 * ones, so points recorded in the cache, such as restored tops, are offset only once across
 * slices. clearCache discards the caches, so the next lookup starts a model transform.
 */
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using System.Collections;
using System.Collections.Generic;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    public abstract class XSectTransform
    {
        internal interface ITransformData
        {
            XSectSlice Slice { get; }
        }

        /// <summary>
        /// Sized by the number of slices when the first cache is created and indexed by
        /// getSliceIdx; null after clearCache.
        /// </summary>
        private ITransformData[] cacheData;
        private XSection _section;

        public XSectTransform(XSection section)
        {
            _section = section;
        }

        public XSection Section
        {
            get { return _section; }
        }

        internal void applyTransform(IXSectSlice[] slices)
        {
            TransformPointCache tranPnts = new TransformPointCache();
            foreach (IXSectSlice intSlice in slices)
            {
                XSectSlice slice = (XSectSlice)intSlice;
                // Cache data is created even for null slices; only the transform step is skipped
                // for them.
                ITransformData data = createCacheForSlice(slice, tranPnts);
                if (!slice.IsNull)
                {
                    applyTransformL(slice, tranPnts, data);
                }
            }
        }

        /// <summary>
        /// When no XSectSlice is given, it uses the first slice containing x, y, falling back to
        /// the closest slice; with neither, the point is left unchanged. Example: z 100 with offset
        /// -20 becomes 80.
        /// </summary>
        public void transformPoint(IXSectSlice slice, ref double xCoord, ref double yCoord, ref double zCoord)
        {
            XSectSlice curSlice = slice as XSectSlice;
            if (curSlice == null)
            {
                IXSectSlice[] closeSlices = Section.findSlicesForPoint(xCoord, yCoord);

                if (closeSlices.Length > 0)
                {
                    curSlice = closeSlices[0] as XSectSlice;
                }
                else
                {
                    curSlice = Section.findClosestSlice(xCoord, yCoord) as XSectSlice;
                }
                if (curSlice == null)
                {
                    return;
                }
            }
            ITransformData cacheData = getCacheForSlice(curSlice);
            double[] coords = { xCoord, yCoord, zCoord };
            double offset = findZOffset(cacheData, coords);
            zCoord = zCoord + offset;
        }

        /// <summary>
        /// The offset is found at the given, already transformed z and subtracted. There is no
        /// closest-slice fallback, so a point outside every slice keeps its z.
        /// </summary>
        public void revTransformPoint(IXSectSlice slice, ref double xCoord, ref double yCoord, ref double zCoord)
        {
            XSectSlice curSlice = slice as XSectSlice;
            if (curSlice == null)
            {
                IXSectSlice[] closeSlices = Section.findSlicesForPoint(xCoord, yCoord);

                if (closeSlices.Length > 0)
                {
                    curSlice = closeSlices[0] as XSectSlice;
                }
                if (curSlice == null)
                {
                    return;
                }
            }
            ITransformData cacheData = getCacheForSlice(curSlice);
            double[] coords = { xCoord, yCoord, zCoord };
            double offset = findZOffset(cacheData, coords);
            zCoord = zCoord - offset;
        }

        /// <summary>
        /// Only well-top points have attached missing tops. Each missing top's cached z is shifted
        /// in place through the array that getTransCoords returns. Each restored top is shifted
        /// only if the cache does not already hold it, and is then recorded.
        /// </summary>
        internal void _offsetAttachedMissingTops(IXSectTransformablePoint pnt, double zOffset, TransformPointCache tranPnts)
        {
            XSectPointWelltop topPnt = pnt as XSectPointWelltop;
            if (topPnt == null)
            {
                return;
            }
            ArrayList missingTops = topPnt.getMissingTops();
            foreach (XSectPointMissingTop missTop in missingTops)
            {
                // Missing tops are not recorded in the cache, so a missing top reached from two
                // well tops is shifted twice.
                missTop.getTransCoords()[2] += zOffset;
                IXSectPointRestoredTop[] intRestoredTops = missTop.findRestoredTops();
                foreach (IXSectPointRestoredTop intRestoredTop in intRestoredTops)
                {
                    XSectPointRestoredTop restoredTop = intRestoredTop as XSectPointRestoredTop;
                    if (!tranPnts.contains(restoredTop))
                    {
                        restoredTop.getTransCoords()[2] += zOffset;
                        tranPnts.addPoint(restoredTop, zOffset);
                    }
                }
            }
        }

        internal abstract void applyTransformL(XSectSlice slice, TransformPointCache tranPnts, XSectTransform.ITransformData data);

        internal abstract double findZOffset(ITransformData data, double[] pnt);

        internal void clearCache()
        {
            cacheData = null;
        }

        #region PrivateMethods
        /// <summary>
        /// A slice index must be below the slice count taken when the array was first created.
        /// </summary>
        private ITransformData createCacheForSlice(XSectSlice slice, TransformPointCache tranPnts)
        {
            if (cacheData == null)
            {
                IXSectSlice[] slices = Section.findSlices();
                cacheData = new ITransformData[slices.Length];
            }

            ITransformData cache = cacheData[slice.getSliceIdx()];
            if (cache == null)
            {
                cache = createCache(slice, tranPnts);
                cacheData[slice.getSliceIdx()] = cache;
            }
            return cache;
        }

        /// <summary>
        /// If this slice's cache is missing, it runs a full model transform and reads again; it
        /// returns null when the array still does not exist.
        /// </summary>
        internal ITransformData getCacheForSlice(XSectSlice slice)
        {
            if (slice == null)
            {
                return null;
            }

            if (cacheData == null || cacheData[slice.getSliceIdx()] == null)
            {
                _section.getTransformEngine().transformModel();
            }

            if (cacheData == null)
                return null;

            return cacheData[slice.getSliceIdx()];
        }

        internal abstract ITransformData createCache(XSectSlice slice, TransformPointCache tranPnts);

        #endregion
    }


    /// <summary>
    /// Tracks points already offset during one applyTransform call, in a list searched one by one
    /// by reference. addPoint ignores a point that is already present, so its first offset is kept.
    /// </summary>
    class TransformPointCache
    {
        class PointInfo
        {
            public IXSectTransformablePoint Point { get; set; }
            public double Offset { get; set; }
            public PointInfo(IXSectTransformablePoint pnt, double offset)
            {
                Point = pnt;
                Offset = offset;
            }
        }
        private List<PointInfo> _points = new List<PointInfo>();

        public TransformPointCache()
        {
        }

        public void addPoint(IXSectTransformablePoint pnt, double offset)
        {
            double t = 0;
            if (!this.contains(pnt, ref t))
            {
                _points.Add(new PointInfo(pnt, offset));
            }
        }

        public bool contains(IXSectTransformablePoint pnt)
        {
            double t = 0;
            return this.contains(pnt, ref t);
        }

        public bool contains(IXSectTransformablePoint pnt, ref double offset)
        {
            foreach (PointInfo info in _points)
            {
                if (info.Point == pnt)
                {
                    offset = info.Offset;
                    return true;
                }
            }
            return false;
        }
    }
}

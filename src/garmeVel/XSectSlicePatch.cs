/*
 * Holds one filled region of a slice, built from a cross-section patch. At construction the
 * patch's triangles for this slice, an outline polygon derived from them, and the bounding
 * surfaces are copied in and then kept. Transformed copies of the outline and its triangulation
 * are built lazily. The transform engine clears them through notifyTransformBegin and
 * notifyTransformChanged, and either call fires a change event to NotifySlicePatch subscribers.
 * The patch's layer is the slice curve of its highest-ranked bounding horizon. Well-bore crossings
 * are found by intersecting well curves with the transformed triangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using cosmo;

using gsSS3DCommon;

namespace garmeVel
    {
    public class XSectSlicePatch : IXSectTransformable, IXSectSlicePatch
        {
        #region Fields

        private XSectEventHandler _notifySlicePatchHandler; // notify delegate

        private XSectSlice _slice;
        private XSectSliceSurfCurve _layer;
        private IList<Surface> _allSurfs;

        /// <summary>
        /// Base geometry taken from the patch in _initPatch and released only by Dispose.
        /// </summary>
        private IList<Point3> _baseTriPnts;
        private IList<Index3> _baseTris;
        private List<Point3> _basePolygon;

        /// <summary>
        /// Transformed geometry. Null means it must be rebuilt on the next request.
        /// </summary>
        private IList<Point3> _transTriPnts;
        private IList<Index3> _transTris;
        private Point3[] _transPolygon;

        private bool _transformed;

        private static int _idCnt = 0;
        /// <summary>
        /// Each patch takes the next value of the shared counter when it is created.
        /// </summary>
        private int _id = _idCnt++;

        #endregion Fields

        #region Constructors

        internal XSectSlicePatch(XSectSlice slice, cosmo.CrossSection.Patch patch)
            {
            _slice = slice;
            _initPatch(patch);
            }

        #endregion Constructors

        #region Methods

        public XSectSlice Slice
            {
            get { return _slice; }
            }

        public XSectSliceSurfCurve Layer
            {
            get { return _layer; }
            // Subscribers are told only when the layer really changes. findLayerForPatch sets the
            // field directly and fires nothing.
            set
                {
                if (_layer != value)
                    {
                    _layer = value;
                    fireChangedSlicePatch();
                    }
                }
            }

        /// <summary>
        /// Runs a model transform if none has completed for this patch. The result is a copy of the
        /// transformed outline, which defaults to the base outline.
        /// </summary>
        public IList<Point3> getFillPolygon()
            {
            if (!_transformed)
                _slice.getCrossSection().getTransformEngine().transformModel();
            return getTransFillPolygon().CloneToArray();
            }

        public Point3[] getBaseFillPolygon()
            {
            return _basePolygon.CloneToArray();
            }

        /// <summary>
        /// Both outputs are replaced with copies, so callers cannot change the cached triangles.
        /// </summary>
        public void findPatchTriangles(ref Point3[] pnts, ref Index3[] tris)
            {
            if (!_transformed)
                _slice.getCrossSection().getTransformEngine().transformModel();

            // Triangles are built from the transformed outline on demand, because
            // notifyTransformBegin drops them. An outline that cannot be triangulated gives no
            // triangles.
            if (_transTriPnts == null || _transTris == null)
                _createTransformedTriangles();

            pnts = _transTriPnts.CloneToArray();
            tris = _transTris == null ? new Index3[0] : _transTris.CloneToArray();
            }

        public void findBasePatchTriangles(ref Point3[] basePnts, ref  Index3[] baseTris)
            {
            basePnts = _baseTriPnts.CloneToArray();
            baseTris = _baseTris.CloneToArray();
            }

        /// <summary>
        /// True only when both the points and the triangle list are non-empty.
        /// </summary>
        public bool hasBasePatchTriangles()
            {
            if (_baseTriPnts.Count == 0)
                return false;

            if (_baseTris.Count == 0)
                return false;

            return true;
            }

        public Surface[] getBoundingSurfaces()
            {
            return _allSurfs.ToArray();
            }

        #region Notify

        public event XSectEventHandler NotifySlicePatch
            {
            add
                {
                lock (this)
                    {
                    _notifySlicePatchHandler += value;
                    }
                }
            remove
                {
                lock (this)
                    {
                    _notifySlicePatchHandler -= value;
                    }
                }
            }

        #endregion //Notify

        #endregion Methods

        #region Methods, from IDisposable

        public void Dispose()
            {
            if (_slice != null && _notifySlicePatchHandler != null)
                {
                _notifySlicePatchHandler(this, new XSectEventRemovedArgs(_slice.CrossSection, this));
                }

            _slice = null;
            _layer = null;
            _allSurfs = null;
            _baseTriPnts = null;
            _baseTris = null;
            _basePolygon = null;

            _transTriPnts = null;
            _transTris = null;
            _transPolygon = null;
            }

        #endregion //IDisposable

        #region IDbgViewable

        public int[] draw(mbViewer viewer)
            {
            return new int[0];
            }

        #endregion 

        #region Methods, from IXSectTransformable

        // notify delegate
        private void fireChangedSlicePatch()
            {
            if (_notifySlicePatchHandler != null)
                {
                _notifySlicePatchHandler(this, new XSectEventChangedArgs(_slice.CrossSection, this));
                }
            }
 
        /// <summary>
        /// Drops every transformed copy but leaves _transformed as it is. A change fires only if
        /// something had been cached.
        /// </summary>
        public void notifyTransformBegin()
            {
            bool changed = false;

            if (_transTriPnts != null)
                {
                _transTriPnts = null;
                changed = true;
                }

            if (_transTris != null)
                {
                _transTris = null;
                changed = true;
                }

            if (_transPolygon != null)
                {
                _transPolygon = null;
                changed = true;
                }

            if (changed)
                {
                fireChangedSlicePatch();
                }
            }

        public void notifyTransformComplete()
            {
            _transformed = true;
            }

        /// <summary>
        /// Acts only after a completed transform. It resets the flag and drops cached geometry, so
        /// the next request runs a model transform again.
        /// </summary>
        public void notifyTransformChanged()
            {
            if (_transformed)
                {
                _transformed = false;

                _transTriPnts = null;
                _transTris = null;
                _transPolygon = null;

                fireChangedSlicePatch();
                }
            }

        public bool hasBeenTransformed()
            {
            return _transformed;
            }

        public Point3[] getTransFillPolygon()
            {
            // Without a transformed outline, a copy of the base outline is used. The cached array
            // itself is returned, so callers outside the class should use getFillPolygon instead.
            if (_transPolygon == null && _basePolygon != null)
                {
                _transPolygon = _basePolygon.CloneToArray();
                }
            return _transPolygon;
            }

        public void setTransFillPolygon(IEnumerable<Point3> newFillPolygon)
            {
            // Stored as a copy, so later changes to the input do not reach the patch.
            _transPolygon = newFillPolygon.CloneToArray();
            }

        #endregion Methods, from IXSectTransformable

        #region Methods, internal

        /// <summary>
        /// For each well-bore segment, the plane intersection with the patch's transformed
        /// triangles can give several polylines. Each polyline with at least two points adds one
        /// entry with copies of its first and last points and this patch.
        /// </summary>
        internal void findWellBoreIntersections(XSectSliceWellCurve wellCrv, List<IWellBorePatchInfo> patchInfo)
            {
            List<List<Point3MD>> wellBoreSegments = wellCrv.getIntersectionCurves();

            Point3[] triPnts = null;
            Index3[] tris = null;
            findPatchTriangles(ref triPnts, ref tris);

            var mathUtils = Slice.CrossSection.Project.getMathUtils();

            foreach (var segment in wellBoreSegments)
                {
                IList<List<Point3>> wellBorePatchFills = mathUtils.planeInsctCrvSurf(segment.Select(p => (Point3)p).ToList(), triPnts, tris);

                for ( int i=0; i < wellBorePatchFills.Count; i++)
                    {
                    List<Point3> fillPolygon = wellBorePatchFills[i];

                    if (fillPolygon.Count < 2)
                        {
                        continue; // degenerate intersection result
                        }

                    patchInfo.Add(new XSection.WellBorePatchInfo(fillPolygon.First().Clone(), fillPolygon.Last().Clone(), this));
                    }
                }
            }

        private void _initPatch(cosmo.CrossSection.Patch patch)
            {
            // The same index is passed as both start and end, so only this slice's part of the
            // patch is read.
            int sliceIdx = _slice.getSliceIdx();
            _baseTris = new List<Index3>();
            _baseTriPnts = new List<Point3>();

            //find points and tris for patch
            ////get base tris
            patch.getPointsAndTriangles(sliceIdx, sliceIdx, ref _baseTriPnts, ref _baseTris);

            //////get the base polygon from the base triangles
            IList<int> basePolygonPntIdxs = _slice.CrossSection.Project.getMathUtils().findPolygonFromTriIndicies(_baseTris);
            _basePolygon = new List<Point3>(basePolygonPntIdxs.Count );
            for (int j = 0; j < basePolygonPntIdxs.Count; j++)
                {
                _basePolygon.Add(_baseTriPnts[basePolygonPntIdxs[j]].Clone());
                }

            //surfaces
            _allSurfs = patch.getBoundingSurfaces();
            }

        private void _createTransformedTriangles()
            {
            // The fill-polygon points are used directly as triangle vertices, so the triangle
            // indices refer to positions in the outline.
            _transTriPnts = getFillPolygon().Clone();
            Point2 sliceStartPt = _slice.findStartPoint();

            List<Point2> polygon = new List<Point2>();

            double d;
            foreach (Point3 triPnt in _transTriPnts)
                {
                // Each point is flattened to (plan distance from the slice start, z). For example,
                // with the start at (0,0), the point (3,4,-100) becomes (5,-100).
                d = sliceStartPt.distance(triPnt.ToPoint2());
                polygon.Add(new Point2(d, triPnt.z));
                }

            try
                {
                _transTris = _slice.CrossSection.Project.getMathUtils().findTrisFromPolygon(polygon);
                }
            catch (Exception)
                {
                //ignore this, since there may be a weird polygon being input at the beginning of the deltaZ calculation
                }
            }

        /// <summary>
        /// Only bounding surfaces that are horizons count. The one with the highest index in
        /// sortedHorizons is chosen, so indices 2 and 5 give 5. A horizon missing from the list has
        /// index -1 and is ignored. If no horizon is found, _layer keeps its previous value.
        /// </summary>
        internal void findLayerForPatch(IList<Horizon> sortedHorizons)
            {
            Surface layerHorizon = null;
            List<Horizon> horizLayers = new List<Horizon>();

            foreach (Surface surf in _allSurfs)
                {
                if (surf is Horizon)
                    horizLayers.Add(surf as Horizon);
                }

            //find the surface that bounds the top of the fillPolygon.  (ButtomBoundedBy has no attributes)
            if (horizLayers.Count > 0)
                {
                int topLayerIdx = int.MinValue;
                foreach (Horizon horiz in horizLayers)
                    {
                    int sortedIdx = sortedHorizons.IndexOf(horiz);
                    if (sortedIdx > topLayerIdx)
                        topLayerIdx = sortedIdx;
                    }

                if (topLayerIdx >= 0 && topLayerIdx <= sortedHorizons.Count - 1)
                    layerHorizon = sortedHorizons[topLayerIdx];
                }

            if (layerHorizon != null)
                {
                _layer = _slice.findIntersectionCrv(layerHorizon.getSystemId()) as XSectSliceSurfCurve;
                }
            }

        #endregion Methods, internal
        }
    }

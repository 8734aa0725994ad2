/*
 * Stores the region of one slice that a triangulated patch covers. The constructor converts the
 * patch points to user space, finds the outline polygon from the triangle indices and keeps the
 * bounding surfaces. Transformed geometry is made on demand: the transformed outline starts as a
 * copy of the base outline unless setTransFillPolygon replaces it. notifyTransformComplete
 * re-triangulates that outline in a plane of distance along the slice against z. findLayerForPatch
 * chooses the layer curve whose surface gives the draw color, and findWellBoreIntersections
 * intersects well curves with the transformed triangles.
 */
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    public class XSectSlicePatch : IXSectTransformable, IXSectSlicePatch
    {
        // members
        private XSectEventHandler m_Notify;
        private XSectSlice _slice;
        /// <summary>
        /// Curve whose surface colors the patch; draw shows nothing while it is null.
        /// </summary>
        private XSectSliceSurfCurve _layer;
        /// <summary>
        /// Surfaces bounding the patch as given by the source patch; findLayerForPatch looks at the
        /// upper ones first and the lower ones only if no upper surface qualifies.
        /// </summary>
        private mbSurfaceFeature[] _allSurfs, _upperSurfs, _lowerSurfs;
        /// <summary>
        /// Flat x, y, z arrays; base values are in user space. Transformed values stay null until a
        /// transform completes and are nulled again when a transform begins or changes.
        /// </summary>
        private double[] _baseTriPnts, _basePolygon, _transTriPnts, _transPolygon;
        private int[] _baseTris, _transTris;
        private bool _transformed;
        private bool _changed = true;
        private int _id;
        /// <summary>
        /// Shared counter giving each patch the next id; the id is used only in the draw log text.
        /// </summary>
        private static int _idCnt = 0;

        // methods
        internal XSectSlicePatch(XSectSlice slice, gsSS3DUtils.xSectPatch patch)
        {
            _id = _idCnt++;
            this._slice = slice;

            // `_slice` must already be set, because `_initPatch` reaches the coordinate system
            // through it.
            _initPatch(patch);

        }

        #region IXSectSlicePatch Members

        public event XSectEventHandler Notify
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_Notify += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_Notify -= value; }
        }

        public XSectSlice Slice
        {
            get { return _slice; }
        }

        public XSectSliceSurfCurve Layer
        {
            get
            {
                return _layer;
            }
            // Raises the change event directly and only when the value really differs; it does not
            // set `_changed`.
            set
            {
                if (_layer != value)
                {
                    _layer = value;
                    if (m_Notify != null)
                    {
                        m_Notify(this, new XSectEventChangedArgs(_slice.CrossSection, this));
                    }
                }
            }
        }

        /// <summary>
        /// Triggers a model transform if needed, then returns a copy of the transformed outline.
        /// </summary>
        public double[] getFillPolygon()
        {
            if (!_transformed)
            {
                _slice.getCrossSection().getTransformEngine().transformModel();
            }
            return getTransFillPolygon().Clone() as double[];
        }

        /// <summary>
        /// Relies on the transform having run notifyTransformComplete, which builds `_transTriPnts`
        /// and `_transTris`; both outputs are copies.
        /// </summary>
        public void findPatchTriangles(ref double[] pnts, ref int[] tris)
        {
            if (!_transformed)
            {
                _slice.getCrossSection().getTransformEngine().transformModel();
            }
            pnts = _transTriPnts.Clone() as double[];
            tris = _transTris.Clone() as int[];
        }

        public double[] getBaseFillPolygon()
        {
            return _basePolygon.Clone() as double[];
        }

        public void findBasePatchTriangles(ref double[] basePnts, ref int[] baseTris)
        {
            basePnts = _baseTriPnts.Clone() as double[];
            baseTris = _baseTris.Clone() as int[];
        }

        public mbSurfaceFeature[] getBoundingSurfaces()
        {
            return (_allSurfs.Clone() as mbSurfaceFeature[]);
        }

        /// <summary>
        /// Same surfaces as getBoundingSurfaces, returned as a plain object array.
        /// </summary>
        public object[] getBoundingObjects()
        {
            object[] obj = new object[_allSurfs.Length];
            _allSurfs.CopyTo(obj, 0);
            return obj;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// The removed event is sent only while the patch is still attached and has listeners;
        /// every array is null afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_slice != null && m_Notify != null)
            {
                m_Notify(this, new XSectEventRemovedArgs(_slice.CrossSection, this));
            }
            _slice = null;
            _layer = null;

            _allSurfs = null;
            _upperSurfs = null;
            _lowerSurfs = null;

            _baseTriPnts = null;
            _baseTris = null;
            _basePolygon = null;

            _transTriPnts = null;
            _transTris = null;
            _transPolygon = null;
        }

        #endregion

        #region IDrawable Members

        /// <summary>
        /// Patches without a layer draw nothing. The color comes from the layer's surface, and the
        /// transformed triangles are drawn in model space.
        /// </summary>
        public int[] draw(mbCommonObjects.mbViewer viewer)
        {
            if (_layer != null)
            {
                double r = 0;
                double g = 0;
                double b = 0;
                string name = _layer.Surface.getName();
                DebugSurfaceColor.findColor(_layer.Surface, ref r, ref g, ref b);
                viewer.setColor(r, g, b);
            }
            else
            {
                return new int[0];
            }

            bool drawTriangles = true;

            int idraw = -1;
            if (drawTriangles)
            {
                // create triangles
                double[] triPnts = null;
                int[] tris = null;

                findPatchTriangles(ref triPnts, ref tris);

                mbCommonObjects.mbIntVector itris = new mbCommonObjects.mbIntVector(tris);
                mbCommonObjects.mbDoubleVector ipts = new mbCommonObjects.mbDoubleVector(triPnts);

                _slice.CrossSection.Project.getCoordSystem().toModelSpace(ipts, 3);

                idraw = viewer.draw(2, 3, ipts, itris);
            }
            else    
            {
                double[] coords = getFillPolygon();            

                mbCommonObjects.mbDoubleVector ipnts = new mbCommonObjects.mbDoubleVector(coords);
                ipnts.Add(ipnts[0]);
                ipnts.Add(ipnts[1]);
                ipnts.Add(ipnts[2]);

                _slice.CrossSection.Project.getCoordSystem().toModelSpace(ipnts, 3);

                mbCommonObjects.mbIntVector iends = new mbCommonObjects.mbIntVector();
                iends.Add((ipnts.Count / 3) - 1);
                idraw = viewer.drawPntsAndEnds(ipnts, iends);
            }

            if (idraw != -1)
            {
                // Labels the drawn object with this patch's id so it can be identified in the
                // viewer.
                string log = "Patch " + _id.ToString();
                viewer.setObjectLogText(idraw, log);


                return new int[1] { idraw };
            }
            return new int[0];
        }

        #endregion

        #region IXSectTransformable Members

        /// <summary>
        /// Drops the transformed geometry but leaves `_transformed` as it was.
        /// </summary>
        public void notifyTransformBegin()
        {
            _transTriPnts = null;
            _transTris = null;
            _transPolygon = null;
            _changed = true;
        }

        public void notifyTransformComplete()
        {
            // The flag is set before building, so the getFillPolygon call inside
            // `_createTransformedTriangles` does not start another model transform.
            _transformed = true;
            _createTransformedTriangles();
        }

        /// <summary>
        /// Does nothing unless a transform has completed.
        /// </summary>
        public void notifyTransformChanged()
        {
            if (_transformed)
            {
                _transTriPnts = null;
                _transTris = null;
                _transPolygon = null;
                _transformed = false;
                _changed = true;
            }
        }

        public bool hasBeenTransformed()
        {
            return _transformed;
        }
        #endregion

        #region XSectionPatch Members

        /// <summary>
        /// Unlike the annotation, the flag is cleared even when nobody listens; the previous value
        /// is returned.
        /// </summary>
        internal bool notifyCommandDone()
        {
            bool changed = _changed;
            if (_changed)
            {
                _changed = false;
                if (m_Notify != null)
                {
                    m_Notify(this, new XSectEventChangedArgs(_slice.CrossSection, this));
                }
            }
            return changed;
        }


        /// <summary>
        /// Returns the cached array itself. It is filled lazily from the base outline, and is null
        /// only when both outlines are null.
        /// </summary>
        public double[] getTransFillPolygon()
        {
            if (_transPolygon == null && _basePolygon != null)
            {
                _transPolygon = _basePolygon.Clone() as double[];
            }
            return _transPolygon;
        }

        /// <summary>
        /// A replaced outline lasts only until the next notifyTransformBegin or
        /// notifyTransformChanged, which set it to null.
        /// </summary>
        public void setTransFillPolygon(double[] newFillPolygon)
        {
            _transPolygon = newFillPolygon.Clone() as double[];
        }

        /// <summary>
        /// Intersects each well-bore curve with the transformed triangles, with both in model
        /// space. Each result of at least two points adds one entry made from its first and last
        /// points converted back to user space. Example: a 9-value result gives before = values 0-2
        /// and after = values 6-8.
        /// </summary>
        internal void findWellBoreIntersections(XSectSliceWellCurve wellCrv, ArrayList patchInfo)
        {
            mbCommonObjects.COCurveDouble[] wbCurves = wellCrv.getIntersectionCurves();
            double[] patchTrisPnts = null;
            int[] patchTris = null;
            findPatchTriangles(ref patchTrisPnts, ref patchTris);
            Slice.CrossSection.Project.getCoordSystem().toModelSpace(patchTrisPnts, 3);

            foreach (mbCommonObjects.COCurveDouble wbCrv in wbCurves)
            {
                double[] wbCrvCoords = wbCrv.getCoords();
                Slice.CrossSection.Project.getCoordSystem().toModelSpace(wbCrvCoords, 3);
                double[][] results = mbUtils.mbMathUtils.planeInsctCrvSurf(wbCrvCoords, patchTrisPnts, patchTris);
                foreach (double[] result in results)
                {
                    if (result.Length >= 6)
                    {
                        double[] before = new double[3];
                        double[] after = new double[3];
                        for (int i = 0; i < 3; i++)
                        {
                            before[i] = result[i];
                            after[i] = result[result.Length - 3 + i];
                        }

                        Slice.CrossSection.Project.getCoordSystem().toUserSpace3(before);
                        Slice.CrossSection.Project.getCoordSystem().toUserSpace3(after);
                        patchInfo.Add(new XSection.WellBorePatchInfo(before, after, this));
                    }
                }
            }
        }

        #endregion
        #region PrivateMethods
        /// <summary>
        /// Converts the patch points to user space through a vector and copies them back. It then
        /// gathers the outline points in the order findPolygonFromTriIndicies returns them; for
        /// example, indices 0, 2, 5 give a 9-value polygon taken from points 0, 2 and 5.
        /// </summary>
        private void _initPatch(gsSS3DUtils.xSectPatch patch)
        {
            _baseTris = patch.getTris();
            _baseTriPnts = patch.getCoords();

            mbCommonObjects.mbDoubleVector tmp = new mbCommonObjects.mbDoubleVector(_baseTriPnts);
            _slice.CrossSection.Project.getCoordSystem().toUserSpace(tmp, 3);
            tmp.CopyTo(_baseTriPnts);

            int[] polyIndex = mbUtils.mbMathUtils.findPolygonFromTriIndicies(_baseTris);

            _basePolygon = new double[polyIndex.Length * 3];
            for (int i = 0; i < polyIndex.Length; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    _basePolygon[(i * 3) + j] = _baseTriPnts[(polyIndex[i] * 3) + j];
                }
            }

            _allSurfs = patch.getSurfaces();
            _upperSurfs = patch.getUpperSurfaces();
            _lowerSurfs = patch.getLowerSurfaces();
        }

        /// <summary>
        /// The triangulation uses 2D coordinates (horizontal distance from the slice's first end,
        /// model z). Example: end at (0, 0) and point (3, 4, -100) give (5, -100). The triangle
        /// indices refer to `_transTriPnts`, which keeps the user-space outline points.
        /// </summary>
        private void _createTransformedTriangles()
        {
            _transTriPnts = getFillPolygon().Clone() as double[];
            mbCommonObjects.mbDoubleVector ipnts = new mbCommonObjects.mbDoubleVector(_transTriPnts);
            _slice.CrossSection.Project.getCoordSystem().toModelSpace(ipnts, 3);

            double[] sliceEndsMS = _slice.findEndsMS();
            int nPnts = ipnts.Count / 3;


            double[] tPoly = new double[nPnts * 2];
            for (int i = 0; i < nPnts; i++)
            {
                // A z of 0 for both points makes the squared 3D length the squared horizontal
                // distance; its square root is the distance along the slice.
                double dist = Math.Sqrt(mbUtils.mbMathUtils.segLengthSq3D(sliceEndsMS[0], sliceEndsMS[1], 0.0, ipnts[i * 3], ipnts[(i * 3) + 1], 0.0));
                tPoly[i * 2] = dist;
                tPoly[i * 2 + 1] = ipnts[(i * 3) + 2];
            }

            _transTris = mbUtils.mbMathUtils.findTrisFromPolygon(tPoly);
        }

        /// <summary>
        /// Uses the highest index in `sortedHorizons` among the upper surfaces that are not
        /// mbOTHER_e, unless that index is the last one. For example, in a 6-item list index 4 is
        /// used and index 5 gives no layer. When no upper surface qualifies, it uses the horizon
        /// just before the lowest-index qualifying lower surface: lower surfaces at 3 and 5 give
        /// index 2. A lowest index of 0 or -1 gives no layer.
        /// </summary>
        internal void findLayerForPatch(ArrayList sortedHorizons)
        {
            mbSurfaceFeature layerSurf = null;
            ArrayList intersections = new ArrayList();
            foreach (mbSurfaceFeature upperSurf in _upperSurfs)
            {
                if (upperSurf.getFeatureType() != mbFeatureEnum.mbOTHER_e)
                {
                    intersections.Add(upperSurf);
                }
            }
            if (intersections.Count > 0)
            {
                int maxSorted = -1;
                foreach (mbSurfaceFeature surf in intersections)
                {
                    int idx = sortedHorizons.IndexOf(surf);
                    if (idx > maxSorted)
                    {
                        maxSorted = idx;
                    }
                }
                if (maxSorted >= 0 && maxSorted < (sortedHorizons.Count - 1))
                {
                    layerSurf = sortedHorizons[maxSorted] as mbSurfaceFeature;
                }
            }
            else
            {
                foreach (mbSurfaceFeature lowerSurf in _lowerSurfs)
                {
                    if (lowerSurf.getFeatureType() != mbFeatureEnum.mbOTHER_e)
                    {
                        intersections.Add(lowerSurf);
                    }
                }

                if (intersections.Count > 0)
                {
                    // Starts above any valid index so the first surface always lowers it.
                    int minSorted = sortedHorizons.Count + 10;
                    foreach (mbSurfaceFeature surf in intersections)
                    {
                        int idx = sortedHorizons.IndexOf(surf);
                        if (idx < minSorted)
                        {
                            minSorted = idx;
                        }
                    }
                    if (minSorted > 0)
                    {
                        minSorted--;
                    }
                    else
                    {
                        minSorted = -1;
                    }
                    if (minSorted < sortedHorizons.Count && minSorted >= 0)
                    {
                        layerSurf = sortedHorizons[minSorted] as mbSurfaceFeature;
                    }
                }
            }
            // When no layer is found the existing `_layer` is kept. The new value is assigned to
            // the field directly, so no change event is raised.
            if (layerSurf != null)
            {
                _layer = _slice.findIntersectionCrv(layerSurf) as XSectSliceSurfCurve;
            }
        }
        #endregion
    }
}

/*
 * Holds the upper or lower trim curves of one slice as flat XYZ arrays. `setTrimmingCurves`
 * supplies the base curves. `notifyTransformBegin` copies them as transformed curves, which
 * `installTranIntersectionCrvs` may replace. `notifyTransformComplete` marks them done, and
 * `notifyTransformChanged` drops them. `getTrimCurves` starts a model transform when none has
 * completed or is running, then returns copies. `draw` converts each curve to model space and
 * draws it in red.
 */
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    using System;
    using System.Collections;
    using DORRORIA.smartSECTION3D.ZalveRen.Common;
    using mbCommonObjects;

    /// <summary>
    /// Wrapper class around a slice trim curve
    /// </summary>
    public class XSectSliceTrimCurve : IXSectSliceTrimCurve
    {
        private XSectSlice _slice;
        private bool _isUpper;

        private bool _transformed = false;
        private bool _transforming = false;
        /// <summary>
        /// Each entry is a flat x, y, z sequence, so a two-point curve holds 6 doubles.
        /// </summary>
        private ArrayList _baseCrvs = new ArrayList();             // Array<double[]> is XYZ coords
        private ArrayList _transCrvs = new ArrayList();            // Array<double[]> is XYZ coords

        internal XSectSliceTrimCurve(XSectSlice slice, bool isUpperTrimCurve)
        {
            _slice = slice;
            _isUpper = isUpperTrimCurve;
        }

        public IXSectSlice Slice
        {
            get
            {
                return _slice;
            }
        }

        public bool IsUpperTrimCurve
        {
            get
            {
                return _isUpper;
            }
        }

        public bool IsLowerTrimCurve
        {
            get
            {
                return !_isUpper;
            }
        }

        public int NumTrimCrvs
        {
            get
            {
                // The transformed count is used once a transform has completed or transformed
                // curves exist; until then the count of base curves is reported.
                if (_transformed || _transCrvs.Count > 0)
                {
                    return _transCrvs.Count;
                }
                else
                {
                    return _baseCrvs.Count;
                }
            }
        }

        /// <summary>
        /// Identify the 3D curve coordinates which lie within in this trimming curve
        /// </summary>
        /// <returns>Coordinates, in real space</returns>
        public double[][] getTrimCurves()
        {
            if (!_transformed && !_transforming)
            {
                // Transformed curves are produced on first request; `_transforming` prevents a
                // request made during a transform from starting another one.
                _slice.getCrossSection().getTransformEngine().transformModel();
            }

            double[][] resCrvs = new double[_transCrvs.Count][];
            for (int i = 0; i < _transCrvs.Count; i++)
            {
                // Each curve is cloned, so callers cannot change the stored curves.
                resCrvs[i] = (_transCrvs[i] as double[]).Clone() as double[];
            }
            return resCrvs;
        }

        internal void setTrimmingCurves(mbDoubleVector[] newTrimCrvs)
        {
            // Replaces only the base curves; existing transformed curves remain until the next
            // transform.
            _baseCrvs.Clear();

            foreach (mbDoubleVector crv in newTrimCrvs)
            {
                // Values are copied out, so later changes to the source vectors have no effect
                // here.
                double[] bCrv = new double[crv.Count];
                crv.CopyTo(bCrv);
                _baseCrvs.Add(bCrv);
            }
        }

        public int[] draw(mbViewer viewer)
        {
            // Red, three points wide - gsSmartEdges2::clipTrimCrvsToBOP
            viewer.setLineWidth(3);
            viewer.Red();

            mbIntVector clsLines = new mbIntVector();
            mbDoubleVector ptVec = new mbDoubleVector();
            foreach (double[] pts in _transCrvs)
            {
                ptVec.Clear();
                ptVec.AddRange(pts);
                // Converts the copy in place with a stride of 3; the stored curves stay in user
                // space.
                Slice.CrossSection.Project.getCoordSystem().toModelSpace(ptVec, 3);
                COCurveDouble curve = new COCurveDouble(3, ptVec, false);
                int clsLine = viewer.draw(curve);
                // A result of -1 means nothing was drawn, so only real handles are returned.
                if (clsLine != -1)
                {
                    clsLines.Add(clsLine);
                }
            }
            // Restores the default width for later drawing.
            viewer.setLineWidth(1.0);

            int[] res = new int[clsLines.Count];
            clsLines.CopyTo(res);
            return res;
        }

        #region IXSectViewable Members

        public void Dispose()
        {
            _transCrvs.Clear();
            _baseCrvs.Clear();
            this._slice = null;
        }

        #endregion

        #region IXSectTransformable Members

        public void notifyTransformBegin()
        {
            _transforming = true;
            _transCrvs.Clear();
            foreach (double[] pnt in _baseCrvs)
            {
                // Each curve is cloned, so transforming it leaves the base curves untouched.
                _transCrvs.Add(pnt.Clone());
            }
        }

        public void notifyTransformComplete()
        {
            _transformed = true;
            _transforming = false;
        }

        public void notifyTransformChanged()
        {
            if (_transformed)
            {
                _transformed = false;
            }

            // With `_transformed` false and no transformed curves, `NumTrimCrvs` falls back to the
            // base count.
            _transCrvs.Clear();
        }

        public bool hasBeenTransformed()
        {
            return _transformed;
        }
        #endregion

        internal double[][] getTransTrimCrvs()
        {
            double[][] res = new double[_transCrvs.Count][];
            // Copies references only, so internal callers receive the stored arrays themselves,
            // not copies as from `getTrimCurves`.
            _transCrvs.CopyTo(res);
            return res;
        }

        internal void installTranIntersectionCrvs(ArrayList newCrvs)
        {
            _transCrvs.Clear();
            foreach (double[] crd in newCrvs)
            {
                // The input curves are cloned, so the caller's arrays stay independent.
                _transCrvs.Add(crd.Clone());
            }
        }
    }
}

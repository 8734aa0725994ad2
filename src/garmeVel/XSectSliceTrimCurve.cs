using System.Linq;
using System.Collections.Generic;

using cosmo;
using gsSS3DCommon;

namespace garmeVel
{
    public class XSectSliceTrimCurve : IXSectSliceTrimCurve
    {
        private XSectSlice _slice;
        private List<List<Point3>> _baseCrvs = new List<List<Point3>>();
        private List<List<Point3>> _transCrvs = new List<List<Point3>>();

        private bool _isUpper;
        private bool _transformed = false;
        private bool _transforming = false;

        internal XSectSliceTrimCurve(XSectSlice slice, bool isUpperTrimCurve)
        {
            _slice = slice;
            _isUpper = isUpperTrimCurve;
        }

        // IXSectSliceTrimCurve
        public IXSectSlice Slice
        {
            get { return _slice; }
        }

        public bool IsUpperTrimCurve
        {
            get { return _isUpper; }
        }

        public bool IsLowerTrimCurve
        {
            get { return !_isUpper; }
        }

        public int NumTrimCrvs
        {
            get
            {
                // After a completed transform, or while transformed curves exist, their count is
                // reported, otherwise the base curve count.
                if (_transformed || _transCrvs.Count != 0)
                    return _transCrvs.Count;
                else
                    return _baseCrvs.Count;
            }
        }


        // This method will only be called from the main thread so it should be safe to call the
        // transform method here.  If we are in the transform, we don't need to worry, just return
        // the transformed curve. The Clone is so that the client doesn't have an opportunity to
        // modify the points.
        public List<List<Point3>> getTrimCurves()
        {
            // The first read after a change runs the whole model transform; during a transform the
            // partially transformed curves are returned instead.
            if (!_transformed && !_transforming)
            {
                _slice.getCrossSection().getTransformEngine().transformModel();
            }
            return _transCrvs.Clone();
        }

        internal void setTrimmingCurves(IEnumerable<IEnumerable<Point3>> newTrimCrvs)
        {
            _baseCrvs = (from newTrimCrv in newTrimCrvs
                         select newTrimCrv.Clone()).ToList();
        }

        public int[] draw(mbViewer viewer)
        {
            return new int[0];
        }

        public void Dispose()
        {
            _transCrvs.Clear();
            _baseCrvs.Clear();
            _slice = null;
        }

        public void notifyTransformBegin()
        {
            _transforming = true;
            // Every transform starts from a copy of the base curves, so offsets never build up
            // across runs.
            _transCrvs = _baseCrvs.Clone();
        }

        public void notifyTransformComplete()
        {
            _transformed = true;
            _transforming = false;
        }

        public void notifyTransformChanged()
        {
            if (_transformed)
                _transformed = false;

            // Clearing the transformed curves makes NumTrimCrvs fall back to the base count until
            // the next transform.
            _transCrvs.Clear();
        }

        public bool hasBeenTransformed()
        {
            return _transformed;
        }

        internal List<List<Point3>> getTransTrimCrvs()
        {
            return _transCrvs.Clone(); ;
        }

        internal void installTranIntersectionCrvs(List<List<Point3>> newCrvs)
        {
            _transCrvs = newCrvs.Clone();
        }
    }
}

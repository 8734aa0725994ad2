/*
 * Represents a restored top that belongs to a missing top in the cross-section. Surface and slice
 * membership come from the owning missing top. Its coordinates are read from the model, projected
 * onto the projected well's line of section when there is one, and cached in both model and user
 * space until a geometry-change event clears them. At construction it checks whether the point
 * lies within one unit of the missing top's wellbore. If it does, that well is kept and used to
 * derive a measured depth.
 */
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    using DORRORIA.smartSECTION3D.ZalveRen.Common;

    public class XSectPointRestoredTop : XSectPoint, IXSectPointRestoredTop
    {
        private mbRestoredTop _restoredTop;
        private mbWell _well;
        private XSectPointMissingTop _missingTop;
        private SS3DMbObserver _observer;

        /// <summary>
        /// Cached user-space coordinates: null means not yet computed, and an empty array means the
        /// projection failed.
        /// </summary>
        private double[] _baseCoords;
        /// <summary>
        /// Model-space counterpart of `_baseCoords`, filled by the same call.
        /// </summary>
        private double[] _baseCoordsMS;

        internal XSectPointRestoredTop(
            XSection section,
            XSectPointMissingTop missingTop,
            mbRestoredTop restoredTop)
            : base(section)
        {
            _restoredTop = restoredTop;
            _missingTop = missingTop;
            if (_missingTop.ProjectedWell != null)
            {
                setProjectedWell(_missingTop.ProjectedWell);
            }

            // Decides whether `_well` is set, which `MeasuredDepth` depends on.
            calculateWell();
            // Observation starts last, after the well and projection are set.
            _observer = new SS3DMbObserver(this, new mbObservable[] { _restoredTop });
        }

        public mbRestoredTop RestoredTop
        {
            get
            {
                return _restoredTop;
            }
        }

        public XSectPointMissingTop MissingTop
        {
            get
            {
                return _missingTop;
            }
        }

        public override mbSurfaceFeature Surface
        {
            get
            {
                return _missingTop.Surface;
            }
        }

        /// <summary>
        /// Get well in which this point lies
        /// </summary>
        public mbWell Well
        {
            get
            {
                return _well;
            }
        }

        public override void Dispose()
        {
            // Call Dispose more than once only if subsequent calls have no effect.
            if (_observer != null)
            {
                // Listeners are told of the removal before the observer is disposed.
                fireNotify(new XSectEventRemovedArgs(CrossSection, this));

                if (_observer != null)
                {
                    _observer.Dispose();
                }
                base.Dispose();
            }
        }

        internal override void clearDependentData()
        {
            _observer = null;
            _restoredTop = null;
            _missingTop = null;
        }

        #region IMbObserver Members

        public void handleMbEvent(mbEvent evnt, mbObservable obj)
        {
            if (evnt is mbRemoved)
            {
                Dispose();
            }
            else if (evnt is mbGeometryChanged)
            {
                // Clears both caches, so the next coordinate request re-reads and re-projects the
                // model point.
                _baseCoords = null;
                _baseCoordsMS = null;
            }
        }

        #endregion

        /// <summary>
        /// Similar to mbSurfaceFeature.hasPointOnSlice()
        /// </summary>
        public override bool pntIsOnSlice(IXSectSlice slice)
        {
            return _missingTop.pntIsOnSlice(slice);
        }

        /// <summary>
        /// Similar to mbSurfaceFeature.getParamSlice()
        /// </summary>
        public override IXSectSlice[] getSlices()
        {
            return _missingTop.getSlices();
        }

        /// <summary>
        /// Similar to mbSinglePoint.onOtherParamSlice( mbParamSlice )
        /// </summary>
        public override IXSectSlice getOtherSlice(IXSectSlice slice)
        {
            return _missingTop.getOtherSlice(slice);
        }

        /// <summary>
        /// Get untransformed coordinates
        /// </summary>
        public override double[] getBaseCoords()
        {
            if (_baseCoords == null)
            {
                bool pntOK = true;
                double x = 0, y = 0, z = 0;
                _restoredTop.findCoords(out x, out y, out z);
                if (ProjectedWell != null)
                {
                    int crvIndex = -1;
                    // Projection can fail; the curve index output is not used here.
                    pntOK = (ProjectedWell as XSectProjectedWell).projectPntToLOS(true,
                        ref x, ref y, ref z, ref crvIndex);
                }

                if (pntOK)
                {
                    // The model-space copy is saved before `toUserSpace3` converts x, y and z in
                    // place.
                    _baseCoordsMS = new double[3] { x, y, z };
                    CrossSection.Project.getCoordSystem().toUserSpace3(ref x, ref y, ref z);
                    _baseCoords = new double[3] { x, y, z };
                }
                else            // Clear & return empty array
                {
                    // A failure is cached as empty arrays, so it is not retried until a geometry
                    // change.
                    _baseCoordsMS = new double[0];
                    _baseCoords = new double[0];
                }
            }

            // A copy is returned, so callers cannot alter the cache.
            return _baseCoords.Clone() as double[];
        }

        public override double[] getBaseCoordsMS()
        {
            if (_baseCoordsMS == null)
            {
                // Called only for its side effect of filling both caches.
                getBaseCoords();
            }

            return _baseCoordsMS.Clone() as double[];
        }

        public override double[] getCoordsRealSpace()
        {
            double x, y, z;
            // Unlike `getBaseCoords`, this is neither projected nor cached.
            _restoredTop.findCoords(out x, out y, out z);
            double[] coords = new double[3] { x, y, z };
            CrossSection.Project.getCoordSystem().toUserSpace3(coords);
            return coords;
        }

        public double MeasuredDepth
        {
            get
            {
                // Starts as the not-set marker and stays that way unless a well is known and
                // projected coordinates exist. The length check also fills `_baseCoordsMS`, which
                // is read below.
                double computedMD = mbWellTop.getMdNotSetValue();

                // Check if underlying point known
                if (computedMD == mbWellTop.getMdNotSetValue() && _well != null
                    && getBaseCoordsMS().Length > 2)
                {
                    if (_well.isDeviated())
                    {
                        // For a deviated well, the depth is measured along the wellbore to the
                        // projected point; a not-set result is passed through unscaled.
                        double mdToPoint = _well.findMDOfPoint(
                            _baseCoordsMS[0], _baseCoordsMS[1], _baseCoordsMS[2]);
                        if (mdToPoint != mbWellTop.getMdNotSetValue())
                        {
                            CrossSection.Project.getCoordSystem().scaleZDistToUS(ref mdToPoint);
                        }
                        computedMD = mdToPoint;
                    }
                    else
                    {
                        double wellX, wellY, wellZ;
                        _well.findWellHead(out wellX, out wellY, out wellZ);
                        // For a straight well, the depth is the wellhead Z minus the point's Z,
                        // scaled to user units; for example, a wellhead at 100 and a point at 40
                        // give 60 before scaling.
                        double zDist = wellZ - _baseCoordsMS[2];
                        CrossSection.Project.getCoordSystem().scaleZDistToUS(ref zDist);
                        computedMD = zDist;
                    }
                }
                return computedMD;
            }
        }

        internal void calculateWell()
        {
            mbWell w = _restoredTop.getMissingTop().getWell();
            double x = 0, y = 0, z = 0;
            _restoredTop.findCoords(out x, out y, out z);
            double[] resTopCrds = { x, y, z };

            // The distance is taken between the restored top's coordinates and the wellbore point
            // returned here.
            if (w.findClosestPntOnWellbore(out x, out y, out z))
            {
                double[] wellBoreCrds = { x, y, z };
                double dist = mbMathUtils.segLength(3, resTopCrds, wellBoreCrds);

                // MS runs at a tolerance of 1
                if (dist < 1.0)
                {
                    _well = w;
                }
            }
        }
    }
}

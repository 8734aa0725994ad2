/*
 * Describes a point that lies on at most one slice and belongs to a surface and, optionally, a
 * well. It keeps three coordinate copies taken at construction: base, model space (converted once)
 * and real space, and setCoordsRealSpace can replace the real-space copy. Measured depth is
 * computed on first read and cached. Dispose raises a removed event before the base cleanup clears
 * the section and the subclass data.
 */
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using System;
using System.Runtime.CompilerServices;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    public class XSectPointSoft : XSectPoint, IXSectPointSoft
    {
        private mbSurfaceFeature _surface;
        private mbWell _well;
        private double[] _baseCoords;
        private double[] _baseCoordsMS;
        private double[] _coordsRealSpace;
        /// <summary>
        /// Starts at the well-top "not set" value; while it holds that value, MeasuredDepth
        /// recomputes it on each read.
        /// </summary>
        private double _mdFeet = mbWellTop.getMdNotSetValue();
        private bool _trimmedPnt = false;
        private XSectSlice _slice;
        /// <summary>
        /// Requires a non-null slice, because the base constructor takes its section from
        /// `slice.CrossSection`.
        /// </summary>
        internal XSectPointSoft(XSectSlice slice, mbSurfaceFeature surf, mbWell well, double xCoord, double yCoord, double zCoord)
            : base(slice.CrossSection)
        {
            _slice = slice;
            _surface = surf;
            _well = well;
            _baseCoords = new double[3] { xCoord, yCoord, zCoord };
            _coordsRealSpace = new double[3] { xCoord, yCoord, zCoord };
            _baseCoordsMS = new double[3] { xCoord, yCoord, zCoord };
            // Only this copy is converted to model space; base and real-space copies keep the
            // values passed in.
            CrossSection.Project.getCoordSystem().toModelSpace3(_baseCoordsMS);
        }

        /// <summary>
        /// Creates a point with no slice: getSlices then returns an empty array, and pntIsOnSlice
        /// is true only for a null argument.
        /// </summary>
        internal XSectPointSoft(XSection section, mbSurfaceFeature surf, mbWell well, double xCoord, double yCoord, double zCoord)
            : base(section)
        {
            _slice = null;
            _surface = surf;
            _well = well;
            _baseCoords = new double[3] { xCoord, yCoord, zCoord };
            _coordsRealSpace = new double[3] { xCoord, yCoord, zCoord };
            _baseCoordsMS = new double[3] { xCoord, yCoord, zCoord };
            CrossSection.Project.getCoordSystem().toModelSpace3(_baseCoordsMS);
        }

        #region IDisposable Members

        public override void Dispose()
        {
            // Raised before base.Dispose nulls the section, so the event arguments still carry
            // CrossSection.
            fireNotify(new XSectEventRemovedArgs(CrossSection, this));
            base.Dispose();
        }

        /// <summary>
        /// Leaves `_coordsRealSpace` and `_mdFeet` in place; only the slice, well, surface and base
        /// coordinate arrays are released.
        /// </summary>
        internal override void clearDependentData()
        {
            _slice = null;
            _well = null;
            _surface = null;
            _baseCoords =  null;
            _baseCoordsMS = null;
        }

        #endregion

        #region IXSectPointSoft Members

        public IXSectSlice Slice
        {
            get { return _slice; }
        }

        public override mbSurfaceFeature Surface
        {
            get { return _surface; }
        }

        public mbWell Well
        {
            get { return _well; }
        }

        public bool TrimmedPoint
        {
            get { return _trimmedPnt; }
        }

        /// <summary>
        /// Deviated wells: the real-space point is converted to model space and located on the well
        /// path, and a found depth is scaled to US units; an unfound depth stays "not set" and is
        /// retried on the next read. Vertical wells: wellhead z minus the point's model-space z,
        /// scaled, so a head at 500 and a point at 300 give 200 before scaling. Without a well it
        /// returns the "not set" value.
        /// </summary>
        public double MeasuredDepth
        {
            get
            {
                if (_mdFeet == mbWellTop.getMdNotSetValue())
                {
                    if (_well != null)
                    {
                        if (_well.isDeviated())
                        {
                            double[] coords = getCoordsRealSpace();
                            CrossSection.Project.getCoordSystem().toModelSpace3(coords);
                            double val = _well.findMDOfPoint(coords[0], coords[1], coords[2]);
                            if (val != mbWellTop.getMdNotSetValue())
                            {
                                CrossSection.Project.getCoordSystem().scaleZDistToUS(ref val);
                            }
                            _mdFeet = val;
                        }
                        else
                        {
                            double x = 0, y = 0, z = 0, zFeet;
                            _well.findWellHead(out x, out y, out z);

                            zFeet = z - _baseCoordsMS[2];
                            CrossSection.Project.getCoordSystem().scaleZDistToUS(ref zFeet);
                            _mdFeet = zFeet;
                        }
                    }
                }
                return _mdFeet;
            }
        }

        /// <summary>
        /// Overrides the cached depth; passing the "not set" value makes the next read recompute
        /// it.
        /// </summary>
        internal void setMeasuredDepth(double mdFeet)
        {
            _mdFeet = mdFeet;
        }

        public override bool pntIsOnSlice(IXSectSlice slice)
        {
            return slice == _slice;
        }

        public override IXSectSlice[] getSlices()
        {
            if (_slice != null)
            {
                return new IXSectSlice[1] { _slice };
            }
            return new IXSectSlice[0] { };
        }

        /// <summary>
        /// A soft point has only one slice, so it returns that slice whatever is passed in.
        /// </summary>
        public override IXSectSlice getOtherSlice(IXSectSlice slice)
        {
            return _slice;
        }
        #endregion

        /// <summary>
        /// Callers must not use these after Dispose, which sets the base arrays to null.
        /// </summary>
        public override double[] getBaseCoords()
        {
            return (_baseCoords.Clone() as double[]) ;
        }

        public override double[] getBaseCoordsMS()
        {
            return (_baseCoordsMS.Clone() as double[]);
        }

        public override double[] getCoordsRealSpace()
        {
            return (_coordsRealSpace.Clone() as double[]);
        }

        /// <summary>
        /// Stores a copy, so later changes to the caller's array do not reach this point.
        /// </summary>
        internal void setCoordsRealSpace(double[] coords)
        {
            _coordsRealSpace = coords.Clone() as double[];
        }

        internal void setWell(mbWell well)
        {
            _well = well;
        }

        internal void setTrimmedPoint(bool isTrimmed)
        {
            _trimmedPnt = isTrimmed;
        }
    }
}

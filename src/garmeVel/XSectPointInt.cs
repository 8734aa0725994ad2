using cosmo;
using static cosmo.CrossSection;
using gsSS3DCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace garmeVel
{
    /// <summary>
    /// intersection point on a cross section
    /// </summary>
    /// contains a ref to the cosmo intersection point object.  
    /// the coords may change each time the pnt is generated, so only call getLoc to get the current location
    public class XSectPointInt : XSectPoint, IXSectPointInt
    {
        public IXSectSlice Slice
        {
            get
            {
                return _slice;
            }
        }

        public override cosmo.Surface Surface
        {
            get
            {
                // The first surface reported by the live intersection point, or null after the
                // point was deleted.
                IEnumerable<cosmo.Surface> surfaces = getSurfaces();
                return surfaces.FirstOrDefault();
            }
        }

        public cosmo.Surface[] findSurfaces()
        {
            return getSurfaces().ToArray();
        }

        private IEnumerable<cosmo.Surface> getSurfaces()
        {
            if (_pnt == null)
            {
                return new cosmo.Surface[0];
            }
            else
            {
                return _pnt.getSurfaces();
            }
        }

        /// <summary>
        /// Checks the cached surface IDs, not the live point, so this can still answer after _pnt
        /// has gone.
        /// </summary>
        public bool includesSurface(Surface surf)
        {
            int idIn = surf.getSystemId();
            return _surfs.Any(id => id == idIn);
        }

        /// <summary>
        /// List of related surfaces by ID.
        /// </summary>
        List<int> _surfs = new List<int>();

        /// <summary>
        ///  tolerance for comparing coordinates.
        /// </summary>
        private const double _coordTol = 1e-8;

        /// <summary>
        ///     real intersection point (cosmo)
        /// Null if this point got deleted from the model
        /// </summary>
        private IntersectionPoint _pnt;

        /// <summary>
        /// observer for pnt deletion
        /// </summary>
        DelegateMbObserver _pntObserver;

        /// <summary>
        /// base z coordinates (vertical exaggeration applied - already transformed)
        /// </summary>
        private cosmo.Point3 _baseCoords = null;

        private cosmo.Point3 _baseCoordsMS = null;

        /// <summary>
        /// slice on which the point was first used.  It must always be on that slice.
        /// </summary>
        private XSectSlice _slice;

        /// <summary>
        /// a point on a cross section.  Can be a surface point or an insectpoint 
        /// </summary>
        /// some are unconstrained.  For some types of points you need to constrain -
        /// they are treated as a unit and their coords all belong to a control point

        internal XSectPointInt(XSectSlice slice, IntersectionPoint slicePnt)
            : base(slice.CrossSection)
        {
            // Set before replace because replace uses the slice while resetting state and firing
            // change events.
            _slice = slice;  // must be set first because replace checks for changes
            replace(slicePnt);
        }

        public override void Dispose()
        {
            fireNotifyPoint(new XSectEventRemovedArgs(CrossSection, this));

            _surfs.Clear();

            _pnt = null;

            _baseCoords = null;
            _baseCoordsMS = null;

            if (_pntObserver != null)
            {
                _pntObserver.Dispose();
            }
            _pntObserver = null;

            base.Dispose();
        }

        internal override void clearDependentData()
        {
            _slice = null; // slice is dependent on the same projection so it will die anyway
        }

        /// <summary>
        /// Is the point on the given slice?
        /// </summary>
        /// <param name="slice"></param>
        /// <returns></returns>
        public override bool pntIsOnSlice(IXSectSlice slice)
        {
            return (_slice == slice);
        }

        /// <summary>
        /// Get the slice(s) that this point is part of
        /// a list of slices or an empty list
        /// </summary>
        public override System.Collections.Generic.IEnumerable<IXSectSlice> getSlices()
        {
            if (_slice != null)
            {
                return new IXSectSlice[] {_slice};
            }
            else
            {
                return new IXSectSlice[0];
            }
        }

        /// <summary>
        /// get the internal only slices
        /// </summary>
        internal override System.Collections.Generic.IEnumerable<XSectSlice> getInternalSlices()
        {
            if (_slice != null)
            {
                return new XSectSlice[] { _slice };
            }
            else
            {
                return new XSectSlice[0];
            }
        }

        /// <summary>
        /// given one slice for a point, what is the other slice for that point?
        /// </summary>

        /// <returns>the slice for this point</returns>
        public override IXSectSlice getOtherSlice(IXSectSlice slice)
        {
            return _slice;
        }

        public override Point3 getBaseCoords()
        {
            Point3 ret = null;
            if (_baseCoords!=null)
            {
                ret = _baseCoords.Clone();
            }

            return ret;
        }

        public override Point3 getBaseCoordsMS()
        {
            if (_baseCoordsMS == null)
            {
                // Model-space coordinates come from the cached base coordinates. They stay null
                // until replace or setBaseCoords has set those.
                _baseCoordsMS = getBaseCoords();
                if (_baseCoordsMS != null)
                {
                    _baseCoordsMS = CrossSection.Project.transformToModelSpace(_baseCoordsMS);
                }
            }

            if (_baseCoordsMS != null)
            {
                return _baseCoordsMS.Clone();
            }
            else
            {
                return null;
            }
        }

        //mgp - this is only used by tests
        internal XSectSlice getSlice()
        {
            return _slice;
        }

        /// <summary>
        /// set this point to be the intersection pnt.
        /// </summary>
        /// returns true on a match
        /// <param name="pnt">intersection point to set internally</param>
        internal virtual bool replace(IntersectionPoint pnt)
        {
            // A null intersection clears every cache and reports a match, so callers do not
            // rebuild anything for it.
            if (pnt == null)
            {
                // all bases need to be cleared
                bool changeFlag = false;

                if (_baseCoords != null)
                {
                    _baseCoords = null;
                    changeFlag = true;
                }
                if (_baseCoordsMS != null)
                {
                    _baseCoordsMS = null;
                    changeFlag = true;
                }
                if (_transCoords != null)
                {
                    _transCoords = null;
                    changeFlag = true;
                }

                if (_transformed)
                {
                    _transformed = false;
                    changeFlag = true;
                }
                if (_pnt != null)
                {
                    _pnt = null;
                    changeFlag = true;
                }
                if (_surfs.Any())
                {
                    _surfs.Clear();
                    changeFlag = true;
                }

                if (changeFlag)
                {
                    fireChangedPoint();
                }

                return true;
            }

            bool bMatch = false;

            // regenerate internal components 
            _pnt = pnt;

            if (_pntObserver != null)
            {
                _pntObserver.Dispose();
            }
            // A new observer for each new point, so deletion of an earlier intersection no longer
            // affects _pnt.
            _pntObserver = new DelegateMbObserver((Event e, ModelObject o) =>
                {
                    if (e is DeletedEvent)
                    {
                        _pnt = null;
                    }
                }, _pnt);

            // check if the new pnt is the old one.
            // stored coords could be null - save them first and set to nul in pnt

            Point3 storedCoords = null;

            if (_baseCoords != null)
            {
                storedCoords = _baseCoords.Clone();
            }

            _baseCoords = pnt.getCoords();

            // try to shortcut and  skip the next step of invalidating the stored points if 
            // we are switching to a new point
            if (matches(pnt) && storedCoords != null && _baseCoords.EqualValues(storedCoords, _coordTol))
            {
                bMatch = true;
            }
            else  // need to reset
            {
                bool changeFlag = false;

                _baseCoordsMS = null;

                if(_transCoords != null)
                {
                    _transCoords = null;
                    changeFlag = true;
                }

                if (_transformed)
                {
                    _transformed = false;
                    changeFlag = true;
                }

                // don't delete them, just unset these
                if(_surfs.Any())
                {
                    _surfs.Clear();
                    changeFlag = true;
                }

                var surfs = pnt.getSurfaces().Select(s => s.getSystemId());

                // Select never returns null, so this branch always runs and a change event is
                // fired even when the new point has no surfaces.
                if (surfs != null)
                {
                    _surfs.AddRange(surfs);
                    changeFlag = true;
                }

                if (changeFlag)
                {
                    fireChangedPoint();
                }
            }

            return bMatch;
        }

        /// <summary>
        ///     Same point check
        /// </summary>
        /// <param name="pnt">point being checked against</param>
        /// <returns>whether the point is the same intersection</returns>
        internal virtual bool matches(IntersectionPoint pnt)
        {
            var surflst = pnt.getSurfaces();

            // An empty surface cache never matches, so the first replace always goes through the
            // reset path.
            if (!_surfs.Any() || surflst.Count() != _surfs.Count())
            {
                return false;
            }

            foreach(var id in _surfs)
            {
                if (surflst.FirstOrDefault(s => s.getSystemId() == id) == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Invalidates all transformed surfaces.
        /// </summary>
        internal void notifySurfaceChanged()
        {
            // Does nothing until base coordinates have been cached, so points that have never been
            // read do not fire events.
            if (_baseCoords != null)
            {
                bool changeFlag = false;

                if (_baseCoords != null)
                {
                    _baseCoords = null;
                    changeFlag = true;
                }
                if (_baseCoordsMS != null)
                {
                    _baseCoordsMS = null;
                    changeFlag = true;
                }
                if (_transCoords != null)
                {
                    _transCoords = null;
                    changeFlag = true;
                }
                if (_transformed)
                {
                    _transformed = false;
                    changeFlag = true;
                }

                if (changeFlag)
                {
                    fireChangedPoint();
                }
            }
        }

        /// <summary>
        /// Set the base coordinates of the intersectin point and reset the stored transformed points
        /// </summary>
        /// <param name="coord">base coordinates to set at the base of the intersection</param>
        protected void setBaseCoords(Point3 coord)
        {
            // check if any elevation values are set
            bool changeFlag = false;

            if (_baseCoords != null)
            {
                // A change is reported only if the coordinates differ by more than _coordTol;
                // transformed caches that are still set also count as a change.
                if (_baseCoords.EqualValues(coord, _coordTol) == false)
                {
                    changeFlag = true;
                }
            }
            else
            {
                changeFlag = true;
            }

            _baseCoords = coord.Clone();
            _baseCoordsMS = null;

            if (_transCoords != null)
            {
                _transCoords = null;
                changeFlag = true;
            }

            if (_transformed)
            {
                _transformed = false;
                changeFlag = true;
            }

            if (changeFlag)
            {
                fireChangedPoint();
            }
        }

        /// <summary>
        /// Empty by default; subclasses that support boundary constraints override it.
        /// </summary>
        internal virtual void attachBndryConstraints(Surface surface, XSectPoint oPnt)
        {
        }
    }
}


namespace garmeVel
{
    /// <summary>
    /// Surface point on a cross section
    /// </summary>
    public class XSectPointSurf : XSectPoint, IXSectPointSurf, gsSS3DCommon.IMbObserver
    {
        /// <summary>
        /// Model point behind this cross-section point; set to null once the model reports it
        /// deleted or the point is disposed, after which Surface and ModelPoint return null.
        /// </summary>
        private cosmo.Point _surfPoint;  // crossSection is project space

        /// <summary>
        ///     base coordinates of the surface point in real space
        /// </summary>
        private cosmo.Point3 _baseCoords = null;  // in real space
        /// <summary>
        /// Model-space copy of _baseCoords, filled together with it in getBaseCoords and cleared
        /// together with it on geometry change.
        /// </summary>
        private cosmo.Point3 _baseCoordsMS = null;  

        /// <summary>
        ///  slice on which the point was first used.  It must always be on that slice.
        /// </summary>
        private XSectSlice _slice;

        private gsSS3DCommon.SS3DMbObserver _observer;

        /// <summary>
        /// create from a model point
        /// </summary>
        /// <param name="pnt"></param>
        internal XSectPointSurf(XSectSlice slice, cosmo.Point pnt)
            : base(slice.CrossSection)
        {
            _surfPoint = pnt;
            _slice = slice;
            // Watching the model point lets handleMbEvent drop cached coordinates on geometry
            // changes and dispose this object when the point is deleted.
            this._observer = new gsSS3DCommon.SS3DMbObserver(this, _surfPoint);
        }

        /// <summary>
        /// make a new pnt in surface
        /// </summary>
        /// <param name="coord">in model space</param>
        /// <param name="sect"></param>
        internal XSectPointSurf(XSectSlice slice, cosmo.Surface surf, cosmo.Point3 coord)
            : base(slice.CrossSection)
        {
            _slice = slice;

            // project to slice first
            cosmo.Point3 pProj = coord.Clone();
            // The incoming coordinate is in transformed (display) space; it is reverse-transformed
            // into real space before projecting onto the slice, so the created point lies on the
            // slice line.
            CrossSection.TransformEngine.revTransformPoint(slice, ref pProj);
            slice.projectPntToSlice(ref pProj.x, ref pProj.y);

            // make the point
            _surfPoint = surf.makePoint(pProj);

            this._observer = new gsSS3DCommon.SS3DMbObserver(this, _surfPoint);
        }

        /// <summary>
        /// Set the coordinates of this point, projecting it in the orthogonal
        /// axis if necesary
        /// </summary>
        /// <param name="coord">coordinates to set the point to</param>
        /// <returns>actual coordinates set to.  Null if the 
        /// coordinates were not set</returns>
        public cosmo.Point3 setCoords(cosmo.Point3 coord)
        {
            // Cloned so the caller's coordinate is not changed by the in-place transforms below.
            cosmo.Point3 newCoord = coord.Clone();

            CrossSection.TransformEngine.revTransformPoint(_slice, ref newCoord);

            // Work is done in real space and the result is transformed back, so the caller gets
            // the actual position in the same space it passed in.
            cosmo.Point3 pntOut = setCoordsRealSpace(newCoord);
            if (pntOut != null)
            {
                CrossSection.TransformEngine.transformPoint(_slice, ref pntOut);
            }

            return pntOut;
        }

        /// <summary>
        /// set the tranformed coordinates.
        /// </summary>
        /// <param name="coord"></param>
        public cosmo.Point3 setCoordsRealSpace(cosmo.Point3 coord)
        {
            // lookup this point's new slice
            IXSectSlice[] slices = CrossSection.findSlicesForPoint(coord.ToPoint2());

            // check if the new slice is the same as the old one

            bool found = false;

            // Stays on the current slice whenever it is one of the candidate slices, so a point
            // where slices meet does not jump between them.
            foreach (IXSectSlice xs in slices)
            {
                if (xs == _slice)
                {
                    found = true;
                    break;
                }
            }

            // if not, move this point to a new slice
            if (!found)
            {
                // remove old
                if (_slice != null && slices.Length > 0)
                {
                    _slice.removePoint(this);
                }

                // add to new
                if (slices.Length > 0)
                {
                    // When several slices take the point, the first one found is used. If none do,
                    // _slice is left as it was and the point is projected onto that slice anyway.
                    _slice = slices[0] as XSectSlice;
                    _slice.addPoint(this);
                }
            }

            //Project point to a slice and set coordinates as a projected point
            cosmo.Point3 newPnt = coord.Clone();

            // Snapping onto the slice keeps the rule that the point always lies on its own slice;
            // the returned value is the projected position, not the requested one.
            _slice.projectPntToSlice(ref newPnt.x, ref newPnt.y);

            _surfPoint.setCoords(newPnt);

            return newPnt;
        }

        public void deleteFromModel()
        {
            this._surfPoint.deleteFromModel();
        }

        public override void Dispose()
        {
            // Removal is announced before the fields are cleared, so listeners can still read the
            // point during the notification.
            fireNotifyPoint(new XSectEventRemovedArgs(CrossSection, this));

            _surfPoint = null;
            _baseCoords = null;
            _baseCoordsMS = null;
            if (this._observer != null)
            {
                _observer.Dispose();
            }
            _observer = null;

            _surfPoint = null;
            base.Dispose();
        }

        /// <summary>
        /// Only the slice link is dropped; the model point and its observer remain until Dispose.
        /// </summary>
        internal override void clearDependentData()
        {
            _slice = null;
        }

        /// <summary>
        /// Get surface to which this point belongs.
        /// Null if point was deleted from model.
        /// </summary>
        public override cosmo.Surface Surface
        {
            get
            {
                if (_surfPoint != null)
                {
                    return (_surfPoint).getSurface();
                }
                return null;
            }
        }

        /// <summary>
        /// Model point of this surface point.
        /// Null if point was deleted from model.
        /// </summary>
        public cosmo.Point ModelPoint
        {
            get
            {
                if (_surfPoint != null)
                {
                    return _surfPoint;
                }
                return null;
            }
        }

        public cosmo.Point SurfacePoint
        {
            get
            {
                return _surfPoint;
            }
        }

        /// <summary>
        /// Handles the events fired by the model
        /// </summary>
        /// <param name="evnt">event from the model</param>
        public void handleMbEvent(cosmo.Event evnt, cosmo.ModelObject obj)
        {
            //  If an independentData and/or other point changes, invalidate saved coords and notify others
            if(evnt.IsGeometryChangedEvent())
            {
                bool dataChange = false;

                // Every cached coordinate is cleared, and listeners are told only if something was
                // actually cached, so a repeat geometry event does not raise a second change.
                if (_transCoords != null)
                {
                    _transCoords = null;
                    dataChange = true;
                }
                if (_transformed)
                {
                    _transformed = false;
                    dataChange = true;
                }
                if (_baseCoords != null)
                {
                    _baseCoords = null;
                    dataChange = true;
                }
                if (_baseCoordsMS != null)
                {
                    _baseCoordsMS = null;
                    dataChange = true;
                }

                if (dataChange)
                {
                    fireChangedPoint();
                }
            }

            // the point was deleted from the model
            else if (evnt is cosmo.DeletedEvent)
            {
                // Cleared before Dispose so nothing else tries to reach the model point that was
                // deleted.
                _surfPoint = null;

                if (_slice != null)
                {
                    _slice.removePoint(this);
                }

                this.Dispose();
            }
        }

        internal cosmo.Point getSurfacePoint()
        {
            return _surfPoint;
        }

        /// <summary>
        /// Is the point on the given slice?
        /// </summary>
        /// <param name="slice"></param>
        /// <returns>true if the point is part of this slice</returns>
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
            // A surface point has only one slice, so that slice is returned whatever slice is
            // passed in.
            return _slice;
        }

        public override cosmo.Point3 getBaseCoords()
        {
            if (_baseCoords == null)
            {
                // Both caches are filled lazily on first request and only from the live model
                // point; calling this after the point was deleted would dereference null.
                _baseCoords = _surfPoint.getCoords().Clone();

                _baseCoordsMS = CrossSection.Project.transformToModelSpace(_baseCoords);
            }

            if (_baseCoords != null)
            {
                // A clone is returned so callers cannot change the cache.
                return _baseCoords.Clone();
            }
            else
            {
                return null;
            }
        }

        public override cosmo.Point3 getBaseCoordsMS()
        {
            if (_baseCoordsMS == null)
            {
                // Only getBaseCoords fills _baseCoordsMS, so it is called here to fill it.
                getBaseCoords();    // this will initialize_baseCoordsMS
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
    }
}

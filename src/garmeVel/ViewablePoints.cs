using System.Collections.Generic;
using System.Reflection;

using gsSS3DCommon;

namespace garmeVel
{
    /// <summary>
    /// A point that represents the restored top of a missing top.
    /// </summary>
    public class XSectPointRestoredTop : XSectPoint, IXSectPointRestoredTop, IMbObserver
    {
        private cosmo.RestoredTop   _restoredTop;
        private cosmo.Well          _well;              // Cached well so we don't continually re-compute it
        private XSectPointMissingTop _missingTop;
        private SS3DMbObserver      _observer;
        private cosmo.Point3        _baseCoords;        // base coords in world space, maxerrs units, relative to the projected well.
        private cosmo.Point3        _baseCoordsMS;      // base coords in XSection Model space

        /// <summary>
        /// cTor
        /// </summary>
        /// <param name="section">Owning cross-section object.</param>
        /// <param name="missingTop">Missing top that this restored</param>
        /// <param name="restoredTop"></param>
        internal XSectPointRestoredTop(XSection section, 
                                       XSectPointMissingTop missingTop,
                                       cosmo.RestoredTop restoredTop) : base(section)
        {
            _restoredTop = restoredTop;
            _missingTop = missingTop;

            // Grab the well projection
            if (_missingTop.ProjectedWell != null)
            {
                // The missing top's well projection is shared, so base coordinates are projected
                // on the same line of section as the missing top.
                setProjectedWell(_missingTop.ProjectedWell);
            }

            // Store a copy of the well
            calculateWell();
            
            // The observer watches only the restored top, so deletion and geometry events come
            // from that object alone.
            _observer = new SS3DMbObserver(this, 
                                           new cosmo.ModelObject[] { _restoredTop });
        }

        /// <summary>
        /// The Restored top upon which this XSectPointRestoredTop is based.
        /// </summary>
        public cosmo.RestoredTop RestoredTop { get { return _restoredTop; } }

        /// <summary>
        /// The Missing top on which this XSectPointRestoredTop is based.
        /// </summary>
        public XSectPointMissingTop MissingTop { get { return _missingTop; } }
    
        /// <summary>
        /// See Parent documentation
        /// </summary>
        public override cosmo.Surface Surface { get { return MissingTop.Surface; } }

        /// <summary>
        /// See IXSectPointRestoredTop
        /// </summary>
        public cosmo.Well Well { get { return _well; } }

        /// <summary>
        /// See parent documentation
        /// </summary>
        public override void Dispose()
        {
            //Small optimization
            if( _observer != null)
            {
                // Listeners are told about the removal before the observer is torn down, so the
                // point is still fully formed while they handle it.
                fireNotifyPoint(new XSectEventRemovedArgs(CrossSection, this));
                if( _observer != null)
                    _observer.Dispose();
                base.Dispose();
            }
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        internal override void clearDependentData()
        {
            // Links are dropped without disposing anything, so this point no longer keeps the
            // restored top or the missing top alive.
            _observer = null;
            _restoredTop = null;
            _missingTop = null;
        }

        /// <summary>
        /// See interface documentation
        /// </summary>
        public void handleMbEvent(cosmo.Event evnt, cosmo.ModelObject obj)
        {
            if( evnt is cosmo.DeletedEvent)
            {
                Dispose();
                return;
            }
            // A geometry change only clears the cached coordinates, and they are rebuilt on the
            // next read. A deletion removes this point completely.
            if (evnt.IsGeometryChangedEvent())
            {
                _baseCoords = null;
                _baseCoordsMS = null;
            }
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        public override bool pntIsOnSlice(IXSectSlice slice)
        {
            // Slice membership comes from the missing top, so this point always lies on the same
            // slices.
            return MissingTop.pntIsOnSlice(slice);
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        public override IEnumerable<IXSectSlice> getSlices()
        {
            return MissingTop.getSlices();
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        internal override IEnumerable<XSectSlice> getInternalSlices()
        {
            return MissingTop.getInternalSlices();
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        public override IXSectSlice getOtherSlice(IXSectSlice slice)
        {
            return MissingTop.getOtherSlice(slice);
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        public override cosmo.Point3 getBaseCoords()
        {
            // Base coordinates are built lazily from the restored top, then cached until a
            // geometry change clears them.
            if( _baseCoords == null)
            {
                bool ok = true;

                var point = getCoordsRealSpace();

                // With a projected well, the point is moved onto the well's line of section. If
                // that projection fails, both caches stay empty and null is returned.
                if (ProjectedWell != null)
                {
                    int iSegId = -1;
                    ok = (ProjectedWell as XSectProjectedWell).projectPntToLOS(ref point, ref iSegId);
                }

                if (ok)
                {
                    _baseCoords = point.Clone();
                    // The model-space copy is always set together with the world copy, so they are
                    // stored or cleared as a pair.
                    _baseCoordsMS = CrossSection.Project.transformToModelSpace(_baseCoords);
                }
                else
                {
                    _baseCoordsMS = null;
                    _baseCoords = null;
                }
            }
            if (_baseCoords != null)
                return _baseCoords.Clone();
            return null;
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        public override cosmo.Point3 getBaseCoordsMS()
        {
            // This fills both caches by calling getBaseCoords. It can still return null when the
            // projection fails.
            if (_baseCoordsMS == null)
                getBaseCoords();

            if( _baseCoordsMS != null)
                return _baseCoordsMS.Clone();

            return null;
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        public override cosmo.Point3 getCoordsRealSpace()
        {
            return _restoredTop.getCoords().Clone();
        }

        /// <summary>
        /// See IXSectPointWelltop
        /// </summary>
        public double MeasuredDepth
        {
            get
            {
                double        dMD = CosmoExtensions.getWellTopMdNotSetValue();

                // The first test always holds because dMD has just been set to the not-set value.
                // Without a well, the not-set value is returned.
                if( dMD == CosmoExtensions.getWellTopMdNotSetValue() && _well != null)
                {
                    if (_well.isDeviatedExt())
                    {
                        // In a deviated well, depth is found along the well path from the
                        // model-space point.
                        dMD = _well.findMDOfPoint(getBaseCoordsMS());
                    }
                    else
                    {
                        cosmo.Point3 wellHead = new cosmo.Point3();
                        _well.findWellHead(ref wellHead);
                        // In a vertical well, measured depth is the wellhead Z minus the point's
                        // Z.
                        dMD = wellHead.z - getBaseCoords().z;
                    }
                }
                return dMD;
            }
        }
        /// <summary>
        /// Convenience function to locate the well for this object
        /// </summary>
        internal void calculateWell()
        {
            // The well is looked up once, in the constructor, and is not refreshed by model
            // events.
            _well = _restoredTop.getMissingTop().getWell();
        }
    }
    /// <summary>
    /// To support multiple transforms being applied along XSectSlice boundaries
    /// it's necessary for XSections to track when they have transformed a given 
    /// XSectPoint THIS far.  This object is used to act as a delegate for any
    /// XSectPoint objects that need to be transformed.  This forces the points
    /// to keep track of their initial coordinates AND transformed coordinates.
    /// </summary>
    public class XSectPointTransform : XSectPoint, IXSectPointTransform
    {
        private XSectPoint  _wrappedPoint;          //!< The point that is being wrapped.
        private XSectSlice  _slice;                 //!< The XSectSlice that refers to this point.

        internal XSectPointTransform(XSectSlice slice, 
                                     XSectPoint pnt) : base(slice.CrossSection)
        {
            _wrappedPoint = pnt;
            _slice        = slice;
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        public override void Dispose()
        {
            fireNotifyPoint(new XSectEventRemovedArgs(CrossSection, this));
            // The removal event is sent while the wrapped point is still set, so listeners can
            // still reach it.
            _wrappedPoint = null;
            base.Dispose();
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        internal override void clearDependentData()
        {
            _slice = null;
        }

        /// <summary>
        /// See interface documentation
        /// </summary>
        public IXSectPoint WrappedPoint { get { return _wrappedPoint; } }

        /// <summary>
        /// See parent documentation
        /// </summary>
        public override cosmo.Surface Surface { get { return _wrappedPoint.Surface; } }
    
        /// <summary>
        /// See parent documentation
        /// </summary>
        public override bool pntIsOnSlice(IXSectSlice slice)
        {
            // Only the owning slice counts. After clearDependentData, no slice matches.
            return (_slice == slice);
        }
        
        /// <summary>
        /// See parent documentation
        /// </summary>
        public override IEnumerable<IXSectSlice> getSlices()
        {
            if (_slice != null)
                return new IXSectSlice[] { _slice };
            return new IXSectSlice[] { };
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        internal override IEnumerable<XSectSlice> getInternalSlices()
        {
            if (_slice != null)
                return new XSectSlice[] { _slice };
            return new XSectSlice[] { };
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        public override IXSectSlice getOtherSlice(IXSectSlice slice)
        {
            // A wrapper has one slice only, so its own slice is returned whatever slice is passed
            // in.
            return _slice;
        }

        /// <summary>
        /// See IXSectPointTransform
        /// </summary>
        public override cosmo.Point3 getBaseCoords()
        {
            // Base coordinates come from the wrapped point. Only the transformed coordinates
            // belong to the wrapper.
            return _wrappedPoint.getBaseCoords();
        }

        /// <summary>
        /// See IXSectPointTransform
        /// </summary>
        public override cosmo.Point3 getBaseCoordsMS()
        {
            return _wrappedPoint.getBaseCoordsMS();
        }

        /// <summary>
        /// This method allows the XSectTransformEngine to store the transformed
        /// coordinates for the transformable point in the CrossSection coordinate
        /// system.
        /// </summary>
        /// <param name="newCoords"></param>
        internal void setTransformedCoords( cosmo.Point3 newCoords)
        {
	        // The reference is stored as given, so later in-place shifts by transforms act on this
	        // same object.
	        _transCoords = newCoords;
        }
    }
    /// <summary>
    /// This is a special class used to represent two surface curves clamping
    /// onto each other.  It represents the point on one surface curve that 
    /// will break, and curve agains the paired point.
    /// </summary>
    public class XSectPointGap : XSectPointTransform, IXSectPointGap
    {
        private XSectPointGap   _pairedPnt;
        private bool            _isUpperPnt;
        internal XSectPointGap( XSectSlice slice, 
                                XSectPoint wrappedPnt,
                                XSectPointGap pairedPnt,
                                bool isOnUpperCrv) : base(slice, wrappedPnt)
        {
            // The pairing may be made after construction through PairedPoint. A value that is not
            // an XSectPointGap is stored as null.
            _pairedPnt = pairedPnt;
            _isUpperPnt = isOnUpperCrv;
        }

        /// <summary>
        /// See parent documentation
        /// </summary>
        public override void Dispose()
        {
            // Only the link is cleared here. The paired point is not disposed along with this one.
            _pairedPnt = null;
            base.Dispose();
        }
 
        /// <summary>
        /// See interface documentation.
        /// </summary>
        public IXSectPointGap PairedPoint { get { return _pairedPnt; } set { _pairedPnt = value as XSectPointGap; } }

        /// <summary>
        /// See interface documentation.
        /// </summary>
        public bool IsUpperPoint { get { return _isUpperPnt; } }
    }
}                       // End namespace section

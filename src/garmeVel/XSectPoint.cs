/*
 * Cross-section points keep their section-space coordinates in a lazily filled cache. The cache is
 * the base coordinates with the projected well's DeltaZ added to z. The transform engine drives
 * each point through notifyTransformBegin, notifyTransformComplete and notifyTransformChanged, and
 * every invalidation that clears cached state fires a change event to NotifyPoint subscribers.
 * XSectPointSoft is a concrete point tied to at most one slice. It holds a surface, a well and
 * copies of its base, model-space and real-space coordinates, and it works out its measured depth
 * on first read. On Dispose, the projected well and the point's slices are told first, then the
 * subclass drops its data through clearDependentData.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using cosmo;

using ggx.Infrastructure.Shared;
using ClassLib;
using gsSS3DCommon;

namespace garmeVel
    {
    public abstract class XSectPoint : IXSectTransformablePoint
        {
        #region Fields

        /// <summary>
        /// Subscribers are combined and removed only inside the NotifyPoint accessors, under the
        /// instance lock.
        /// </summary>
        private XSectEventHandler _notifyPointHandler; // notify delegate
        protected cosmo.Point3 _transCoords;
        protected bool _transformed;

        private XSection _section;

        private XSectProjectedWell _projectedWell;

        /// <summary>
        /// Shared by every XSectPoint. Each constructor takes its current value and then increments
        /// it, so the first point created gets Id 0 and the next gets Id 1.
        /// </summary>
        private static int _count = 0;
        private int _id;

        #endregion Fields

        #region Constructors

        internal XSectPoint(IXSection section)
            {
            // A section that is not an XSection leaves _section null, so CrossSection and
            // getCrossSection return null.
            _section = section as XSection;
            _id = _count++;
            }

        #endregion Constructors

        #region Methods, from IXSectTransformablePoint

        /// <summary>
        /// A whole-model transform normally fills _transCoords through notifyTransformBegin. If the
        /// cache is still empty afterwards, only this point is transformed. The result is a clone,
        /// so callers cannot alter the cached value.
        /// </summary>
        public virtual cosmo.Point3 getCoords()
            {
            if (_transCoords == null)
                _section.getTransformEngine().transformModel();

            if(_transCoords == null)
                CrossSection.TransformEngine.transformPoint(this);

            if (_transCoords != null)
                return _transCoords.Clone();
            else
                return null;
            }

        /// <summary>
        /// Without an override this returns section coordinates. XSectPointSoft overrides it with
        /// its stored real-space copy.
        /// </summary>
        public virtual cosmo.Point3 getCoordsRealSpace()
            {
            return getCoords();
            }

        public virtual string SurfaceID
            {
            get
                {
                // Reads the abstract Surface property, so the subclass decides where the surface
                // comes from.
                cosmo.Surface surf = Surface;
                if (surf == null)
                    {
                    return "";
                    }
                return surf.getName();
                }
            }

        #region Notification

        /// <summary>
        /// The explicit accessors update the delegate under lock(this), so concurrent subscribe and
        /// unsubscribe calls do not lose each other's changes.
        /// </summary>
        public event XSectEventHandler NotifyPoint
            {
            add
                {
                lock (this)
                    {
                    _notifyPointHandler += value;
                    }
                }
            remove
                {
                lock (this)
                    {
                    _notifyPointHandler -= value;
                    }
                }
            }

        #endregion //Notification

        #endregion Methods, from IXSectTransformablePoint

        #region Methods, from IDisposable

        /// <summary>
        /// The steps run in a fixed order. getInternalSlices still sees the subclass's slice
        /// because clearDependentData runs only afterwards. The handler is cleared last, so a
        /// subclass Dispose that fires before calling base can still reach subscribers.
        /// </summary>
        public virtual void Dispose()
            {
            _section = null;
            _transCoords = null;

            if (ProjectedWell != null)
                {
                (ProjectedWell as XSectProjectedWell).notifyPointRemoved(this);
                foreach (XSectSlice slice in getInternalSlices())
                    {
                    slice.handleRemoveProjectedPoint(this);
                    }
                }

            // allow derived classes to release their data
            clearDependentData();

            _notifyPointHandler = null;
            }

        #endregion //IDisposable

        #region Methods

        public override string ToString()
            {
            return base.ToString() + ", SurfaceID=" + SurfaceID;
            }

        #endregion

        #region Methods, from IXSectPoint, IPoint

        public int Id
            {
            get { return _id; }
            }

        public IXSection CrossSection
            {
            get { return _section; }
            }

        internal XSection getCrossSection()
            {
            return _section;
            }

        public abstract cosmo.Surface Surface
            {
            get;
            }

        public IXSectProjectedWell ProjectedWell
            {
            get { return _projectedWell; }
            }

        public bool IsProjected
            {
            get { return _projectedWell != null; }
            }

        /// <summary>
        /// Anything other than an XSectProjectedWell, including null, leaves the point unprojected,
        /// so IsProjected becomes false.
        /// </summary>
        internal virtual void setProjectedWell(IXSectProjectedWell projWell)
            {
            _projectedWell = projWell as XSectProjectedWell;
            }

        public abstract bool pntIsOnSlice(IXSectSlice slice);

        public abstract IEnumerable<IXSectSlice> getSlices();

        internal abstract IEnumerable<XSectSlice> getInternalSlices();

        public abstract IXSectSlice getOtherSlice(IXSectSlice slice);

        public abstract cosmo.Point3 getBaseCoords();

        public abstract cosmo.Point3 getBaseCoordsMS();

        #endregion Methods, from IXSectPoint, IPoint

        #region IDbgViewable

        public int[] draw(mbViewer viewer)
            {
            return new int[0];
            }

        #endregion 

        #region Methods, from IXSectTransformable

        /// <summary>
        /// Fills the cache from getBaseCoords and adds the projected well's DeltaZ to z. For
        /// example, base z -1200 with DeltaZ 50 gives -1150. The cached object itself is returned,
        /// not a copy, so transform code can shift it in place, as _offsetAttachedMissingTops does.
        /// </summary>
        public cosmo.Point3 getTransCoords()
            {
            if (_transCoords == null)
                {
                _transCoords = getBaseCoords();

                if (ProjectedWell != null && _transCoords != null)
                    {
                    _transCoords.z += ProjectedWell.DeltaZ;
                    }
                }
            return _transCoords;
            }

        /// <summary>
        /// A point already marked transformed in this pass keeps its cache. Only
        /// notifyTransformChanged resets the flag so that the next begin recomputes.
        /// </summary>
        public virtual void notifyTransformBegin()
            {
            if (!_transformed)
                {
                _transCoords = null;
                getTransCoords();
                }
            }

        public virtual void notifyTransformComplete()
            {
            _transformed = true;
            }

        /// <summary>
        /// Clears both the flag and the cache, and fires a change only if one of them was set.
        /// Repeated calls therefore notify once until the point is transformed again.
        /// </summary>
        public virtual void notifyTransformChanged()
            {
            bool changed = false;
            if (_transformed)
                {
                _transformed = false;
                changed = true;
                }

            if (_transCoords != null)
                {
                _transCoords = null;
                changed = true;
                }

            if (changed)
                {
                fireChangedPoint();
                }
            }

        public virtual bool hasBeenTransformed()
            {
            return _transformed;
            }

        #endregion //IXSectTransformable

        #region Notify

        protected void fireChangedPoint()
            {
            fireNotifyPoint(new XSectEventChangedArgs(CrossSection, this));
            }

        // notify delegate
        protected void fireNotifyPoint(XSectEventArgs args)
            {
            if (_notifyPointHandler != null)
                {
                _notifyPointHandler(this, args);
                }
            }

        #endregion Notify

        /// <summary>
        /// Undoes the section transform first, through the slice or through the engine's slice-less
        /// overload when slice is null. A projected point is then moved onto its well. This
        /// reverses the order in which getTransCoords applies the well's DeltaZ.
        /// </summary>
        protected void transformCoordsToRealSpace(IXSectSlice slice, ref Point3 pt)
            {
            if (slice != null)
                CrossSection.TransformEngine.revTransformPoint(slice, ref pt);
            else
                CrossSection.TransformEngine.revTransformPoint(ref pt);

            if (_projectedWell != null)
                _projectedWell.projectPntToWell(ref pt);
            }

        /// <summary>
        /// Called from Dispose after the base has cleared the section and cached coordinates.
        /// </summary>
        internal abstract void clearDependentData();
        }

    /// <summary>
    /// A point that belongs to one slice, or to none when built from a section.
    /// </summary>
    public class XSectPointSoft : XSectPoint, IXSectPointSoft
        {
        /// <summary>
        /// Starts at the "not set" value, so the first read of MeasuredDepth computes it.
        /// </summary>
        private double _md = CosmoExtensions.getWellTopMdNotSetValue();
        private Surface _surface;
        private string _surfaceName;
        private Well _well;
        private Point3 _baseCoords;
        private Point3 _baseCoordsMS;
        /// <summary>
        /// Starts as a copy of the constructor coordinate and is replaced only through
        /// setCoordsRealSpace.
        /// </summary>
        private Point3 _coordsRealSpace;

        private bool _trimmedPnt;

        private XSectSlice _slice;

        #region ctor

        /// <summary>
        /// The coordinate is cloned into both the base and real-space fields, so later changes to
        /// the caller's object do not reach the point. Model-space coordinates come from the
        /// project's transform.
        /// </summary>
        internal XSectPointSoft(XSectSlice slice, Surface surf, Well well, Point3 coord)
            : base(slice.CrossSection)
            {
            _slice = slice;
            SetSurface(surf);
            _well = well;
            _baseCoords = coord.Clone();
            _coordsRealSpace = coord.Clone();
            _baseCoordsMS = CrossSection.Project.transformToModelSpace(coord);
            }

        /// <summary>
        /// With no slice, getSlices is empty and pntIsOnSlice is true only for a null slice.
        /// </summary>
        internal XSectPointSoft(XSection section, Surface surf, Well well, Point3 coord)
            : base(section)
            {
            _slice = null;
            SetSurface(surf);
            _well = well;
            _baseCoords = coord.Clone();
            _coordsRealSpace = coord.Clone();
            _baseCoordsMS = CrossSection.Project.transformToModelSpace(coord);
            }
        #endregion

        public override string ToString()
            {
            string retval = base.ToString();
            if (_well != null)
                retval += ", " + _well.getName();
            if (_slice != null)
                retval += ", " + _slice.ToString();
            if (_baseCoords != null)
                retval += ", " + _baseCoords.ToStringExt();

            return retval;
            }

        /// <summary>
        /// The cached name is cleared only when the surface really changes, so SurfaceID reads the
        /// name again only after a new surface is set.
        /// </summary>
        private void SetSurface(Surface surface)
            {
            if (_surface == surface)
                {
                return;
                }

            _surface = surface;
            _surfaceName = null;
            }

        #region Methods, from IDisposable

        /// <summary>
        /// The removal event is fired before base.Dispose because the base clears the section,
        /// which the event arguments carry, and clears the handler.
        /// </summary>
        public override void Dispose()
            {
            fireNotifyPoint(new XSectEventRemovedArgs(CrossSection, this));
            base.Dispose();
            }

        #endregion //IDisposable

        internal override void clearDependentData()
            {
            _slice = null;
            _well = null;
            SetSurface(null);
            _baseCoords = null;
            _baseCoordsMS = null;
            }

        #region Methods, from IXSectPoint, IPoint

        public IXSectSlice Slice
            {
            get { return _slice; }
            }

        public override Surface Surface
            {
            get { return _surface; }
            }

        public override string SurfaceID
            {
            get
                {
                // The name is read once and cached. A null name is stored as "" so it is not read
                // again on every call.
                if (_surfaceName == null)
                    {
                    _surfaceName = _surface.getName();
                    if (_surfaceName == null)
                        _surfaceName = "";
                    }

                return _surfaceName;
                }
            }

        public Well Well
            {
            get { return _well; }
            }

        public bool TrimmedPoint
            {
            get { return _trimmedPnt; }
            }

        public double MeasuredDepth
            {
            get
                {
                // The depth is computed only while it still holds the "not set" value and a well
                // is attached. Once found, it is cached.
                if ((_md == CosmoExtensions.getWellTopMdNotSetValue()) && (_well != null))
                    {
                    if (_well.isDeviatedExt())
                        {
                        // For a deviated well the depth is looked up along the well path from the
                        // point's real-space position.
                        cosmo.Point3 crsPt = getCoordsRealSpace();
                        _md = _well.findMDOfPoint(crsPt);
                        }
                    else
                        {
                        cosmo.Point3 wellHead = new cosmo.Point3();
                        if (_well.findWellHead(ref wellHead))
                            {
                            // For a vertical well the depth is the wellhead z minus the point's z.
                            // For example, a wellhead at 100 and a point at -900 give 1000.
                            _md = wellHead.z - _baseCoords.z;
                            }
                        else
                            {
                            // Stays "not set" when no wellhead is found, so a later read tries
                            // again.
                            _md = CosmoExtensions.getWellTopMdNotSetValue();
                            }
                        }
                    }

                return _md;
                }
            }

        internal void setMeasuredDepth(double md, bool userNotFeet)
            {
            // Replaces the cached depth. Any value other than "not set" is returned as is by
            // MeasuredDepth from then on.
            _md = md;
            }

        public override bool pntIsOnSlice(IXSectSlice slice)
            {
            return slice == _slice;
            }

        public override IEnumerable<IXSectSlice> getSlices()
            {
            if (_slice != null)
                return new IXSectSlice[] { _slice };
            else
                return new IXSectSlice[] { };
            }

        internal override IEnumerable<XSectSlice> getInternalSlices()
            {
            if (_slice != null)
                return new XSectSlice[] { _slice };
            else
                return new XSectSlice[] { };
            }

        /// <summary>
        /// A soft point lies on at most one slice, so its own slice is returned whatever slice is
        /// passed in.
        /// </summary>
        public override IXSectSlice getOtherSlice(IXSectSlice slice)
            {
            return _slice;
            }

        public override Point3 getBaseCoords()
            {
            // Returns null after clearDependentData has dropped the base coordinates.
            if (_baseCoords != null)
                return _baseCoords.Clone();
            else
                return null;
            }

        public override Point3 getBaseCoordsMS()
            {
            return _baseCoordsMS.Clone();
            }

        public override Point3 getCoordsRealSpace()
            {
            return _coordsRealSpace.Clone();
            }

        internal void setCoordsRealSpace(Point3 coords)
            {
            // Stored as a copy, so the caller can keep changing its own object.
            _coordsRealSpace = coords.Clone();
            }

        #endregion Methods, from IXSectPoint

        #region Methods, internal

        internal void setWell(Well well)
            {
            _well = well;
            }

        internal void setTrimmedPoint(bool isTrimmed)
            {
            _trimmedPnt = isTrimmed;
            }

        #endregion Methods

        }
    }

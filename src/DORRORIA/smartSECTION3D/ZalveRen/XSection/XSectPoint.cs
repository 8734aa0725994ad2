/*
 * Holds a cross-section point's transformed coordinates and change flags, and raises its events.
 * getCoords first asks the section's transform engine to transform the whole model. If the cache
 * is still empty after that, it transforms this point alone, then returns a copy. The transform
 * notifications clear and refill `_transCoords`, and notifyCommandDone turns the pending change
 * into one event and resets the flags. Subclasses supply base coordinates, slice membership and
 * cleanup of their own data, which Dispose calls after it has notified the projected well and the
 * slices.
 */
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using System;
using System.Runtime.CompilerServices;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    public abstract class XSectPoint : IXSectTransformablePoint
    {
        /// <summary>
        /// Backing delegate for Notify; Dispose sets it to null, so listeners get no events after
        /// disposal.
        /// </summary>
        private XSectEventHandler m_Notify;
        /// <summary>
        /// Cached transformed coordinates; null means not yet computed. getTransCoords builds it
        /// from the base coordinates, and notifyTransformBegin or notifyTransformChanged discard
        /// it.
        /// </summary>
        protected double[] _transCoords;
        protected bool _transformed = false;
        /// <summary>
        /// Starts true so the first notifyCommandDone reports the point as changed.
        /// </summary>
        protected bool _changed = true;
        /// <summary>
        /// When set, notifyCommandDone sends XSectEventObjectChangedArgs instead of
        /// XSectEventChangedArgs; it is cleared after each notifyCommandDone.
        /// </summary>
        protected bool _objChanged = false;

        private XSection _section;
        private XSectProjectedWell _projectedWell;
        /// <summary>
        /// Shared by every point subclass: the first point constructed gets id 0, the next 1, and
        /// so on.
        /// </summary>
        private static int _count = 0;
        private int _id;


        internal XSectPoint(IXSection section)
        {
            // An IXSection that is not an XSection leaves `_section` null through the `as` cast.
            this._section = section as XSection;
            this._id = _count++;
        }

        #region IXSectPoint Members

        /// <summary>
        /// Returns a copy so callers cannot alter the cache; returns null if neither transform step
        /// produced coordinates.
        /// </summary>
        public virtual double[] getCoords()
        {
            if (_transCoords == null)
            {
                _section.getTransformEngine().transformModel();
            }

            if (_transCoords == null)
            {
                // Fallback when the model transform left this point's cache empty.
                CrossSection.TransformEngine.transformPoint(this);
            }

            if (_transCoords != null)
                return _transCoords.Clone() as double[];
            return null;
        }

        /// <summary>
        /// Without an override, real-space coordinates are the same as the transformed coordinates.
        /// </summary>
        public virtual double[] getCoordsRealSpace()
        {
            return getCoords();
        }

        public event XSectEventHandler Notify
        {
            // Synchronized locks on this instance, so concurrent add and remove on the same point
            // are serialized.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_Notify += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_Notify -= value; }
        }

        public abstract mbSurfaceFeature Surface
        {
            get;
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Order matters: getSlices must run before clearDependentData, because subclasses such as
        /// XSectPointSoft answer getSlices from data that clearDependentData nulls.
        /// </summary>
        public virtual void Dispose()
        {
            _section = null;

            _transCoords = null;

            if (ProjectedWell != null)
            {
                ((XSectProjectedWell)ProjectedWell).notifyPointRemoved(this);

                IXSectSlice[] intSlices = getSlices();

                foreach (IXSectSlice slice in intSlices)
                {
                    XSectSlice curSlice = (XSectSlice)slice;
                    curSlice.handleRemoveProjectedPoint(this);
                }
            }

            clearDependentData();

            m_Notify = null;
        }

        #endregion

        public abstract bool pntIsOnSlice(IXSectSlice slice);

        public abstract IXSectSlice[] getSlices();

        public abstract IXSectSlice getOtherSlice(IXSectSlice slice);

        public abstract double[] getBaseCoords();

        public abstract double[] getBaseCoordsMS();

        #region IXSectPoint Members


        public int Id
        {
            get { return _id; }
        }

        #endregion

        #region IXSectPoint Members

        public IXSection CrossSection
        {
            get { return _section; }
        }

        internal XSection getCrossSection() { return _section; }

        public IXSectProjectedWell ProjectedWell
        {
            get { return _projectedWell; }
        }


        public bool IsProjected
        {
            get
            {
                return _projectedWell != null;
            }
        }


        #endregion

        /// <summary>
        /// A value that is not an XSectProjectedWell is stored as null, which makes IsProjected
        /// false.
        /// </summary>
        internal virtual void setProjectedWell(IXSectProjectedWell projWell)
        {
            _projectedWell = projWell as XSectProjectedWell;
        }

        internal abstract void clearDependentData();

        #region IDrawable Members

        /// <summary>
        /// Converts the transformed point to model space and draws it. Returns one handle, or an
        /// empty array when the viewer or the coordinates are null or drawPoint returns -1.
        /// </summary>
        public int[] draw(mbViewer viewer)
        {
            int ipnt = -1;
            if (viewer != null)
            {
                double[] coords = getCoords();
                if (coords != null)
                {
                    double x = coords[0];
                    double y = coords[1];
                    double z = coords[2];

                    CrossSection.Project.getCoordSystem().toModelSpace3(ref x, ref y, ref z);
                    ipnt = viewer.drawPoint(x, y, z);
                }
            }

            if (ipnt != -1)
            {
                return new int[1] { ipnt };
            }
            return new int[0];
        }

        #endregion

        #region IXSectTransformablePoint Members

        /// <summary>
        /// Returns the cached array itself, not a copy, so transform code can shift its z in place.
        /// Example: base z 1000 on a projected well with DeltaZFeet 25 gives a cached z of 1025.
        /// </summary>
        public virtual double[] getTransCoords()
        {
            if (_transCoords == null)
            {
                _transCoords = getBaseCoords();
                if (ProjectedWell != null && _transCoords != null && _transCoords.Length > 2)
                {
                    _transCoords[2] += ProjectedWell.DeltaZFeet;
                }
            }
            return _transCoords;
        }

        /// <summary>
        /// After notifyTransformComplete, later begin calls keep the existing cache; it is rebuilt
        /// only while no transform has completed.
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
        /// Fully invalidates the cache and marks the point changed, so the next notifyCommandDone
        /// reports it.
        /// </summary>
        public virtual void notifyTransformChanged()
        {
            _transformed = false;
            _transCoords = null;
            _changed = true;
        }

        public virtual bool hasBeenTransformed()
        {
            return _transformed;
        }

        #endregion

        #region XSectionPoint Members

        /// <summary>
        /// Returns the pending-change flag even when nobody listens; both flags are cleared in
        /// every case.
        /// </summary>
        internal bool notifyCommandDone()
        {
            bool changed = _changed;
            if (_changed && m_Notify != null)
            {
                if (_objChanged)
                {
                    m_Notify(this, new XSectEventObjectChangedArgs(CrossSection, this));
                }
                else
                {
                    m_Notify(this, new XSectEventChangedArgs(CrossSection, this));
                }
            }
            _changed = false;
            _objChanged = false;
            return changed;
        }

        protected void fireNotify(XSectEventArgs args)
        {
            if (m_Notify != null)
                m_Notify(this, args);
        }


        #endregion

        /// <summary>
        /// Undoes the section transform, using the slice-specific reverse when a slice is given and
        /// the section-wide overload otherwise, then projects the point onto the well if the point
        /// is projected.
        /// </summary>
        protected void transformCoordsToRealSpace(IXSectSlice slice, ref double x, ref double y, ref double z)
        {
            if (slice != null)
            {
                CrossSection.TransformEngine.revTransformPoint(slice, ref x, ref y, ref z);
            }
            else
            {
                CrossSection.TransformEngine.revTransformPoint(ref x, ref y, ref z);
            }

            if (_projectedWell != null)
            {
                _projectedWell.projectPntToWell(ref x, ref y, ref z);
            }
        }
    }
}

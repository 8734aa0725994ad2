/*
 * Represents a missing top in a cross-section. All its slice membership and coordinates come from
 * a linked well top. It owns wrappers for the model's restored tops and keeps them in step. When
 * the observer reports that a restored top was added or removed, the model's current list is
 * compared with the owned list. New wrappers are created, projected to the first slice and
 * announced to the section, and stale ones are removed from the slice and disposed. Projection and
 * transform notifications are passed to every restored top before the base class handles them.
 * `Dispose` raises the removed event, stops observing and disposes the owned restored tops.
 */
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    using System;
    using System.Collections;
    using DORRORIA.smartSECTION3D.ZalveRen.Common;

    /// <summary>
    /// Wrapped mbMissingTop point in cross-section space
    /// </summary>
    public class XSectPointMissingTop : XSectPoint, IXSectPointMissingTop
    {
        private mbMissingTop _missingTop;
        private XSectPointWelltop _linkedTop;
        /// <summary>
        /// Holds `XSectPointRestoredTop` wrappers, matched to model restored tops by reference.
        /// </summary>
        private ArrayList _restoredTops; // XSectPointRestoredTop
        /// <summary>
        /// Watches the wrapped missing top so that removal and restored-top changes reach
        /// `handleMbEvent`.
        /// </summary>
        private SS3DMbObserver _observer;

        /// <summary>
        /// Ctor for dependent missing tops
        /// </summary>
        internal XSectPointMissingTop(XSection section, XSectPointWelltop linkedTop, mbMissingTop missingTop)
            : base(section)
        {
            // The list must exist before `notifyRestoredTopAdded` fills it and before
            // `setProjectedWell` loops over it.
            _restoredTops = new ArrayList();

            _missingTop = missingTop;
            _linkedTop = linkedTop;
            if (linkedTop.ProjectedWell != null)
            {
                // At this point no restored tops exist yet, so only the base projection is set;
                // the restored tops created next copy it.
                setProjectedWell(linkedTop.ProjectedWell);
            }

            // Find restored welltops
            notifyRestoredTopAdded();

            // Observation starts only after the initial restored tops are built.
            _observer = new SS3DMbObserver(this, new mbObservable[] { _missingTop });
        }

        /// <summary>
        /// Ctor for independent missing tops
        /// </summary>
        internal XSectPointMissingTop(
            XSection section,
            XSectPointWelltop wellTop,
            mbSurfaceFeature surf,
            double percentGap,
            mbProperty prop)
            : base(section)
        {
            _restoredTops = new ArrayList();

            // Unlike the other constructor, this one creates a new missing top in the model
            // through the well top, instead of wrapping an existing one.
            _missingTop = wellTop.WellTop.newMbMissingTop(surf, prop, percentGap);
            _linkedTop = wellTop;
            if (wellTop.ProjectedWell != null)
            {
                setProjectedWell(wellTop.ProjectedWell);
            }

            // Find restored welltops
            notifyRestoredTopAdded();

            _observer = new SS3DMbObserver(this, new mbObservable[] { _missingTop });
        }

        public mbMissingTop MissingTop
        {
            get
            {
                return _missingTop;
            }
        }

        public mbWellTop LinkedTop
        {
            get
            {
                return _missingTop.getLinkedWellTop();
            }
            set
            {
                _missingTop.setLinkedWellTop(value);
            }
        }

        public override mbSurfaceFeature Surface
        {
            get
            {
                return _missingTop.getSurfaceFeature();
            }
        }

        public mbProperty Property
        {
            get
            {
                return _missingTop.getProperty();
            }
            set
            {
                _missingTop.setProperty(value);
            }
        }

        public double PercentGap
        {
            get
            {
                return _missingTop.getPercentGap();
            }
            set
            {
                double percent = value;
                // Clamps to the range 0 to 1, so 1.5 is stored as 1.0 and -0.2 as 0.
                percent = Math.Max(0, percent);
                percent = Math.Min(percent, 1.0);
                _missingTop.setPercentGap(percent);
            }
        }

        public void deleteFromModel()
        {
            if (_missingTop != null)
            {
                // Deletes only the model object; `handleMbEvent` disposes this wrapper when an
                // `mbRemoved` event arrives.
                _missingTop.deleteFromModel();
            }
        }

        public override void Dispose()
        {
            // Call Dispose more than once only if subsequent calls have no effect.
            if (_observer != null)
            {
                // The null observer guard makes repeated calls no-ops; listeners are told first,
                // while the references are still set.
                fireNotify(new XSectEventRemovedArgs(CrossSection, this));

                if (_observer != null)
                {
                    _observer.Dispose();
                }
                _observer = null;

                // Each restored top raises its own removed event as it is disposed.
                foreach (XSectPointRestoredTop rt in _restoredTops)
                {
                    rt.Dispose();
                }
                _restoredTops.Clear();

                _missingTop = null;
                base.Dispose();
            }
        }

        internal override void clearDependentData()
        {
        }

        internal override void setProjectedWell(IXSectProjectedWell projWell)
        {
            // Restored tops are re-projected first, so they follow the same well as this point.
            foreach (XSectPointRestoredTop rt in _restoredTops)
            {
                rt.setProjectedWell(projWell);
            }

            base.setProjectedWell(projWell);
        }

        #region IMbObserver Members

        public void handleMbEvent(mbEvent evnt, mbObservable obj)
        {
            if (evnt is mbRemoved)
            {
                Dispose();
            }
            else if (evnt is mbRestoredTopAdded)
            {
                notifyRestoredTopAdded();
            }
            else if (evnt is mbRestoredTopRemoved)
            {
                notifyRestoredTopRemoved();
            }
        }

        #endregion

        /// <summary>
        /// Update the array of restored tops
        /// </summary>
        private void notifyRestoredTopAdded()
        {
            ArrayList mbRestoredTops = new ArrayList();
            MissingTop.findRestoredTops(mbRestoredTops);
            // Each model restored top is searched for linearly among the owned wrappers, so only
            // unmatched ones get a new wrapper; duplicate events add nothing.
            foreach (mbRestoredTop mbrt in mbRestoredTops)
            {
                bool exists = false;
                foreach (XSectPointRestoredTop rt in _restoredTops)
                {
                    if (rt.RestoredTop == mbrt)
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    XSection xsect = CrossSection as XSection;
                    XSectPointRestoredTop rt = new XSectPointRestoredTop(xsect, this, mbrt);
                    _restoredTops.Add(rt);

                    // If this missing top is projected to a slice,
                    // also project this restored top
                    if (ProjectedWell != null)
                    {
                        rt.setProjectedWell(ProjectedWell);
                        IXSectSlice[] slices = getSlices();
                        if (slices.Length > 0)
                        {
                            XSectSlice xslice = slices[0] as XSectSlice;
                            xslice.handleAddProjectedPoint(rt);
                        }
                    }

                    // Tell composite cross-section this new point belongs to it
                    xsect.notifyNewPoint(rt);
                }
            }
        }

        /// <summary>
        /// Update the array of restored tops
        /// </summary>
        private void notifyRestoredTopRemoved()
        {
            // Find current mb restored tops
            ArrayList mbRestoredTops = new ArrayList();
            MissingTop.findRestoredTops(mbRestoredTops);

            // Find tops we own but mb no longer has
            ArrayList removeList = new ArrayList();
            // Starts from every owned wrapper and removes each one that still matches a model
            // restored top; what remains is stale.
            removeList.AddRange(_restoredTops);
            foreach (mbRestoredTop mbrt in mbRestoredTops)
            {
                foreach (XSectPointRestoredTop rt in removeList)
                {
                    if (rt.RestoredTop == mbrt)
                    {
                        removeList.Remove(rt);
                        // The `break` is required because removing from `removeList` while
                        // enumerating it would fail on the next iteration.
                        break;
                    }
                }
            }

            // Identify restored tops no longer applicable
            foreach (XSectPointRestoredTop rt in removeList)
            {
                // Stale wrappers are dropped from the list and the slice, then disposed.
                _restoredTops.Remove(rt);

                // Remove from projected slice
                if (ProjectedWell != null)
                {
                    IXSectSlice[] slices = getSlices();
                    if (slices.Length > 0)
                    {
                        XSectSlice xslice = slices[0] as XSectSlice;
                        xslice.handleRemoveProjectedPoint(rt);
                    }
                }
                // Disposed only after it has been taken out of the list and the slice, so nothing
                // still refers to it.
                rt.Dispose();
            }
        }

        public override void notifyTransformBegin()
        {
            // Transform notifications reach the restored tops before this point, matching the
            // order used for projection.
            foreach (XSectPointRestoredTop rt in _restoredTops)
            {
                rt.notifyTransformBegin();
            }
            base.notifyTransformBegin();
        }

        public override void notifyTransformComplete()
        {
            foreach (XSectPointRestoredTop rt in _restoredTops)
            {
                rt.notifyTransformComplete();
            }
            base.notifyTransformComplete();
        }

        public override void notifyTransformChanged()
        {
            foreach (XSectPointRestoredTop rt in _restoredTops)
            {
                rt.notifyTransformChanged();
            }
            base.notifyTransformChanged();
        }

        /// <summary>
        /// Similar to mbSurfaceFeature.hasPointOnSlice()
        /// </summary>
        public override bool pntIsOnSlice(IXSectSlice slice)
        {
            // A missing top has no slice membership of its own; it shares that of the linked well
            // top.
            return _linkedTop.pntIsOnSlice(slice);
        }

        /// <summary>
        /// Similar to mbSurfaceFeature.getParamSlice()
        /// </summary>
        public override IXSectSlice[] getSlices()
        {
            return _linkedTop.getSlices();
        }

        /// <summary>
        /// Similar to mbSinglePoint.onOtherParamSlice( mbParamSlice )
        /// </summary>
        public override IXSectSlice getOtherSlice(IXSectSlice slice)
        {
            return _linkedTop.getOtherSlice(slice);
        }

        public IXSectPointRestoredTop[] findRestoredTops()
        {
            // Returns a snapshot, so callers cannot change the owned list.
            IXSectPointRestoredTop[] resTops = new IXSectPointRestoredTop[_restoredTops.Count];
            _restoredTops.CopyTo(resTops);
            return resTops;
        }

        /// <summary>
        /// Get untransformed coordinates
        /// </summary>
        public override double[] getBaseCoords()
        {
            // The missing top sits at the linked well top's location in every coordinate space.
            return _linkedTop.getBaseCoords();
        }

        public override double[] getBaseCoordsMS()
        {
            return _linkedTop.getBaseCoordsMS();
        }

        public override double[] getCoordsRealSpace()
        {
            return _linkedTop.getCoordsRealSpace();
        }
    }
}

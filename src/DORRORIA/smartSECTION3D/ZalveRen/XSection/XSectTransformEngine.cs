using System;
using System.Collections;

using mbCommonObjects;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    /// <summary>
    /// Provides base class for all XSectEventXXX classes.
    /// </summary>
    public class XSectEventArgs
    {
        IXSection _section;
        Object  _target;

        public XSectEventArgs (IXSection xsect, Object target)
        {
            _section = xsect;
            _target  = target;
        }

        /// <summary>
        /// Get the Cross Section.
        /// </summary>
        public IXSection CrossSection
        {
            get { return _section; }
        }

        public Object Target
        {
            get { return _target; }
        }
    }

    /// <summary>
    /// Provides base class for all XSectEventChangedXXX classes.
    /// </summary>
    public class XSectEventChangedArgs : XSectEventArgs
    {

        public XSectEventChangedArgs(IXSection xsect, Object target)
            : base (xsect, target)
        {

        }
    }

    /// <summary>
    /// Provides base class for all XSectEventPntCrvXXX classes.
    /// </summary>
    public class XSectEventPntCrvChangedArgs : XSectEventChangedArgs
    {

        public XSectEventPntCrvChangedArgs(IXSection xsect, IXSectPoint target)
            : base (xsect, target)
        {
        }
    }

    public class XSectTransformEngine : IXSectTransformEngine
    {

        XSection _section;
        bool _throwOnInvalid;
        mbCommonObjects.mbDoubleVector[] _compTransData; // one per slice

        // Allow for non thread safe collection here as updates outside of read actions
        ArrayList _transforms = new ArrayList();
        ArrayList _stratHangTransforms = new ArrayList();
        ArrayList _unconstrainedTransforms = new ArrayList();

        bool _transformed;

        internal XSectTransformEngine(XSection section)
        {
            _section = section;
            _throwOnInvalid = false;
        }

        public bool ThrowOnInvalidTransform
        {
            get { return _throwOnInvalid; }
            set { _throwOnInvalid = value; }
        }

        internal void Dispose()
        {
            // Remove each transform, which removes that list entry
            while (_transforms.Count > 0)
            {
                ((IXSectTransform)(_transforms[_transforms.Count - 1]) ).Dispose();
            }
            while (_stratHangTransforms.Count > 0)
            {
                ((IXSectTransform)(_stratHangTransforms[_stratHangTransforms.Count - 1])).Dispose();
            }
            while (_unconstrainedTransforms.Count > 0)
            {
                ((IXSectTransform)(_unconstrainedTransforms[_unconstrainedTransforms.Count - 1])).Dispose();
            }
            _section = null;
        }

        public bool transformsPresent()
        {
            int count = _transforms.Count + _stratHangTransforms.Count
                + _unconstrainedTransforms.Count;
            return (count > 0);
        }

        public void addTransform(IXSectTransform transform)
        {
            if (transform != null)
            {
                // Must not be in 2 lists or transformation gets crazy
                if (_transforms.Contains(transform))
                {
                    _transforms.Remove(transform);
                }
                else
                    if (_stratHangTransforms.Contains(transform))
                    {
                        _stratHangTransforms.Remove(transform);
                    }
                    else
                        if (_unconstrainedTransforms.Contains(transform))
                        {
                            _unconstrainedTransforms.Remove(transform);
                        }

                // In order of executon for transforms.
                if (transform is XSectTranVirtualDatum)
                {
                    _unconstrainedTransforms.Add(transform);
                }
                else
                    if (transform is XSectTranStratDatum)
                    {
                        _stratHangTransforms.Add(transform);
                    }
                    else
                    {
                        _transforms.Add(transform);
                    }
                // Any add, including a re-add, invalidates the cached transformed model.
                _section.notifyTransformChanged();
            }
        }

        public void removeTransform(IXSectTransform transform)
        {
            if (transform != null)
            {
                bool removed = false;
                if (_transforms.Contains(transform))
                {
                    _transforms.Remove(transform);
                    removed = true;
                }
                else if (_unconstrainedTransforms.Contains(transform))
                {
                    _unconstrainedTransforms.Remove(transform);
                    removed = true;
                }
                else if (_stratHangTransforms.Contains(transform))
                {
                    _stratHangTransforms.Remove(transform);
                    removed = true;
                }

                // Removing a transform that is not present raises no change notification.
                if (removed)
                {
                    _section.notifyTransformChanged();
                }
            }
        }

        public IXSectTransform[] getTransforms()
        {
            IXSectTransform[] transforms = new IXSectTransform[_transforms.Count + _stratHangTransforms.Count
                 + _unconstrainedTransforms.Count];
            // The returned array follows execution order: general, strat hang, then unconstrained.
            _transforms.CopyTo(transforms);
            _stratHangTransforms.CopyTo(transforms, _transforms.Count);
            _unconstrainedTransforms.CopyTo(transforms, _stratHangTransforms.Count + _transforms.Count);
            return transforms;
        }

        #region IXSectTransformEngine Members

        /// <summary>
        /// The cross section associated with this transform engine
        /// </summary>
        public IXSection CrossSection
        {
            get { return _section; }
        }

        /// <summary>
        /// Transform the XSect Point according to the transform engine rules (if any)
        /// </summary>
        /// <param name="point">The point to transform</param>
        public void transformPoint(IXSectPoint point)
        {
            transformModel(); // Will check to see if already done

            XSectPoint pnt = point as XSectPoint;

            // Don't allow circular movement!
            if (pnt == null || pnt.hasBeenTransformed())
            {
                return;
            }

            // Cock up that we are about to transform the point
            pnt.notifyTransformBegin();

            IXSectSlice slice = null;
            IXSectSlice[] slices = point.getSlices();
            // A point attached to slices uses its first slice. A free point is located from its
            // base coordinates, falling back to the closest slice.
            if (slices.Length > 0)
            {
                // Use existing owner if any
                slice = slices[0];
            } else
            {
                // Owns itself - test hydrostrat
                double[] xy = point.getBaseCoords();
                slices = _section.findSlicesForPoint(xy[0], xy[1]);
                if (slices.Length > 0)
                {
                    slice = slices[0];
                } else
                {
                    slice = _section.findClosestSlice (xy[0], xy[1]);
                }
            }
            slice = findNonNullSlice(slice);

            if (slice != null && !slice.IsNull)
            {
                // The transformed coordinates are changed in place inside the point's own array.
                double[] xyz = pnt.getTransCoords();
                transformPoint(slice, ref xyz[0], ref xyz[1], ref xyz[2]);
            }
            pnt.notifyTransformComplete();
        }

		/// <summary>
		/// Transform the given point according to the transform engine rules (if any)
        /// The given coordinates will be altered by the transformation
		/// </summary>
        /// <param name="xCoord">The X coordinate of a point to transform</param>
        /// <param name="yCoord">The Y coordinate of a point to transform</param>
        /// <param name="zCoord">The Z coordinate mapped to a point to transform</param>
		public void transformPoint(ref double xCoord, ref double yCoord, ref double zCoord)
        {
            IXSectSlice[] slices = _section.findSlicesForPoint(xCoord, yCoord);
            IXSectSlice slice = (slices.Length > 0) ? slices[0] : null;

            // no stratigraphy - find closest
            if (slice == null)
            {
                slice = _section.findClosestSlice(xCoord, yCoord);
            }

            transformPoint (slice, ref xCoord, ref yCoord, ref zCoord);
        }

		/// <summary>
		/// Transform the given point according to the transform engine rules (if any)
        /// The given coordinates will be altered by the transformation
		/// </summary>
        /// <param name="slice">The slice to which this point is attached</param>
        /// <param name="xCoord">The X coordinate of a point to transform</param>
        /// <param name="yCoord">The Y coordinate of a point to transform</param>
        /// <param name="zCoord">The Z coordinate mapped to a point to transform</param>
		public void transformPoint(IXSectSlice slice, ref double xCoord, ref double yCoord, ref double zCoord)
        {
            transformModel();
            IXSectSlice slc = findNonNullSlice(slice);
            // If no usable slice exists, the coordinates are left unchanged.
            if (slc == null || slc.IsNull)
            {
                return;
            }

            // Application order is fixed by list: general transforms, then strat datum hang, then
            // virtual datum. Within each list, transforms run in the order they were added.
            foreach (IXSectTransform transform in _transforms)
            {
                transform.transformPoint (slc, ref xCoord, ref yCoord, ref zCoord);
            }
            foreach (IXSectTransform transform in _stratHangTransforms)
            {
                transform.transformPoint (slc, ref xCoord, ref yCoord, ref zCoord);
            }
            foreach (IXSectTransform transform in _unconstrainedTransforms)
            {
                transform.transformPoint (slc, ref xCoord, ref yCoord, ref zCoord);
            }
        }

        /// <summary>
        /// Transform a point back to the it's original coordinates (independent of stratigrpahy).
        /// This is not accurate for vertical datum unless the XY in the model is not fully transformed yet.
        /// Vertical datum is dependent on the X-Y coordinates of the point.
        /// </summary>
        /// <param name="xCoord">The X coordinate of a point to transform back to original position</param>
        /// <param name="yCoord">The Y coordinate of a point to transform back to original position</param>
        /// <param name="zCoord">The Z coordinate of a point to transform back to original position</param>
        public void revTransformPoint(ref double xCoord, ref double yCoord, ref double zCoord)
        {
            IXSectSlice[] slices = _section.findSlicesForPoint(xCoord, yCoord);
            IXSectSlice slice = (slices.Length > 0) ? slices[0] : null;

            // no stratigraphy - find closest
            if (slice == null)
            {
                slice = _section.findClosestSlice(xCoord, yCoord);
            }

            revTransformPoint(slice, ref xCoord, ref yCoord, ref zCoord);
        }

        /// <summary>
        /// Transform a point back to the it's original coordinates but with particular slice stratigraphy
        /// </summary>
        /// <param name="slice">The slice to which this point is attached</param>
        /// <param name="xCoord">The X coordinate of a point to transform back to original position</param>
        /// <param name="yCoord">The Y coordinate of a point to transform back to original position</param>
        /// <param name="zCoord">The Z coordinate of a point to transform back to original position</param>
        public void revTransformPoint(IXSectSlice slice, ref double xCoord, ref double yCoord, ref double zCoord)
        {
            transformModel();
            IXSectSlice slc = findNonNullSlice(slice);
            if (slc == null || slc.IsNull)
            {
                return;
            }
            
            // The reverse must undo the lists in the opposite order of transformPoint, and each
            // list back to front, or the non-commuting transforms give the wrong position.
            for (int i = _unconstrainedTransforms.Count - 1; i >= 0; i--)
            {
                (_unconstrainedTransforms[i] as IXSectTransform).revTransformPoint(slc, ref xCoord, ref yCoord, ref zCoord);
            }
            for (int i = _stratHangTransforms.Count - 1; i >= 0; i--)
            {
                (_stratHangTransforms[i] as IXSectTransform).revTransformPoint(slc, ref xCoord, ref yCoord, ref zCoord);
            }
            for (int i = _transforms.Count - 1; i >= 0; i--)
            {
                (_transforms[i] as IXSectTransform).revTransformPoint(slc, ref xCoord, ref yCoord, ref zCoord);
            }
        }

        internal void initCompositeData (IXSectSlice[] slices)
        {
            // slices ordered by slice index from left to right
            // This routine only called when not transformed
            _compTransData = new mbDoubleVector[slices.Length];
            // The slice index is used directly as the array position, so every index must lie in
            // 0..slices.Length-1. A gap in the indices leaves a null entry that
            // getCompositeOffsetData would then read.
            foreach (XSectSlice slice in slices)
            {
                int index = slice.getSliceIdx();
                mbDoubleVector cldata = new mbDoubleVector();
                _compTransData[index] = cldata;
                cldata.AddRange(slice.findStartPoint());
                cldata.Add(0.0); // Dist along slice's curve (<=0)
                cldata.AddRange(slice.findEndPoint());
                cldata.Add(0.0);
            }
        }
        internal mbDoubleVector getCompData (XSectSlice slice)
        {
            return _compTransData[slice.getSliceIdx()];
        }
        public double[] getCompositeOffsetData()
        {
            mbDoubleVector data = new mbDoubleVector();
            foreach (mbDoubleVector cldata in _compTransData)
            {
                bool noVert = false;
                // An empty record is copied whole, which adds nothing to the output.
                if (cldata.Count != 0)
                {
                    // Each per-slice record is x, y, z triples: start X and Y (findStartPoint
                    // gives two values), its distance, then the same for the end, so Count-3 and
                    // Count-2 are the last X and Y. With 6 values, indices 3 and 4 are compared
                    // with indices 0 and 1.
                    double xdiff = Math.Abs(cldata[cldata.Count - 3] - cldata[0]);
                    double ydiff = Math.Abs(cldata[cldata.Count - 2] - cldata[1]);
                    if (xdiff + ydiff == 0.0)
                    {
                        noVert = true;
                    }
                 }
                if (!noVert)
                {
                    data.AddRange(cldata);
                } else
                {
                    // When start and end share X and Y, the start point's triple is skipped and
                    // only the rest goes out. For a 6-value record this emits 3 values.
                    for (int i = 3; i < cldata.Count; i++)
                    {
                        data.Add(cldata[i]);
                    }
                }
            }
            double[] dataArr = new double[data.Count];
            data.CopyTo(dataArr);
            return dataArr;
        }
        public double[] getCompositeOffsetData(IXSectSlice slice)
        {
            // The slice must be an XSectSlice and transformModel must already have run, since
            // _compTransData is null until then.
            int idx = (slice as XSectSlice).getSliceIdx();
            double[] dataArr = new double[_compTransData[idx].Count];
            _compTransData[idx].CopyTo(dataArr);
            return dataArr;
        }
        internal void transformModel()
        {
            // Send notification for other processes such as Composite Line management
            if (_transformed)
            {
                return;
            }

            _section.notifyTransformBegin();

            IXSectSlice[] slices = _section.findSlices();
            // Cock up that we are about to transform the slice
            foreach (XSectSlice slice in slices)
            {
                slice.notifyTransformBegin();
            }

            // The flag is set before the transforms run so that revTransPointFromTransform and
            // revTransPointFromToTransform, which they call back into, pass their guard, and so
            // that transformPoint calls made during applyTransform return early from
            // transformModel instead of recursing.
            _transformed = true;

            // Setup initial composite line data and then transform it
            initCompositeData(slices);

            // Order matters, as each point is first transformed, then used
            foreach (XSectTransform transform in _transforms)
            {
                transform.applyTransform(slices);
            }
            foreach (XSectTransform transform in _stratHangTransforms)
            {
                transform.applyTransform(slices);
            }
            foreach (XSectTransform transform in _unconstrainedTransforms)
            {
                transform.applyTransform(slices);
            }
            foreach (XSectSlice slice in slices)
            {
                slice.notifyTransformComplete();    
            }
        }

        // notification from tran
        internal void revTransPointFromTransform(IXSectTransform transform, IXSectSlice slice,
            ref double xCoord, ref double yCoord, ref double zCoord)
        {
            if (!_transformed)
            {
                // Only valid while transformModel has set _transformed, which is to say from
                // inside a transform's applyTransform.
                throw new Exception("Must only be used in the transform process");
            }

            IXSectSlice slc = findNonNullSlice(slice);
            if (slc == null || slc.IsNull)
            {
                return;
            }

            bool onNextTransform = false;
            // transform insert after known transform in a list
            for (int i = _unconstrainedTransforms.Count - 1; i >= 0; i--)
            {
                IXSectTransform tr = _unconstrainedTransforms[i] as IXSectTransform;
                if (onNextTransform)
                {
                    tr.revTransformPoint(slc, ref xCoord, ref yCoord, ref zCoord);
                }
                else if (tr == transform)
                {
                    onNextTransform = true;
                }
            }
            for (int i = _stratHangTransforms.Count - 1; i >= 0; i--)
            {
                IXSectTransform tr = _stratHangTransforms[i] as IXSectTransform;
                if (onNextTransform)
                {
                    tr.revTransformPoint(slc, ref xCoord, ref yCoord, ref zCoord);
                }
                else if (tr == transform)
                {
                    onNextTransform = true;
                }
            }
            for (int i = _transforms.Count - 1; i >= 0; i--)
            {
                IXSectTransform tr = _transforms[i] as IXSectTransform;
                if (onNextTransform)
                {
                    tr.revTransformPoint(slc, ref xCoord, ref yCoord, ref zCoord);
                }
                else if (tr == transform)
                {
                    onNextTransform = true;
                }
            }
        }

         // notification from tran of 'range' of transforms that sould be used
        internal void revTransPointFromToTransform(IXSectTransform fromTrans, IXSectTransform toTrans,
            IXSectSlice slice, ref double xCoord, ref double yCoord, ref double zCoord)
        {
            if (!_transformed)
            {
                throw new Exception("Must only be used in the transform process");
            }

            IXSectSlice slc = findNonNullSlice(slice);
            if (slc == null || slc.IsNull)
            {
                return;
            }

            ArrayList[] transLists = new ArrayList[3] {_unconstrainedTransforms, _stratHangTransforms,  
                _transforms};
            // The range runs from the first transform after fromTrans up to and including toTrans,
            // in reverse order of application. toTrans is itself undone when it comes after
            // fromTrans. If toTrans is reached first, the method returns without undoing anything.
            bool onNextTransform = false;
            // transform insert after known transform in a list
            for (int i = 0; i < 3; i++)
            {
                ArrayList list = transLists[i];

                for (int j = list .Count - 1; j >= 0; j--)
                {
                    IXSectTransform tr = list[j] as IXSectTransform;
                    if (onNextTransform)
                    {
                        tr.revTransformPoint(slc, ref xCoord, ref yCoord, ref zCoord);
                    }
                    // Setting the flag after the revTransformPoint check means fromTrans itself is
                    // never undone.
                    if (tr == fromTrans)
                    {
                        onNextTransform = true;
                    }
                    if (tr == toTrans)
                    {
                        return;
                    }
                }
            }
        }

        internal void notifyTransformChanged()
        {
            if (_transformed)
            {
                // Caches are cleared only when a model had been built. The next transform call
                // rebuilds everything through transformModel.
                _transformed = false;
                foreach (XSectTransform transform in _transforms)
                {
                    transform.clearCache();
                }
                foreach (XSectTransform transform in _stratHangTransforms)
                {
                    transform.clearCache();
                }
                foreach (XSectTransform transform in _unconstrainedTransforms)
                {
                    transform.clearCache();
                }
            }  
        }

        private IXSectSlice findNonNullSlice(IXSectSlice slice)
        {
            // A null slice is returned unchanged. A non-null IsNull slice is replaced by the
            // nearest usable slice, searching to the left first, then to the right.
            if (slice == null || (!slice.IsNull) )
            {
                return slice;
            }
            int idx = (slice as XSectSlice).getSliceIdx();
            IXSectSlice[] slices = CrossSection.findSlices();
            for (int i = idx - 1; i >= 0; i--)
            {
                if (!slices[i].IsNull)
                {
                    return slices[i];
                }
            }
            for (int i = idx + 1; i < slices.Length; i++)
            {
                if (!slices[i].IsNull)
                {
                    return slices[i];
                }
            }
            // If every slice is null, the original null slice is returned, and callers then skip
            // the transform.
            return slice;
        }
        #endregion
    }
}

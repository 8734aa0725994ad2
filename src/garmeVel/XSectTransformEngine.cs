/*
 * Runs the coordinate transforms registered on one cross-section and keeps per-slice composite
 * offset data. Transforms live in three ordered groups: virtual-datum transforms, strat-datum
 * transforms and all others. Forward transforms run the others first, then strat-datum, then
 * virtual-datum, and reverse transforms undo them in the opposite order. Every point query first
 * calls transformModel, which lazily applies each transform to all slices once and caches the
 * result until a change to the transform set calls notifyTransformChanged.
 */
using cosmo;
using ggx.Infrastructure.Shared;
using gsSS3DCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace garmeVel
{
    public class XSectTransformEngine : IXSectTransformEngine
    {
        private XSection _section;
        private List<IXSectTransform> _transforms = new List<IXSectTransform>();
        private List<IXSectTransform> _stratHangTransforms = new List<IXSectTransform>();
        private List<IXSectTransform> _unconstrainedTransforms = new List<IXSectTransform>();
        private bool _throwOnInvalid;
        private List<List<Point3>> _compTransData;
        private bool _transformed;
        private bool _transforming;

        /// <summary>
        /// Invalid transforms do not throw by default until ThrowOnInvalidTransform is set.
        /// </summary>
        internal XSectTransformEngine( XSection section )
        {
            _section = section;
            _throwOnInvalid = false;
        }

        public bool ThrowOnInvalidTransform
        {
            get { return _throwOnInvalid; }
            set { _throwOnInvalid = value; }
        }

        /// <summary>
        /// Each loop keeps calling Dispose on the last entry until the list is empty, so it ends
        /// only if disposing a transform takes it out of that list.
        /// </summary>
        internal void Dispose()
        {
            while( _transforms.Count > 0 )
            {
                _transforms[_transforms.Count - 1].Dispose();
            }
            while( _stratHangTransforms.Count > 0 )
            {
                _stratHangTransforms[_stratHangTransforms.Count - 1].Dispose();
            }
            while( _unconstrainedTransforms.Count > 0 )
            {
                _unconstrainedTransforms[_unconstrainedTransforms.Count - 1].Dispose();
            }

            _section = null;
        }

        public bool transformsPresent()
        {
            int t = _transforms.Count + _stratHangTransforms.Count + _unconstrainedTransforms.Count;
            return( t > 0 );
        }

        /// <summary>
        /// Adding a transform already held first removes it from whichever group holds it, so
        /// re-adding moves it to the end of its group and it is never held twice.
        /// </summary>
        public void addTransform( IXSectTransform transform )
        {
            if( transform != null )
            {
                if( _transforms.Contains( transform ) )
                {
                    _transforms.Remove( transform );
                }
                else
                    if( _stratHangTransforms.Contains( transform ) )
                    {
                        _stratHangTransforms.Remove( transform );
                    }
                    else
                        if( _unconstrainedTransforms.Contains( transform ) )
                        {
                            _unconstrainedTransforms.Remove( transform );
                        }

                // The type tests run in order: a virtual datum goes to the unconstrained group, a
                // strat datum to the strat-hang group, and anything else to the general group.
                if( transform is XSectTranVirtualDatum )
                {
                    _unconstrainedTransforms.Add( transform );
                }
                else
                    if( transform is XSectTranStratDatum )
                    {
                        _stratHangTransforms.Add( transform );
                    }
                    else
                    {
                        _transforms.Add( transform );
                    }
                _section.notifyTransformChanged();
            }
        }

        /// <summary>
        /// The section is only notified when a group actually held the transform, so removing an
        /// unknown transform leaves the cached model intact.
        /// </summary>
        public void removeTransform( IXSectTransform transform )
        {
            if( transform != null )
            {
                bool removed = false;
                if( _transforms.Contains( transform ) )
                {
                    _transforms.Remove( transform );
                    removed = true;
                }
                else
                    if( _unconstrainedTransforms.Contains( transform ) )
                    {
                        _unconstrainedTransforms.Remove( transform );
                        removed = true;
                    }
                    else
                        if( _stratHangTransforms.Contains( transform ) )
                        {
                            _stratHangTransforms.Remove( transform );
                            removed = true;
                        }
                if( removed )
                {
                    _section.notifyTransformChanged();
                }
            }
        }

        /// <summary>
        /// The array follows application order; with 2 general, 1 strat-hang and 3 unconstrained
        /// transforms it holds them at indexes 0–1, 2 and 3–5.
        /// </summary>
        public IXSectTransform[] getTransforms()
        {
            IXSectTransform[] list = new IXSectTransform[_transforms.Count + _stratHangTransforms.Count + _unconstrainedTransforms.Count];
            _transforms.CopyTo( list );
            _stratHangTransforms.CopyTo( list, _transforms.Count );
            _unconstrainedTransforms.CopyTo( list, _stratHangTransforms.Count + _transforms.Count );
            return list;
        }

        public IXSection CrossSection
        {
            get { return _section; }
        }

        /// <summary>
        /// Points that are not XSectPoint, or were already transformed, are returned unchanged.
        /// </summary>
        public void transformPoint( IXSectPoint point )
        {
            transformModel();
            XSectPoint np = point as XSectPoint;
            if( np == null || np.hasBeenTransformed() )
            {
                return;
            }

            np.notifyTransformBegin();

            // The slice comes from the first slice the point lists, else the first slice
            // containing its base 2D coordinates, else the closest slice, and a null slice is then
            // swapped for its nearest non-null neighbour.
            IXSectSlice slice = null;
            IEnumerable<IXSectSlice> slices = point.getSlices();
            if( slices.Any() )
            {
                slice = slices.First();
            }
            else
            {
                Point2 p2 = point.getBaseCoords().ToPoint2();
                slices = CrossSection.findSlicesForPoint( p2 );
                if( slices.Any() )
                {
                    slice = slices.First();
                }
                else
                {
                    slice = _section.findClosestSlice( p2 );
                }
            }
            slice = findNonNullSlice( slice );
            if( slice != null && !slice.IsNull )
            {
                Point3 c = np.getTransCoords();
                transformPoint( slice, ref c );
            }

            np.notifyTransformComplete();
        }

        /// <summary>
        /// The slice is the first one containing the point's 2D position, or the closest slice when
        /// none contains it.
        /// </summary>
        public void transformPoint( ref Point3 coord )
        {
            IXSectSlice[] slices = _section.findSlicesForPoint( coord.ToPoint2() );
            IXSectSlice slice = slices.Length > 0 ? slices[0] : null;
            if( slice == null )
            {
                slice = _section.findClosestSlice( coord.ToPoint2() );
            }
            transformPoint( slice, ref coord );
        }

        /// <summary>
        /// A missing slice, or one with no non-null neighbour, leaves coord unchanged.
        /// </summary>
        public void transformPoint( IXSectSlice slice, ref Point3 coord )
        {
            transformModel();
            IXSectSlice sl = findNonNullSlice( slice );
            if( sl == null || sl.IsNull )
            {
                return;
            }

            foreach( IXSectTransform trans in _transforms )
            {
                trans.transformPoint( sl, ref coord );
            }
            foreach( IXSectTransform trans in _stratHangTransforms )
            {
                trans.transformPoint( sl, ref coord );
            }
            foreach( IXSectTransform trans in _unconstrainedTransforms )
            {
                trans.transformPoint( sl, ref coord );
            }
        }

        /// <summary>
        /// Slice choice matches the forward overload, so a point transformed and then reversed
        /// through the same slice is handled by the same transforms.
        /// </summary>
        public void revTransformPoint( ref Point3 coord )
        {
            IXSectSlice[] slices = _section.findSlicesForPoint( coord.ToPoint2() );
            IXSectSlice slice = slices.Length > 0 ? slices[0] : null;
            if( slice == null )
            {
                slice = _section.findClosestSlice( coord.ToPoint2() );
            }
            revTransformPoint( slice, ref coord );
        }

        public void revTransformPoint( IXSectSlice slice, ref Point3 coord )
        {
            transformModel();
            IXSectSlice sl = findNonNullSlice( slice );
            if( sl == null || sl.IsNull )
            {
                return;
            }

            // Groups and the transforms inside them are undone last-to-first, the reverse of the
            // forward order, so each inverse sees the coordinates its own forward step produced.
            for( int t = _unconstrainedTransforms.Count - 1 ; t >= 0 ; t-- )
            {
                _unconstrainedTransforms[t].revTransformPoint( sl, ref coord );
            }
            for( int t = _stratHangTransforms.Count - 1 ; t >= 0 ; t-- )
            {
                _stratHangTransforms[t].revTransformPoint( sl, ref coord );
            }
            for( int t = _transforms.Count - 1 ; t >= 0 ; t-- )
            {
                _transforms[t].revTransformPoint( sl, ref coord );
            }
        }

        /// <summary>
        /// Initialise the composite data for the list of slices finding the transformed start and end points.
        /// </summary>
        /// <param name="slices"></param>
        internal void initCompositeData( IXSectSlice[] slices )
        {
            // Entries are addressed by slice index rather than appended, so the list must already
            // hold slices.Length entries and every slice index must lie below that length.
            _compTransData = new List<List<Point3>>( slices.Length );
            _compTransData.FillToCapacity( null );
            foreach( XSectSlice slice in slices )
            {
                int idx = slice.getSliceIdx();
                List<Point3> data = new List<Point3>();
                _compTransData[idx] = data;
                Point2 sp = slice.findStartPoint();
                Point2 ep = slice.findEndPoint();
                // Each slice starts with two points, its start and end positions at z 0;
                // transforms applied later work from this data.
                data.Add( new Point3( sp.x, sp.y, 0 ) );
                data.Add( new Point3( ep.x, ep.y, 0 ) );
            }
        }

        /// <summary>
        /// Returns the stored list object itself, whereas the public getters pass it through Clone.
        /// </summary>
        internal List<Point3> getCompData( XSectSlice slice )
        {
            return _compTransData[slice.getSliceIdx()];
        }

        /// <summary>
        /// Concatenates every slice's composite points into one list.
        /// </summary>
        public List<Point3> getCompositeOffsetData()
        {
            transformModel();
            List<Point3> comp = new List<cosmo.Point3>();
            foreach( List<Point3> data in _compTransData )
            {
                bool isNull = false;
                if( data.Count != 0 )
                {
                    double xdiff = Math.Abs( data[data.Count - 1].x - data[0].x );
                    double ydiff = Math.Abs( data[data.Count - 1].y - data[0].y );
                    // A slice whose last point equals its first in x and y has zero extent; only
                    // its points after the first are added, so [(5,2),(5,2)] contributes a single
                    // (5,2). Empty data is treated as not null and adds nothing.
                    if( xdiff + ydiff == 0 )
                    {
                        isNull = true;
                    }
                }
                if( !isNull )
                {
                    comp.AddRange( data.Clone() );
                }
                else
                {
                    for( int idx = 1 ; idx < data.Count ; idx++ )
                    {
                        comp.Add( data[idx].Clone() );
                    }
                }
            }
            return comp;
        }

        /// <summary>
        /// Applies the model before reading, so the returned points reflect all transforms.
        /// </summary>
        public List<Point3> getCompositeOffsetData( IXSectSlice slice )
        {
            transformModel();
            int idx = ( slice as XSectSlice ).getSliceIdx();
            return _compTransData[idx].Clone();
        }

        /// <summary>
        /// Builds the transformed model once and caches it; both flags make repeated or nested
        /// calls return at once.
        /// </summary>
        internal void transformModel()
        {
            if( _transformed )
            {
                return;
            }
            // Transforms that call back into point methods while being applied reach this guard
            // and return, instead of starting a second pass.
            if( _transforming == true )
            {
                return;
            }
            try
            {
                _transforming = true;
                _section.notifyTransformBegin();

                IXSectSlice[] slices = _section.findSlices();
                foreach( IXSectSlice slice in slices )
                {
                    XSectSlice s = ( XSectSlice ) ( slice );
                    s.notifyTransformBegin();
                }

                // The flag is set before the transforms run so that revTransPointFromTransform and
                // revTransPointFromToTransform, which require it, can be used from inside
                // applyTransform.
                _transformed = true;
                // Composite data is reset before any transform runs, so each pass starts from the
                // untransformed slice ends.
                initCompositeData( slices );
                // Transforms are applied in the same group order as forward point transforms:
                // general, strat-hang, then unconstrained.
                foreach( XSectTransform trans in _transforms )
                {
                    trans.applyTransform( slices );
                }
                foreach( XSectTransform trans in _stratHangTransforms )
                {
                    trans.applyTransform( slices );
                }
                foreach( XSectTransform trans in _unconstrainedTransforms )
                {
                    trans.applyTransform( slices );
                }

                foreach( IXSectSlice slice in slices )
                {
                    XSectSlice s = ( XSectSlice ) ( slice );
                    s.notifyTransformComplete();
                }
            }
            catch
            {
                // A failed pass leaves no model behind, so the next call builds it again.
                _transformed = false;
                throw;
            }
            finally
            {
                _transforming = false;
            }
        }

        /// <summary>
        /// Undoes only the transforms applied before the given one, walking in reverse order and
        /// skipping everything up to and including it; for forward order A, B, C and transform B, C
        /// and B are skipped and A is undone. If the transform is not registered, nothing is
        /// undone.
        /// </summary>
        internal void revTransPointFromTransform( IXSectTransform transform, IXSectSlice slice, ref Point3 coord )
        {
            // Allowed only once the model is marked transformed, which includes the period while
            // transformModel is applying transforms.
            if( _transformed != true )
            {
                throw new Exception( "Must only be used in the transform process" );
            }
            IXSectSlice sl = findNonNullSlice( slice );
            if( sl == null || sl.IsNull )
            {
                return;
            }

            bool gotPast = false;
            for( int t = _unconstrainedTransforms.Count - 1 ; t >= 0 ; t-- )
            {
                IXSectTransform trans = _unconstrainedTransforms[t];
                if( gotPast )
                {
                    trans.revTransformPoint( sl, ref coord );
                }
                else
                {
                    if( trans == transform )
                    {
                        gotPast = true;
                    }
                }
            }
            for( int t = _stratHangTransforms.Count - 1 ; t >= 0 ; t-- )
            {
                IXSectTransform trans = _stratHangTransforms[t];
                if( gotPast == true )
                {
                    trans.revTransformPoint( sl, ref coord );
                }
                else
                {
                    if( trans == transform )
                    {
                        gotPast = true;
                    }
                }
            }
            for( int t = _transforms.Count - 1 ; t >= 0 ; t-- )
            {
                IXSectTransform trans = _transforms[t];
                if( gotPast )
                {
                    trans.revTransformPoint( sl, ref coord );
                }
                else
                {
                    if( trans == transform )
                    {
                        gotPast = true;
                    }
                }
            }
        }

        /// <summary>
        /// Walks all transforms in reverse order, starting to undo after fromTrans (which itself is
        /// not undone) and stopping at toTrans, which is undone before returning. For forward order
        /// A, B, C, D with fromTrans C and toTrans A, D is skipped, B and A are undone.
        /// </summary>
        internal void revTransPointFromToTransform( IXSectTransform fromTrans, IXSectTransform toTrans, IXSectSlice slice, ref Point3 coord )
        {
            if( _transformed != true )
            {
                throw new Exception( "Must only be used in the transform process" );
            }
            IXSectSlice sl = findNonNullSlice( slice );
            if( sl == null || sl.IsNull )
            {
                return;
            }

            // The three groups are listed in reverse application order so that the walk visits
            // transforms last-applied first.
            List<List<IXSectTransform>> transsetArr = new List<List<IXSectTransform>>();
            {
                transsetArr.Add( _unconstrainedTransforms );
                transsetArr.Add( _stratHangTransforms );
                transsetArr.Add( _transforms );
            }

            bool gotPast = false;
            for( int ti = 0 ; ti < 3 ; ti++ )
            {
                List<IXSectTransform> transset = transsetArr[ti];
                for( int t = transset.Count - 1 ; t >= 0 ; t-- )
                {
                    IXSectTransform trans = transset[t];
                    if( gotPast == true )
                    {
                        trans.revTransformPoint( sl, ref coord );
                    }
                    // The undo check comes before these tests, so fromTrans is never undone, and
                    // if toTrans is met before fromTrans, or equals it, the method returns having
                    // undone nothing.
                    if( trans == fromTrans )
                    {
                        gotPast = true;
                    }
                    if( trans == toTrans )
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Only a built model is discarded; each transform's cache is cleared so the next
        /// transformModel recomputes from scratch.
        /// </summary>
        internal void notifyTransformChanged()
        {
            if( _transformed )
            {
                _transformed = false;
                foreach( XSectTransform trans in _transforms )
                {
                    trans.clearCache();
                }
                foreach( XSectTransform trans in _stratHangTransforms )
                {
                    trans.clearCache();
                }
                foreach( XSectTransform trans in _unconstrainedTransforms )
                {
                    trans.clearCache();
                }
            }
        }

        /// <summary>
        /// A non-null slice or a null reference is returned as is; a null slice is replaced by the
        /// nearest non-null slice, searching lower indexes first.
        /// </summary>
        private IXSectSlice findNonNullSlice( IXSectSlice slice )
        {
            if( slice == null || slice.IsNull == false )
            {
                return slice;
            }
            int idx = ( slice as XSectSlice ).getSliceIdx();
            IXSectSlice[] slices = CrossSection.findSlices();
            // With slice 3 null, slice 2 null, slice 1 valid and slice 4 valid, the backward
            // search returns slice 1 before slice 4 is considered.
            for( int t = idx - 1 ; t >= 0 ; t-- )
            {
                if( slices[t].IsNull == false )
                {
                    return slices[t];
                }
            }
            for( int t = idx + 1 ; t < slices.Length ; t++ )
            {
                if( slices[t].IsNull == false )
                {
                    return slices[t];
                }
            }
            // When every slice is null the original slice is returned, and callers then treat it
            // as having nothing to transform.
            return slice;
        }
    }
}

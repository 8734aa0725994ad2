using System;
using System.Collections.Generic;
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using mbCommonObjects;
using mbdll;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    /// <summary>
    /// Defines the intersection of a fault cone with a cross-section slice. 
    /// </summary>
    public class XSectSliceFaultConeCurve : IXSectSliceFaultConeCurve, IDbgViewable, IXSectTransformable
    {
        #region Data

        /// <summary>
        /// Fires notification of changes.
        /// </summary>
        private XSectEventHandler _notifyHandler;

        /// <summary>
        /// The cross-section slice the fault cone intersects with.
        /// </summary>
        private XSectSlice _slice;

        /// <summary>
        /// The fault cone.
        /// </summary>
        private XSectFaultCone _cone;

        /// <summary>
        /// The base curves defining the intersection. The array may have more than one curve.
        /// </summary>
        COCurveDouble[] _baseCrvs;

        /// <summary>
        /// The transformed curves defining the intersection, or null if a transformation has
        /// not been calculated.
        /// </summary>
        COCurveDouble[] _transCrvs;

        /// <summary>
        /// Indicates whether the curves have been transformed or not.
        /// </summary>
        bool _transformed;

        #endregion

        #region Construction

        /// <summary>
        /// Constructs a new X-section slice fault cone intersection.
        /// </summary>
        /// <param name="slice">The cross-section slice containing the fault cone.</param>
        /// <param name="cone">The fault cone.</param>
        /// <param name="curves">The base curves defining the intersection. The array may have more than one curve.</param>
        internal XSectSliceFaultConeCurve( XSectSlice slice, XSectFaultCone cone, COCurveDouble[] curves )
        {
            _slice = slice;
            _cone = cone;
            // The curves are deep-copied so later changes by the caller do not affect this object.
            _baseCrvs = COCurveDouble.DeepCopy( curves );

            // The handler is subscribed for the object's lifetime and unsubscribed in Dispose.
            _cone.Notify += new XSectEventHandler( _cone_Notify );
        }

		#endregion

		#region IXSectSliceFaultConeCurve Members

		/// <summary>
        /// Notification handler for IXSectSliceFaultConeCurve objects.
        /// </summary>
        public event XSectEventHandler Notify
        {
            // The add and remove accessors are synchronized so concurrent subscriptions do not
            // lose delegates.
            [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
            add
            {
                _notifyHandler += value;
            }

            [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
            remove
            {
                _notifyHandler -= value;
            }
        }

        /// <summary>
        /// Returns the cross-section slice containing the fault cone/slice intersection.
        /// </summary>
        public IXSectSlice Slice
        {
            get
            {
                return _slice;
            }
        }

        /// <summary>
        /// Returns the fault cone defined by this XSectSliceFaultConeCurve.
        /// </summary>
        public IXSectFaultCone FaultCone
        {
            get
            {
                return _cone;
            }
        }

        /// <summary>
        /// Returns a copy of the curve for the intersection of the fault cone and cross-section slice.
        /// </summary>
        public COCurveDouble[] getIntersectionCurves()
        {
            if( _transCrvs == null )
            {
                // _transCrvs is null here, so base curves are recomputed even if they are already
                // cached. Running the engine's transformModel is expected to call
                // notifyTransformBegin, which fills _transCrvs again.
                _updateIntersections();

                if( _baseCrvs != null )
                {
                    _slice.getCrossSection().getTransformEngine().transformModel();
                }
            }

            // If there is no intersection, or the transform did not refill the curves, an empty
            // array is returned rather than null.
            if( _transCrvs != null )
            {
                return COCurveDouble.DeepCopy( _transCrvs );
            }

            return new COCurveDouble[ 0 ];
        }

        /// <summary>
        /// Releases all memory associated with this XSectSliceFaultConeCurve.
        /// </summary>
        public void Dispose()
        {
            if( _notifyHandler != null )
            {
                // Listeners are notified while _slice and _cone are still set. The order of the
                // steps matters: notify, detach from the cone, tell the slice, then clear the
                // fields.
                _notifyHandler( this, new XSectEventRemovedArgs( _slice.CrossSection, this ) );
            }

            if( _cone != null )
            {
                // A new delegate for the same instance method compares equal to the one added in
                // the constructor, so this removes that subscription.
                _cone.Notify -= new XSectEventHandler( _cone_Notify );
            }

            if( _slice != null )
            {
                _slice.notifyFaultConeCurveRemoved( this );
            }

            _slice = null;
            _cone = null;
            _transCrvs = null;
            _transformed = false;
            _baseCrvs = null;
        }
#endregion

		#region IDbgViewable Members

		public int[] draw( mbViewer viewer )
		{
			mbIntVector oVIds = new mbIntVector();
			if( viewer != null )
			{
				mbDoubleVector oCoords = new mbDoubleVector();
				mbIntVector oEnds = new mbIntVector();

				COCurveDouble[] oCrvs = getIntersectionCurves();

				foreach( COCurveDouble oCrv in oCrvs )
				{
					double[] rCrvCoords = oCrv.getCoords();

					if( rCrvCoords != null )
					{
						oCoords.Clear();
						oCoords.AddRange( rCrvCoords );

						oEnds.Clear();
						// This is the index of the last vertex: 12 coordinates give 4 points and
						// an end index of 3. Curve coordinates are flat x,y,z triples.
						oEnds.Add( oCoords.Count / 3 - 1 );

						// Curves are held in user space; the viewer is given model-space
						// coordinates.
						Slice.CrossSection.Project.getCoordSystem().toModelSpace( oCoords, 3 );
						oVIds.Add( viewer.drawPntsAndEnds( oCoords, oEnds ) );
					}
				}
			}

			int[] rRV = new int[oVIds.Count];
			oVIds.CopyTo( rRV );
			return rRV;
		}
		#endregion

		#region IXSectTransformable

		public void notifyTransformBegin()
		{
			// The transformed curves are reset to a fresh copy of the base curves. The transform
			// engine is then expected to change that copy in place.
			_transCrvs = null;
			getTransIntersectionCurves();
		}

		public void notifyTransformComplete()
		{
			_transformed = true;
		}

		/// <summary>
		/// A transform change discards the transformed copy only if a transform has already
		/// finished. It is rebuilt on the next request.
		/// </summary>
		public void notifyTransformChanged()
		{
			if( _transformed )
			{
				_transformed = false;
				_transCrvs = null;
			}
		}

		public bool hasBeenTransformed()
		{
			return _transformed;
		}
		#endregion

		#region Internal methods

		/// <summary>
        /// Returns the copy the curve(s) for the intersection of the fault cone and cross-section slice. Used internally.
        /// </summary>
        internal COCurveDouble[] getTransIntersectionCurves()
        {
            if( _transCrvs == null )
            {
                if( _baseCrvs == null )
                {
                    _updateIntersections();
                }

                if( _baseCrvs != null )
                {
                    // The transform changes this copy, never the base curves.
                    _transCrvs = COCurveDouble.DeepCopy( _baseCrvs );
                }
            }
            return _transCrvs;
        }

        /// <summary>
        /// Notification handler for XSectCommands
        /// </summary>
        ///
        internal bool notifyCommandDone()
        {
			// A null transformed cache means the curves were invalidated since the last transform,
			// so listeners are told the curve changed.
			bool bRV = ( _transCrvs == null );
            if( _transCrvs == null && _notifyHandler != null )
            {
                _notifyHandler( this, new XSectEventChangedArgs( Slice.CrossSection, this ) );
            }
			return bRV;
		}
		#endregion

		#region Private methods

		/// <summary>
        /// Update the collection of intersections between the fault cone and
        /// cross-section slice.
        /// </summary>
        void _updateIntersections()
        {
            // The start and end points are in user space. Only their x,y parts define the slice
            // line for the intersection.
            double[] rSPnt = _slice.findStartPoint(); // in user space
            double[] rEPnt = _slice.findEndPoint(); // in user space

            _baseCrvs = _cone.FaultCone.intersectSlice( rSPnt[0], rSPnt[1], rEPnt[0], rEPnt[1] );
        }

        /// <summary>
        /// Notification handler for XSectFaultCones.
        /// </summary>
        /// <param name="source">The object that fired the event.</param>
        /// <param name="args">The XSectEventArgs containing event-specific information.</param>
        private void _cone_Notify( object source, XSectEventArgs args )
        {
            // Events from other objects on the same handler are ignored. A change drops every
            // cache, and removal of the cone disposes this curve.
            if( args.Target == _cone )
            {
                if( args is XSectEventChangedArgs )
                {
                    _baseCrvs = null;
                    _transCrvs = null;
                    _transformed = false;
                }
                else if( args is XSectEventRemovedArgs )
                {
                    Dispose();
                }
            }
        }
        #endregion
    }
}

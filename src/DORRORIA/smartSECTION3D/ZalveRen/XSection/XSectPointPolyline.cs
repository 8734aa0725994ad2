/*
 * Wraps one point of a curve's model polyline as a cross-section point bound to one slice. The
 * model point is observed, so a geometry change clears the cached coordinates and a removal
 * disposes this wrapper. Moving the point goes from display coordinates through the section's
 * transform engine into real space, may switch to the first slice containing the new x,y, snaps
 * onto that slice in model space and writes the model point. Coordinates are read lazily and
 * cached in model and user space.
 */
using System.Runtime.CompilerServices;

using mbCommonObjects;

using gsSS3DUtils.xSection;

using DORRORIA.smartSECTION3D.ZalveRen.Common;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
	/// <summary>
	/// Summary description for XSectPointPolyline.
	/// </summary>
	public
	class XSectPointPolyline : XSectPoint, IXSectPointPolyline
	{
		#region IXSectPointPolyline  Members
		internal
		XSectPointPolyline( XSectCurve curve, int idx, XSectSlice slice )
			: base( curve.CrossSection )
		{
			_curve = curve ;
			_slice = slice ;

			// The point is found by index in the curve's polyline in the locked state; the
			// observer watches it on this object's behalf.
			_point = curve.Polyline.findPoint( idx, mbPointSetStateEnum.locked ) ;
			_observer = new SS3DMbObserver( this, new mbObservable[] { this._point } ) ;
		}

		internal XSectPointPolyline( XSectCurve curve, mbPoint pnt, XSectSlice slice )
			: base( curve.CrossSection )
		{
			_curve = curve ;
			_slice  = slice ;

			_point = pnt ;
			
			_observer = new SS3DMbObserver (this, new mbObservable[] { this._point });
		}

		public
		mbPoint
		ModelPoint
		{
			get { return _point ; }
		}

		public
		IXSectCurve
		Curve
		{
			get { return _curve ; }
			set
			{
				// Values that are not XSectCurve, including null, are ignored; an event fires only
				// on an actual change.
				if( value is XSectCurve )
				{
					if( _curve != value )
					{
						_curve = value as XSectCurve ;
						fireNotify( new XSectEventPntCrvChangedArgs( CrossSection, this ) ) ;
					}
				}
			}
		}

		public
		double[]
		setCoords( double xCoord, double yCoord, double zCoord )
		{
			double xx = xCoord,
				   yy = yCoord, 
				   zz = zCoord ;
		
			// Input is in the slice's transformed space; it is reversed to real space, set, and
			// the result transformed forward so the caller gets the snapped position back in the
			// space it passed in.
			CrossSection.TransformEngine.revTransformPoint( _slice, ref xx, ref yy, ref zz ) ;

			double[] rvs = setCoordsRealSpace( xx, yy, zz ) ;
			if( rvs != null  &&  rvs.Length == 3 )
			{
				xx = rvs[ 0 ] ;
				yy = rvs[ 1 ] ;
				zz = rvs[ 2 ] ;
				CrossSection.TransformEngine.transformPoint( _slice, ref xx, ref yy, ref zz ) ;

				rvs[ 0 ] = xx ;
				rvs[ 1 ] = yy ;
				rvs[ 2 ] = zz ;

			}
			return rvs ;
		}

		public
		unsafe
		double[]
		setCoordsRealSpace( double xCoord, double yCoord, double zCoord )
		{
			double xx = xCoord , yy = yCoord , zz = zCoord ;

			// if the point is not in its own slice, move it to the first slice containing it
			IXSectSlice[] slices = this.CrossSection.findSlicesForPoint( xx, yy );

			// Only x and y are tested; if no slice contains the point the current slice is kept.
			bool foundInOwnSlice = false ;
			foreach( IXSectSlice xsSlice in slices )
			{
				if( xsSlice == _slice )
				{
					foundInOwnSlice = true ;
					break ;
				}
			}

			if( !foundInOwnSlice )
			{
				if( slices.Length > 0 )
				{
					_slice = slices[ 0 ] as XSectSlice ;
				}
			}
			CrossSection.Project.getCoordSystem().toModelSpace3( &xx, &yy, &zz ) ;

			// With no slice, for example after clearDependentData and no containing slice found,
			// the point is stored unsnapped; projection moves only x and y, z is kept.
			if( _slice != null )
			{
				_slice.projectPntToSlice( ref xx, ref yy, true ) ;
			}

			// The caches are not cleared here; handleMbEvent clears them on a geometry change of
			// the observed point.
			_point.setCoords( xx, yy, zz ) ;
			
			CrossSection.Project.getCoordSystem().toUserSpace3( &xx, &yy, &zz ) ;

			return new double[] { xx, yy, zz } ;
		}

		public
		void
		deleteFromModel()
		{
			_point.deleteFromModel() ;
		}

		public override 
		void
		Dispose()
		{
			// The removal event is raised while the curve and point references are still set.
			fireNotify( new XSectEventRemovedArgs( CrossSection, this ) ) ;
			if( _curve != null )
				_curve.notifyPointDeleted( this ) ;
			_curve = null ;

			_point = null ;

			_baseCoords   = null ;
			_baseCoordsMS = null ;

			if( _observer != null )
				_observer.Dispose() ;
			_observer = null ;

			base.Dispose() ;
		}

		internal
		override
		void
		clearDependentData()
		{
			_slice = null ;
		}

		#endregion IXSectPointPolyline Members

		#region IXSectPoint  Members

		public override
		mbSurfaceFeature
		Surface
		{
			get { return Curve.Surface ; }
		}

		public void
		handleMbEvent( mbEvent evnt, mbObservable obj )
		{
			if( evnt is mbGeometryChanged )
			{
				// All cached coordinates are discarded; getBaseCoords rebuilds them from the model
				// point on next access.
				_transCoords = null ;
				_transformed = false ;
				_baseCoords = null ;
				_baseCoordsMS = null ;

				_changed = true ;
				_objChanged = true ;
			}
			else if( evnt is mbRemoved )
			{
				if( _curve != null )
					_curve.notifyPointDeleted( this ) ;
				Dispose() ;
			}
		}

		public override bool
		pntIsOnSlice( IXSectSlice slice )
		{
			// A polyline point belongs to at most one slice.
			return _slice == slice ;
		}

		public override
		IXSectSlice[]
		getSlices()
		{
			if( _slice != null )
				return new IXSectSlice[] { _slice } ;
			else
				return new IXSectSlice[ 0 ] ;
		}

		public override
		IXSectSlice
		getOtherSlice(IXSectSlice slice)
		{
			// The argument is ignored; the single owning slice, possibly null, is returned.
			return _slice ;
		}

		// transformed into user space
		public
		override
		unsafe
		double[]
		getBaseCoords()
		{
			// Fills both caches at once: model-space values straight from the point, then the same
			// values in user space. Clones are returned so callers cannot change the cache.
			if( _baseCoords == null )
			{
				double xx, yy, zz ;
				xx = yy = zz = 0.0 ;
				_point.findCoords( &xx, &yy, &zz ) ;
				_baseCoordsMS = new double[] { xx, yy, zz } ;

				CrossSection.Project.getCoordSystem().toUserSpace3( &xx, &yy, &zz ) ;
				_baseCoords = new double[] { xx, yy, zz } ;
			}

			return _baseCoords.Clone() as double[] ;
		}

		public override 
		double[] 
		getBaseCoordsMS()
		{
			// The model-space cache is filled as a side effect of getBaseCoords.
			if( _baseCoordsMS == null )
				getBaseCoords() ;

			return _baseCoordsMS.Clone() as double[] ;
		}

		#endregion IXSectPoint  Members

		#region members
		private double[] _baseCoords ;
		private double[] _baseCoordsMS ;
		private XSectCurve _curve ;
		private mbPoint _point ;
		private XSectSlice _slice ;
		private SS3DMbObserver _observer ;
		#endregion members
	}

}

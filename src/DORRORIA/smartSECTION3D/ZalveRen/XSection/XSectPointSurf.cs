/*
 * A cross-section point held on one surface by a model surface point, either wrapped as given or
 * created and activated from transformed coordinates. Setting coordinates undoes the transform and
 * moves the point to a slice containing it. It then snaps the point onto that slice in model space
 * and writes it to the surface point, returning the landed position. The observer watches the
 * surface point: a geometry change clears the coordinate caches and the inherited transform cache.
 * Removal detaches the point from its slice and disposes it.
 */
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using mbdll;
using mbCommonObjects;
using gsSS3DUtils;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
	public class XSectPointSurf : XSectPoint, IXSectPointSurf, IMbObserver
	{
		#region Data

		/// <summary>
		/// Null after removal or Dispose.
		/// </summary>
		mbSurfacePoint _surfPoint;
		double[] _baseCoords;
		/// <summary>
		/// getBaseCoords fills both caches together; a geometry change clears both.
		/// </summary>
		double[] _baseCoordsMS;

		XSectSlice _slice;

		SS3DMbObserver _observer;

		#endregion

		#region Construction

		internal XSectPointSurf( XSectSlice slice, mbSurfacePoint pnt )
			: base( slice.CrossSection )
		{
			_surfPoint = pnt;
			_slice = slice;

			_observer = new SS3DMbObserver( this, _surfPoint );
		}

		internal XSectPointSurf( XSectSlice slice, mbSurfaceFeature surf,
				double xCoord, double yCoord, double zCoord )
			: base( slice.CrossSection )
		{
			_slice = slice;

			double x = xCoord;
			double y = yCoord;
			double z = zCoord;

			// Input is in this slice's transformed space; it is converted back, taken to model
			// space, then snapped onto the slice.
			CrossSection.TransformEngine.revTransformPoint( slice, ref x, ref y, ref z );

			CrossSection.Project.getCoordSystem().toModelSpace( ref x, ref y, ref z );

			slice.projectPntToSlice( ref x, ref y, true );

			_surfPoint = surf.newMbSurfacePoint( x, y, z );
			// The new surface point is activated before it is observed.
			_surfPoint.activate();

			_observer = new SS3DMbObserver( this, _surfPoint );
		}
		#endregion

		#region IXSectPointSurf Members

		public double[] setCoords( double xCoord, double yCoord, double zCoord )
		{
			double x = xCoord;
			double y = yCoord;
			double z = zCoord;

			CrossSection.TransformEngine.revTransformPoint( _slice, ref x, ref y, ref z );

			double[] rCoords = setCoordsRealSpace( x, y, z );

			// The landed position is transformed back to display space so callers see where the
			// point actually went.
			if( rCoords != null && rCoords.Length == 3 )
			{
				x = rCoords[0];
				y = rCoords[1];
				z = rCoords[2];

				CrossSection.TransformEngine.transformPoint( _slice, ref x, ref y, ref z );

				rCoords[0] = x;
				rCoords[1] = y;
				rCoords[2] = z;
			}

			return rCoords;
		}

		public double[] setCoordsRealSpace( double xCoord, double yCoord, double zCoord )
		{
			double x = xCoord;
			double y = yCoord;
			double z = zCoord;

			// x and y are still user space here, which is what the slice lookup receives.
			IXSectSlice[] oSlices = CrossSection.findSlicesForPoint( x, y );

			bool bFound = false;
			// The current slice is kept if it is among the candidates; otherwise the point moves
			// to the first one.
			foreach( IXSectSlice oSlice in oSlices )
			{
				if( oSlice == _slice )
				{
					bFound = true;
					break;
				}
			}

			if( !bFound )
			{
				// If no slice contains the point, it stays on its current slice.
				if( _slice != null && oSlices.Length > 0 )
				{
					_slice.removePoint( this );
				}

				if( oSlices.Length > 0 )
				{
					_slice = oSlices[0] as XSectSlice;
					_slice.addPoint( this );
				}
			}

			CrossSection.Project.getCoordSystem().toModelSpace( ref x, ref y, ref z );

			_slice.projectPntToSlice( ref x, ref y, true );

			_surfPoint.setCoords( x, y, z );

			// Converted back to user space so the snapped position can be returned.
			CrossSection.Project.getCoordSystem().toUserSpace( ref x, ref y, ref z );

			return new double[] { x, y, z };
		}

		public void deleteFromModel()
		{
			_surfPoint.deleteFromModel();
		}

		public override void Dispose()
		{
            // Fired first, while the point is still intact for handlers.
            fireNotify( new XSectEventRemovedArgs( CrossSection, this ) );

			_surfPoint = null;

            _baseCoords = null;
			_baseCoordsMS = null;

			if( _observer != null )
			{
				_observer.Dispose();
			}
			_observer = null;

			_surfPoint = null;

            base.Dispose();
        }

		internal override void clearDependentData()
		{
			_slice = null;
		}

		public override mbSurfaceFeature Surface
		{
			get
			{
				if( _surfPoint != null )
				{
					return _surfPoint.getSurfaceFeature();
				}
				return null;
			}
		}

		public mbPoint ModelPoint
		{
			get
			{
				if( _surfPoint != null )
				{
					return _surfPoint.getPoint();
				}
				return null;
			}
		}

		public mbSurfacePoint SurfacePoint
		{
			get
			{
				return _surfPoint;
			}
		}
		#endregion

		#region IMbObserver

		public void handleMbEvent( mbEvent evnt, mbObservable obj )
		{
			// Both coordinate caches and the inherited transform cache are invalidated, and
			// _objChanged is set as well.
			if( evnt is mbGeometryChanged )
			{
				_transCoords = null;
				_transformed = false;
				_baseCoords = null;
				_baseCoordsMS = null;
				_changed = true;
				_objChanged = true;
			}
			else if( evnt is mbRemoved )
			{
				// The point leaves its slice before Dispose fires the removed event.
				_surfPoint = null;
				if( _slice != null )
				{
					_slice.removePoint( this );
				}
				Dispose();
			}
		}
		#endregion

		#region Internal methods

		internal mbSinglePoint getSurfacePoint()
		{
			return _surfPoint;
		}
        #endregion

		#region IXSectPoint Overrides

		public override bool pntIsOnSlice( IXSectSlice slice )
		{
			return _slice == slice;
		}

		public override IXSectSlice[] getSlices()
		{
			if( _slice != null )
			{
				return new IXSectSlice[ 1 ] { _slice };
			}
			return new IXSectSlice[ 0 ];
		}

		public override IXSectSlice getOtherSlice( IXSectSlice slice )
		{
			return _slice; // only one
		}

		public override double[] getBaseCoords()
		{
			if( _baseCoords == null )
			{
				// Reads model space from the surface point, caches it, then converts the same
				// values to user space.
				double x = 0.0; double y = 0.0; double z = 0.0;
				_surfPoint.findCoords( ref x, ref y, ref z );
				_baseCoordsMS = new double[] { x, y, z };

				CrossSection.Project.getCoordSystem().toUserSpace( ref x, ref y, ref z );
				_baseCoords = new double[] { x, y, z };
			}

			// A clone is returned so callers cannot alter the cache.
			return _baseCoords.Clone() as double[];
		}

		public override double[] getBaseCoordsMS()
		{
			if( _baseCoordsMS == null )
			{
				// getBaseCoords fills the model-space cache as a side effect.
				getBaseCoords();
			}
			return _baseCoordsMS.Clone() as double[];
		}
		#endregion
	}
}

/*
 * A cross-section point that lies on one slice where surfaces intersect, keeping its position in
 * user space and caching a model-space copy on demand. replace loads the coordinates and surface
 * list from an xSectInscnPnt. notifySurfaceChanged parks the current position in a dirty copy,
 * which getBaseCoords falls back on until replace and notifyUpdateComplete settle it. Every change
 * of position clears the inherited transform cache and sets _changed. notifyUpdateComplete fires a
 * changed event only when the dirty copy was not cleared by a matching replace.
 */
using System;
using System.Collections;
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using mbdll;
using mbCommonObjects;
using gsSS3DUtils;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    public class XSectPointInt : XSectPoint, IXSectPointInt
    {
		#region Data

		/// <summary>
		/// User-space position; null after deletion and while a surface update is pending.
		/// </summary>
		double[] _baseCoords;
		/// <summary>
		/// Lazily built by getBaseCoordsMS and reset whenever the position changes.
		/// </summary>
		double[] _baseCoordsMS;
		/// <summary>
		/// Position saved by notifySurfaceChanged, returned by getBaseCoords meanwhile and compared
		/// against in replace.
		/// </summary>
		double[] _dirtyCoords;
        XSectSlice _slice;
		/// <summary>
		/// Intersecting surfaces; the first one is what Surface reports.
		/// </summary>
		ArrayList _surfs = new ArrayList();

        #endregion

        #region Construction

        internal XSectPointInt( XSectSlice slice, xSectInscnPnt slicePnt )
			: base( slice.CrossSection )
		{
            _slice = slice;

			// At construction _dirtyCoords is null, so replace takes its reload path and fills the
			// surface list.
			replace( slicePnt );
		}
		#endregion

		#region IXSectPointInt Members

		public IXSectSlice Slice
		{
			get
			{
				return _slice;
			}
		}

		public override mbSurfaceFeature Surface
		{
			get
			{
				if( _surfs.Count != 0 )
				{
					return _surfs[ 0 ] as mbSurfaceFeature;
				}
				return null;
			}
		}

		public mbSurfaceFeature[] findSurfaces()
		{
			mbSurfaceFeature[] rSurfs = new mbSurfaceFeature[ _surfs.Count ];
			// A new array is returned, so callers cannot change the list through it.
			_surfs.CopyTo( rSurfs );
			return rSurfs;
		}

		public void addSurface( mbSurfaceFeature surf )
		{
			_surfs.Add( surf );
		}

		public void removeSurface( mbSurfaceFeature surf )
		{
			_surfs.Remove( surf );
		}

		public bool includesSurface( mbSurfaceFeature surf )
		{
			bool bRV = false;
			for( int i = 0; i < _surfs.Count && !bRV; ++i )
			{
				if( ( surf == ( _surfs[i] as mbSurfaceFeature ) ) )
				{
					bRV = true;
				}
			}
			return bRV;
		}

		/// <summary>
		/// Releases all memory associated with this XSectPointInt.
		/// </summary>
		public override void Dispose()
		{
			// The removed event fires before the surfaces and coordinates are cleared, so handlers
			// still see them.
			fireNotify( new XSectEventRemovedArgs( CrossSection, this ) );

			_surfs.Clear();

            _baseCoords = null;
			_baseCoordsMS = null;

            base.Dispose();
		}

		internal override void clearDependentData()
		{
			_slice = null;
		}
		#endregion

		#region IXSectPoint Overrides

		public override bool pntIsOnSlice( IXSectSlice slice )
		{
			return ( slice == _slice );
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
			// Ignores the argument and returns the single slice.
			return _slice; // only one
		}

		public override double[] getBaseCoords()
		{
			double[] rV = null;
			// Returns a copy of the current position, else of the dirty one, else null.
			if( _baseCoords != null )
			{
				rV = new double[ 3 ] { _baseCoords[0], _baseCoords[1], _baseCoords[2] };

			}
			else if( _dirtyCoords != null )
			{
				rV = new double[ 3 ] { _dirtyCoords[0], _dirtyCoords[1], _dirtyCoords[2] };
			}
			return rV;
		}

		public override double[] getBaseCoordsMS()
		{
			if( _baseCoordsMS == null )
			{
				// getBaseCoords returns a fresh array, so converting it in place leaves
				// _baseCoords untouched.
				_baseCoordsMS = getBaseCoords();

				if( _baseCoordsMS != null )
				{
					double x = _baseCoordsMS[0];
					double y = _baseCoordsMS[1];
					double z = _baseCoordsMS[2];
					CrossSection.Project.getCoordSystem().toModelSpace( ref x, ref y, ref z );
					_baseCoordsMS[0] = x;
					_baseCoordsMS[1] = y;
					_baseCoordsMS[2] = z;
				}
			}
			return ( _baseCoordsMS != null ) ? _baseCoordsMS.Clone() as double[] : null;
		}
		#endregion

		#region Internal methods

		internal XSectSlice getSlice()
		{
			return _slice;
		}

		internal virtual bool replace( xSectInscnPnt pnt )
		{
			// A null point means the intersection was deleted; everything is cleared and the call
			// counts as handled.
			if( pnt == null ) // deleted
			{
				_baseCoords = null;
				_baseCoordsMS = null;
				_transCoords = null;
				_transformed = false;
				_changed = true;

				_surfs.Clear();
				return true;
			}
			bool bRV = false;

			// The intersection reports model space; the array is converted to user space in place.
			_baseCoords = pnt.getCoords(); // in model space
			double x = _baseCoords[0];
			double y = _baseCoords[1];
			double z = _baseCoords[2];
			CrossSection.Project.getCoordSystem().toUserSpace( ref x, ref y, ref z );
			_baseCoords[ 0 ] = x;
			_baseCoords[ 1 ] = y;
			_baseCoords[ 2 ] = z;

			// Same surfaces and every axis within 1e-8 of the dirty position counts as unchanged:
			// dirty (10,5,0) against new (10.000000001,5,0) differs by 1e-9, so the dirty copy is
			// dropped and no changed event follows.
			if( matches( pnt ) &&
				( _dirtyCoords != null ) &&
				( Math.Abs( _baseCoords[0] - _dirtyCoords[0] ) < 1.0e-8 ) &&
				( Math.Abs( _baseCoords[1] - _dirtyCoords[1] ) < 1.0e-8 ) &&
				( Math.Abs( _baseCoords[2] - _dirtyCoords[2] ) < 1.0e-8 ) )
			{
				_dirtyCoords = null;
				bRV = true;
			}
			else
			{
				// Different point: caches are reset and surfaces reloaded, and _dirtyCoords stays
				// set so notifyUpdateComplete will fire.
				_baseCoordsMS = null;
				_transCoords = null;
				_transformed = false;
				_changed = true;

				_surfs.Clear();
				mbSurfaceFeature[] oSurfs = pnt.getSurfaces();
				if( oSurfs != null )
				{
					_surfs.AddRange( oSurfs );
				}
			}
			return bRV;
		}

		internal virtual bool matches( xSectInscnPnt pnt )
		{
			// An empty surface list never matches, so such a point always reloads.
			if( ( _surfs.Count == 0 ) || ( pnt.getNumInscnSurfaces() != _surfs.Count ) )
			{
				return false;
			}
			for( int i = 0; i < _surfs.Count; ++i )
			{
				if( !pnt.isInscnSurface( _surfs[i] as mbSurfaceFeature ) )
				{
					return false;
				}
			}
			return true;
		}

		internal void notifySurfaceChanged()
		{
			// A second call while already dirty does nothing, keeping the first saved position.
			if( _baseCoords != null )
			{
				_dirtyCoords = _baseCoords;
				_baseCoords = null;
				_baseCoordsMS = null;
				_transCoords = null;
				_transformed = false;
				_changed = true;
			}
		}

		internal void notifyUpdateComplete()
		{
			if( _dirtyCoords != null )
			{
				_dirtyCoords = null;
				fireNotify( new XSectEventChangedArgs( CrossSection, this ) );
			}
		}
		#endregion

		#region Protected methods

		protected void setBaseCoords( double xCoord, double yCoord, double zCoord )
		{
			// Stored as the user-space position that getBaseCoords returns.
			_baseCoords = new double[] { xCoord, yCoord, zCoord };
			_baseCoordsMS = null;
			_transCoords = null;
			_transformed = false;
			_changed = true;
		}
		#endregion

		#region Virtual methods

		/// <summary>
		/// Does nothing here; XSectPointIntUnconf looks up constraint points in its override.
		/// </summary>
		internal virtual void attachBndryConstraints( mbSurfaceFeature Surface, XSectPoint oPnt )
		{
		}
		#endregion
	}
}

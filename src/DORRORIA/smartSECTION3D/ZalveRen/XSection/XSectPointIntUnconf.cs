/*
 * An intersection point whose position can be pinned through boundary-pair constraint points. The
 * points it creates or finds go into _cPnts and are observed, so a removed event drops each from
 * the list. The deletion loops in clearConstraint and setCoordsRealSpace rely on that to shrink
 * the list and end. replace forgets the tracked points, and when the intersection changed it takes
 * the new boundary pair. attachBndryConstraints then searches that pair for existing constraint
 * points near the point.
 */
using System;
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using mbdll;
using mbCommonObjects;
using gsSS3DUtils;
using System.Collections;
using System.Collections.Generic;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
	public class XSectPointIntUnconf : XSectPointInt, IXSectPointIntUnconf, IMbObserver
	{
		#region Data

		SS3DMbObserver _observer;
		/// <summary>
		/// Starts as an empty pair; replace may swap in the pair of a new intersection.
		/// </summary>
		mbUBndryPair _uPair = new mbUBndryPair();
		/// <summary>
		/// One entry after setCoordsRealSpace; attachBndryConstraints may add several.
		/// </summary>
		ArrayList _cPnts = new ArrayList();
		
		#endregion

		#region Construction

		/// <summary>
		/// The base constructor calls the replace override before _observer is assigned; its
		/// unobserve loop does not run then because _cPnts is still empty.
		/// </summary>
		internal XSectPointIntUnconf( XSectSlice slice, xSectInscnPnt slicePnt )
			: base( slice, slicePnt )
		{
			// No observables to watch
			_observer = new SS3DMbObserver( this );
		}

		/// <summary>
		/// Releases all memory associated with this XSectPointIntUnconf.
		/// </summary>
		public override void Dispose()
		{
			_uPair = null;

			if( _observer != null )
			{
				foreach( mbBndryPairConstraintPoint cP in _cPnts )
				{
					_observer.unobserve( cP );
				}
				_observer.Dispose();
				_observer = null;
			}

			_cPnts.Clear();

			base.Dispose();
		}
		#endregion

		#region IXSectPointIntUnconf

		public mbUBndryPair BndryPair
		{
			get
			{
				return _uPair;
			}
		}

		public void setCoords( double xCoord, double yCoord, double zCoord )
		{
			double x = xCoord;
			double y = yCoord;
			double z = zCoord;

			// Undoes the cross-section transform so setCoordsRealSpace gets untransformed
			// coordinates.
			Slice.CrossSection.TransformEngine.revTransformPoint( ref x, ref y, ref z );

			setCoordsRealSpace( x, y, z );
		}

		/// <summary>
		/// sets the surface point coordinates
		/// </summary>
		/// <param name="xCoord">coordinate in user space</param>
		/// <param name="yCoord">coordinate in user space</param>
		/// <param name="zCoord">coordinate in user space</param>
		public void setCoordsRealSpace( double xCoord, double yCoord, double zCoord )
		{
			double x = xCoord;
			double y = yCoord;
			double z = zCoord;

			// Only x and y are moved onto the slice; z passes through to the model-space
			// conversion.
			Slice.projectPntToSlice( ref x, ref y, false );

			Slice.CrossSection.Project.getCoordSystem().toModelSpace( ref x, ref y, ref z );

			// Keeps exactly one constraint: extras are deleted, the first is moved, or a new one
			// is added to the pair and observed.
			if( _cPnts.Count > 0 )
			{
				while( _cPnts.Count > 1 )
				{
					( _cPnts[1] as mbBndryPairConstraintPoint ).deleteFromModel();
				}

				( _cPnts[0] as mbBndryPairConstraintPoint ).setCoords( x, y, z );
			}
			else
			{
				mbBndryPairConstraintPoint cP = _uPair.addConstraintPoint( x, y, z );
				_observer.observe( cP );
				_cPnts.Add( cP );
			}
		}

		public void clearConstraint()
		{
			// Each deletion must raise the removed event that takes index 0 out of the list, or
			// this loop never ends.
			while( _cPnts.Count > 0 )
			{
				( _cPnts[0] as mbBndryPairConstraintPoint ).deleteFromModel();
			}
		}

		public bool isConstrained()
		{
			return ( _cPnts.Count != 0 );
		}

		public mbBndryPairConstraintPoint getConstraintPoint()
		{
			if( _cPnts.Count > 0 )
			{
				return _cPnts[0] as mbBndryPairConstraintPoint;
			}
			// With no constraint, a new default constraint-point object is returned instead of
			// null.
			return new mbBndryPairConstraintPoint();
		}
		#endregion

		#region Overridden base methods

		internal override bool replace( xSectInscnPnt pnt )
		{
			// Old constraint points stop being watched but are not deleted from the model.
			foreach( mbBndryPairConstraintPoint cP in _cPnts )
			{
				_observer.unobserve( cP );
			}
			_cPnts.Clear();

			// False means a different intersection, so its boundary pair replaces ours; on a match
			// or a deletion the current pair stays.
			if( !base.replace( pnt ) )
			{
				_uPair = pnt.getUBndryPair();
				return false;
			}
			return true;
		}

		internal override void attachBndryConstraints( mbSurfaceFeature Surface, XSectPoint oPnt )
		{
			// Search radius is 1% of the project's characteristic size, at least 1.0: size 50
			// gives 0.5, raised to 1.0; size 500 gives 5.0.
			if( !_uPair.isNull() && _cPnts.Count == 0 )
			{
				foreach( mbBndryPairConstraintPoint cP in _cPnts )
				{
					_observer.unobserve( cP );
				}
				_cPnts.Clear();

				double rDist = Surface.getProject().findCharacteristicSize() * 0.01;
				rDist = Math.Max( rDist, 1.0 );

				double[] rMSCoords = getBaseCoordsMS();

				// Fills _cPnts with the points found within rDist of the model-space position.
				_uPair.findConstraintPoints( rMSCoords[0], rMSCoords[1], rMSCoords[2], rDist, _cPnts );
				foreach( mbBndryPairConstraintPoint cP in _cPnts )
				{
					_observer.observe( cP );
				}
			}
		}
        #endregion

		#region IMbObserver Members

		public void handleMbEvent( mbEvent evnt, mbObservable target )
		{
			if( evnt is mbRemoved )
			{
				_observer.unobserve( target );
				// A null wrapper means the target was not a constraint point. ArrayList.Remove
				// uses Equals, so the fresh wrapper must equal the stored one.
				mbBndryPairConstraintPoint cP = new mbBndryPairConstraintPoint( target as mbObject );
				if( !cP.isNull() )
				{
					_cPnts.Remove( cP );
				}
			}
		}
		#endregion
	}
}

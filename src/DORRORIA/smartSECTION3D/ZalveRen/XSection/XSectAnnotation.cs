/*
 * Holds 3D points, each with a measured depth, placed on a cross section and optionally tied to a
 * well. Setting the points copies them, registers the annotation with each slice of the section
 * that lacks it, and raises a change event. Disposal raises a removal event and tells the section
 * before references are dropped.
 */
using System;
using System.Runtime.CompilerServices;
using mbCommonObjects;
using gsSS3DUtils.xSection;
using DORRORIA.smartSECTION3D.ZalveRen.Common;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
	/// <summary>
	/// Summary description for XSectAnnotation.
	/// </summary>
	public class XSectAnnotation : IXSectAnnotation, IDisposable, IDbgViewable
	{
		internal
		XSectAnnotation( XSection section, mbWell well )
		{
			_init( section, well, null, null ) ;
		}

		internal
		XSectAnnotation( XSection section, mbWell well, SS3DPoint[] coords )
		{
			_init( section, well, coords, null ) ;
		}
		internal
		XSectAnnotation( XSection section, mbWell well, SS3DPoint[] coords, XSectEventHandler handler )
		{
			_init( section, well, coords, handler ) ;
		}
		

		public
		double[]
		getBaseCoords()
		{
			// Flattens the points to x,y,z triplets and drops MD, so two points give six values.
			// Null only after Dispose, since every constructor stores an array and null input
			// becomes an empty one.
			if( _baseCoords != null )
			{
				double[] baseCoords = new double[ _baseCoords.Length * 3 ] ;
				for( int ii = 0 ; ii < _baseCoords.Length ; ii++ )
				{
					baseCoords[ ii * 3 + 0 ] = _baseCoords[ ii ].X ;
					baseCoords[ ii * 3 + 1 ] = _baseCoords[ ii ].Y ;
					baseCoords[ ii * 3 + 2 ] = _baseCoords[ ii ].Z ;
				}

				return baseCoords ;
			}

			return null ;
		}

		public
		void
		setBaseCoords( SS3DPoint[] coords )
		{
			int count = ( coords != null ) ? coords.Length : 0 ;
			_baseCoords = new SS3DPoint[ count ] ;

			for( int ii = 0 ; ii < count ; ii++ )
			{
				// Each point is rebuilt with its MD, so later edits to the caller's array do not
				// reach this annotation.
				_baseCoords[ ii ] = new SS3DPoint( coords[ ii ].X, coords[ ii ].Y, coords[ ii ].Z, coords[ ii ].MD ) ;
			}
			
			// notify slices I'm here
			IXSectSlice[] slcs = _section.findSlices() ;
			// Needs _section already set. Slices that already hold the annotation are skipped, so
			// setting again does not register it twice.
			foreach( IXSectSlice s in slcs )
			{
				XSectSlice slc = s as XSectSlice;
				if( !slc.sliceContainsAnnotation( this ) )
					slc.notifyNewAnnotation( this ) ;
			}

			if( _notify != null )
				_notify( this, new XSectEventObjectChangedArgs( CrossSection, this ) ) ;
		}

		public
		SS3DPoint[]
		getPoints()
		{
			// Unlike getBaseCoords, returns copied points that keep MD.
			SS3DPoint[] rvs = new SS3DPoint[ _baseCoords.Length ] ;
			for( int ii = 0 ; ii < rvs.Length ; ii++ )
			{
				rvs[ ii ] = new SS3DPoint( _baseCoords[ ii ] ) ;
			}

			return rvs ;
		}

		// Notification
		public
		event
		XSectEventHandler
		Notify
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add    { _notify += value ; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { _notify -= value ; }
		}
		
		public
		string 
		ID
		{
			get { return _id ; }
			set { _id = value ; }
		}

		public
		IXSection
		CrossSection
		{
			get { return _section ; }
		}

		public mbWell
		Well
		{
			get { return _well ; }
			set
			{
				// Only a different value raises a change event.
				if( _well != value )
				{
					_well = value ;
					if( _notify != null ) 
						_notify( this, new XSectEventChangedArgs( CrossSection, this ) ) ;
				}
			}
		}

		public
		void
		Dispose()
		{
			// _section doubles as a disposed flag, so a second Dispose raises no second removal
			// event.
			if( _section != null )
			{
				if( _notify != null ) 
					_notify( this, new XSectEventRemovedArgs( _section, this ) ) ;
				_section.notifyAnnotationRemoved( this ) ;
				_section = null ;
			}

			_well    = null ;
			_baseCoords = null ;
		}

		/* ============ IDbgViewable ============ */
		public
		int[]
		draw( mbViewer viewer )
		{
			int pntSetId = -1 ;
			int segSetId = -1 ;

			if( viewer != null )
			{
				double[] baseCrds = getBaseCoords() ;
				if( baseCrds.Length > 0 )
				{
					mbCommonObjects.mbDoubleVector coords = new mbDoubleVector( baseCrds ) ;
					CrossSection.Project.getCoordSystem().toModelSpace( coords, 3 ) ;

					pntSetId = viewer.drawPointSet( coords ) ;
					// More than three values means at least two points, so a segment run is drawn;
					// ends holds the last point index, e.g. nine values give index 2.
					if( baseCrds.Length > 3 )
					{
						mbCommonObjects.mbIntVector ends = new mbIntVector() ;
						ends.Add( coords.Count / 3 - 1 ) ;
						segSetId = viewer.drawPntsAndEnds( coords, ends ) ;
					}
				}
			}

			if( pntSetId != -1  &&  segSetId != -1 )
				return new int[] { pntSetId, segSetId } ;
			else if( pntSetId != -1 )
				return new int[] { pntSetId } ;
			else
				return new int[ 0 ] ;
		}

		private void
		_init( XSection section, mbWell well, SS3DPoint[] coords, XSectEventHandler handler )
		{
			_section = section ;
			_well    = well ;
			// Points are set before the handler is attached, so the constructor's handler misses
			// the initial change event.
			this.setBaseCoords( coords ) ;
			if( handler != null )
				this.Notify += new XSectEventHandler( handler ) ;
		}

		internal
		bool
		hasMdData()
		{
			// True only when every point has an MD; an empty array yields true.
			if( _baseCoords == null )
				return false ;

			for (int ii = 0; ii < _baseCoords.Length; ii++)
				if (_baseCoords[ii].MD == mbWellTop.getMdNotSetValue ())
				    return false ;
			
			return true ;
		}
		
		#region members
		private XSectEventHandler _notify ;
		private XSection _section ;
		private string _id = "" ;
		private mbWell _well ;
		private SS3DPoint[] _baseCoords ;
		#endregion members
	}
}

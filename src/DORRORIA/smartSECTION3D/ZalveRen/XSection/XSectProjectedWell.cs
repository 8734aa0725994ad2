/*
 * Projects a well path onto a cross section's slices along a horizontal line of sight set by an
 * azimuth, keeping per-slice well curves and points where the well meets the section's surfaces.
 * The projection is built lazily: updateProjection rebuilds it only when _computed is false, and
 * changing azimuth, MD range or line of sight clears it first. Intersections matching a well top
 * become well-top points, the rest soft points. A surface geometry change drops that surface's
 * soft points and queues it for an incremental update.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;

using mbCommonObjects;

using gsSS3DUtils.xSection;
using DORRORIA.smartSECTION3D.ZalveRen.Common;
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
	/// <summary>
	/// Summary description for XSectProjectedWell.
	/// </summary>
	public class XSectProjectedWell : IXSectProjectedWell, IDisposable, IDbgViewable, IMbObserver
	{
		public event XSectEventHandler Notify ;
	
		
		public XSectProjectedWell( XSection section, mbWell wellPath, double azimuth)
		{
			init( section, wellPath, azimuth ) ;
		}

		public
		XSectProjectedWell( XSection section, mbWell wellPath, double azimuth, double mdBeginFeet, double mdEndFeet )
		{
			// The range is set before init; with both fields starting at -1 the clear runs on
			// still-empty lists and never touches the section.
			setMDRange( mdBeginFeet, mdEndFeet ) ;
			init( section, wellPath, azimuth ) ;
		}

		void 
		init( XSection section, mbWell wellPath, double azimuth)
		{
			_section = section ;
			_wellPath = wellPath ;
			_projectionAz = azimuth ;

			// The direction must exist before any projection; all current surfaces of the section
			// are observed from the start.
			_computeProjectionDirection() ;

			mbSurfaceFeature[] surfs = section.findSurfaces() ;
			_observer = new SS3DMbObserver( this, surfs ) ;
			
		}

		public
		void
		Dispose()
		{
			_observer.Dispose() ;
			_clearProjection() ;
			if( _section != null )
				_section.removeProjectedWell(this);
			_section = null ;
			_wellPath = null ;
		}

		public
		IXSection
		CrossSection
		{
			get { return _section ; }
		}

		public
		mbWell
		WellPath
		{
			get { return _wellPath ; }
		}

		// for a new xsec window make a copy of the ProjectedWell, then use getSliceWellCurves to get IXSectSliceWellCurves and call setSlice on each w/ one of the new Outlines
		public
		IXSectSliceWellCurve[]
		getSliceWellCurves()
		{
			// Builds the projection first if stale, then returns a copy so callers cannot alter
			// _crvs.
			updateProjection() ;

			IXSectSliceWellCurve[] crvs = new IXSectSliceWellCurve[ _crvs.Count ] ;
			_crvs.CopyTo( crvs ) ;

			return crvs ;
		}

		public IXSectPoint[] getProjectedPoints()
		{
			updateProjection () ;
			ArrayList allPoints = new ArrayList () ;
			// Each well-top point is followed by its missing tops, and each missing top by its
			// restored tops.
			foreach (XSectPoint p in _points) {
				allPoints.Add (p);
				XSectPointWelltop wellTopPoint = p as XSectPointWelltop;
				if (wellTopPoint != null) {
					IXSectPointMissingTop[] mTps = wellTopPoint.findMissingTops ();
					allPoints.AddRange (mTps);
					foreach (IXSectPointMissingTop xmTop in mTps) {
						XSectPointMissingTop mTop = xmTop as XSectPointMissingTop;
						allPoints.AddRange (mTop.findRestoredTops ());
					}
				}
			}
			
			IXSectPoint[] rvs = new IXSectPoint[ allPoints.Count ] ;
			allPoints.CopyTo( rvs ) ;
			return rvs ;
		}

		// find pts with the specified surface
		public IXSectPoint[] getProjectedPoints(mbSurfaceFeature surf)
		{
			ArrayList allPoints = new ArrayList () ;
			// Reads _points as they stand, without calling updateProjection, and collects only
			// points and missing tops on the given surface, not restored tops.
			foreach (XSectPoint p in _points) {
				if (p.Surface == surf) 
					allPoints.Add (p);
				
				XSectPointWelltop wellTop = p as XSectPointWelltop;
				if (wellTop != null) {
					IXSectPointMissingTop[] mTps = wellTop.findMissingTops ();
					foreach (IXSectPointMissingTop xmTop in mTps) {
						XSectPointMissingTop mTop = xmTop as XSectPointMissingTop;
						if (mTop.Surface == surf)
							allPoints.Add (mTop);
					}
				}
			}

			IXSectPoint[] rvs = new IXSectPoint[ allPoints.Count ] ;
			allPoints.CopyTo( rvs ) ;
			return rvs ;
		}

		public
		IXSectPointWelltop
		createWellPoint( mbSurfaceFeature surf, double xCoord, double yCoord, double zCoord, double mdFeet)
		{
			double xx = xCoord,
				   yy = yCoord,
				   zz = zCoord ;
			// After reversing, the point is moved onto the well along the projection direction; if
			// no intersection is found the reversed coordinates are used unchanged.
			CrossSection.TransformEngine.revTransformPoint( ref xx, ref yy, ref zz ) ; // we are getting the true x,y,z of the point.

			projectPntToWell( ref xx, ref yy, ref zz ) ;

			return createWellPointRealSpace( surf, xx, yy, zz, mdFeet ) ;
		}

		public
		unsafe
		IXSectPointWelltop
		createWellPointRealSpace( mbSurfaceFeature surf, double xCoord, double yCoord, double zCoord, double mdFeet )
		{
			double md = mdFeet ;
			// The not-set sentinel is passed through unscaled so it still reads as no MD.
			if( mdFeet != mbWellTop.getMdNotSetValue() )
				CrossSection.Project.getCoordSystem().scaleZDistToMS( &md ) ;

			CrossSection.Project.getCoordSystem().toModelSpace3( &xCoord, &yCoord, &zCoord ) ;

			
			// The top is activated and reordered within the well before being wrapped as a
			// projected point and added to _points.
			mbWellTop wltop = WellPath.newMbWellTop( surf, xCoord, yCoord, zCoord, md ) ;
			wltop.activate() ;
			WellPath.reorderWelltop( wltop ) ;

			
			return _createProjectedTop( wltop ) ;
		}

		public IXSectPointWelltop createWellPoint(mbSurfaceFeature surf, double xCoord, double yCoord, double zCoord )
		{
			return createWellPoint( surf, xCoord, yCoord, zCoord, mbWellTop.getMdNotSetValue() ) ;
		}
		public IXSectPointWelltop createWellPointRealSpace( mbSurfaceFeature surf, double xCoord, double yCoord, double zCoord )
		{
			return createWellPointRealSpace( surf, xCoord, yCoord, zCoord, mbWellTop.getMdNotSetValue() ) ;
		}

		public IXSectPointMissingTop
		createMissingTop( mbWellTop wellTop, mbSurfaceFeature surf, double percentGap, string gapPropName )
		{
			// Linear search; null when no well-top point wraps this well top.
			foreach( XSectPoint pnt in _points )
			{
				XSectPointWelltop tWelltop = pnt as XSectPointWelltop ;
				if( tWelltop != null && tWelltop.WellTop == wellTop )
					return tWelltop.newMissingTop( surf, percentGap, gapPropName ) ;
			}

			return null ;
		}


		public
		double
		ProjectionAzimuth
		{
			get { return _projectionAz ; }
			set
			{
				// The new direction invalidates every curve and point; they are rebuilt on the
				// next updateProjection.
				_projectionAz = value ;
				_computeProjectionDirection() ;
				_clearProjection() ;
			}
		}

		public
		double[]
		ProjectionVectorMS
		{
			// Two elements, x and y; a copy, so the stored direction cannot be changed by callers.
			get { return _projDirMS.Clone() as double[] ; }
		}

		public
		double
		DeltaZFeet
		{
			get { return _deltaZFeet ; }
			set
			{
				// Only a real change notifies points, then curves, then the section.
				if( value != _deltaZFeet )
				{
					_deltaZFeet = value ;
					foreach( XSectPoint pnt in _points )
						pnt.notifyTransformChanged() ;
					foreach( XSectSliceWellCurve crv in _crvs )
						crv.notifyTransformChanged() ;
					
					_section.notifyTransformChanged() ;
				}
			}
		}

		public
		void
		setMDRange( double beginMDFeet, double endMDFeet )
		{
			if( beginMDFeet != _beginMDFeet || 
				endMDFeet   != _endMDFeet )
			{
				_beginMDFeet = beginMDFeet ;
				_endMDFeet   = endMDFeet   ;
				_clearProjection() ;
			}
		}

		public
		void
		getMDRange( ref double beginMDFeet, ref double endMDFeet )
		{
			// -1 in _beginMDFeet means no range; both outputs are then -1.
			if( _beginMDFeet != -1 )
			{
				beginMDFeet = _beginMDFeet ;
				endMDFeet   = _endMDFeet   ;
			}
			else
			{
				beginMDFeet = -1 ;
				endMDFeet   = -1 ;
			}
		}

		public
		void
		clearMDRange()
		{
			if( _beginMDFeet != -1 )
			{
				_beginMDFeet = _endMDFeet = -1 ;
				_clearProjection() ;
			}
		}

		public
		unsafe
		bool
		projectPntToLOS( bool inModelSpace, ref double x, ref double y, ref double z, ref int sliceIdx )
		{
			// User-space input is converted to model space for the model's projection and back
			// only on success. sliceIdx is always written; x, y and z are left untouched when
			// projection fails.
			double[] mspnt = new double[ 3 ] { x, y, z } ;
			if( !inModelSpace )
				_section.Project.getCoordSystem().toModelSpace3( mspnt ) ;

			double[] respnt = new double[ 3 ] ;
			int resIdx ;
			bool rv = _section.getModel().projectPntToLOS( mspnt, _projDirMS, respnt, &resIdx ) ;
			sliceIdx = resIdx ;

			if( rv )
			{
				if( !inModelSpace )
					_section.Project.getCoordSystem().toUserSpace3( respnt ) ;

				x = respnt[ 0 ] ;
				y = respnt[ 1 ] ;
				z = respnt[ 2 ] ;
			}

			return rv ;
		}

		public
		bool
		projectPntToWell( ref double x, ref double y, ref double z )
		{
			// project over some small range, rv in model space

			double[] tmppnt = new double[ 6 ] ;
			// Builds a horizontal segment through the point along the unit projection direction,
			// charSize each way at constant z; e.g. charSize 100, direction (1,0), point (5,7,z)
			// gives (-95,7,z) to (105,7,z).
			double[] projVector = ProjectionVectorMS ;
			mbVecUtils.xVecNormalizeSelf( projVector ) ;

			double charSize = _section.Project.findCharacteristicSize() ;
			double[] pntStart = new double[] { x, y } ;
			mbVecUtils.xVecAddLinCmb1Self( pntStart, -1.0 * charSize, projVector ) ;
			pntStart.CopyTo( tmppnt, 0 ) ;
			tmppnt[ 2 ] = z ;
			double[] pntEnd   = new double[] { x, y } ;
			mbVecUtils.xVecAddLinCmb1Self( pntEnd,    +1.0 * charSize, projVector ) ;
			pntEnd.CopyTo( tmppnt, 3 ) ;
			tmppnt[ 5 ] = z ;

			mbCommonObjects.mbDoubleVector crds = new mbCommonObjects.mbDoubleVector() ;
			( ( mbWellPath )( WellPath ) ).findWellPath( crds ) ;
			double[] wellcoords = new double[ crds.Count ] ;

			crds.CopyTo( wellcoords ) ;

			ArrayList intPnts = new ArrayList();
			// Finds where the well polyline comes closest to that segment; the first result is
			// converted to user space and written back.
			mbMathUtils.plgPlgMinDist( 3, wellcoords, null, tmppnt, null, 0.0, 1e+38, 2, intPnts );

			bool rv = false ;
			if( intPnts.Count > 0 )
			{
				rv = true;
				mbMathUtils.PlgPlgIntPnt intPnt = intPnts[0] as mbMathUtils.PlgPlgIntPnt;

				_section.Project.getCoordSystem().toUserSpace3( intPnt.IntCoords );

				x = intPnt.IntCoords[0] ;
				y = intPnt.IntCoords[1] ;
				z = intPnt.IntCoords[2] ;
			}

			return rv ;
		}

		private
		void
		_clearProjection()
		{
			// Curves go from the end and points from the front, each detached from its slices
			// first; the loops end only because Dispose takes each entry out of its list.
			while( _crvs.Count > 0 )
			{
				XSectSliceWellCurve crv = _crvs[ _crvs.Count - 1 ] as XSectSliceWellCurve ;
				( crv.Slice as XSectSlice ).handleRemoveWellCurve( crv ) ;
				crv.Dispose(); // this removes it.
			}

			while( _points.Count > 0 )
			{
				XSectPoint pnt = _points[ 0 ] as XSectPoint ;
				IXSectSlice[] slcs = pnt.getSlices() ;
				foreach( IXSectSlice slc in slcs )
				{
					XSectSlice tp_slc = ( XSectSlice )slc ;
					tp_slc.handleRemoveProjectedPoint( pnt ) ;
				}
				pnt.Dispose(); // this removes it all.
			}

			// Marks the projection stale so the next updateProjection rebuilds it fully.
			_computed = false ;
		}

		public
		bool
		notifyCommandDone()
		{
			// True when a full rebuild was needed; an incremental surface update returns false.
			bool rv = !_computed ;
			updateProjection() ;
			return rv ;
		}

		public
		void
		notifyLOSChanged()
		{
			// Rebuilds at once rather than waiting for the next request.
			_clearProjection() ;
			updateProjection() ;
		}

		public
		void
		notifyWellCrvRemoved(XSectSliceWellCurve crv)
		{
			_crvs.Remove(crv);
		}

		internal
		void
		notifySurfaceAdded( mbSurfaceFeature surf )
		{
			// Queued surfaces are only processed on a built projection; a full rebuild covers them
			// and clears the queue.
			_changedSurfs.Add( surf ) ;
			_observer.observe( surf ) ;
		}

		internal
		void
		notifySurfaceRemoved( mbSurfaceFeature surf )
		{
			_observer.unobserve( surf ) ;

			// Points are collected first and removed afterwards so _points is not changed while
			// being enumerated.
			ArrayList delPnts = new ArrayList() ;
			foreach( XSectPoint pnt in _points )
			{
				if( pnt.Surface == surf )
				{
					IXSectSlice[] slcs = pnt.getSlices() ;
					foreach( IXSectSlice slc in slcs )
					{
						XSectSlice tp_slc = ( XSectSlice )slc ;
						tp_slc.handleRemoveProjectedPoint( pnt ) ;
					}

					delPnts.Add( pnt ) ;
				}
			}

			foreach( XSectPoint pnt in delPnts )
			{
				_points.Remove( pnt ) ;
				pnt.Dispose() ; // this removes it
			}
		}

		internal
		void
		notifyPointRemoved( XSectPoint pnt )
		{
			_points.Remove( pnt ) ;
		}

		internal
		void
		updateProjection()
		{
			// A built projection catches up on queued surfaces; only a stale one is rebuilt from
			// scratch, and that full build clears the queue since it intersects every surface
			// anyway.
			if ((_computed) && (_changedSurfs.Count != 0))
				_updateChangedSurfs();
			if( _computed ) return ;
			_computed = true ;
			_changedSurfs.Clear() ;
			
			IXSectSlice[] slcs = _section.findSlices() ;
			this._projectWellbore( slcs ) ;
			this._projectTops( slcs ) ;
		}

		private
		unsafe
		void
		_projectWellbore( IXSectSlice[] slices )
		{
			mbCommonObjects.mbDoubleVector wellPath = new mbCommonObjects.mbDoubleVector() ;

			// With a range, MDs in feet are scaled to model space before the path is cut to it.
			if( _beginMDFeet != -1.0 )
			{
				// convert mds to model space
				double beginMD = _beginMDFeet ;
				double endMD = _endMDFeet ;
				CrossSection.Project.getCoordSystem().scaleZDistToMS( &beginMD ) ;
				CrossSection.Project.getCoordSystem().scaleZDistToMS( &endMD ) ;

				( ( mbWellPath )_wellPath ).findWellPath( beginMD, endMD, true, wellPath, true ) ;
			}
			else
			{
				( ( mbWellPath )_wellPath ).findWellPath( wellPath, true ) ;
			}
			

			// The path is pushed along the line of sight and split where it crosses slices; pieces
			// with a slice index outside the slice array are skipped.
			double[] projCoords = _section.getModel().projectCrvToLOS( wellPath, _projDirMS ) ;
			SliceCrv[] crvs = _section.getModel().breakCrvAtSlices( projCoords ) ;
			
			
			foreach( SliceCrv crv in crvs )
			{
				if( crv.SliceIdx >= 0 &&
					crv.SliceIdx < slices.Length )
				{
					XSectSlice slice = slices[ crv.SliceIdx ] as XSectSlice ;
					
					
					
					mbCommonObjects.mbDoubleVector crds = new mbCommonObjects.mbDoubleVector() ;
					mbCommonObjects.mbDoubleVector measures = new mbCommonObjects.mbDoubleVector() ;
					// Each piece holds four values per vertex, x, y, z and a measure; e.g. 8
					// values give two points and two measures.
					for( int ii = 0 ; ii < crv.Coords.Length ; ii+=4)
					{
						for( int jj = 0 ; jj < 3; jj++ )
							crds.Add( crv.Coords[ ii + jj] ) ;
						measures.Add( crv.Coords[ ii + 3] ) ;
					}
					// Only the xyz values go to user space; measures stay as returned.
					CrossSection.Project.getCoordSystem().toUserSpace( crds, 3 ) ;
					mbCommonObjects.COCurveDouble wellPathCoords = new mbCommonObjects.COCurveDouble( 3, crds, false ) ;
					

					
					
					XSectSliceWellCurve newCrv = new XSectSliceWellCurve( 
																			this, 
																			slice, 
																			_wellPath, 
																			wellPathCoords, 
																			measures
																		) ;
					slice.AddWellCurve( newCrv ) ;
					_crvs.Add( newCrv ) ;
				}
			}
			
			_section.notifyTransformChanged() ;
		}

		private
		void
		_projectTops( IXSectSlice[] slices )
		{
			ArrayList surfs = new ArrayList() ;
			surfs.AddRange( CrossSection.findSurfaces() ) ;

			ArrayList intPnts = new ArrayList() ;
			foreach( mbSurfaceFeature surf in surfs )
			{
				// Intersections tied to an existing well-top object become well-top points; others
				// become soft points at the raw intersection coordinates.
				intPnts.Clear() ;
				( ( mbWellPath )_wellPath ).intersectSurface( surf, intPnts ) ;

				for( int ii = 0 ; ii < intPnts.Count ; ii++ )
				{
					mbWellSurfIntPnt pnt = ( mbWellSurfIntPnt )intPnts[ ii ] ;
					if( pnt.Point != null && !pnt.Point.isNull() )
					{
						_createProjectedTop( new mbWellTop( pnt.Point ) ) ;
					}
					else
					{
						_createProjectedSoftPoint( slices, surf, pnt.x, pnt.y, pnt.z ) ;
					}
				}
			}
		}

		private 
		unsafe
		void 
		_createProjectedSoftPoint( IXSectSlice[] slices, mbSurfaceFeature surf, double x, double y, double z )
		{
			double[] inpnt = new double[] { x, y, z } ;
			double[] respnt = new double[ 3 ] ;
			XSectSlice slice = null ;
			int sliceIdx = -1 ;

			// The intersection is already in model space; on success the slice comes from the
			// returned index.
			if( _section.getModel().projectPntToLOS( inpnt, // in Model Space units already
													 _projDirMS, 
													 respnt, 
													 &sliceIdx ) )
			{
				slice = slices[ sliceIdx ] as XSectSlice ;
			}
			else
			{
				// If projection fails, a copy of the unprojected point is kept and the point
				// belongs to the section rather than a slice.
				respnt = ( double[] )inpnt.Clone() ;
			}
			_section.Project.getCoordSystem().toUserSpace3( respnt ) ;

			XSectPointSoft newPnt = null;
			// Without a slice the point is attached to the section itself.
			if (slice != null) {
			    newPnt = new XSectPointSoft( slice, surf, _wellPath, respnt[ 0 ], respnt[ 1 ], respnt[ 2 ] ) ;
				slice.handleAddProjectedPoint( newPnt ) ;
			} else
				newPnt = new XSectPointSoft (_section, surf, _wellPath, respnt [0], respnt [1], respnt [2]);

		
			
			newPnt.setProjectedWell( this ) ;
			_section.Project.getCoordSystem().toUserSpace3( inpnt ) ;
			// The real-space location is kept as well as the projected one; respnt holds its own
			// copy, so inpnt is converted here once.
			newPnt.setCoordsRealSpace( inpnt ) ;

			_points.Add( newPnt ) ;
		}

		private 
		unsafe
		XSectPointWelltop
		_createProjectedTop( mbWellTop top )
		{
			// The point is registered before its slice is looked up; when projection fails or the
			// index is out of range no slice is set.
			XSectPointWelltop newPnt = new XSectPointWelltop( _section, top );
			newPnt.setProjectedWell( this ) ;
			_points.Add( newPnt );
				
			double xx, yy, zz ;
			xx=yy=zz=0;
			int sliceIdx = -1;
			double[] outpnt = new double[3];
			double[] inpnt = new double[3];
			top.findCoords( &xx, &yy, &zz );
			inpnt[0] = xx;
			inpnt[1] = yy;
			inpnt[2] = zz;
				
			XSectSlice topSlice = null;
			if ( this._section.getModel().projectPntToLOS( inpnt, this._projDirMS, outpnt, &sliceIdx ))
			{
				IXSectSlice[] slcs= this.CrossSection.findSlices();
				if (sliceIdx >= 0 && sliceIdx < slcs.Length)
					topSlice = slcs[sliceIdx] as XSectSlice;
				newPnt.setProjectedTopSlice( topSlice );
			}
			return newPnt ;
		}

		private
		void
		_updateChangedSurfs()
		{
			ArrayList intPnts = new ArrayList() ;
			IXSectSlice[] slices = _section.findSlices() ;

			foreach( mbSurfaceFeature surf in _changedSurfs )
			{
				intPnts.Clear() ;
				( ( mbWellPath )_wellPath ).intersectSurface( surf, intPnts ) ;

				for( int ii = 0 ; ii < intPnts.Count ; ii++ )
				{
					mbWellSurfIntPnt pnt = ( mbWellSurfIntPnt )intPnts[ ii ] ;
					if( pnt.Point != null && !pnt.Point.isNull() )
					{
						// see if the top already exists
						bool found = false ;
						// Existing well-top points for this top are kept, so no duplicate is made;
						// soft points are always recreated since handleMbEvent deleted them.
						foreach( XSectPoint xsPnt in _points )
						{
							XSectPointWelltop xsPntWell = xsPnt as XSectPointWelltop ;
							if( xsPntWell != null && xsPntWell.WellTop == pnt.Point )
							{
								found = true ;
								break ;
							}
						}

						if( !found )
						{
							_createProjectedTop( new mbWellTop( pnt.Point ) ) ;
						}
					}
					else
					{
						_createProjectedSoftPoint( slices, surf, pnt.x, pnt.y, pnt.z ) ;
					}
				}
			}

			_changedSurfs.Clear() ;
		}

		private
		void
		_computeProjectionDirection()
		{
			// Shifts the azimuth by 90, negates and converts degrees to radians: azimuth 90 gives
			// (0,1), 0 gives (1,0), 180 gives (-1,0); the result is always a unit vector.
			double rad = -0.017453292519943295 * ( _projectionAz - 90 ) ;
			_projDirMS[ 0 ] = Math.Sin( rad ) ;
			_projDirMS[ 1 ] = Math.Cos( rad ) ;
		}

		public void handleMbEvent( mbEvent evnt, mbObservable target )
		{
			if( evnt is mbGeometryChanged ) {
				mbObject obj = target as mbObject ;
				// Targets that are not surface features give a null wrapper and are ignored.
				mbSurfaceFeature surf = new mbSurfaceFeature( obj ) ;
				if (!surf.isNull()) {				
					ArrayList deletePnts = new ArrayList() ;
					foreach (XSectPoint p in _points) {
						// Only soft points on the changed surface are removed; well-top points
						// stay, and the surface is queued once for _updateChangedSurfs.
						if ((p is XSectPointSoft) && (p.Surface == surf)) {
							IXSectSlice[] slices = p.getSlices();
							foreach (IXSectSlice s in slices) {
								XSectSlice slice = (XSectSlice)s;
								slice.handleRemoveProjectedPoint (p); 
							}
							deletePnts.Add (p);
						}
					}
					foreach (XSectPoint p in deletePnts) {
						p.Dispose();
						_points.Remove (p);
					}

					if ( !_changedSurfs.Contains (surf)  )
						_changedSurfs.Add (surf);
				}
			}
		}

		// ============ IDbgViewable ============
		
		public 	int[]
		draw( mbViewer viewer)
		{
			// Nothing is drawn; an empty id array is returned.
			return new int[ 0 ] ;
		}

		#region members
		private XSection _section ;
		private mbWell _wellPath ;
		private double _projectionAz ;
		/// <summary>
		/// Curves and points of the current projection; both are emptied by _clearProjection.
		/// </summary>
		private ArrayList _crvs = new ArrayList() ;
		private ArrayList _points = new ArrayList() ;
		private double _deltaZFeet ;

		/// <summary>
		/// -1 marks no MD range; set by setMDRange and reset by clearMDRange.
		/// </summary>
		private double _beginMDFeet = -1.0 ;
		private double _endMDFeet = -1.0 ;

		private bool _computed = false ;
		private ArrayList _changedSurfs = new ArrayList() ;

		private SS3DMbObserver _observer ;

		/// <summary>
		/// Horizontal unit direction in model space, x and y only, derived from _projectionAz.
		/// </summary>
		private double[] _projDirMS = new double[ 2 ] ;
		#endregion members

	}
}

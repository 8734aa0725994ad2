using System;
using System.Collections;

using mbCommonObjects;


namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
	/// <summary>
	/// Transform that hangs a chosen surface at one fixed depth across all slices of a section;
	/// when the surface is removed it leaves per-well virtual datums behind.
	/// </summary>
	public class XSectTranStratDatum : XSectTranSurface, Common.IMbObserver
	{
		private mbSurfaceFeature _surf;
		private readonly mbDoubleVector _zVals = new mbDoubleVector();
		private double _hangZ;
		private double _origFactor = -1.0;
		private bool _resetExtend;
		private Common.SS3DMbObserver _observer;

		/// <summary>
		/// CTOR
		/// </summary>
		/// <param name="section">cross section that is being transformed</param>
		/// <param name="surf">surface being used as datum</param>
		/// <param name="zCoord">the datum Z value in user coords</param>
		public unsafe XSectTranStratDatum(XSection section, mbSurfaceFeature surf, double zCoord)
			: base(section)
		{
			_surf = surf;
			double zOffset = zCoord;
			// The hang depth is kept in model space; HangDepth converts it back to user units.
			section.Project.getCoordSystem().toModelSpaceZ(&zOffset);
			_hangZ = zOffset;

			// Watches the surface for deactivation, deletion and geometry changes.
			_observer = new Common.SS3DMbObserver(this, new mbObservable[] { surf });

			Section.Notify += CrossSection_Notify;
		}
		
		public mbSurfaceFeature Surface
		{
			get { return _surf; }
		}

		public unsafe double HangDepth
		{
			get
			{
				double val = _hangZ;
				Section.Project.getCoordSystem().toUserSpaceZ(&val);
				return val;
			}
		}

		#region Overrides of XSectTranSurface
		/// <summary>
		/// Unhooks events, clears all well hang points added by this transform and restores the
		/// surface's extend setting before the base dispose.
		/// </summary>
		public override void Dispose()
		{
			if (Section != null)
			{
				Section.Notify -= CrossSection_Notify;
			}

			if (_observer != null)
				_observer.Dispose();

			_observer = null;

			IXSectSlice[] currSlices = Section != null ? Section.findSlices() : new IXSectSlice[0];
			XSectSlice slice;
			foreach (IXSectSlice a in currSlices)
			{
				slice = (XSectSlice)a;
				slice.clearWellHangPoints();
			}
			if (_surf != null)
			{
				if (_resetExtend)
					_surf.setExtendToProjectBnds(false);
				else if (_origFactor != -1.0)
				{ // reset the extend factor to what it was before this transform was created
					_surf.setExtendByFactor(_origFactor);
				}
			}
			_surf = null;
			base.Dispose();
		}

		/// <summary>
		/// Builds the slice's hang curve: horizon points ordered by distance from the slice start,
		/// then isolated well tops, then points extended to both slice ends.
		/// </summary>
		internal override unsafe ITransformData createCache(XSectSlice slice, TransformPointCache tranPnts)
		{
			SurfTransformData data = new SurfTransformData(slice);
			data.sliceStPnt = slice.findStartPoint();
			double stX = data.sliceStPnt[0], stY = data.sliceStPnt[1];
			// Start point is kept in model space; all DistSq values are measured from it.
			slice.CrossSection.Project.getCoordSystem().toModelSpace2(&stX, &stY);
			(data.sliceStPnt)[0] = stX;
			(data.sliceStPnt)[1] = stY;
			
			XSectSliceSurfCurve surfCurve = slice.findIntersectionCrv(_surf) as XSectSliceSurfCurve;
			if (surfCurve != null)
			{
				ArrayList curves = new ArrayList();
				surfCurve.findIntersectionCurves(curves);
				double distSq = 0.0;
				double maxDistSq = -1.0;
				foreach (ArrayList pnts in curves)
				{
					foreach (IXSectTransformablePoint pnt in pnts)
					{
						SurfTransformDataPoint xPnt = createCachePoint(tranPnts, slice, true, pnt, stX, stY, ref distSq);
						if (xPnt != null)
						{
							// Only points farther from the slice start than every point already
							// added are kept, so the cache stays sorted by DistSq ascending;
							// points that step back along the slice are dropped.
							if (distSq > maxDistSq)
							{
								data.cache.Add(xPnt);
								maxDistSq = distSq;
							}
						}
					}
				}
			}
			addUnattachedWellTops(slice, tranPnts, data.cache, stX, stY);
			extendHangCurveToSliceBnds(slice, tranPnts, data.cache);
			return data;
		}

		///<summary>
		/// Add any isolated welltops to the datum trip points.
		/// Only the top and bottom points are necessary, the others can be calculated based on MD
		/// </summary>
		private unsafe void addUnattachedWellTops(XSectSlice slice, TransformPointCache tranPnts, ArrayList dataPnts, double stX, double stY)
		{
			// Only the nearest and farthest tops are used; values between them can be derived from
			// MD.
			IXSectPointWelltop[] unattachedPoints = slice.findUnattachedWellPoints(Surface);
			IXSectTransformablePoint minBotPnt = null, maxTopPnt = null;
			double minDistSq = 1e+38;
			double maxDistSq = -1.0;

			slice.findEndsMS();
			foreach (IXSectPointWelltop mdPnt in unattachedPoints)
			{
				XSectPointWelltop pnt = (XSectPointWelltop) mdPnt;
				double[] pntCoords = pnt.getTransCoords();
				double pntX = pntCoords[0], pntY = pntCoords[1];
				slice.CrossSection.Project.getCoordSystem().toModelSpace2(&pntX, &pntY);

				double dist = mbMathUtils.segLengthSq3D(stX, stY, 0, pntX, pntY, 0);
				if (dist < minDistSq)
				{
					minDistSq = dist;
					minBotPnt = pnt;
				}
				if (dist > maxDistSq)
				{
					maxDistSq = dist;
					maxTopPnt = pnt;
				}
			}
		
			if (minBotPnt != null)
			{
				// The nearest unattached top goes first only when it lies before the first
				// intersection point, keeping the cache ordered by distance.
				if (dataPnts.Count == 0 || (dataPnts.Count > 0 && ((SurfTransformDataPoint) dataPnts[0]).DistSq > minDistSq))
				{
					SurfTransformDataPoint xPnt = createCachePoint(tranPnts, slice, true, minBotPnt, stX, stY, ref minDistSq);
					dataPnts.Insert(0, xPnt);
				}
			}
			if (maxTopPnt != null)
			{
				// The farthest top is appended only when it lies beyond the last cached point, keeping
				// the cache ordered by distance.
				if (((SurfTransformDataPoint) dataPnts[dataPnts.Count - 1]).DistSq < maxDistSq)
				{
					SurfTransformDataPoint xPnt = createCachePoint(tranPnts, slice, true, maxTopPnt, stX, stY, ref maxDistSq);
					dataPnts.Add(xPnt);
				}
			}
		}

		private unsafe void extendHangCurveToSliceBnds(XSectSlice slice, TransformPointCache tranPnts, ArrayList dataPnts)
		{
			double[] ends = slice.findEndsMS();
			double minMsX = ends[0], minMsY = ends[1], maxMsX = ends[2], maxMsY = ends[3];
			double uParamMin = 0.0, uParamMax = 0.0;
			slice.getSliceUParamRange(ref uParamMin, ref uParamMax);

			int currSliceIdx = slice.getSliceIdx();
			XSectSlice prevSlice = null, nextSlice = null;
			IXSectTransformablePoint prevPnt = null, nextPnt = null;
			double prevSliceStartU = 0.0, nextSliceStartU = 0.0;
			double prevSliceTopWrapoff = 0.0, prevSliceTopOrigWrapOff = 0.0;
			double nextSliceBottomWrapoff = 0.0, nextSliceBottomOrigWrapOff = 0.0;
			bool closestPrevFound = false, closestNextFound = false;

			IXSectSlice[] currSlices = null;
			// If the start of the datum is not already transformed, try to find
			// a point in a previous attached slice
			if ((dataPnts.Count == 0) || (((SurfTransformDataPoint) dataPnts[0]).DistSq != 0.0))
			{
				closestPrevFound = true;
				currSlices = Section.findSlices();
				for (int i = currSliceIdx - 1; i >= 0; i--)
				{
					XSectSlice auxObj = (XSectSlice) currSlices[i];
					IXSectPoint auxMSObj = null;
					prevPnt = auxObj.getLastPointForSurf(Surface, ref auxMSObj) as IXSectTransformablePoint;
					if (prevPnt != null)
					{
						prevSlice = (XSectSlice) currSlices[i];
						double[] prevPtCoords = prevPnt.getTransCoords();
						double prevX = prevPtCoords[0], prevY = prevPtCoords[1], prevZ = prevPtCoords[2];
						SurfTransformData prevSliceData = getCacheForSlice(auxObj) as SurfTransformData;
						if (prevSliceData != null)
						{
							double prevHangOffset = _findZOffset(prevSliceData, prevPtCoords, true);
							// Removes the offset already applied to the previous slice so prevZ is
							// the horizon's original depth before hanging.
							prevZ -= prevHangOffset;
						}
						Section.Project.getCoordSystem().toModelSpace3(&prevX, &prevY, &prevZ);
						double prevSliceLen =
							Math.Sqrt(mbMathUtils.segLengthSq3D(prevX, prevY, 0.0, prevSlice.findEndsMS()[0], prevSlice.findEndsMS()[1], 0.0));
						double prevSliceMaxU = 0.0, prevSliceMinU = 0.0;
						prevSlice.getSliceUParamRange(ref prevSliceMinU, ref prevSliceMaxU);

						// Start of the previous slice in U plus the horizontal distance from its
						// start to the last hang point, so the point sits in the same U range as
						// uParamMin and the interpolation below works.
						prevSliceStartU = prevSliceMinU + prevSliceLen;
						// Hang offset is target depth minus original depth, converted from model
						// to user Z units; e.g. a hang at 1000 and a surface at 1040 gives -40.
						prevSliceTopWrapoff = _hangZ - prevZ;
						prevSliceTopOrigWrapOff = prevZ;
						Section.Project.getCoordSystem().scaleZDistToUS(&prevSliceTopWrapoff);
						break;
					}
				}
			}
			// If the end of the datum is not already transformed, try to find
			// a point in a next attached slice
			double distSq = mbMathUtils.segLengthSq3D(minMsX, minMsY, 0, maxMsX, maxMsY, 0);
			// The last point must lie at the slice end, whose squared distance from the start is
			// distSq; otherwise the curve is extended to it.
			if ((dataPnts.Count == 0) || (((SurfTransformDataPoint) dataPnts[dataPnts.Count - 1]).DistSq != distSq))
			{
				closestNextFound = true;
				if (currSlices == null)
					currSlices = Section.findSlices();
				for (int i = currSliceIdx + 1; i < currSlices.Length; i++)
				{
					XSectSlice auxObj = (XSectSlice)currSlices[i];
					IXSectPoint nextMSAuxObj = null;
					nextPnt = auxObj.getFirstPointForSurf(Surface, ref nextMSAuxObj) as IXSectTransformablePoint;
					if (nextPnt != null)
					{
						nextSlice = (XSectSlice)currSlices[i];
						double[] nextPtCoords = nextPnt.getTransCoords();
						double nextX = nextPtCoords[0], nextY = nextPtCoords[1], nextZ = nextPtCoords[2];
						double offset = 0.0;
						if (tranPnts.contains(nextPnt, ref offset))
						{
							// Points already moved by this pass are stored with their offset;
							// subtracting it gives back the original depth before computing the
							// hang offset.
							nextZ -= offset;
						}
						Section.Project.getCoordSystem().toModelSpace3(&nextX, &nextY, &nextZ);
						double nextSliceLen =
							Math.Sqrt(mbMathUtils.segLengthSq3D(nextX, nextY, 0.0, nextSlice.findEndsMS()[0], nextSlice.findEndsMS()[1], 0.0));
						double nextSliceMinU = 0.0, nextSliceMaxU = 0.0;
						nextSlice.getSliceUParamRange(ref nextSliceMinU, ref nextSliceMaxU);

						nextSliceStartU = nextSliceMinU + nextSliceLen;
						nextSliceBottomWrapoff = _hangZ - nextZ;
						nextSliceBottomOrigWrapOff = nextZ;
						Section.Project.getCoordSystem().scaleZDistToUS(&nextSliceBottomWrapoff);
						break;
					}
				}
			}

			// Now add the hang pnts to the list
			if (closestPrevFound)
			{
				SurfTransformDataPoint pnt = null;
				// No horizon point in any earlier slice: copy the first cached point flat to the
				// slice start, or failing that use the next slice's first point.
				if (prevPnt == null)
				{
					if (dataPnts.Count != 0)
					{
						SurfTransformDataPoint currFirstDataPnt = (SurfTransformDataPoint) dataPnts[0];
						pnt = new SurfTransformDataPoint(0.0, currFirstDataPnt.Offset,
						                                         minMsX, minMsY, currFirstDataPnt.Z, currFirstDataPnt.Orientation);
					}
					else if (nextPnt != null)
					{
						pnt = new SurfTransformDataPoint(0.0, nextSliceBottomWrapoff, minMsX, minMsY, nextSliceBottomOrigWrapOff, true);
					}
				}
				else
				{
					double auxStartU = -1.0, auxHangOffset = 0.0, wellZ = 0.0;
					if (dataPnts.Count != 0)
					{
						SurfTransformDataPoint currFirstDataPnt = (SurfTransformDataPoint)dataPnts[0];
						auxStartU = uParamMin + Math.Sqrt(currFirstDataPnt.DistSq);
						auxHangOffset = currFirstDataPnt.Offset;
						wellZ = currFirstDataPnt.Z;
					}
					else if (nextPnt != null)
					{
						auxStartU = nextSliceStartU;
						auxHangOffset = nextSliceBottomWrapoff;
						wellZ = nextSliceBottomOrigWrapOff;
					}
					else
					{
						// Only the previous slice has a point, so its offset is carried flat to
						// the slice start.
						pnt = new SurfTransformDataPoint(0.0, prevSliceTopWrapoff, minMsX, minMsY, prevSliceTopOrigWrapOff, true);
					}

					if (auxStartU != -1.0)
					{
						// linearly interpolate the offset between prevSlice end and currSlice the start(or next)
						double ratio = (uParamMin - prevSliceStartU)/(auxStartU - prevSliceStartU);
						double zHangOffset = prevSliceTopWrapoff + ratio*(auxHangOffset - prevSliceTopWrapoff);
						double zOrigCoord = prevSliceTopOrigWrapOff + ratio*(wellZ - prevSliceTopOrigWrapOff);
						pnt = new SurfTransformDataPoint(0.0, zHangOffset, minMsX, minMsY, zOrigCoord, true);
					}
				}
				if (pnt != null)
				{
					dataPnts.Insert(0, pnt);
				}
			}

			if (closestNextFound)
			{
				SurfTransformDataPoint pnt = null;
				if ((nextPnt == null) && (dataPnts.Count != 0))
				{
					SurfTransformDataPoint currLastDataPnt = (SurfTransformDataPoint)dataPnts[dataPnts.Count - 1];
					pnt = new SurfTransformDataPoint(distSq, currLastDataPnt.Offset,
					                                 maxMsX, maxMsY, currLastDataPnt.Z, currLastDataPnt.Orientation);
				}
				else // we are assuming nextPnt is not null
				{
					double auxEndU = -1.0, auxHangOffset = 0.0, wellZ = 0.0;
					if (dataPnts.Count != 0)
					{
						SurfTransformDataPoint currLastDataPnt = (SurfTransformDataPoint)dataPnts[dataPnts.Count - 1];
						auxEndU = uParamMin + Math.Sqrt(currLastDataPnt.DistSq);
						auxHangOffset = currLastDataPnt.Offset;
						wellZ = currLastDataPnt.Z;

						// linearly interpolate the offset between currSlice end(or next) and next slice start
						double ratio = (uParamMax - auxEndU)/(nextSliceStartU - auxEndU);
						double zHangOffset = auxHangOffset + ratio*(nextSliceBottomWrapoff - auxHangOffset);
						double zOrigCoord = wellZ + ratio*(nextSliceBottomOrigWrapOff - wellZ);
						pnt = new SurfTransformDataPoint(distSq, zHangOffset, maxMsX, maxMsY, zOrigCoord, true);
					}
				}
				if (pnt != null)
				{
					dataPnts.Add(pnt);
				}
			}
			// No horizon in this slice or its neighbours: hang on the surface boundary nearest a
			// vertical line through each slice end, spanning the model's full Z range.
			if (dataPnts.Count == 0)
			{ // add max and min points even if the curve is outside the slice; it won't show up anyway
				double zMin = 0.0, zMax = 0.0;
				Section.getModel().getZRange(&zMin, &zMax);
				double uParam = 0.0, vParam = 0.0, zOriginal = 0.0;
				
				if (Surface.findClosestBndryPntToSeg(minMsX, minMsY, zMin, minMsX, minMsY, zMax,
				                                     &uParam, &vParam, &zOriginal))
				{
					double zHangOffset = _hangZ - zOriginal;
					Section.Project.getCoordSystem().scaleZDistToUS(&zHangOffset);
					dataPnts.Add(new SurfTransformDataPoint( 0.0, zHangOffset, minMsX, minMsY, zOriginal, true));
				}
				if (Surface.findClosestBndryPntToSeg(maxMsX, maxMsY, zMin, maxMsX, maxMsY, zMax,
				                                     &uParam, &vParam, &zOriginal))
				{
					double zHangOffset = _hangZ - zOriginal;
					Section.Project.getCoordSystem().scaleZDistToUS(&zHangOffset);
					dataPnts.Add(new SurfTransformDataPoint(distSq, zHangOffset, maxMsX, maxMsY, zOriginal, true));
				}
			}
		}

		private unsafe SurfTransformDataPoint createCachePoint(TransformPointCache tranPnts,
			XSectSlice slice, bool thisSlice, IXSectTransformablePoint pnt, double stX, double stY, ref double distSq)
		{
			double[] coords = pnt.getTransCoords();
			double pntX = coords[0], pntY = coords[1], pntZ = coords[2];
			double offset = 0.0;
			if (tranPnts.contains(pnt, ref offset))
			{
				pntZ -= offset;
			}

			Section.Project.getCoordSystem().toModelSpace3(&pntX, &pntY, &pntZ);
			// Offset that moves this point onto the hang depth, in user Z units.
			double hangZOffset = _hangZ - pntZ;
			Section.Project.getCoordSystem().scaleZDistToUS(&hangZOffset);
			// Squared distance is measured in plan view only (Z forced to 0), so it orders points
			// along the slice.
			distSq = mbMathUtils.segLengthSq3D(stX, stY, 0, pntX, pntY, 0);
			return new SurfTransformDataPoint(distSq, hangZOffset, pntX, pntY, pntZ, true);
		}

		// if the hang depth curve has any points on model opbjects it still needs to convert them all to manual points
		// calling this method tries to do just-in-time transformation
		// however, this has to force recalculation of the scale factors even if not needed
		private unsafe void _convertToVirtualHangs()
		{
			IXSectDefObj[] currPath = Section.findPath();
			double hangDepth = HangDepth;
			mbDoubleVector pInts = new mbDoubleVector();		// intersection of surf w/ path
			mbDoubleVector refCoords = new mbDoubleVector();
			mbDoubleVector curveUValues = new mbDoubleVector();
			mbDoubleVector uvSurfIntersection = new mbDoubleVector();
			foreach (IXSectDefObj obj in currPath)
			{
				if ((obj is XSectDefObjPoint) || (obj is XSectDefObjWellPoint))
				{
					double[] pathPnt = obj.getPath();
					if (pathPnt.Length >= 2)
					{
						// find do a findZVals in surf and when found, create a virtual datum
						double pathX = pathPnt[0], pathY = pathPnt[1];
						Section.Project.getCoordSystem().toModelSpace2(&pathX, &pathY);
						_surf.findZVals(pathX, pathY, pInts);
						if (pInts.Count > 0)
						{
							double curvePntZ = pInts[0];
							Section.Project.getCoordSystem().toUserSpace3(&pathX, &pathY, &curvePntZ);
							new XSectTranVirtualDatum(Section, obj, hangDepth - curvePntZ);
							pInts.Clear();
						}
					}
				}
				else if (obj is XSectDefObjWellbore)
				{
					
					XSectDefObjWellbore wbObj = obj as XSectDefObjWellbore;
					double wbOffset = 0.0;
					IXSectPointWelltop[] tops = Section.findWellPoints(_surf, wbObj.Well);
					if (tops.Length > 0)
					{
						// if there are welltops, first try to find a top for this surface and create a virtual datum
						wbOffset = hangDepth - tops[0].getBaseCoords()[2];
					}
					else
					{
						// if there are no welltops attached to this surface, create virtual datum at the closest intersection of 
						// well with this surface
						wbObj.Well.findWellPath(refCoords, false);
						_surf.intersectCurve(refCoords, pInts, curveUValues, uvSurfIntersection);
						if ((pInts.Count == 0) && (refCoords.Count > 0))
						{
							// if the surface doesn't cross the well, find point on surface closest to the first vertex on well
							_surf.findZVals(refCoords[0], refCoords[1], pInts);
							if (pInts.Count > 0)
							{
								// findZVals returns only Z values, so X and Y are prepended to
								// match the X, Y, Z layout read below.
								pInts.Insert(0, refCoords[0]);
								pInts.Insert(1, refCoords[1]);
							}
						}
						if (pInts.Count > 0)
						{
							double refPntX = pInts[0], refPntY = pInts[1], refPntZ = pInts[2];
							Section.Project.getCoordSystem().toUserSpace3(&refPntX, &refPntY, &refPntZ);
							wbOffset = hangDepth - refPntZ;
						}
					}
					// A zero offset leaves the object as it is, so no datum is created.
					if (wbOffset != 0)
					{
						new XSectTranVirtualDatum(Section, obj, wbOffset);
					}
					refCoords.Clear();
					pInts.Clear();
					curveUValues.Clear();
					uvSurfIntersection.Clear();
				}
			}
		}
		#endregion

		#region Overrides of XSectTranSurface
		/// <summary>
		/// Moves the datum surface's curve to the front of the array so it is transformed before
		/// the other surfaces, which then use its offsets.
		/// </summary>
		protected override void orderSurfaceCurves(IXSectSliceSurfCurve[] srfCrvs)
		{
			foreach (IXSectSliceSurfCurve objCurve in srfCrvs)
			{
				XSectSliceSurfCurve srfCurve = (XSectSliceSurfCurve) objCurve;
				if (srfCurve.Surface == Surface)
				{
					ArrayList tmpSrfCrvs = new ArrayList(srfCrvs);
					tmpSrfCrvs.Remove(srfCurve);
					tmpSrfCrvs.Insert(0, srfCurve);
					tmpSrfCrvs.CopyTo(srfCrvs);
					break;
				}
			}
		}

		internal override void _transformSurfaceCurve(XSectSliceSurfCurve surfCrv, TransformPointCache tranPnts, SurfTransformData data)
		{
			// Curves of other surfaces, or of this surface with gap polygons, use the normal
			// surface transform.
			if (surfCrv.Surface != Surface ||
				surfCrv.getGapPolygons().Length != 0)
			{
				base._transformSurfaceCurve(surfCrv, tranPnts, data);
			}
			else
			{
				ArrayList curves = new ArrayList();
				surfCrv.findIntersectionCurves(curves);
				bool gapPolyFound = surfCrv.getGapPolygons().Length > 0;
				foreach (ArrayList pnts in curves)
				{
					if (pnts.Count != 0)
					{
						double hang = HangDepth;
						for (int i = 0; i < pnts.Count; i++)
						{
							IXSectTransformablePoint pnt = pnts[i] as IXSectTransformablePoint;
							// Set points that do not use synthetic points to the datum.
							if (!tranPnts.contains(pnt))
							{
								double[] coords = pnt.getTransCoords();
								double offset = hang - coords[2];
								// Moves the point onto the hang depth in place; coords is the
								// point's own transform array.
								coords[2] += offset;
								_offsetAttachedMissingTops(pnt, offset, tranPnts);
								// Soft points are not cached, so later steps can still recompute
								// them.
								if (gapPolyFound || !(pnt is XSectPointSoft))
								{
									tranPnts.addPoint(pnt, offset);
								}
							}
						}
					}
				}
			}
		}

		internal override unsafe void _transformWellCurves(XSectSlice currSlice, TransformPointCache tranPnts, SurfTransformData data)
		{
			// Hang points are rebuilt every pass; stale ones from a previous transform would
			// otherwise remain.
			currSlice.clearWellHangPoints();
			IXSectSliceWellCurve[] wellCurves = currSlice.findWellCurves();
			if (wellCurves.Length > 0)
			{
				double[] surfCrvData = null;		//3D points defining the surface curve polygon
				ArrayList interPnts = new ArrayList();
				foreach (IXSectSliceWellCurve objWell in wellCurves)
				{
					XSectSliceWellCurve wellCurve = (XSectSliceWellCurve)objWell;
					mbWell well = new mbWell(wellCurve.WellPath);
					XSectSliceSurfCurve surfCrv = currSlice.findIntersectionCrv(Surface) as XSectSliceSurfCurve;
					if (surfCrv != null)
					{
						IXSectPoint[] wellPnts = surfCrv.findPointsOnWell(well);
						// Wells that already carry a point on this horizon are hung through that
						// point and need no extra intersection.
						if (wellPnts.Length > 0)
						{
							continue;
						}
					}
					else
					{
						// check to see if the curve has a well point in this slice or is a vertical attached to a top
						// in that case, that point will be moved to the datum, so skip the intersection
						mbWell wellMatch = (well.getWellType()==mbWellEnum.WELLTYPE_IPS) ? new mbWell(well) : null;
						IXSectPointWelltop[] pnts = currSlice.getCrossSection().findWellPoints(Surface, wellMatch);
						bool skip = false;
						foreach (IXSectPointWelltop pnt in pnts)
						{
							XSectPointWelltop welltop = (XSectPointWelltop) pnt;
							if (currSlice.isMSPntOnSlice(welltop.getBaseCoordsMS()))
							{
								skip = true;
								break;
							}
						}
						if (skip)
							continue;
					}
					if (surfCrvData == null)
					{
						// Create 3D polygon
						surfCrvData = new double[data.cache.Count * 3];
						for (int tmpIdx = 0; tmpIdx < data.cache.Count; tmpIdx++)
						{
							SurfTransformDataPoint pnt = data.cache[tmpIdx] as SurfTransformDataPoint;
							surfCrvData[tmpIdx * 3] = pnt.X;
							surfCrvData[tmpIdx * 3 + 1] = pnt.Y;
							surfCrvData[tmpIdx * 3 + 2] = pnt.Z;
						}
					}

					// Check and insert any intersection points where the surf curve geometry changes from the last point on
					// one well curve segment to the first point of the next in linear interpolated space.
					ArrayList committedWellPnts = wellCurve.getTransIntersectionCurves();
					XSectSliceWellCurve.wellCrvPnt lastInsertedPnt = null;
					double[] polygon = null;
					bool intersected = false;
					for (int a = 0; a < committedWellPnts.Count; a++)
					{
						ArrayList auxPnts = committedWellPnts[a] as ArrayList;
						if (auxPnts.Count != 0)
						{
							XSectSliceWellCurve.wellCrvPnt wellPnt = auxPnts[0] as XSectSliceWellCurve.wellCrvPnt;
							// Consecutive committed pieces sharing an MD meet at one depth; the
							// joining segment is tested so a crossing there is not missed.
							if ((lastInsertedPnt != null) && (lastInsertedPnt.MD != mbWellTop.getMdNotSetValue()) && (lastInsertedPnt.MD == wellPnt.MD))
							{
								polygon = new double[6];
								lastInsertedPnt.Coords.CopyTo(polygon, 0);
								wellPnt.Coords.CopyTo(polygon, 3);
								Section.Project.getCoordSystem().toModelSpace(polygon, 3);
								interPnts.Clear();
								mbMathUtils.plgPlgMinDist(3, polygon, null, surfCrvData, null, 0.001, 0.0, 2, interPnts);
								foreach (mbMathUtils.PlgPlgIntPnt p in interPnts)
								{
									intersected = true;
									double wellPntX = lastInsertedPnt.Coords[0], wellPntY = lastInsertedPnt.Coords[1], wellPntZ = lastInsertedPnt.Coords[2];
									// The soft point is created in untransformed coordinates; its
									// transformed coordinates are then overwritten with the
									// intersection.
									Section.getTransformEngine().revTransPointFromTransform(this, currSlice, ref wellPntX, ref wellPntY, ref wellPntZ);
									XSectPointSoft pSoft = new XSectPointSoft(currSlice, Surface, well, wellPntX, wellPntY, wellPntZ);
									pSoft.setMeasuredDepth(lastInsertedPnt.MD);
									// Trimmed points are left out of curve trips.
									pSoft.setTrimmedPoint(true); // otherwise curve trips will include it
									pSoft.notifyTransformBegin();
									currSlice.addWellHangPoint(pSoft);
									double[] coords = pSoft.getTransCoords();
									Section.Project.getCoordSystem().toUserSpace(p.IntCoords, 3);
									p.IntCoords.CopyTo(coords, 0);
									// Adds this transform's offset at the intersection so the soft
									// point lands on the hung curve.
									coords[2] += _findZOffset(data, coords, true);
								}
							}
							// Then check to see if the last committed point (the datum) changes its geometry
							lastInsertedPnt = auxPnts[auxPnts.Count - 1] as XSectSliceWellCurve.wellCrvPnt;
							polygon = new double[auxPnts.Count * 3];
							for (int b = 0; b < auxPnts.Count; b++)
							{
								XSectSliceWellCurve.wellCrvPnt auxP = auxPnts[b] as XSectSliceWellCurve.wellCrvPnt;
								auxP.Coords.CopyTo(polygon, b * 3);
							}
							Section.Project.getCoordSystem().toModelSpace(polygon, 3);
							interPnts.Clear();
							mbMathUtils.plgPlgMinDist(3, polygon, null, surfCrvData, null, 0.001, 0.0, 2, interPnts);
							foreach (mbMathUtils.PlgPlgIntPnt p in interPnts)
							{
								intersected = true;
								Section.Project.getCoordSystem().toUserSpace(p.IntCoords, 3);
								double wellPntX = p.IntCoords[0], wellPntY = p.IntCoords[1], wellPntZ = p.IntCoords[2];
								Section.getTransformEngine().revTransPointFromTransform(this, currSlice, ref wellPntX, ref wellPntY, ref wellPntZ);
								XSectPointSoft pSoft = new XSectPointSoft(currSlice, Surface, well, wellPntX, wellPntY, wellPntZ);
								pSoft.setTrimmedPoint(true);
								pSoft.notifyTransformBegin();
								currSlice.addWellHangPoint(pSoft);
								XSectSliceWellCurve.wellCrvPnt segPnt = auxPnts[p.SegIdx] as XSectSliceWellCurve.wellCrvPnt;
								XSectSliceWellCurve.wellCrvPnt wellPntNext = auxPnts[p.SegIdx + 1] as XSectSliceWellCurve.wellCrvPnt;
								// don't populate MD, vertical hang
								if ((segPnt.MD != mbWellTop.getMdNotSetValue()) && (wellPntNext.MD != mbWellTop.getMdNotSetValue()))
									pSoft.setMeasuredDepth(segPnt.MD + (p.Weight*(wellPntNext.MD - segPnt.MD)));
								double[] coords = pSoft.getTransCoords();
								p.IntCoords.CopyTo(coords, 0);
								coords[2] += _findZOffset(data, coords, true);
							}
						}
					}
					// A vertical well with no crossing gets a segment from its last point down to
					// the project's minimum Z so a hang point still exists.
					if (!wellCurve.WellPath.isDeviated() && !intersected && lastInsertedPnt != null)
					{
						// if the well does not intersect the surface anywhere in the project, there would be no points on well curve.
						// so hanging curve would be missing. To fix that, intersect an extended well "segment" with the curve.
						double minX = 0.0, minY = 0.0, minZ = 0.0, maxX = 0.0, maxY = 0.0, maxZ = 0.0;
						Section.Project.getProjectArea().findPntsRng(&minX, &minY, &minZ, &maxX, &maxY, &maxZ);

						// The end of the last non-empty committed piece.
						XSectSliceWellCurve.wellCrvPnt lastPnt = lastInsertedPnt;

						double wellPntX = lastPnt.Coords[0], wellPntY = lastPnt.Coords[1];
						polygon = new[] {wellPntX, wellPntY, lastPnt.Coords[2], wellPntX, wellPntY, minZ};
						Section.Project.getCoordSystem().toModelSpace(polygon, 3);
						interPnts.Clear();
						mbMathUtils.plgPlgMinDist(3, polygon, null, surfCrvData, null, 0.001, 0.0, 2, interPnts);
						foreach (mbMathUtils.PlgPlgIntPnt p in interPnts)
						{
							Section.Project.getCoordSystem().toUserSpace(p.IntCoords, 3);
							wellPntX = p.IntCoords[0];
							wellPntY = p.IntCoords[1];
							double wellPntZ = p.IntCoords[2];

							Section.getTransformEngine().revTransPointFromTransform(this, currSlice, ref wellPntX, ref wellPntY, ref wellPntZ);
							XSectPointSoft pSoft = new XSectPointSoft(currSlice, Surface, well, wellPntX, wellPntY, wellPntZ);
							pSoft.setTrimmedPoint(true);
							pSoft.notifyTransformBegin();
							currSlice.addWellHangPoint(pSoft);

							if (lastPnt.MD != mbWellTop.getMdNotSetValue())
							{ 
								// vertical well; this should be consistent with XSectTranSurface.calcInterPoints()

								//distance from 3D intersection point to the vertical section, in real coordinates
								double offset = Math.Abs(wellPntZ - lastPnt.Coords[2]);
								double gap = 0.0;
								IXSectTransform[] transforms = Section.getTransformEngine().getTransforms();
								foreach (IXSectTransform o in transforms)
								{
									XSectTransform tran = (XSectTransform) o;
									XSectTranGap tranGap = tran as XSectTranGap;
									if (tranGap != null)
									{
										// findDistInGaps takes a point on the object that is before it in the transform stack
										wellPntX = p.IntCoords[0];
										wellPntY = p.IntCoords[1];
										double gapZ1 = lastPnt.Coords[2];
										double gapZ2 = p.IntCoords[2];
										// Both ends are taken back to the coordinate frame just
										// before the gap transform, which findDistInGaps expects.
										Section.getTransformEngine().revTransPointFromToTransform(this, tranGap, currSlice, ref wellPntX, ref wellPntY, ref gapZ1);
										Section.getTransformEngine().revTransPointFromToTransform(this, tranGap, currSlice, ref wellPntX, ref wellPntY, ref gapZ2);
										gap += tranGap.findDistInGaps(currSlice, wellPntX, wellPntY, gapZ1, gapZ2);
									}
								}
								// MD is the last known MD plus the vertical distance to the
								// intersection, less any distance lying inside gaps, so MD stays
								// consistent with the gap transforms.
								pSoft.setMeasuredDepth(lastPnt.MD + offset - gap);
							}

							double[] coords = pSoft.getTransCoords();
							p.IntCoords.CopyTo(coords, 0);
							coords[2] += _findZOffset(data, coords, true);
						}
					}
				}
			}

			// add the points of the datum
			base._transformWellCurves(currSlice, tranPnts, data);
		}
		#endregion
		
		#region IMbObserver Implementation
		public void handleMbEvent(mbEvent evnt, mbObservable target)
		{
			if (Section == null || Section.getTransformEngine() == null) return;
			if (target is mbObject)
			{
				mbObject targetObject = target as mbObject;
				if ((targetObject == _surf) && ((evnt is mbDeActivate) || (evnt is mbDeleted)))
				{
					// invalidate everything
					// remove the section as observer
					// XSectMgr has to take care of this object
					if (Section.Project != null)
						_convertToVirtualHangs();
					Dispose();
				}
				else if ((targetObject == _surf) && (evnt is mbGeometryChanged))
				{
					// Geometry changes only ask the section to recompute; this object stays.
					Section.notifyTransformChanged();
				}
			}
		}
		#endregion

		void CrossSection_Notify(object source, XSectEventArgs args)
		{
			XSectEventSurfRemovedArgs removeArgs = args as XSectEventSurfRemovedArgs;
			if (removeArgs != null && removeArgs.Surface == _surf)
			{
				// Same handling as deletion: convert to per-well datums, then dispose.
				_convertToVirtualHangs();
				Dispose();
			}
		}
	}
}

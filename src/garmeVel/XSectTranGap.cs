/*
 * Opens vertical gaps in a cross-section slice: each registered property map gives a gap value
 * along its surface, and what lies at or below that surface on the slice moves down by the gap.
 * createCache samples the maps along each surface's slice curve into per-slice GapTransformData,
 * keyed by distance from the slice start, and _findZOffset adds up, from those samples, the gaps
 * of the surfaces above a point. applyTransformL then moves trim curves, surface curves, patch
 * fill polygons, well curves, well points and annotations, in that order. The shared
 * TransformPointCache records which points were already shifted and by how much, so later steps
 * skip them and lookups can take the shift back off to get the unshifted depth. Surface curves are
 * split where they meet another gapped surface, and they get gap polygons that draw each gap as a
 * band below its surface.
 */
using System;
using System.Collections.Generic;
using cosmo;
using cosmo.MathUtils;
using gsSS3DCommon;

namespace garmeVel
{
	/// <summary>
	/// Registers itself with the section's transform engine when constructed and leaves it in
	/// Dispose; createCache builds the per-slice data that applyTransformL and findZOffset read.
	/// </summary>
	public class XSectTranGap : XSectTransform, IXSectTransform, IDisposable
	{
		#region Private Members

		// Lets a point on the surface itself still count as below it.
		private const double _mediumTol = 1e-6;
		/// <summary>
		/// Maps in the order they were added; each is subscribed to while it is in the list, and
		/// addPropertyMap ignores duplicates.
		/// </summary>
		private List<PropertyMap> _propMaps = new List<PropertyMap>();
		/// <summary>
		/// One comparer serves both the sort in createCache and the binary search in
		/// _findOffsetForCurve, which need the same ordering.
		/// </summary>
		private SortCacheValues _sorter = new SortCacheValues();

		#region GapTransformData class
		/// <summary>
		/// Per-slice state built by createCache: one SurfaceOffsetInfo for each map whose surface
		/// cuts the slice, plus the slice end points that every distance along the slice is
		/// measured from.
		/// </summary>
		private class GapTransformData : ITransformData
		{
			/// <summary>
			/// Entries follow _propMaps order, so two maps on one surface give two entries;
			/// _findSurfGap and _hasOffsetFromSurf use only the first match, while _findZOffset
			/// adds up all of them.
			/// </summary>
			public List<SurfaceOffsetInfo> surfOffsets;
			/// <summary>
			/// Every slice distance in this class is the 2D distance from this point.
			/// </summary>
			public Point2 sliceStPnt;
			public Point2 sliceEndPnt;
			private XSectSlice _slice;
			
			public XSectSlice Slice { get { return _slice; } }
			public XSectTranGap Transform;

			public GapTransformData(XSectSlice slice, XSectTranGap transform)
			{
				_slice = slice;
				Transform = transform;
			}

			/// <summary>
			/// Compares by reference; it is true even for an entry whose map gave no samples.
			/// </summary>
			public bool surfHasOffsetData(Surface surf)
			{
				foreach(SurfaceOffsetInfo offsetInfo in surfOffsets)
				{
					if (offsetInfo.surface == surf)
					{
						return true;
					}
				}
				
				return false;
			}

			/// <summary>
			/// Tells whether a point on surf's curve also lies on another offsetting surface, which
			/// is then returned in offsettingSurf.
			/// </summary>
			internal bool intPntHasOtherOffsetData(IXSectPoint pnt, Surface surf, 
											ref Surface offsettingSurf) 
			{
				// Only intersection points can carry another surface, and the first other entry in
				// list order wins; any other point type gives false and leaves offsettingSurf
				// unchanged.
				XSectPointInt intPnt = pnt as XSectPointInt;
				
				foreach(SurfaceOffsetInfo offsetInfo in surfOffsets)
				{
					if (offsetInfo.surface != surf && intPnt != null && intPnt.includesSurface(offsetInfo.surface))
					{
						offsettingSurf = offsetInfo.surface;
						return true;
					}
				}
	
				return false;
			}

			/// <summary>
			/// Works on a closed polygon. The first point is appended again so the list is closed
			/// during insertion, and that closing copy is dropped from the result. Every index
			/// recorded in addedPnts refers to the returned array.
			/// </summary>
			internal Point3[] addExtremePoints(TransformPointCache tranPnts, Point3[] curve, List<int> addedPnts) 
			{
				// Array may be empty
				if (curve == null || curve.Length < 1)
				{
					return curve;
				}
				
				// Each soft point gets base coordinates by reversing this transform on the vertex,
				// and its transformed coordinates keep the vertex as given, which is what the list
				// overload reads.
				XSection section = Slice.CrossSection as XSection;
				XSectTransformEngine engine = section.getTransformEngine();
				List<XSectPoint> pntList = new List<XSectPoint>();
				Point3 scratch;
								
				for (int idx = 0; idx < curve.Length; idx++)
				{
					scratch = curve[idx].Clone();
					engine.revTransPointFromTransform(Transform, Slice, ref scratch);
					XSectPointSoft pnt = new XSectPointSoft(section, null, null, scratch);

					pnt.getTransCoords().Assign(curve[idx]);
					pntList.Add(pnt);
				}
				// The closing copy lets the segment from the last vertex back to the first be
				// tested. Insertions go in at index 1 or later and before the end, so this copy
				// stays last and the Count - 1 copy below drops it.
				scratch = curve[0].Clone();
				engine.revTransPointFromTransform(Transform, Slice, ref scratch);
				XSectPointSoft firstPnt = new XSectPointSoft(section, null, null, scratch);
				firstPnt.getTransCoords().Assign(curve[0]);
				pntList.Add(firstPnt);

				// With null as surf, the break points of every entry that has a surface are used.
				addExtremePoints(tranPnts, pntList, null, addedPnts);

				Point3[] retCurve = new Point3[pntList.Count - 1];
				for (int idx = 0; idx < pntList.Count - 1; idx++)
				{
					retCurve[idx] = pntList[idx].getTransCoords().Clone();
				}

				return retCurve;
			}

			/// <summary>
			/// Inserts points into surfCurve just before and just after each place where another
			/// offsetting surface's curve starts or ends. This lets the gap step happen across a
			/// short segment instead of being smeared over a long one. The surface's own offset
			/// entry is skipped. The curve and ptDistsSq are kept in step, index for index.
			/// </summary>
			internal void addExtremePoints(TransformPointCache tranPnts, List<XSectPoint> surfCurve, 
										Surface surf, List<int> addedPnts) 
			{
				// We need to find some extreme values
				// First, find the distances from the surface to the curves
				List<double> ptDistsSq = new List<double>();
				int pnt;
				for (pnt = 0; pnt < surfCurve.Count; pnt++)
				{
					// Squared 2D distance of each vertex from the slice start; squaring keeps the
					// order of plain distances, so the between-tests in insertIntersectPnts can
					// use these values directly.
					ptDistsSq.Add(sliceStPnt.distanceSquared(surfCurve[pnt].getTransCoords().ToPoint2()));
				}
				// Squared slice length, used below to skip break points lying exactly at the slice
				// end.
				double inSurfDistSq = sliceStPnt.distanceSquared(sliceEndPnt);
				
				XSection section = Slice.CrossSection as XSection;
				XSectTransformEngine engine = section.getTransformEngine();
				
				// first add points in order; We hope we don't find too many...
				double psTol = sliceStPnt.distance(sliceEndPnt);
				// One millionth of the slice length: a slice 1000 units long gives 0.001, so the
				// inserted points sit 0.001 before each break and 0.002 past it.
				psTol = psTol * 0.000001;
				
				Point3 scratch;

				// Each list records the distances that have already received one of the two
				// inserted points. A break shared by several surfaces, within 1e-3 in squared
				// distance, is therefore handled once on each side.
				List<double> positiveDistsSq = new List<double>();
				List<double> negativeDistsSq = new List<double>();                                

				foreach (SurfaceOffsetInfo offset in surfOffsets)
				{
					if (offset.surface == surf)
					{
						continue;
					}
					
					// Break points are the nearest and farthest samples of the other surface along
					// the slice, which is where its gap starts and stops.
					List<Point3> breakPnts = offset.getSurfaceBreakPoints();
					int breakPnts_len = breakPnts.Count;
					for (int pt = 0; pt < breakPnts_len; pt++)
					{
						scratch = breakPnts[pt];
						
						double distSq = sliceStPnt.distanceSquared(scratch.ToPoint2());
						if (distSq == 0.0 || distSq == inSurfDistSq)
						{
							continue;
						}
						
						if (!containsDistToTol(positiveDistsSq, distSq))
						{
							positiveDistsSq.Add(distSq);
							// -psTol puts the new point on the slice-start side of the break and 2
							// * psTol puts it past the break, as traced in insertIntersectPnts.
							insertIntersectPnts(tranPnts, surfCurve, surf, section, engine, ptDistsSq, distSq, scratch, -1 * psTol, addedPnts);
						}
						if (!containsDistToTol(negativeDistsSq, distSq))
						{
							negativeDistsSq.Add(distSq);
							insertIntersectPnts(tranPnts, surfCurve, surf, section, engine, ptDistsSq, distSq, scratch, 2 * psTol, addedPnts);
						}
					}
				}
			}

			/// <summary>
			/// The tolerance is absolute and applies to squared distances, so it is tighter in
			/// plain distance far from the start: at distance 100 (squared 10000) it allows about
			/// 5e-6.
			/// </summary>
			private bool containsDistToTol(List<double> dists, double testDist)
			{
				foreach(double obj in dists)
				{
					double diff = System.Math.Abs(obj - testDist);
					if (diff < 1e-3) return true;
				}
				return false;
			}

			/// <summary>
			/// Tests each segment of surfCurve for lying strictly across targetDistSq or touching
			/// it at an end, and inserts one point at the signed offset from the crossing. A curve
			/// that crosses that distance several times gets a point on each crossing segment. Each
			/// new point also puts targetDistSq into distsSq, so the two lists stay aligned index
			/// for index.
			/// </summary>
			private void insertIntersectPnts(TransformPointCache tranPnts, List<XSectPoint> surfCurve,
										Surface surf, XSection section,
										XSectTransformEngine engine, List<double> distsSq,
										double targetDistSq, Point3 intPnt, double offset,
										List<int> addedPnts) 
			{
				Point3 scratch;
				Point3 scratch2;

				for (int j = 1; j < distsSq.Count; j++)
				{
					// Check if the surface is between these two distances
					if  ((targetDistSq > distsSq[j-1] && targetDistSq < distsSq[j]) || 
						 (targetDistSq < distsSq[j-1] && targetDistSq > distsSq[j]) || 
						 (targetDistSq == distsSq[j-1] || targetDistSq == distsSq[j]))
					{
						// Found a match, insert the points
						XSectPoint pnt1 = surfCurve[j-1];
						// pnt1 and pnt2 are the live curve points; their coordinates are only read
						// here.
						XSectPoint pnt2 = surfCurve[j];
						
						Point3 p1 = pnt1.getTransCoords();
						Point3 p2 = pnt2.getTransCoords();

						double segLength = p1.ToPoint2().distance(p2.ToPoint2());
						// Length along the segment from p1 to the break, in 2D; the z of either
						// end does not affect it.
						double legLength = intPnt.ToPoint2().distance(p1.ToPoint2());

						double zOffsetVal = 0;
						// The new point must sit at the unshifted depth, so any shift this
						// transform already gave an end point is taken back off a copy.
						if (tranPnts.contains(pnt1, out zOffsetVal))
						{
							p1 = pnt1.getTransCoords().Clone();
							p1.z -= zOffsetVal;
						}
						if (tranPnts.contains(pnt2, out zOffsetVal))
						{
							p2 = pnt2.getTransCoords().Clone();
							p2.z -= zOffsetVal;
						}

						double percOffset = 0;
						double percOffset2 = 0;
						int segOffset = -1;
						int insLength = 1;
						bool insert1 = true;
						bool insert2 = true;

						// A break that falls exactly on a vertex gets a point only if the offset
						// direction leads into this segment. The neighbouring segment that shares
						// the vertex covers the other direction, so the vertex never gets two
						// points on one side.
						if (targetDistSq == distsSq[j-1] || targetDistSq == distsSq[j])
						{
							if (targetDistSq == distsSq[j-1])
							{
								// Starting from p1, a positive offset moves away from the slice
								// start when distances grow along the segment, and a negative one
								// does when they shrink; either way the point lands inside this
								// segment.
								if ((distsSq[j-1] < distsSq[j] && offset > 0) || 
									(distsSq[j-1] > distsSq[j] && offset < 0))
								{
									insert2 = false;
									segOffset = 0;
									insLength = 1;
									// For example, an offset of 0.002 on a 4-unit segment gives
									// percOffset 0.0005.
									percOffset = (System.Math.Abs(offset))/segLength;
								}
								else
								{
									segOffset = 0;
									insert1 = false;
									insert2 = false;
									insLength = 0;
								}
							}
							else // jth
							{
								if ((distsSq[j-1] < distsSq[j] && offset < 0) || 
									(distsSq[j-1] > distsSq[j] && offset > 0))
								{
									insert2 = false;
									segOffset = 0;
									insLength = 1;
									// Measured back from p2: a 10-unit segment and an offset of
									// 0.001 give 0.9999.
									percOffset = (segLength - System.Math.Abs(offset))/segLength;
								}
								else
								{
									segOffset = 0;
									insert1 = false;
									insert2 = false;
									insLength = 0;
								}
							}
						}
						else // Double Insertion
						{
							// Flipping the sign when distances shrink along the segment keeps
							// negative offsets on the slice-start side. Example: p1 and p2 at 10
							// and 20 units from the start on a straight run, break at 14, offset
							// -0.001 gives percOffset (4 - 0.001) / 10 = 0.3999.
							double actual_offset = (targetDistSq > distsSq[j-1]) ? offset : -1 * offset;
							percOffset = (legLength + actual_offset) / segLength;
							segOffset = 0;
							insert2 = false;
						}

						if (insert1)
						{
							// Add to array of added points
							if (addedPnts != null)
							{
								// Recorded indices at or after the insertion slot move up by
								// insLength, so they still point at the same points.
								for (int i = 0; i < addedPnts.Count; i++)
								{
									if (addedPnts[i] >= j)
									{
										addedPnts[i] += insLength;
									}
								}
								addedPnts.Add(j);
								if (insLength == 2)
								{
									addedPnts.Add(j+1);
								}
							}

							// create a new point
							scratch = p1 + percOffset * (p2 - p1);
							scratch2 = scratch.Clone();
							// Base coordinates come from reversing the transform at the
							// interpolated position, and the transformed coordinates are set to
							// that position unchanged.
							engine.revTransPointFromTransform(Transform, Slice, ref scratch);
							XSectPointSoft pnt = new XSectPointSoft(section, surf, null, scratch);
							pnt.getTransCoords().Assign(scratch2);

							surfCurve.Insert(j, pnt);
							distsSq.Insert(j, targetDistSq);

							if (insert2)
							{
								scratch = p1 + percOffset2 * (p2 - p1);
								scratch2 = scratch.Clone();
								engine.revTransPointFromTransform(Transform, Slice, ref scratch);
								XSectPointSoft pnt2nd = new XSectPointSoft(section, surf, null, scratch);
								pnt2nd.getTransCoords().Assign(scratch2);

								surfCurve.Insert(segOffset, pnt2nd);
								distsSq.Insert(segOffset, targetDistSq);
							}

							// Steps over the new point, so the next test starts at the old p2. The
							// skipped segment, from the new point to p2, starts at a stored
							// distance equal to the target and would otherwise match again.
							j++;
						}
					}
				}
			}

			
		}
		#endregion // GapTransformData class

		#region SurfaceOffsetInfo struct
		/// <summary>
		/// Because this is a struct, the copy stored in surfOffsets holds the same cacheData list
		/// object as the local in createCache, so samples added and sorted after the Add still
		/// reach it.
		/// </summary>
		private struct SurfaceOffsetInfo
		{
			public Surface surface;
			public List<CachePoint> cacheData;
			public PropertyMap propMap;
			private List<Point3> _surfCrv;
			/// <summary>
			/// Positions are listed in cache order, which is by slice distance.
			/// </summary>
			internal List<Point3> getSurfaceCurve()
			{
				if (_surfCrv == null)
				{
					int num = cacheData.Count;
					_surfCrv = new List<Point3>(num);
				
					for (int idx = 0; idx < num; idx++)
					{
						CachePoint pnt = cacheData[idx];
						_surfCrv.Add(new Point3(pnt.realX, pnt.realY, pnt.realZ));
					}
				}
				return _surfCrv;
			}
			/// <summary>
			/// Gives nothing for fewer than two samples. Otherwise it gives the first and last
			/// samples, which after the sort in createCache are the nearest and farthest along the
			/// slice.
			/// </summary>
			internal List<Point3> getSurfaceBreakPoints()
			{
				// a break point is a first or last point
				List<CachePoint> breakPnts = new List<CachePoint>();
				if (cacheData.Count > 1)
				{
					for (int i = 0; i < cacheData.Count; i++)
					{
						if (i == 0 || i == cacheData.Count - 1)
						{
							breakPnts.Add(cacheData[i]);
						}
					}
				}
	
				List<Point3> retVal = new List<Point3>(breakPnts.Count);
				foreach(CachePoint pnt in breakPnts)
				{
					retVal.Add(new Point3(pnt.realX, pnt.realY, pnt.realZ));
				}
				
				return retVal;
			}
		}
		#endregion // SurfaceOffsetInfo struct
		#region CachePoint struct
		/// <summary>
		/// One property-map sample on a surface's slice curve. 'offset' is the gap value. currZ is
		/// the surface z with this transform's own earlier shift removed.
		/// </summary>
		private class CachePoint
		{
			/// <summary>
			/// 2D distance along the slice of the projected base position; this is the sort key.
			/// </summary>
			public double dist;
			public double offset;
			/// <summary>
			/// Base coordinates after projection onto the slice; between samples they are
			/// interpolated and passed back to the property map.
			/// </summary>
			public double realX, realY, realZ;
			public double currZ;
			public IXSectPoint Point;
	
			public CachePoint(IXSectPoint pnt, double inDist, double inOffset, double inRealX, 
				double inRealY, double inRealZ, double inCurrZ) 
			{
				Point = pnt;
				dist = inDist;
				offset = inOffset;
				realX = inRealX;
				realY = inRealY;
				realZ = inRealZ;
				currZ = inCurrZ;
			}
		}
		#endregion // CachePoint struct

		/// <summary>
		/// Orders CachePoint entries by distance along the slice. A null entry compares as equal.
		/// </summary>
		class SortCacheValues : IComparer<CachePoint>
		{
			#region IComparer Members

			public int Compare(CachePoint pnt1, CachePoint pnt2)
			{
				if (pnt1 != null && pnt2 != null)
				{
					if (pnt1.dist < pnt2.dist) return -1;
					if (pnt1.dist > pnt2.dist) return 1;
				}
				return 0;
			}
			#endregion
		}

		/// <summary>
		/// A place where a well curve comes within tolerance of a surface curve: the well curve
		/// segment, the weight along it and the coordinates.
		/// </summary>
		private class PlgPlgIntPnt
		{
			public int SegIdx;
			public double Weight;
			public Point3 IntCoords;

			public PlgPlgIntPnt(ClosePointPair3 pair)
			{
				SegIdx = pair.getPolygon1SegmentIndex();
				Weight = pair.getPolygon1Weight();
				IntCoords = pair.getPolygon1Coords();
			}
		}
		#endregion // Private

		#region Constructor / Public Methods
		/// <summary>
		/// Registration happens here, so a new instance joins the section's transforms at once;
		/// Dispose undoes it.
		/// </summary>
		public XSectTranGap(XSection section) : base(section)
		{
			Section.getTransformEngine().addTransform(this);
		}

		/// <summary>
		/// A map already in the list is ignored; otherwise it is subscribed to and the section is
		/// told its transforms changed.
		/// </summary>
		public void addPropertyMap(PropertyMap propMap)
		{
			if (!_propMaps.Contains(propMap))
			{
				_propMaps.Add(propMap);
				propMap.Notify += new SS3DEventHandler(propMap_Notify);
				Section.notifyTransformChanged();
			}
		}

		public void removePropertyMap(PropertyMap propMap)
		{
			if (_propMaps.Contains(propMap))
			{
				// A new delegate can unsubscribe because delegates compare equal by target and
				// method.
				propMap.Notify -= new SS3DEventHandler(propMap_Notify);
				_propMaps.Remove(propMap);
				Section.notifyTransformChanged();
			}
		}
		#endregion

		/// <summary>
		/// A change event marks the transform as changed. A removal event unregisters the map,
		/// which also unsubscribes and notifies the section. Other event kinds are ignored.
		/// </summary>
		private void propMap_Notify(object source, SS3DEventArgs args)
		{
			if (args is SS3DEventObjectChangedArgs)
			{
				Section.notifyTransformChanged();
			}
			else if (args is SS3DEventRemovedArgs)
			{
				removePropertyMap(source as PropertyMap);
			}
		}
		/// <summary>
		/// Distance lying in gaps between two depths at one x,y position, in either order: the
		/// upper depth's offset minus the lower depth's. A slice without a cache gives 0.
		/// </summary>
		internal double findDistInGaps(XSectSlice slice, double x, double y,
			double wellZ, double intZ)
		{
			// Example: a surface at z -200 with gap 50, wellZ -100 and intZ -300. The upper point
			// is above the surface and gets 0, the lower gets -50, so the result is 0 - (-50) =
			// 50.
			double topVal = (wellZ > intZ ? wellZ : intZ);
			double bottomVal = (wellZ > intZ ? intZ : wellZ);
			
			ITransformData dataCache = getCacheForSlice(slice);
			if (dataCache == null)
			{
				return 0;
			}
			
			Point3 pnt = new Point3(x, y, topVal);
			
			double offsetVal = findZOffset(dataCache, pnt);
			
			pnt.z = bottomVal;
			
			double offsetVal2 = findZOffset(dataCache, pnt);

			return offsetVal - offsetVal2;
		}

		/// <summary>
		/// Order matters: the surface curve step records its points, well tops among them, in
		/// tranPnts before _transformExcludedWellTops runs, and that step skips recorded points, so
		/// no point is shifted twice.
		/// </summary>
		internal override void applyTransformL(XSectSlice slice, TransformPointCache tranPnts, XSectTransform.ITransformData dataCache)
		{
			if (slice == null)
			{
				if (Section.getTransformEngine().ThrowOnInvalidTransform)
				{
					throw new InvalidTransform("Transforms may only work with XSectSlice objects");
				}
				return;
			}
	
			GapTransformData gapCache = dataCache as GapTransformData;
	
			_transformTrimCrvs(slice, tranPnts, gapCache);
			_transformSurfCrvs(slice, tranPnts, gapCache);
			_transformPatches(slice, tranPnts, gapCache);
			_transformWellCurves(slice, tranPnts, gapCache);
			_transformExcludedWellTops(slice, tranPnts, gapCache);
			_transformAnnotationObjects(slice, tranPnts, gapCache);
		}

		/// <summary>
		/// Does nothing when Section is null; otherwise it leaves the engine and drops every map
		/// subscription, after which map events no longer reach this instance.
		/// </summary>
		public void Dispose()
		{
			if (Section != null)
			{
				Section.getTransformEngine().removeTransform(this);
				
				foreach(PropertyMap propMap in _propMaps)
				{
					propMap.Notify -= new SS3DEventHandler(propMap_Notify);
				}
				_propMaps.Clear();
			}
		}

		/// <summary>
		/// Samples each property map at the base coordinates of its surface's slice intersection
		/// points. Points where the map cannot be evaluated are skipped.
		/// </summary>
		internal override ITransformData createCache(XSectSlice slice, TransformPointCache tranPnts)
		{
			GapTransformData transformCache = new GapTransformData(slice, this);
			transformCache.surfOffsets = new List<SurfaceOffsetInfo>();
	
			transformCache.sliceStPnt = slice.findStartPoint();
			transformCache.sliceEndPnt = slice.findEndPoint();
	
			List<List<XSectPoint>> currCrvPnts = new List<List<XSectPoint>>();
			// An entry is made only when the map's surface has an intersection curve on this slice
			// with at least one sub curve.
			foreach (PropertyMap propMap in _propMaps)
			{
				Surface surf = propMap.Surface;
				// The curve is looked up by the surface's system id; no curve, or a curve of
				// another type, skips the map.
				XSectSliceSurfCurve surfCrv = slice.findIntersectionCrv(surf.getSystemId()) as XSectSliceSurfCurve;
				if (surfCrv == null)
				{
					continue;
				}
				
				currCrvPnts.Clear();
				surfCrv.findIntersectionCurves(currCrvPnts);
	
				if (currCrvPnts.Count == 0)
				{
					continue;
				}
				
				SurfaceOffsetInfo currOffsetInfo = new SurfaceOffsetInfo();
				currOffsetInfo.surface = surfCrv.Surface;
				currOffsetInfo.propMap = propMap;
				currOffsetInfo.cacheData = new List<CachePoint>();
				// Added before its samples are filled in; the shared list reference keeps the
				// stored copy current.
				transformCache.surfOffsets.Add(currOffsetInfo);
					
				foreach (List<XSectPoint> subCrv in currCrvPnts)
				{
					for (int i = 0; i < subCrv.Count; i++)
					{
						XSectPoint intPnt = subCrv[i];
						// The map is evaluated at base coordinates, before any transform.
						Point3 intCoords = intPnt.getBaseCoords();
						double offsetDist = 0;
						if (!propMap.eval(intCoords.x, intCoords.y, intCoords.z, out offsetDist))
						{
							continue;
						}
	
						Point3 currCoords = intPnt.getTransCoords();
						double intCurrZ = currCoords.z;
						double zOffsetVal = 0;
						// The stored z leaves out any shift already applied to this point, so the
						// comparison in _findZOffset uses the unshifted surface depth.
						if (tranPnts.contains(intPnt, out zOffsetVal))
						{
							intCurrZ -= zOffsetVal;
						}
	
						// Only x and y are projected; z keeps the base depth used for later map
						// evaluations.
						slice.projectPntToSlice(ref intCoords.x, ref intCoords.y);
						
						CachePoint pnt = new CachePoint(intPnt,
													intCoords.ToPoint2().distance(
													transformCache.sliceStPnt),
													offsetDist,
													intCoords.x,
													intCoords.y,
													intCoords.z,
													intCurrZ);

						currOffsetInfo.cacheData.Add(pnt);
					}    // found curve pnts
				}
				// Samples from all sub curves share one list sorted by slice distance, so lookups
				// interpolate over the whole sampled range, including between sub curves.
				currOffsetInfo.cacheData.Sort(_sorter);
			}    // propMaps
			
			return transformCache;
		}

		/// <summary>
		/// Excludes no surface.
		/// </summary>
		internal override double findZOffset(ITransformData data, Point3 pnt)
		{
			GapTransformData gapData = data as GapTransformData;
			
			return _findZOffset(gapData, pnt);
		}
		
		/// <summary>
		/// Sums the negated gap of every surface that lies at or above pnt at pnt's slice distance,
		/// so points below a surface move down by its gap. Surfaces in excludeSurfs are skipped.
		/// </summary>
		private double _findZOffset(GapTransformData data, Point3 pnt, 
			params Surface[] excludeSurfs)
		{
			// Example: surfaces with gaps 10 and 20. A point below both gives -30, a point below
			// only the first gives -10, and a surface whose samples do not reach the point's slice
			// distance adds nothing.
			double offset = 0;
			double currDist = pnt.ToPoint2().distance(data.sliceStPnt);
			double beforeVal = 0;
			double afterVal = 0;
			
			foreach(SurfaceOffsetInfo offsetInfo in data.surfOffsets)
			{
				bool includeSurf = true;
				// Called without extra arguments, excludeSurfs is an empty array, so every entry
				// is included.
				if (excludeSurfs != null)
				{
					foreach(Surface surfToExclude in excludeSurfs)
					{
						if (offsetInfo.surface == surfToExclude)
						{
							includeSurf = false;
							break;
						}
					}
				}
				if (includeSurf)
				{
					if (_findOffsetForCurve(offsetInfo.propMap, offsetInfo.cacheData, currDist, 
						out beforeVal, out afterVal))
					{
						// afterVal is the surface's unshifted depth at this distance, so a point
						// exactly on the surface counts as below it.
						if (pnt.z <= afterVal)
						{
							offset -= beforeVal;
						}
					}
				}
			}
			return offset;
		}
		
		/// <summary>
		/// Same as _findZOffset but limited to one surface. Its depth test allows _mediumTol, so a
		/// point on the surface itself still counts as below it.
		/// </summary>
		private double _findZOffsetForSurface(GapTransformData data, Point3 pnt, 
			Surface surfToInclude)
		{
			// If surfToInclude has several entries, each one that covers the point adds its gap.
			double offset = 0;
			double currDist = pnt.ToPoint2().distance(data.sliceStPnt);

			double beforeVal = 0;
			double afterVal = 0;
			
			foreach(SurfaceOffsetInfo offsetInfo in data.surfOffsets)
			{
				if (offsetInfo.surface != surfToInclude)
				{
					continue;
				}

				if (_findOffsetForCurve(offsetInfo.propMap, offsetInfo.cacheData, currDist, 
					out beforeVal, out afterVal))
				{
					if (pnt.z <= afterVal + _mediumTol)
					{
						offset -= beforeVal;
					}
				}
			}
			return offset;
		}

		/// <summary>
		/// Gives the negated gap of the first entry for surf at x,y: a gap of 30 gives -30, so
		/// adding the result to a z moves it down by the gap. No depth test is made.
		/// </summary>
		private double _findSurfGap(GapTransformData data, Surface surf, double xCoord,
			double yCoord)
		{
			foreach(SurfaceOffsetInfo offsetInfo in data.surfOffsets)
			{
				if (offsetInfo.surface == surf)
				{
					Point2 pnt = new Point2(xCoord, yCoord);
			
					double currDist = pnt.distance(data.sliceStPnt);
					double beforeVal = 0;
					double afterVal = 0;
					
					if (_findOffsetForCurve(offsetInfo.propMap, offsetInfo.cacheData, currDist, 
							out beforeVal, out afterVal))
						return beforeVal * -1;
	
					return 0;
				}
			}

			return 0;
		}

		/// <summary>
		/// Looks up the map value on a surface curve at a slice distance, and returns false outside
		/// the sampled range. An exact hit uses the cached value. Between samples, the 3D position
		/// is interpolated and the map is evaluated there.
		/// </summary>
		private bool _findOffsetForCurve(PropertyMap propMap, List<CachePoint> crv, double dist, 
			out double offset, out double currZ)
		{
			// A probe with only dist set, which is the only field the comparer reads.
			CachePoint currPnt = new CachePoint(null, dist, 0, 0, 0, 0, 0);
			int idx = crv.BinarySearch(currPnt, _sorter);
			
			// BinarySearch needs crv sorted with the same comparer, which createCache does. With
			// repeated distances, any matching sample may be returned.
			if (idx >= 0)
			{
				// found the exact entry in the table
				CachePoint cachedPnt = crv[idx];
				if (idx == 0 && cachedPnt.dist > dist)
				{
					// Return false to indicate outside of range of curve
					offset = 0;
					currZ = 0;
					return false;
				}

				offset = cachedPnt.offset;
				currZ = cachedPnt.currZ;
			}
			else
			{
				// need to interpolate
				idx = ~idx;
				
				// out of range: too small or too big
				if (idx == 0 || idx == crv.Count)
				{
					// Return false to indicate outside of range of curve
					offset = 0;
					currZ = 0;
					return false;
				}

				// ~idx was the first sample farther than dist; 0 and Count, meaning before the
				// first or past the last sample, were rejected above, so pnt1 and pnt2 bracket
				// dist.
				CachePoint pnt1 = crv[idx - 1];
				CachePoint pnt2 = crv[idx];

				double totDist = pnt2.dist - pnt1.dist;
				double currPercDist = dist - pnt1.dist;

				// Example: samples at distances 100 and 200 with currZ -500 and -520; dist 125
				// gives percOffset 0.25 and currZ -505.
				double percOffset = currPercDist / totDist;
				currZ = pnt1.currZ + (percOffset * (pnt2.currZ - pnt1.currZ));
				
				double realX = pnt1.realX + percOffset * (pnt2.realX - pnt1.realX);
				double realY = pnt1.realY + percOffset * (pnt2.realY - pnt1.realY);
				double realZ = pnt1.realZ + percOffset * (pnt2.realZ - pnt1.realZ);
	
				// The gap comes from evaluating the map at the interpolated position, not from
				// blending cached gaps, and a failed evaluation reports the distance as out of
				// range.
				return propMap.eval(realX, realY, realZ, out offset);
			}
			
			return true;
		}

		#region _transformTrimCrvs
		/// <summary>
		/// Trim curves are not registered in tranPnts, so every vertex takes the full offset. The
		/// slice hands out copies of its trim curves, so the moved ones are installed back.
		/// </summary>
		private void _transformTrimCrvs(XSectSlice currSlice, TransformPointCache tranPnts, GapTransformData data)
		{
			// Upper curve first, then lower; a null curve is skipped, and with neither the method
			// returns at once.
			List<XSectSliceTrimCurve> trimCurves = new List<XSectSliceTrimCurve>();
			if (currSlice.getUpperTrimCurve() != null)
			{
				trimCurves.Add(currSlice.getUpperTrimCurve() as XSectSliceTrimCurve);
			}
			if (currSlice.getLowerTrimCurve() != null)
			{
				trimCurves.Add(currSlice.getLowerTrimCurve() as XSectSliceTrimCurve);
			}
			if (trimCurves.Count == 0)
			{
				return;
			}

			foreach (XSectSliceTrimCurve trimCrv in trimCurves)
			{
				List<List<Point3>> crvs = trimCrv.getTransTrimCrvs();
	
				foreach (List<Point3> crv in crvs)
				{
					for (int pt = 0; pt < crv.Count; pt++)
					{
						// Each vertex takes the offset at its own position, with no surface
						// excluded.
						crv[pt].z += _findZOffset(data, crv[pt]);
					}
				}
				trimCrv.installTranIntersectionCrvs(crvs);
			}
		}
		#endregion
		#region _transformSurfCrvs
		/// <summary>
		/// For each surface curve, makes two passes over its sub curves, intersection curves and
		/// then missing-section curves, and installs each result on the curve. Points move by the
		/// gaps of other surfaces, never their own surface's; a surface with gap data gets gap
		/// polygons built from its moved curve instead. Where a point also lies on another gapped
		/// surface, the curve is split there so each side can take a different shift.
		/// </summary>
		private void _transformSurfCrvs(XSectSlice slice, TransformPointCache tranPnts, GapTransformData data)
		{
			IXSectSliceSurfCurve[] surfCrvs = slice.findIntersectionCrvs();

			List<List<XSectPoint>> surfSubCrvs = new List<List<XSectPoint>>();
			List<List<XSectPointGap>> newTransGaps = new List<List<XSectPointGap>>();
			List<XSectPointGap> newGapCurve = null;
			List<XSectPoint> newTransCrv = new List<XSectPoint>();
			List<List<XSectPoint>> subCurveCache = new List<List<XSectPoint>>();
			// Restored tops reached through missing tops; their z is set once every surface is
			// done.
			List<RTopData> restoredTops = new List<RTopData>();

			Point3 scratch1;
			Point3 scratch2;

			foreach(IXSectSliceSurfCurve surfCrv in surfCrvs)
			{
				XSectSliceSurfCurve currSurfCurve = surfCrv as XSectSliceSurfCurve;

				string surfName = currSurfCurve.Surface.getName();

				for (int crvCount = 0; crvCount < 2; crvCount++)
				{
					surfSubCrvs.Clear();
					if (crvCount == 0)
					{
						currSurfCurve.findIntersectionCurves(surfSubCrvs);
					}
					else
					{
						currSurfCurve.findMissingSectionCurves(surfSubCrvs);
					}

					// Only surfaces with gap data collect patch points for gap polygons.
					bool hasPatch = data.surfHasOffsetData(currSurfCurve.Surface);
					List<XSectPoint> patchCrv = hasPatch ? new List<XSectPoint>() : null;

					subCurveCache.Clear();

					foreach (List<XSectPoint> subCrv in surfSubCrvs)
					{
						// Adds points just before and after the ends of other surfaces' gaps, so
						// the step happens over a short stretch of this curve; null means inserted
						// indices are not tracked.
						data.addExtremePoints(tranPnts, subCrv, currSurfCurve.Surface, null);
						List<XSectPoint> currTransSubCurve = new List<XSectPoint>();
						subCurveCache.Add(currTransSubCurve);

						for (int i = 0; i < subCrv.Count; i++)
						{
							XSectPoint pnt = subCrv[i];

							Point3 currPnt = pnt.getTransCoords();
							Surface offsettingSurf = null;
							bool addedCrvIsIntPnt = data.intPntHasOtherOffsetData(pnt, 
								currSurfCurve.Surface, ref offsettingSurf);

							if (addedCrvIsIntPnt)
							{
								Point3 prevPnt = null;
								Point3 nextPnt = null;
								// When i is 0 the next point serves as the neighbour. Both points
								// use unshifted z, so the probes below compare against unshifted
								// surface depths.
								int prevIdx = (i == 0 && subCrv.Count > 1) ? 1 : i-1; 
								if (prevIdx >= 0)
								{
									XSectPoint prevIntPnt = subCrv[prevIdx];
									prevPnt = prevIntPnt.getTransCoords().Clone();
									double zOffsetVal = 0;
									if (tranPnts.contains(prevIntPnt, out zOffsetVal))
									{
										prevPnt.z -= zOffsetVal;
									}
								}

								double zOffsetVal2 = 0;
								if (tranPnts.contains(pnt, out zOffsetVal2))
								{
									nextPnt = currPnt.Clone();
									nextPnt.z -= zOffsetVal2;
								}
								else
								{
									nextPnt = currPnt;
								}
	
								// scratch1 lies 1% of the way toward the neighbour and scratch2 1%
								// the other way; the first point has no other side, so both probes
								// are the same.
								scratch1 = nextPnt + .01 * (prevPnt - nextPnt);
								if (prevIdx < i)
								{
									scratch2 = nextPnt - .01 * (prevPnt - nextPnt);
								}
								else
								{
									scratch2 = scratch1;
								}
								
								// A side counts as under the offsetting surface when its probe is
								// at or below that surface and the gap there is over 1.
								bool isSameAsSurf1 = _hasOffsetFromSurf(data, offsettingSurf, scratch1);
								bool isSameAsSurf2 = _hasOffsetFromSurf(data, offsettingSurf, scratch2);
	
								XSectPointTransform transPnt = null;
								Point3 transCoords = null;
								// The curve arrives from under the offsetting surface: a shifted
								// copy ends the current piece, and for an interior point a new
								// piece starts at the original. The original is later moved
								// without the offsetting surface's gap, which leaves a step of
								// that gap at this point.
								if (isSameAsSurf1)
								{
									transPnt = new XSectPointTransform(slice, pnt);
									// Cloned before currPnt.z changes below, so the copy starts
									// from the z the point had on entry.
									transCoords = pnt.getTransCoords().Clone();
									transPnt.setTransformedCoords(transCoords);
									currTransSubCurve.Add(transPnt);
									
									double zOffset = 0;
									// A point already shifted gets only the offsetting surface's
									// gap on top; otherwise the copy gets the full offset except
									// its own surface's gap.
									if (tranPnts.contains(pnt))
									{
										zOffset = _findZOffsetForSurface(data, transCoords, offsettingSurf);
									}
									else
									{
										zOffset = _findZOffset(data, transCoords, currSurfCurve.Surface);
									}
									transCoords.z += zOffset;

									if (i != 0 && i != subCrv.Count - 1)
									{
										// Also create another crv using the current pnt
										// as a hidden trick to a more accurate intersection at this
										// pnt when projected to the thickness face. Not needed other
										// than to avoid tan lines
										currTransSubCurve = new List<XSectPoint>();
										subCurveCache.Add(currTransSubCurve);

										currTransSubCurve.Add(pnt);
									}
								}
								else
								{
									// The curve does not arrive from under the offsetting surface:
									// the original ends the piece, and if the far side is under it
									// a shifted copy starts the next piece.
									currTransSubCurve.Add(pnt);

									// this is a point that is also an offsetting thickness point
									if (i != 0 && i != subCrv.Count - 1)
									{
										if (isSameAsSurf2)
										{
											transPnt = new XSectPointTransform(slice, pnt);
											transCoords = pnt.getTransCoords().Clone();
											transPnt.setTransformedCoords(transCoords);
											if (tranPnts.contains(pnt))
											{
												transCoords.z += _findZOffsetForSurface(data, transCoords, offsettingSurf);
											}
											else
											{
												transCoords.z += _findZOffset(data, transCoords, currSurfCurve.Surface);
											}
											currTransSubCurve = new List<XSectPoint>();
											subCurveCache.Add(currTransSubCurve);

											currTransSubCurve.Add(transPnt);
										}
									}
								}
								
								// Both branches end here: the original point takes every gap
								// except its own surface's and the offsetting surface's.
								if (!tranPnts.contains(pnt))
								{
									double zOffset = _findZOffset(data, currPnt, new Surface[] { currSurfCurve.Surface, offsettingSurf } );
									currPnt.z += zOffset;
									
									_transformAttachedMissingTops(data, currPnt, pnt, zOffset, restoredTops);

									// Add this point to the cached points; so we don't transform
									// it later
									tranPnts.addPoint(pnt, zOffset);
								}

								if (patchCrv != null)
								{
									// Check if we can store off the first, second or third point
									// of this crv for the patches
									if (isSameAsSurf1)
									{
										if (transCoords != null)
										{
											patchCrv.Add(transPnt);
										}
										if (currTransSubCurve[currTransSubCurve.Count - 1] == pnt)
										{
											patchCrv.Add(pnt);
										}
									}
									else
									{
										// The original comes first, then the copy if the far side
										// got one.
										patchCrv.Add(pnt);
										if (transCoords != null)
										{
											patchCrv.Add(transPnt);
										}
									}
								}
							}
							else
							{
								if (!tranPnts.contains(pnt))
								{
									// Its own surface is excluded: a surface curve is not moved by
									// its own gap, which _createGapPoly draws below the curve
									// instead.
									double zOffset = _findZOffset(data, currPnt, new Surface[] { currSurfCurve.Surface } );
									currPnt.z += zOffset;

									// Add this point to the cached points; so we don't transform it later
									_transformAttachedMissingTops(data, currPnt, pnt, zOffset, restoredTops);

									tranPnts.addPoint(pnt, zOffset);
								}

								if (patchCrv != null)
								{
									patchCrv.Add(pnt);
								}

								currTransSubCurve.Add(pnt);
							}
						}

						// Do createGap
						if (patchCrv != null)
						{
							// Built from the points after the shifts above; fewer than two patch
							// points give at most 2 polygon points, and the polygon is dropped.
							newGapCurve = _createGapPoly(slice, data, patchCrv, currSurfCurve.Surface);
							if (newGapCurve.Count > 2)
							{
								newTransGaps.Add(newGapCurve);
							}
							patchCrv = new List<XSectPoint>();
						}
					}    // subCrv
					if (crvCount == 0)
					{
						currSurfCurve.installTranIntersectionCrvs(subCurveCache);
						subCurveCache.Clear();
					}
					else
					{
						currSurfCurve.installTranMissingSectionCrvs(subCurveCache);
						subCurveCache.Clear();
					}
				}    // crvCount
				
				// Polygons from both passes are set together; a copy is passed because
				// newTransGaps is cleared for the next surface.
				currSurfCurve.setGapPolygons(new List<List<XSectPointGap>>(newTransGaps));
				newTransGaps.Clear();
			}
			
			// Runs after all surfaces, so the z taken from a missing top is applied last; restored
			// tops already in tranPnts keep their own shift.
			foreach(RTopData rTopData in restoredTops)
			{
				if (!tranPnts.contains(rTopData.top))
				{
					rTopData.top.getTransCoords().z = rTopData.zVal;
				}
			}
		}

		/// <summary>
		/// Pairs a restored top with the z of the missing top it was reached from.
		/// </summary>
		struct RTopData
		{
			public XSectPointRestoredTop top;
			public double zVal;
			public RTopData(XSectPointRestoredTop inTop, double inZVal)
			{
				top = inTop;
				zVal = inZVal;
			}
		}

		/// <summary>
		/// Only well-top points have missing tops. Each missing top moves by its fraction of the
		/// well surface's gap plus the well top's own shift: gap 40, PercentGap 0.5 and zOffset -10
		/// give -20 - 10 = -30.
		/// </summary>
		private void _transformAttachedMissingTops(GapTransformData data, Point3 coords, IXSectTransformablePoint pnt, double zOffset, List<RTopData> restoredTops)
		{
			XSectPointWelltop wellPnt = pnt as XSectPointWelltop;
			if (wellPnt == null)
				return;
			
			double surfGap = _findSurfGap(data, wellPnt.Surface, coords.x, coords.y);
			
			List<XSectPointMissingTop> missingTops = wellPnt.getMissingTops();
			foreach(XSectPointMissingTop mTop in missingTops)
			{
				mTop.getTransCoords().z += mTop.PercentGap * surfGap + zOffset;
				
				IXSectPointRestoredTop[] addedRTops = mTop.findRestoredTops();
				foreach (IXSectPointRestoredTop aRTop in addedRTops)
				{
					XSectPointRestoredTop rTop = (XSectPointRestoredTop) aRTop;
					restoredTops.Add(new RTopData(rTop, mTop.getTransCoords().z));
				}
			}
		}

		/// <summary>
		/// A null surf gives false. Only the first entry for surf is checked, and a point outside
		/// its sampled range gives false.
		/// </summary>
		private bool _hasOffsetFromSurf(GapTransformData data, Surface surf, Point3 coords)
		{
			if (surf == null)
			{
				return false;
			}

			double currDist = coords.ToPoint2().distance(data.sliceStPnt);
			double val = 0;
			double afterVal = 0;

			foreach(SurfaceOffsetInfo offsetInfo in data.surfOffsets)
			{
				if (offsetInfo.surface != surf)
				{
					continue;
				}

				if (_findOffsetForCurve(offsetInfo.propMap, offsetInfo.cacheData, currDist, 
					out val, out afterVal))
				{
					if (afterVal >= coords.z && val > 1) // allow 1 meter for patches
					{
						return true;
					}
				}
				return false;
			}
			return false;
		}


		/// <summary>
		/// Builds a closed ring of 2n points: the upper curve as given, then the same points in
		/// reverse with the gap added, so z -200 with gap 30 gives a lower z of -230. Each upper
		/// point is linked to its lower partner through PairedPoint.
		/// </summary>
		private List<XSectPointGap> _createGapPoly(XSectSlice slice, GapTransformData data, List<XSectPoint> upperCrvPnts, Surface surf)
		{
			int numPnts = upperCrvPnts.Count;
			List<XSectPointGap> newTransGaps = new List<XSectPointGap>(numPnts * 2);
			
			// add upper curve
			for (int pnt = 0; pnt < numPnts; pnt++)
			{
				XSectPoint currPnt = upperCrvPnts[pnt];
				Point3 coords = currPnt.getTransCoords().Clone();
				XSectPointGap gapPnt = new XSectPointGap(slice, currPnt, null, true);
				gapPnt.setTransformedCoords(coords);
				newTransGaps.Add(gapPnt);
			}
			// create lower curve
			for (int pnt = numPnts - 1; pnt >= 0; pnt--)
			{
				XSectPoint currPnt = upperCrvPnts[pnt];
				XSectPointGap currGapPnt = newTransGaps[pnt];
				Point3 coords = currGapPnt.getTransCoords().Clone();
			
				// The gap is looked up at each point's own x,y, so the band's thickness follows
				// the map.
				double gapVal = _findSurfGap(data, surf, coords.x, coords.y);
				coords.z += gapVal;
			
				XSectPointGap gapPnt = new XSectPointGap(slice, currPnt, currGapPnt, false);
				gapPnt.setTransformedCoords(coords);
				newTransGaps.Add(gapPnt);
			
				currGapPnt.PairedPoint = gapPnt;

			}
			return newTransGaps;
		}
		#endregion
		#region _transformPatches
		/// <summary>
		/// Each fill polygon vertex moves by the offset found at a probe a little inside the
		/// polygon, not at the vertex itself, so a vertex lying on a surface curve picks up the gap
		/// of the side the patch fills.
		/// </summary>
		private void _transformPatches(XSectSlice currSlice, TransformPointCache tranPnts, GapTransformData data)
		{
			Project crdSys = currSlice.CrossSection.Project;
			Point2 endPnt2 = currSlice.findEndPoint();
			Point2 stPnt2 = currSlice.findStartPoint();
			Point3 endPnt = crdSys.transformToModelSpace(new Point3(endPnt2.x, endPnt2.y, 0));
			Point3 stPnt = crdSys.transformToModelSpace(new Point3(stPnt2.x, stPnt2.y, 0));
			double distXY = stPnt.ToPoint2().distance(endPnt.ToPoint2());
	
			Point3 mPnt1 = new Point3();
			Point3 mPnt2 = new Point3();
			Point3 mPnt3 = new Point3();
	
			Point3 xFrom1;
			Point3 xFrom2;
			Point3 xFrom3;
			Point3 ax21;
			Point3 ax31;

			// Three model-space points: slice start and end at z 0, and the start lowered by a
			// quarter of the slice length. The cross product of the downward vector and the
			// along-slice vector is horizontal and across the slice; it is the axis the patch
			// loops are measured about.
			mPnt1.x = mPnt2.x = stPnt.x;
			mPnt3.x = endPnt.x;
			mPnt1.y = mPnt2.y = stPnt.y;
			mPnt3.y = endPnt.y;
			mPnt1.z = mPnt3.z = 0;
			mPnt2.z = -distXY / 4;
			ax21 = mPnt3 - mPnt1;
			ax31 = mPnt2 - mPnt1;
	
			Point3 tiltNormal = _cross(ax31, ax21);
			tiltNormal = tiltNormal.length() / tiltNormal;
			Point3 negTiltNormal = -1 * tiltNormal;
	
			List<Point3> fillVector = new List<Point3>();
			Point3 loopNormalPntUsed = null;
			
			IXSectSlicePatch[] _patches = currSlice.findPatches();
			
			foreach(IXSectSlicePatch iPatch in _patches)
			{
				XSectSlicePatch patch = iPatch as XSectSlicePatch;
				List<int> missingEndPnts = new List<int>();
				
				// Extreme points are inserted so the patch boundary also steps at the ends of
				// surface gaps; their indices come back in missingEndPnts.
				Point3[] fillPoly = data.addExtremePoints(tranPnts, patch.getTransFillPolygon(), missingEndPnts);
				
				fillVector.Clear();
				foreach (Point3 fill in fillPoly)
				{
					fillVector.Add(crdSys.transformToModelSpace(fill));
				}
	
				// The sign of the area chooses the normal the loop winds counter-clockwise about,
				// so the cross products below turn each edge direction toward the inside of the
				// loop, whichever way it was drawn.
				double loopSignedArea = _loopArea(fillVector, tiltNormal);
				
				loopNormalPntUsed = (loopSignedArea > 0) ? tiltNormal : negTiltNormal;
				
				Point3 fillPnt;
				Point3 prevPnt;
				Point3 nextPnt;
				int fillPoly_length = fillPoly.Length;
				
				for (int fillIdx = 0; fillIdx < fillPoly_length; fillIdx++)
				{
					int currIdx = fillIdx;
					int prevIdx = (fillIdx == 0) ? fillPoly_length - 1 : fillIdx - 1;
					int nextIdx = (fillIdx == fillPoly_length - 1) ? 0 : fillIdx + 1;
					
					fillPnt = fillVector[currIdx];
					prevPnt = fillVector[prevIdx];
					nextPnt = fillVector[nextIdx];
					
					ax21 = fillPnt - prevPnt;
					double lenAx21 = ax21.length();
					xFrom1 = _cross(loopNormalPntUsed, ax21);
					xFrom1 = xFrom1.length() / xFrom1;
					
					ax31 = nextPnt - fillPnt;
					double lenAx31 = ax31.length();
					xFrom2 = _cross(loopNormalPntUsed, ax31);
					xFrom2 = xFrom2.length() / xFrom2;

					// The probe distance is 5% of the shorter adjacent edge, capped at 0.05, and
					// at least 0.01 when the raw edge vectors have a dot product above 0.5; edges
					// of 0.4 and 2 give 0.02.
					double distToMove = System.Math.Min(.05, 0.05 * System.Math.Min(lenAx21, lenAx31));
					if (_dot(ax21, ax31) > 0.5)
					{
						distToMove = System.Math.Max(0.01, distToMove);
					}
					
					xFrom3 = 0.5 * xFrom2 + 0.5 * xFrom1;
					xFrom3 = xFrom3.length() / xFrom3;
					
					xFrom3 = distToMove * xFrom3;
					
					// Inserted points are probed straight up or down only, at the same slice
					// distance as the point, which sits within psTol of a gap end.
					if (missingEndPnts.Contains(fillIdx))
					{
						xFrom3.x = 0;
						xFrom3.y = 0;
					}
					
					fillPnt = fillPnt + xFrom3;
					
					fillPnt = crdSys.transformFromModelSpace(fillPnt);
					// The probe is used only for the lookup; the stored vertex moves vertically by
					// the result.
					fillPoly[fillIdx].z += _findZOffset(data, fillPnt);
				}

				// install the new fillpoly
				patch.setTransFillPolygon(fillPoly);
			}
		}

		private static Point3 _cross(Point3 a, Point3 b)
		{
			return new Point3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		}

		private static double _dot(Point3 a, Point3 b)
		{
			return a.x * b.x + a.y * b.y + a.z * b.z;
		}

		/// <summary>
		/// Signed area of a closed loop, seen along normal: positive when it winds
		/// counter-clockwise about it.
		/// </summary>
		private static double _loopArea(List<Point3> loop, Point3 normal)
		{
			Point3 sum = new Point3(0, 0, 0);
			for (int i = 0; i < loop.Count; i++)
			{
				sum = sum + _cross(loop[i], loop[(i + 1) % loop.Count]);
			}
			return 0.5 * _dot(sum, normal);
		}
		#endregion
		#region _transformWellCurves
		/// <summary>
		/// Splits each well sub curve wherever it comes within twice the well's tolerance of a
		/// gapped surface curve, so each side of a crossing can take its own shift; the other
		/// vertices take the offset at their own positions. No point is recorded in tranPnts.
		/// </summary>
		private void _transformWellCurves(XSectSlice currSlice, TransformPointCache tranPnts, GapTransformData data)
		{
			IXSectSliceWellCurve[] wellCrvs = currSlice.findWellCurves();
			Project crdSys = currSlice.getCrossSection().Project;
			
			List<List<Point3MD>> currSubCurve = new List<List<Point3MD>>();
			List<PlgPlgIntPnt> intPnts = new List<PlgPlgIntPnt>();
	
			Point3 pnt;

			foreach (IXSectSliceWellCurve iWellCrv in wellCrvs)
			{
				XSectSliceWellCurve wellCrv = iWellCrv as XSectSliceWellCurve;
				XSectDefObjWellbore defWell = currSlice.getDefObjForWell(wellCrv.WellPath.getSystemId());
				// Tolerance comes from the well's definition object, in model space, or is 0.01
				// without one.
				double tol = (defWell != null) ?  crdSys.transformToModelSpace(defWell.ToleranceUser) : .01;
				
				List<List<Point3MD>> wellCrvs2 = wellCrv.getTransIntersectionCurves();
	
				List<Point3MD> newCrvs = null;

				currSubCurve.Clear();
				currSubCurve.AddRange(wellCrvs2);
				// The list handed out is emptied and refilled with the split pieces.
				wellCrvs2.Clear();

				foreach (List<Point3MD> subCrv in currSubCurve)
				{
					List<Point3> crd = new List<Point3>(subCrv.Count);
					for (int pntIdx = 0; pntIdx < subCrv.Count; pntIdx++)
					{
						crd.Add(crdSys.transformToModelSpace(subCrv[pntIdx]));
					}
	
					intPnts.Clear();
	
					foreach(SurfaceOffsetInfo offsetInfo in data.surfOffsets)
					{
						List<Point3> offsets = offsetInfo.getSurfaceCurve().ConvertAll(crdSys.transformToModelSpace);
	
						foreach (ClosePointPair3 pair in crdSys.getMathUtils().polygonMinimumDistance(crd, offsets, tol * 2, 0, true))
						{
							intPnts.Add(new PlgPlgIntPnt(pair));
						}
					}
					foreach(PlgPlgIntPnt intPnt in intPnts)
					{
						// A hit at a segment's start moves to the end of the previous segment, so
						// it is inserted before that vertex and the vertex goes into the piece
						// after the split; a hit on segment 0 becomes -1 and is matched before the
						// first vertex.
						if (intPnt.Weight == 0)
						{
							intPnt.Weight = 1;
							intPnt.SegIdx--;
						}
						intPnt.IntCoords = crdSys.transformFromModelSpace(intPnt.IntCoords);
					}

					// Sorted by segment, then by weight, so the loop below meets the hits in curve
					// order; it advances only while the next hit belongs to the current segment.
					intPnts.Sort((a, b) => a.SegIdx != b.SegIdx ? a.SegIdx.CompareTo(b.SegIdx) : a.Weight.CompareTo(b.Weight));

					newCrvs = new List<Point3MD>();
					wellCrvs2.Add(newCrvs);
					
					double lastZ = 0;
					double lastMd = 0;
					// insert the intersections into the curve array
					int intIdx = 0;
					int pointIdx;
					
					for (pointIdx = 0; pointIdx < subCrv.Count; pointIdx++)
					{
						Point3MD currWellPnt = subCrv[pointIdx];
	
						// Hits on segment pointIdx - 1 lie between the previous vertex and this
						// one, so they are inserted before it.
						int segIdx = pointIdx - 1;
						while (intIdx < intPnts.Count && intPnts[intIdx].SegIdx == segIdx)
						{
							PlgPlgIntPnt intPnt = intPnts[intIdx];
							// Measured depth is interpolated by weight: mds 1000 and 1010 with
							// weight 0.3 give 1003. lastMd is 0 before the first vertex.
							double newMd = lastMd + (currWellPnt.md - lastMd) * intPnt.Weight;
							
							// The probe goes 0.01 toward the side the well came from; with z
							// rising, the previous vertex is below, so it goes down. The piece
							// ending here takes that side's shift and the next piece starts with
							// the other side's, for example 0 above and -25 below a surface with
							// gap 25.
							double offsVal = (lastZ < currWellPnt.z ? -.01 : .01);
							
							Point3MD newPnt = new Point3MD(intPnt.IntCoords, newMd);
							newCrvs.Add(newPnt);
							
							pnt = intPnt.IntCoords.Clone();
							pnt.z += offsVal;
							double offsetVal = _findZOffset(data, pnt);
							newPnt.z += offsetVal;
							
							newCrvs = new List<Point3MD>();
							wellCrvs2.Add(newCrvs);
							
							newPnt = new Point3MD(intPnt.IntCoords, newMd);
							newCrvs.Add(newPnt);
	
							pnt = intPnt.IntCoords.Clone();
							pnt.z -= offsVal;
							offsetVal = _findZOffset(data, pnt);
							newPnt.z += offsetVal;
							intIdx++;
						}
						// Recorded before the shift below, so interpolation and the probe
						// direction at the next hit use unshifted values.
						lastZ = currWellPnt.z;
						lastMd = currWellPnt.md;
						currWellPnt.z += _findZOffset(data, currWellPnt);
	
						newCrvs.Add(currWellPnt);
					}
				}
			}
		}
		#endregion
		#region _transformExcludedWellTops
		/// <summary>
		/// Handles well points and projected points that no earlier step moved; each takes the full
		/// offset at its position and is then recorded.
		/// </summary>
		private void _transformExcludedWellTops(XSectSlice currSlice, TransformPointCache tranPnts, GapTransformData data)
		{
			IXSectPointWelltop[] wellPnts = currSlice.findWellPoints();
			foreach (IXSectPointWelltop iPnt in wellPnts)
			{
				XSectPointWelltop point = iPnt as XSectPointWelltop;
				
				if (!tranPnts.contains(point))
				{
					Point3 pnt = point.getTransCoords();
					double zOffsetVal = _findZOffset(data, pnt);
					pnt.z += zOffsetVal;

					// Add this point to the cached points; so we don't transform it later
					tranPnts.addPoint(point, zOffsetVal);
				}
			}

			// also grab the sliced intersection points from the wellbore
			IXSectPoint[] wellSlicePnts = currSlice.findProjectedPoints();
			foreach (IXSectPoint iPnt in wellSlicePnts)
			{
				XSectPoint wellSlicePnt = (XSectPoint) iPnt;

				if (!tranPnts.contains(wellSlicePnt))
				{
					Point3 pnt = wellSlicePnt.getTransCoords();
					double zOffsetVal = _findZOffset(data, pnt);
					pnt.z += zOffsetVal;

					// Add this point to the cached points; so we don't transform it later
					tranPnts.addPoint(wellSlicePnt, zOffsetVal);
				}
			}
		}
		#endregion
		#region _transformAnnotationObjects
		/// <summary>
		/// Annotation vertices take the full offset at their own positions and are not recorded in
		/// tranPnts.
		/// </summary>
		private void _transformAnnotationObjects(XSectSlice currSlice, TransformPointCache tranPnts, GapTransformData data)
		{
			IXSectSliceAnnotation[] annos = currSlice.getAnnotations();
			
			foreach (IXSectSliceAnnotation iAnno in annos)
			{
				XSectSliceAnnotation anno = iAnno as XSectSliceAnnotation;
				
				IList<Point3MD> points = anno.getTransCoords();
				for (int p = 0; p < points.Count; p++)
				{
					points[p].z += _findZOffset(data, points[p]);
				}
			}
		}
		
		#endregion // Annotation
	}
}

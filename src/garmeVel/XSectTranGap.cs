using System;
using System.Collections;
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using mbCommonObjects;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
	/// <summary>
	/// Gap transform: each registered property map names a surface, and the map value along that
	/// surface's slice curve is the gap opened beneath it. This type registers itself with the
	/// section's transform engine on construction, and Dispose removes it again.
	/// </summary>
	public class XSectTranGap : XSectTransform, IXSectTransform, IDisposable
	{
		#region Private Members

		private bool Draw = false;
		private ArrayList _propMaps = new ArrayList();
		private SortCacheValues _sorter = new SortCacheValues();

		#region GapTransformData class
		/// <summary>
		/// Per-slice cache built by createCache: one SurfaceOffsetInfo for each property-map
		/// surface that cuts the slice, plus the slice's start and end points. Distances along the
		/// slice are measured from sliceStPnt in x and y only.
		/// </summary>
		private class GapTransformData : ITransformData
		{
			public ArrayList surfOffsets;
			public double[] sliceStPnt;
			public double[] sliceEndPnt;
			private XSectSlice _slice;
			
			public XSectSlice Slice { get { return _slice; } }
			public XSectTranGap Transform;

			public GapTransformData(XSectSlice slice, XSectTranGap transform)
			{
				_slice = slice;
				Transform = transform;
			}

			/// <summary>
			/// True when the surface has an entry in surfOffsets, meaning a gap is opened along it
			/// in this slice.
			/// </summary>
			public bool surfHasOffsetData(mbSurfaceFeature surf)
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
			/// Tells whether a point on surf's curve needs special handling. Another offsetting
			/// surface that the intersection point also lies on takes precedence and clears
			/// discPoly. Otherwise, a discontinuity of surf's own map at this point is reported
			/// through discPoly.
			/// </summary>
			internal bool intPntHasOtherOffsetData(IXSectPoint pnt, mbSurfaceFeature surf, 
											ref mbSurfaceFeature offsettingSurf, ref mbPolyline discPoly) 
			{
				XSectPointInt intPnt = pnt as XSectPointInt;
				bool addedCrvIsDisc = false;
				mbPolyline tempDiscPoly = null;
				
				foreach(SurfaceOffsetInfo offsetInfo in surfOffsets)
				{
					if (offsetInfo.surface == surf && offsetInfo.pntIsDiscontinuity(pnt, out tempDiscPoly))
					{
						addedCrvIsDisc = true;
					}
					else if (offsetInfo.surface != surf && intPnt != null && intPnt.includesSurface(offsetInfo.surface))
					{
						offsettingSurf = offsetInfo.surface;
						discPoly = null;
						return true;
					}
				}
				if (addedCrvIsDisc)
				{
					discPoly = tempDiscPoly;
					return true;
				}
	
				discPoly = null;
				return false;
			}

			/// <summary>
			/// Works on a flat x,y,z array. The first point is appended again so the list is closed
			/// during insertion, and that closing copy is dropped from the result. Every index
			/// recorded in addedPnts refers to the returned array.
			/// </summary>
			internal double[] addExtremePoints(TransformPointCache tranPnts, double[] curve, mbIntVector addedPnts) 
			{
				// Array may be empty
				if (curve == null || curve.Length < 3)
				{
					return curve;
				}
				
				XSection section = Slice.CrossSection as XSection;
				XSectTransformEngine engine = section.getTransformEngine();
				ArrayList pntList = new ArrayList();
				double[] scratch = new double[3];
								
				for (int idx = 0; idx < curve.Length; idx+=3)
				{
					for (int crd = 0; crd < 3; crd++)
					{
						scratch[crd] = curve[idx + crd];
					}
					// The soft point needs base coordinates for later reverse mapping, so the
					// transformed coordinates are mapped back through this transform. The
					// transformed copy is then restored onto the point.
					engine.revTransPointFromTransform(Transform, Slice, ref scratch[0], ref scratch[1], ref scratch[2]);
					XSectPointSoft pnt = new XSectPointSoft(section, null, null, scratch[0], scratch[1], scratch[2]);

					for (int crd = 0; crd < 3; crd++)
					{
						pnt.getTransCoords()[crd] = curve[idx + crd];
					}
					pntList.Add(pnt);
				}
				for (int crd = 0; crd < 3; crd++)
				{
					scratch[crd] = curve[crd];
				}
					engine.revTransPointFromTransform(Transform, Slice, ref scratch[0], ref scratch[1], ref scratch[2]);
				XSectPointSoft firstPnt = new XSectPointSoft(section, null, null, scratch[0], scratch[1], scratch[2]);
				for (int crd = 0; crd < 3; crd++)
				{
					firstPnt.getTransCoords()[crd] = curve[crd];
				}
				pntList.Add(firstPnt);

				addExtremePoints(tranPnts, pntList, null, addedPnts);

				// The last list entry is the closing duplicate of the first point and is left out.
				// Any points inserted before it are kept.
				double[] retCurve = new double[(pntList.Count - 1) * 3];
				for (int idx = 0; idx < pntList.Count - 1; idx++)
				{
					double[] base3dCrds = (pntList[idx] as XSectPointSoft).getTransCoords();
					base3dCrds.CopyTo(retCurve, idx * 3);
				}

				return retCurve;
			}

			/// <summary>
			/// Inserts points into surfCurve just before and just after each place where another
			/// offsetting surface's curve starts, ends or breaks. This lets the gap step happen
			/// across a short segment instead of being smeared over a long one. The surface's own
			/// offset entry is skipped. The curve and ptDistsSq are kept in step, index for index.
			/// </summary>
			internal void addExtremePoints(TransformPointCache tranPnts, ArrayList surfCurve, 
										mbSurfaceFeature surf, mbIntVector addedPnts) 
			{
				// We need to find some extreme values
				// First, find the distances from the surface to the curves
				mbDoubleVector ptDistsSq = new mbDoubleVector();
				int pnt;
				for (pnt = 0; pnt < surfCurve.Count; pnt++)
				{
					ptDistsSq.Add(mbMathUtils.segLengthSq(2, sliceStPnt, (surfCurve[pnt] as IXSectTransformablePoint).getTransCoords()));
				}
				double inSurfDistSq = mbMathUtils.segLengthSq(2, sliceStPnt, sliceEndPnt);
				
				XSection section = Slice.CrossSection as XSection;
				XSectTransformEngine engine = section.getTransformEngine();
				
				// first add points in order; We hope we don't find too many...
				double psTol = mbMathUtils.segLength(2, sliceStPnt, sliceEndPnt);
				// The tolerance scales with slice length: a 1000-unit slice gives psTol = 0.001.
				// Points are placed this far before and this far after a break.
				psTol = psTol * 0.000001;
				
				double[] scratch = new double[3];

				mbDoubleVector positiveDistsSq = new mbDoubleVector();
				mbDoubleVector negativeDistsSq = new mbDoubleVector();								

				foreach (SurfaceOffsetInfo offset in surfOffsets)
				{
					if (offset.surface == surf)
					{
						continue;
					}
					
					double[] breakPnts = offset.getSurfaceBreakPoints();
					int breakPnts_len = breakPnts.Length;
					for (int pt = 0; pt < breakPnts_len; pt+=3)
					{
						for (int crd = 0; crd < 3; crd++)
						{
							scratch[crd] = breakPnts[pt + crd];
						}
						
						double distSq = mbMathUtils.segLengthSq(2, sliceStPnt, scratch);
						// Breaks exactly at the slice start or end would split nothing, so they
						// are skipped.
						if (distSq == 0.0 || distSq == inSurfDistSq)
						{
							continue;
						}
						
						// Each break distance is inserted at most once per side. The positive and
						// negative lists are separate, so one side is not blocked by the other.
						if (!containsDistToTol(positiveDistsSq, distSq))
						{
							positiveDistsSq.Add(distSq);
							insertIntersectPnts(tranPnts, surfCurve, surf, section, engine, ptDistsSq, distSq, scratch, -1 * psTol, addedPnts);
						}
						if (!containsDistToTol(negativeDistsSq, distSq))
						{
							negativeDistsSq.Add(distSq);
							// The 'after' point uses twice the tolerance. The 'before' point was
							// already inserted at the same distance, so the wider offset keeps the
							// two points apart.
							insertIntersectPnts(tranPnts, surfCurve, surf, section, engine, ptDistsSq, distSq, scratch, 2 * psTol, addedPnts);
						}
					}
				}
			}

			/// <summary>
			/// Compares squared distances with an absolute tolerance of 1e-3, so the matching
			/// window in plain distance gets tighter as distance grows.
			/// </summary>
			private bool containsDistToTol(mbDoubleVector dists, double testDist)
			{
				foreach(double obj in dists)
				{
					double distObj = (double) obj;

					double diff = System.Math.Abs(distObj - testDist);
					if (diff < 1e-3) return true;
				}
				return false;
			}

			/// <summary>
			/// Walks consecutive curve points. Wherever targetDistSq falls inside a segment, or
			/// exactly on one of its ends, a new point is placed offset along that segment by
			/// 'offset' in plain distance. j is advanced past each inserted point so the same break
			/// is not inserted again.
			/// </summary>
			private void insertIntersectPnts(TransformPointCache tranPnts, ArrayList surfCurve,
										mbSurfaceFeature surf, XSection section,
										XSectTransformEngine engine, mbDoubleVector distsSq,
										double targetDistSq, double[] intPnt, double offset,
										mbIntVector addedPnts) 
			{
				double[] scratch = new double[3];
				double[] scratch2 = new double[3];

				for (int j = 1; j < distsSq.Count; j++)
				{
					// Check if the surface is between these two distances
					if  ((targetDistSq > distsSq[j-1] && targetDistSq < distsSq[j]) || 
						 (targetDistSq < distsSq[j-1] && targetDistSq > distsSq[j]) || 
						 (targetDistSq == distsSq[j-1] || targetDistSq == distsSq[j]))
					{
						// Found a match, insert the points
						IXSectTransformablePoint pnt1 = surfCurve[j-1] as IXSectTransformablePoint;
						IXSectTransformablePoint pnt2 = surfCurve[j] as IXSectTransformablePoint;
						
						double[] p1 = pnt1.getTransCoords();
						double[] p2 = pnt2.getTransCoords();

						double segLength = mbMathUtils.segLength(2, p1, p2);
						double legLength = mbMathUtils.segLength(2, intPnt, p1);

						double zOffsetVal = 0;
						// Points that are already shifted have their earlier z offset removed, so
						// interpolation happens on the unshifted geometry.
						if (tranPnts.contains(pnt1, out zOffsetVal))
						{
							p1 = pnt1.getTransCoords().Clone() as double[];
							p1[2] -= zOffsetVal;
						}
						if (tranPnts.contains(pnt2, out zOffsetVal))
						{
							p2 = pnt2.getTransCoords().Clone() as double[];
							p2[2] -= zOffsetVal;
						}

						double percOffset = 0;
						double percOffset2 = 0;
						int segOffset = -1;
						int insLength = 1;
						bool insert1 = true;
						bool insert2 = true;

						// The break lies exactly on an existing vertex. A point is added only when
						// the offset direction leads into this segment; otherwise the other
						// neighbouring segment gets it.
						if (targetDistSq == distsSq[j-1] || targetDistSq == distsSq[j])
						{
							if (targetDistSq == distsSq[j-1])
							{
								if ((distsSq[j-1] < distsSq[j] && offset > 0) || 
									(distsSq[j-1] > distsSq[j] && offset < 0))
								{
									insert2 = false;
									segOffset = 0;
									insLength = 1;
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
							// The offset sign follows the direction in which distance grows along
							// the segment, so the new point always sits on the requested side of
							// the break. For example, legLength 4, offset -0.001 and segLength 10
							// give percOffset 0.3999.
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
								// Indices of earlier inserted points at or after j shift by the
								// insertion count, so addedPnts stays valid as the curve grows.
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
							for (int c = 0; c < 3; c++)
							{
								scratch[c] = p1[c] + (p2[c] - p1[c]) * percOffset;
							}
							scratch.CopyTo(scratch2, 0);
							engine.revTransPointFromTransform(Transform, Slice, ref scratch[0], ref scratch[1], ref scratch[2]);
							XSectPointSoft pnt = new XSectPointSoft(section, surf, null, scratch[0], scratch[1], scratch[2]);
							scratch2.CopyTo(pnt.getTransCoords(), 0);

							// scratch2 is changed here but nothing reads it again before the next
							// overwrite.
							section.Project.getCoordSystem().toModelSpace3(scratch2);
							surfCurve.Insert(j, pnt);
							distsSq.Insert(j, targetDistSq);

							if (insert2)
							{
								for (int c = 0; c < 3; c++)
								{
									scratch[c] = p1[c] + (p2[c] - p1[c]) * percOffset2;
								}
								scratch.CopyTo(scratch2, 0);
								engine.revTransPointFromTransform(Transform, Slice, ref scratch[0], ref scratch[1], ref scratch[2]);
								XSectPointSoft pnt2nd = new XSectPointSoft(section, surf, null, scratch[0], scratch[1], scratch[2]);
								scratch2.CopyTo(pnt2nd.getTransCoords(), 0);

								section.Project.getCoordSystem().toModelSpace3(scratch2);
								surfCurve.Insert(segOffset, pnt2nd);
								distsSq.Insert(segOffset, targetDistSq);
							}

							j++;
						}
					}
				}
			}

			
		}
		#endregion // GapTransformData class

		#region SurfaceOffsetInfo struct
		/// <summary>
		/// Offset samples for one surface along the slice. cacheData holds CachePoint entries
		/// sorted by distance from the slice start, which the binary search in _findOffsetForCurve
		/// depends on. Being a struct, it is copied on each foreach; the lazy _surfCrv is filled in
		/// on that copy, while cacheData is shared by reference.
		/// </summary>
		private struct SurfaceOffsetInfo
		{
			public mbSurfaceFeature surface;
			public ArrayList cacheData;
			public PropertyMap propMap;
			private double[] _surfCrv;
			internal double[] getSurfaceCurve()
			{
				if (_surfCrv == null)
				{
					int num = cacheData.Count;
					_surfCrv = new double[num * 3];
				
					for (int idx = 0; idx < num; idx++)
					{
						CachePoint pnt = cacheData[idx] as CachePoint;
						_surfCrv[idx*3] = pnt.realX;
						_surfCrv[idx*3 + 1] = pnt.realY;
						_surfCrv[idx*3 + 2] = pnt.realZ;
					}
				}
				return _surfCrv;
			}
			internal double[] getSurfaceBreakPoints()
			{
				// a break point is a first or last point, or a discontinuity point
				ArrayList breakPnts = new ArrayList();
				// A single-point curve yields no break points.
				if (cacheData.Count > 1)
				{
					for (int i = 0; i < cacheData.Count; i++)
					{
						if (i == 0 || i == cacheData.Count - 1 || ((cacheData[i] as CachePoint).DiscPoly != null))
						{
							breakPnts.Add(cacheData[i]);
						}
					}
				}
	
				double[] retVal = new double[breakPnts.Count * 3];
				int idx = 0;
				foreach(CachePoint pnt in breakPnts)
				{
					retVal[idx++] = pnt.realX;
					retVal[idx++] = pnt.realY;
					retVal[idx++] = pnt.realZ;
				}
				
				return retVal;
			}

			internal bool pntIsDiscontinuity(IXSectPoint pnt, out mbPolyline discPoly) 
			{
				foreach(CachePoint value in cacheData)
				{
					if (value.Point == pnt && value.DiscPoly != null)
					{
						discPoly = value.DiscPoly;
						return true;
					}
				}
				discPoly = null;
				return false;
			}
		}
		#endregion // SurfaceOffsetInfo struct
		#region CachePoint struct
		/// <summary>
		/// One property-map sample on a surface's slice curve. 'offset' is the gap value, and at a
		/// map discontinuity it holds the value before the jump while afterVal holds the value
		/// after it. currZ is the surface z with this transform's own earlier shift removed.
		/// </summary>
		private class CachePoint
		{
			public double dist;
			public double offset;
			public double realX, realY, realZ;
			public double currZ;
			public mbPolyline DiscPoly;
			public double afterVal;	// used only with DiscPolys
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
			
			public void setDiscPnt(mbPolyline inDiscPoly, double beforeVal, double inAfterVal) 
			{
				DiscPoly = inDiscPoly;
				offset = beforeVal;
				afterVal = inAfterVal;
			}

		}
		#endregion // CachePoint struct

		/// <summary>
		/// Orders CachePoint entries by distance along the slice. Any non-CachePoint compares as
		/// equal.
		/// </summary>
		class SortCacheValues : IComparer
		{
			#region IComparer Members

			public int Compare(object x, object y)
			{
				CachePoint pnt1 = x as CachePoint;
				CachePoint pnt2 = y as CachePoint;
				if (pnt1 != null && pnt2 != null)
				{
					if (pnt1.dist < pnt2.dist) return -1;
					if (pnt1.dist > pnt2.dist) return 1;
				}
				return 0;
			}
			#endregion
		}
		#endregion // Private

		#region Constructor / Public Methods
		public XSectTranGap(XSection section) : base(section)
		{
			Section.getTransformEngine().addTransform(this);
		}

		/// <summary>
		/// Duplicates are ignored. Adding a map subscribes to its change notifications and forces
		/// the section to recompute its transforms.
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
				propMap.Notify -= new SS3DEventHandler(propMap_Notify);
				_propMaps.Remove(propMap);
				Section.notifyTransformChanged();
			}
		}
		#endregion

		/// <summary>
		/// A changed map invalidates the transform, and a removed map is unregistered.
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
		/// Difference between the gap offsets at two depths at one x,y position, in the order
		/// given, with the lower depth's offset minus the upper depth's. A slice without a cache
		/// gives 0.
		/// </summary>
		internal double findDistInGaps(XSectSlice slice, double x, double y,
			double wellZ, double intZ)
		{
			double topVal = (wellZ > intZ ? wellZ : intZ);
			double bottomVal = (wellZ > intZ ? intZ : wellZ);
			
			ITransformData dataCache = getCacheForSlice(slice);
			if (dataCache == null)
			{
				return 0;
			}
			
			double[] pnt = { x, y, topVal };
			
			double offsetVal = findZOffset(dataCache, pnt);
			
			pnt[2] = bottomVal;
			
			double offsetVal2 = findZOffset(dataCache, pnt);

			return offsetVal2 - offsetVal;
		}

		/// <summary>
		/// The order matters. Trim curves are moved first, then the surface curves, which record in
		/// tranPnts each point they shift so that later passes do not shift shared points a second
		/// time.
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
			_transformFaultConeCurves(slice, tranPnts, gapCache);
			_transformWellCurves(slice, tranPnts, gapCache);
			_transformExcludedWellTops(slice, tranPnts, gapCache);
			_transformAnnotationObjects(slice, tranPnts, gapCache);
		}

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
		/// points. Points where the map cannot be evaluated are skipped. The unsafe context is
		/// needed for the pointer-based toModelSpace3 call.
		/// </summary>
		internal override unsafe ITransformData createCache(XSectSlice slice, TransformPointCache tranPnts)
		{
			GapTransformData transformCache = new GapTransformData(slice, this);
			transformCache.surfOffsets = new ArrayList();
	
			transformCache.sliceStPnt = slice.findStartPoint();
			transformCache.sliceEndPnt = slice.findEndPoint();
	
			mbCoordSystem crdSys = slice.CrossSection.Project.getCoordSystem();
	
			ArrayList currCrvPnts = new ArrayList();
			foreach (PropertyMap propMap in _propMaps)
			{
				mbSurfaceFeature surf = propMap.Surface;
				XSectSliceSurfCurve surfCrv = slice.findIntersectionCrv(surf) as XSectSliceSurfCurve;
				if (surfCrv == null)
				{
					continue;
				}
				if (Draw)
				{
					surfCrv.draw(new mbViewer());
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
				currOffsetInfo.cacheData = new ArrayList();
				transformCache.surfOffsets.Add(currOffsetInfo);
					
				foreach (ArrayList subCrv in currCrvPnts)
				{
					double[] prevPnt = null;
					for (int i = 0; i < subCrv.Count; i++)
					{
						IXSectTransformablePoint intPnt = subCrv[i] as IXSectTransformablePoint;
						double[] intCoords = intPnt.getBaseCoords();
						double offsetDist = 0;
						if (!propMap.eval(intCoords[0], intCoords[1], intCoords[2], out offsetDist))
						{
							continue;
						}
	
						double[] currCoords = intPnt.getTransCoords();
						double intCurrZ = currCoords[2];
						double zOffsetVal = 0;
						// The stored z leaves out any shift already applied to this point, so the
						// comparison with afterVal in _findZOffset uses the unshifted surface
						// depth.
						if (tranPnts.contains(intPnt, out zOffsetVal))
						{
							intCurrZ -= zOffsetVal;
						}
	
						// Distance along the slice is measured only after the point is projected
						// onto the slice line, so it stays consistent with the distance used for
						// query points.
						slice.projectPntToSlice(ref intCoords[0], ref intCoords[1], false);
						
						CachePoint pnt = new CachePoint(intPnt,
													mbMathUtils.segLength(2, 
													transformCache.sliceStPnt, 
													intCoords),
													offsetDist,
													intCoords[0],
													intCoords[1],
													intCoords[2],
													intCurrZ);

						currOffsetInfo.cacheData.Add(pnt);
					
						// Check for a discontinuity
						double realX = intCoords[0];
						double realY = intCoords[1];
						double realZ = intCoords[2];
						crdSys.toModelSpace3(&realX, &realY, &realZ);
						// The discontinuity lookup works in model space, with a tolerance of 0.01.
						mbPolyline discPoly = propMap.PropMap.isOnDiscontinuity(realX, realY, realZ, 0.01);
						if (!discPoly.isNull())
						{
							// The first point of a sub-curve has no previous point, so the
							// direction is taken from the next point instead.
							if (prevPnt == null && i < subCrv.Count - 1)
							{
								// Use the next pnt in curve
								IXSectTransformablePoint nextIntPnt = subCrv[i+1] as IXSectTransformablePoint;
								prevPnt = nextIntPnt.getBaseCoords();
							}
	
							if (prevPnt != null)
							{
								double[] surfDir = new double[3];
								mbVecUtils.xVecSub(intCoords, prevPnt, surfDir);
								mbVecUtils.xVecNormalizeSelf(surfDir);
								double beforeVal = 0;
								propMap.eval(discPoly, intCoords[0], intCoords[1], intCoords[2], 
									surfDir[0], surfDir[1], surfDir[2], out beforeVal);
								double afterVal = 0;
								// Evaluating on each side of the discontinuity along the surface
								// direction gives the value before the jump and the value after
								// it.
								mbVecUtils.xVecNegSelf(surfDir);
								propMap.eval(discPoly, intCoords[0], intCoords[1], intCoords[2], 
									surfDir[0], surfDir[1], surfDir[2], out afterVal);
								pnt.setDiscPnt(discPoly, beforeVal, afterVal);
							}
						}
	
						prevPnt = intCoords;
					}	// found curve pnts
				}
				// The sort by distance is required by the binary search in _findOffsetForCurve.
				// Sub-curves are merged into a single sorted list here.
				currOffsetInfo.cacheData.Sort(_sorter);
			}	// propMaps
			
			return transformCache;
		}

		internal override double findZOffset(ITransformData data, double[] pnt)
		{
			GapTransformData gapData = data as GapTransformData;
			
			return _findZOffset(gapData, pnt, null, null);
		}
		
		/// <summary>
		/// Sums the negated gap of every surface that lies at or above pnt at pnt's slice distance,
		/// so points below a surface move down by its gap. Surfaces in excludeSurfs are skipped.
		/// With discPoly set, the value is evaluated on the discontinuity in surfDir and subtracted
		/// for all surfaces, without the depth test.
		/// </summary>
		private double _findZOffset(GapTransformData data, double[] pnt, 
			mbPolyline discPoly, double[] surfDir, params mbSurfaceFeature[] excludeSurfs)
		{
			double offset = 0;
			double currDist = mbMathUtils.segLength(2, pnt, data.sliceStPnt);
			double beforeVal = 0;
			double afterVal = 0;
			
			foreach(SurfaceOffsetInfo offsetInfo in data.surfOffsets)
			{
				bool includeSurf = true;
				if (excludeSurfs != null)
				{
					foreach(mbSurfaceFeature surfToExclude in excludeSurfs)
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
					if (discPoly != null)
					{
						offsetInfo.propMap.eval(
							discPoly, pnt[0], pnt[1], pnt[2],
							surfDir[0], surfDir[1], surfDir[2],
							out beforeVal);
					}
					else if (_findOffsetForCurve(offsetInfo.propMap, offsetInfo.cacheData, currDist, 
						surfDir, out beforeVal, out afterVal))
					{
						if (pnt[2] <= afterVal)
						{
							offset -= beforeVal;
						}
					}
				}
			}
			return offset;
		}
		
		/// <summary>
		/// Same as _findZOffset but limited to one surface. Its depth test allows
		/// MB_DOUBLE_MEDIUM_TOL, so a point on the surface itself still counts as below it.
		/// </summary>
		private double _findZOffsetForSurface(GapTransformData data, double[] pnt, 
			mbPolyline discPoly, double[] surfDir, mbSurfaceFeature surfToInclude)
		{
			double offset = 0;
			double currDist = mbMathUtils.segLength(2, pnt, data.sliceStPnt);

			double beforeVal = 0;
			double afterVal = 0;
			
			foreach(SurfaceOffsetInfo offsetInfo in data.surfOffsets)
			{
				if (offsetInfo.surface != surfToInclude)
				{
					continue;
				}

				if (discPoly != null)
				{
					offsetInfo.propMap.eval(discPoly, pnt[0], pnt[1], pnt[2],
						surfDir[0], surfDir[1], surfDir[2], out beforeVal);
				}
				else if (_findOffsetForCurve(offsetInfo.propMap, offsetInfo.cacheData, currDist, 
					surfDir, out beforeVal, out afterVal))
				{
					if (pnt[2] <= afterVal + mbMathUtils.MB_DOUBLE_MEDIUM_TOL)
					{
						offset -= beforeVal;
					}
				}
			}
			return offset;
		}

		/// <summary>
		/// Gap size (negated map value) of one surface at an x,y position. It is 0 when the surface
		/// has no offset data or the position lies outside its curve.
		/// </summary>
		private double _findSurfGap(GapTransformData data, mbSurfaceFeature surf, double xCoord,
			double yCoord, double[] surfDir)
		{
			foreach(SurfaceOffsetInfo offsetInfo in data.surfOffsets)
			{
				if (offsetInfo.surface == surf)
				{
					double[] pnt = { xCoord, yCoord };
			
					double currDist = mbMathUtils.segLength(2, pnt, data.sliceStPnt);
					double beforeVal = 0;
					double afterVal = 0;
					
					if (_findOffsetForCurve(offsetInfo.propMap, offsetInfo.cacheData, currDist, 
							surfDir, out beforeVal, out afterVal))
						return beforeVal * -1;
	
					return 0;
				}
			}

			return 0;
		}

		/// <summary>
		/// Looks up the map value on a surface curve at a slice distance, and returns false outside
		/// the sampled range. An exact hit uses the cached value and, at a discontinuity, picks the
		/// before or after value by surfDir. Between samples, the 3D position is interpolated and
		/// the map is evaluated there.
		/// </summary>
		private bool _findOffsetForCurve(PropertyMap propMap, ArrayList crv, double dist, 
			double[] surfDir, out double offset, out double currZ)
		{
			CachePoint currPnt = new CachePoint(null, dist, 0, 0, 0, 0, 0);
			int idx = crv.BinarySearch(currPnt, _sorter);
			
			if (idx >= 0)
			{
				// found the exact entry in the table
				CachePoint cachedPnt = crv[idx] as CachePoint;
				if (idx == 0 && cachedPnt.dist > dist)
				{
					// Return false to indicate outside of range of curve
					offset = 0;
					currZ = 0;
					return false;
				}

				bool useAfterVal = false;
				if (cachedPnt.DiscPoly != null && surfDir != null)
				{
					// The neighbouring sample gives the curve's direction at this point, using the
					// next sample or the previous one at the end of the list. A positive dot
					// product with surfDir means the query is heading past the discontinuity.
					int prevIdx = (idx + 1 < crv.Count) ? idx + 1 : idx - 1;
					CachePoint prevPnt = crv[prevIdx] as CachePoint;
					
					double[] pnt1 = { cachedPnt.realX, cachedPnt.realY };
					double[] pnt2 = { prevPnt.realX, prevPnt.realY };
					double[] diffVec = new double[2];
					mbVecUtils.xVecSub(pnt2, pnt1, diffVec);
					double dot = mbVecUtils.xVecDot(diffVec, surfDir);
					if ((dot > 0 && prevIdx == idx + 1) || (dot < 0 && prevIdx == idx - 1)) 
					{
						useAfterVal = true;
					}
				}
				offset = useAfterVal ? cachedPnt.afterVal : cachedPnt.offset;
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

				CachePoint pnt1 = crv[idx - 1] as CachePoint;
				CachePoint pnt2 = crv[idx] as CachePoint;

				double totDist = pnt2.dist - pnt1.dist;
				double currPercDist = dist - pnt1.dist;

				// Example: samples at distances 10 and 20 with currZ values -100 and -120 give
				// currZ -110 at distance 15.
				double percOffset = currPercDist / totDist;
				currZ = pnt1.currZ + (percOffset * (pnt2.currZ - pnt1.currZ));
				
				double realX = pnt1.realX + percOffset * (pnt2.realX - pnt1.realX);
				double realY = pnt1.realY + percOffset * (pnt2.realY - pnt1.realY);
				double realZ = pnt1.realZ + percOffset * (pnt2.realZ - pnt1.realZ);
	
				return propMap.eval(realX, realY, realZ, out offset);
			}
			
			return true;
		}

		#region _transformTrimCrvs
		/// <summary>
		/// Trim curves are not registered in tranPnts, so every vertex takes the full offset.
		/// </summary>
		private void _transformTrimCrvs(XSectSlice currSlice, TransformPointCache tranPnts, GapTransformData data)
		{
			ArrayList trimCurves = new ArrayList();
			if (currSlice.getUpperTrimCurve() != null)
			{
				trimCurves.Add(currSlice.getUpperTrimCurve());
			}
			if (currSlice.getLowerTrimCurve() != null)
			{
				trimCurves.Add(currSlice.getLowerTrimCurve());
			}
			if (trimCurves.Count == 0)
			{
				return;
			}

			double[] pnt = new double[3];
			foreach (XSectSliceTrimCurve trimCrv in trimCurves)
			{
				double[][] crvs = trimCrv.getTransTrimCrvs();
				bool isUpper = trimCrv.IsUpperTrimCurve;
	
				foreach (double[] crv in crvs)
				{
					for (int pt = 0; pt < crv.Length; pt+=3)
					{
						for (int idx = 0; idx < 3; idx++)
						{
							pnt[idx] = crv[pt + idx];
						}
	
						crv[pt + 2] += _findZOffset(data, pnt, null, null);
					}
				}
			}
		}
		#endregion
		#region _transformSurfCrvs
		/// <summary>
		/// Moves each surface curve's points down by the gaps of the surfaces above them, and
		/// builds one gap polygon per sub-curve for surfaces that have their own gap. This runs
		/// twice per surface: for the intersection curves and for the missing-section curves.
		/// </summary>
		private void _transformSurfCrvs(XSectSlice slice, TransformPointCache tranPnts, GapTransformData data)
		{
			IXSectSliceSurfCurve[] surfCrvs = slice.findIntersectionCrvs();

			ArrayList surfSubCrvs = new ArrayList();
			ArrayList newTransGaps = new ArrayList();
			ArrayList newGapCurve = null;
			ArrayList newTransCrv = new ArrayList();
			ArrayList subCurveCache = new ArrayList();
			ArrayList restoredTops = new ArrayList();

			double[] scratch1 = new double[3];
			double[] scratch2 = new double[3];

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

					bool hasPatch = data.surfHasOffsetData(currSurfCurve.Surface);
					ArrayList patchCrv = hasPatch ? new ArrayList() : null;

					subCurveCache.Clear();

					foreach (ArrayList subCrv in surfSubCrvs)
					{
						// Extra points are added at other surfaces' breaks, so the curve steps
						// sharply where those gaps begin or end.
						data.addExtremePoints(tranPnts, subCrv, currSurfCurve.Surface, null);
						ArrayList currTransSubCurve = new ArrayList();
						subCurveCache.Add(currTransSubCurve);

						for (int i = 0; i < subCrv.Count; i++)
						{
							IXSectTransformablePoint pnt = subCrv[i] as IXSectTransformablePoint;

							double[] currPnt = pnt.getTransCoords();
							mbSurfaceFeature offsettingSurf = null;
							mbPolyline discPoly = null;
							bool addedCrvIsIntPnt = data.intPntHasOtherOffsetData(pnt, 
								currSurfCurve.Surface, ref offsettingSurf, ref discPoly);

							if (addedCrvIsIntPnt)
							{
								double[] prevPnt = null;
								double[] nextPnt = null;
								// The first point borrows its second point as the neighbour, and
								// then scratch2 matches scratch1, so the test is one-sided.
								int prevIdx = (i == 0 && subCrv.Count > 1) ? 1 : i-1; 
								if (prevIdx >= 0)
								{
									IXSectTransformablePoint prevIntPnt = subCrv[prevIdx] as IXSectTransformablePoint;
									prevPnt = prevIntPnt.getTransCoords().Clone() as double[];
									double zOffsetVal = 0;
									if (tranPnts.contains(prevIntPnt, out zOffsetVal))
									{
										prevPnt[2] -= zOffsetVal;
									}
								}

								double zOffsetVal2 = 0;
								if (tranPnts.contains(pnt, out zOffsetVal2))
								{
									nextPnt = currPnt.Clone() as double[];
									nextPnt[2] -= zOffsetVal2;
								}
								else
								{
									nextPnt = currPnt;
								}
	
								for (int coords = 0; coords < 3; coords++)
								{
									// Probe points 1% of the way toward and away from the
									// neighbour test which side of the crossing surface's gap each
									// lies on.
									scratch1[coords] = nextPnt[coords] + .01 * (prevPnt[coords] - nextPnt[coords]);
									if (prevIdx < i)
									{
										scratch2[coords] = nextPnt[coords] - .01 * (prevPnt[coords] - nextPnt[coords]);
									}
									else
									{
										scratch2[coords] = scratch1[coords];
									}
								}
								
								bool isSameAsSurf1 = _hasOffsetFromSurf(data, offsettingSurf, scratch1);
								bool isSameAsSurf2 = _hasOffsetFromSurf(data, offsettingSurf, scratch2);
								
								double[] surfDir = new double[3];
								mbVecUtils.xVecSub(scratch1, currPnt, surfDir);
								mbVecUtils.xVecNormalizeSelf(surfDir);
	
								XSectPointTransform transPnt = null;
								double[] transCoords = null;
								if (isSameAsSurf1)
								{
									transPnt = new XSectPointTransform(slice, pnt as XSectPoint);
									transCoords = pnt.getTransCoords().Clone() as double[];
									transPnt.setTransformedCoords(transCoords);
									currTransSubCurve.Add(transPnt);
									
									double zOffset = 0;
									// A point that is already shifted only picks up the crossing
									// surface's own gap. A new point picks up everything except
									// its own surface.
									if (tranPnts.contains(pnt))
									{
										zOffset = _findZOffsetForSurface(data, transCoords, discPoly, surfDir, offsettingSurf);
									}
									else
									{
										zOffset = _findZOffset(data, transCoords, discPoly, surfDir, currSurfCurve.Surface);
									}
									transCoords[2] += zOffset;

									// An inner point where the gap starts also begins a new
									// sub-curve, so the curve splits cleanly at the gap.
									if (i != 0 && i != subCrv.Count - 1)
									{
										// Also create another crv using the current pnt
										// as a hidden trick to a more accurate intersection at this
										// pnt when projected to the thickness face. Not needed other
										// than to avoid tan lines
										currTransSubCurve = new ArrayList();
										subCurveCache.Add(currTransSubCurve);

										currTransSubCurve.Add(pnt);
									}
								}
								else
								{
									currTransSubCurve.Add(pnt);

									// this is a point that is also an offsetting thickness point
									if (i != 0 && i != subCrv.Count - 1)
									{
										if (isSameAsSurf2)
										{
											transPnt = new XSectPointTransform(slice, pnt as XSectPoint);
											transCoords = pnt.getTransCoords().Clone() as double[];
											transPnt.setTransformedCoords(transCoords);
											if (tranPnts.contains(pnt))
											{
												transCoords[2] += _findZOffsetForSurface(data, transCoords, discPoly, surfDir, offsettingSurf);
											}
											else
											{
												transCoords[2] += _findZOffset(data, transCoords, discPoly, surfDir, currSurfCurve.Surface);
											}
											currTransSubCurve = new ArrayList();
											subCurveCache.Add(currTransSubCurve);

											currTransSubCurve.Add(transPnt);
										}
									}
								}
								
								// A shared point is shifted once, with both its own surface and
								// the crossing surface excluded, and is then recorded in tranPnts.
								if (!tranPnts.contains(pnt))
								{
									double zOffset = _findZOffset(data, currPnt, discPoly, surfDir, new mbSurfaceFeature[] { currSurfCurve.Surface, offsettingSurf } );
									currPnt[2] += zOffset;
									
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
									double zOffset = _findZOffset(data, currPnt, null, null, new mbSurfaceFeature[] { currSurfCurve.Surface } );
									currPnt[2] += zOffset;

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
							newGapCurve = _createGapPoly(slice, data, patchCrv, currSurfCurve.Surface);
							// A polygon needs at least three points to enclose an area.
							if (newGapCurve.Count > 2)
							{
								newTransGaps.Add(newGapCurve);
							}
							patchCrv = null;
						}
					}	// subCrv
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
				}	// crvCount
				
				ArrayList[] patchesArray = new ArrayList[newTransGaps.Count];
				newTransGaps.CopyTo(patchesArray);
				currSurfCurve.setGapPolygons(patchesArray);
				newTransGaps.Clear();
			}
			
			// Restored tops are written last, and only if no pass has already shifted them, so
			// they take the final z of their missing top.
			foreach(RTopData rTopData in restoredTops)
			{
				if (!tranPnts.contains(rTopData.top))
				{
					rTopData.top.getTransCoords()[2] = rTopData.zVal;
				}
			}
		}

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
		/// Missing tops attached to a well top are moved by the same offset plus their share
		/// (PercentGap) of the top's surface gap. Their restored tops are queued so they can be set
		/// to the final z.
		/// </summary>
		private void _transformAttachedMissingTops(GapTransformData data, double[] coords, IXSectTransformablePoint pnt, double zOffset, ArrayList restoredTops)
		{
			XSectPointWelltop wellPnt = pnt as XSectPointWelltop;
			if (wellPnt == null)
				return;
			
			double surfGap = _findSurfGap(data, wellPnt.Surface, coords[0], coords[1], null);
			
			ArrayList missingTops = wellPnt.getMissingTops();
			foreach(XSectPointMissingTop mTop in missingTops)
			{
				mTop.getTransCoords()[2] += mTop.PercentGap * surfGap + zOffset;
				
				IXSectPointRestoredTop[] addedRTops = mTop.findRestoredTops();
				foreach (IXSectPointRestoredTop aRTop in addedRTops)
				{
					XSectPointRestoredTop rTop = (XSectPointRestoredTop) aRTop;
					restoredTops.Add(new RTopData(rTop, mTop.getTransCoords()[2]));
				}
			}
		}

		private bool _hasOffsetFromSurf(GapTransformData data, mbSurfaceFeature surf, double[] coords)
		{
			if (surf == null)
			{
				return false;
			}

			double currDist = mbMathUtils.segLength(2, coords, data.sliceStPnt);
			double val = 0;
			double afterVal = 0;

			foreach(SurfaceOffsetInfo offsetInfo in data.surfOffsets)
			{
				if (offsetInfo.surface != surf)
				{
					continue;
				}

				if (_findOffsetForCurve(offsetInfo.propMap, offsetInfo.cacheData, currDist, 
					null, out val, out afterVal))
				{
					// Counts as offset only if the surface is at or above the point and its gap
					// exceeds 1, so very small gaps do not split patch curves.
					if (afterVal >= coords[2] && val > 1) // allow 1 meter for patches
					{
						return true;
					}
				}
				return false;
			}
			return false;
		}


		/// <summary>
		/// Builds a closed ring: the upper curve forward, then the same points in reverse, each
		/// moved down by the surface's gap. Each lower point is paired with its upper point.
		/// </summary>
		private ArrayList _createGapPoly(XSectSlice slice, GapTransformData data, ArrayList upperCrvPnts, mbSurfaceFeature surf)
		{
			int numPnts = upperCrvPnts.Count;
			ArrayList newTransGaps = new ArrayList(numPnts * 2);
			
			// add upper curve
			for (int pnt = 0; pnt < numPnts; pnt++)
			{
				XSectPoint currPnt = upperCrvPnts[pnt] as XSectPoint;
				double[] coords = currPnt.getTransCoords().Clone() as double[];
				XSectPointGap gapPnt = new XSectPointGap(slice, currPnt, null, true);
				gapPnt.setTransformedCoords(coords);
				newTransGaps.Add(gapPnt);
			}
			// create lower curve
			for (int pnt = numPnts - 1; pnt >= 0; pnt--)
			{
				XSectPoint currPnt = upperCrvPnts[pnt] as XSectPoint;
				XSectPointGap currGapPnt = newTransGaps[pnt] as XSectPointGap;
				double[] coords = currGapPnt.getTransCoords().Clone() as double[];
				
				double[] surfDir = null;
				if (pnt - 1 >= 0)
				{
					XSectPointTransform prevPnt = upperCrvPnts[pnt - 1] as XSectPointTransform;
					XSectPointTransform twoPntsBack = currPnt as XSectPointTransform;
					// Where a point and its transformed copy sit next to each other, a gap
					// discontinuity lies between them. The direction to the next point selects
					// which side's value to use; the last point instead looks back two points and
					// flips the direction.
					if ((prevPnt != null && prevPnt.WrappedPoint == currPnt) || 
						(twoPntsBack != null && twoPntsBack.WrappedPoint == upperCrvPnts[pnt - 1]))
					{
						surfDir = new double[2];
						XSectPoint nextPnt = null;
						bool isPseudoPnt = false;
						if (pnt < numPnts - 1)
						{
							nextPnt = upperCrvPnts[pnt + 1] as XSectPoint;
						}
						else if (pnt - 2 >= 0)
						{
							nextPnt = upperCrvPnts[pnt - 2] as XSectPoint;
							isPseudoPnt = true;
						}
						double[] twoCoords = { nextPnt.getBaseCoords()[0], nextPnt.getBaseCoords()[1] };
						mbVecUtils.xVecSub(twoCoords, coords, surfDir);
						if (isPseudoPnt)
						{
							mbVecUtils.xVecNegSelf(surfDir);
						}
					}
				}
			
				double gapVal = _findSurfGap(data, surf, coords[0], coords[1], surfDir);
				coords[2] += gapVal;
			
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
		/// Fill polygon vertices are nudged slightly inward, up to 0.05 in model space, before
		/// their offsets are looked up. This keeps a vertex on a surface from taking the gap of the
		/// wrong side. Vertices inserted at breaks move only in z.
		/// </summary>
		private void _transformPatches(XSectSlice currSlice, TransformPointCache tranPnts, GapTransformData data)
		{
			mbCoordSystem crdSys = currSlice.CrossSection.Project.getCoordSystem();
			double[] endPnt = currSlice.findEndPoint();
			double[] stPnt = currSlice.findStartPoint();
			crdSys.toModelSpace2(endPnt);
			crdSys.toModelSpace2(stPnt);
			double distXY = mbVecUtils.xVecDist(stPnt, endPnt);
	
			double[] mPnt1 = new double[3];
			double[] mPnt2 = new double[3];
			double[] mPnt3 = new double[3];
	
			double[] xFrom1 = new double[3];
			double[] xFrom2 = new double[3];
			double[] xFrom3 = new double[3];
			double[] ax21 = new double[3];
			double[] ax31 = new double[3];

			mPnt1[0] = mPnt2[0] = stPnt[0];
			mPnt3[0] = endPnt[0];
			mPnt1[1] = mPnt2[1] = stPnt[1];
			mPnt3[1] = endPnt[1];
			mPnt1[2] = mPnt3[2] = 0;
			// Three model-space points on the slice line, one of them dropped below it, define the
			// plane normal used to find the winding of each loop.
			mPnt2[2] = -distXY / 4;
			mbVecUtils.xVecSub(mPnt3, mPnt1, ax21);
			mbVecUtils.xVecSub(mPnt2, mPnt1, ax31);
	
			double[] tiltNormal = new double[3];
			mbVecUtils.xVecCross(ax31, ax21, tiltNormal);
			mbVecUtils.xVecNormalizeSelf(tiltNormal);
			double[] negTiltNormal = new double[3];
			mbVecUtils.xVecNeg(tiltNormal, negTiltNormal);
	
			mbDoubleVector fillVector = new mbDoubleVector();
			double[] loopNormalPntUsed = null;
			
			IXSectSlicePatch[] _patches = currSlice.findPatches();
			
			foreach(IXSectSlicePatch iPatch in _patches)
			{
				XSectSlicePatch patch = iPatch as XSectSlicePatch;
				mbIntVector missingEndPnts = new mbIntVector();
				
				double[] fillPoly = data.addExtremePoints(tranPnts, patch.getTransFillPolygon(), missingEndPnts);
				
				fillVector.Clear();
				fillVector.AddRange(fillPoly);
				crdSys.toModelSpace(fillVector, 3);
	
				double loopSignedArea = mbMathUtils.loopArea(fillVector, tiltNormal);
				
				// The normal is chosen from the loop's winding, so the edge cross products below
				// point inward for either orientation.
				loopNormalPntUsed = (loopSignedArea > 0) ? tiltNormal : negTiltNormal;
				
				double[] fillPnt = new double[3];
				double[] prevPnt = new double[3];
				double[] nextPnt = new double[3];
				int fillPoly_length = fillPoly.Length / 3;
				
				for (int patches = 0; patches < fillPoly_length; patches++)
				{
					int currIdx = patches;
					int prevIdx = (patches == 0) ? fillPoly_length - 1 : patches - 1;
					int nextIdx = (patches == fillPoly_length - 1) ? 0 : patches + 1;
					
					for (int coord = 0; coord < 3; coord++)
					{
						fillPnt[coord] = fillVector[currIdx * 3 + coord];
						prevPnt[coord] = fillVector[prevIdx * 3 + coord];
						nextPnt[coord] = fillVector[nextIdx * 3 + coord];
					}
					
					mbVecUtils.xVecSub(fillPnt, prevPnt, ax21);
					double lenAx21 = System.Math.Sqrt(mbVecUtils.xVecLengthSq(ax21));
					mbVecUtils.xVecCross(loopNormalPntUsed, ax21, xFrom1);
					mbVecUtils.xVecNormalizeSelf(xFrom1);
					
					mbVecUtils.xVecSub(nextPnt, fillPnt, ax31);
					double lenAx31 = System.Math.Sqrt(mbVecUtils.xVecLengthSq(ax31));
					mbVecUtils.xVecCross(loopNormalPntUsed, ax31, xFrom2);
					mbVecUtils.xVecNormalizeSelf(xFrom2);

					// The move is capped at 5% of the shorter edge, so short edges are never
					// crossed.
					double distToMove = System.Math.Min(.05, 0.05 * System.Math.Min(lenAx21, lenAx31));
					if (mbVecUtils.xVecDot(ax21, ax31) > 0.5)
					{
						distToMove = System.Math.Max(0.01, distToMove);
					}
					
					mbVecUtils.xVecLinCmb2(0.5, xFrom2, 0.5, xFrom1, xFrom3);
					mbVecUtils.xVecNormalizeSelf(xFrom3);
					
					mbVecUtils.xVecScalarMultSelf(distToMove, xFrom3);
					
					if (missingEndPnts.Contains(patches))
					{
						xFrom3[0] = 0;
						xFrom3[1] = 0;
					}
					
					mbVecUtils.xVecAddSelf(fillPnt, xFrom3);
					
					crdSys.toUserSpace3(fillPnt);
					fillPoly[patches * 3 + 2] += _findZOffset(data, fillPnt, null, null);
				}

				// install the new fillpoly
				patch.setTransFillPolygon(fillPoly);
			}
		}
		#endregion
		#region _transformFaultConeCurves
		private void _transformFaultConeCurves(XSectSlice currSlice, TransformPointCache tranPnts, GapTransformData data)
		{
			IXSectSliceFaultConeCurve[] faultCrvs = currSlice.findFaultConeCurves();
			double[] pnt = new double[3];
			foreach (IXSectSliceFaultConeCurve iConeCrv in faultCrvs)
			{
				XSectSliceFaultConeCurve coneCrv = iConeCrv as XSectSliceFaultConeCurve;
	
				COCurveDouble[] crvs = coneCrv.getTransIntersectionCurves();
				foreach (COCurveDouble crv in crvs)
				{
					double[] curve = crv.getCoords();
					for (int c = 0; c < curve.Length; c += 3)
					{
						for (int idx = 0; idx < 3; idx++)
						{
							pnt[idx] = curve[c + idx];
						}
	
						curve[c + 2] += _findZOffset(data, pnt, null, null);
					}
				}
			}
		}
		#endregion
		#region _transformWellCurves
		private void _transformWellCurves(XSectSlice currSlice, TransformPointCache tranPnts, GapTransformData data)
		{
			IXSectSliceWellCurve[] wellCrvs = currSlice.findWellCurves();
			mbCoordSystem crdSys = currSlice.getCrossSection().Project.getCoordSystem();
			
			ArrayList currSubCurve = new ArrayList();
			ArrayList intPnts = new ArrayList();
	
			double[] pnt = new double[3];

			foreach (IXSectSliceWellCurve iWellCrv in wellCrvs)
			{
				XSectSliceWellCurve wellCrv = iWellCrv as XSectSliceWellCurve;
				// Well curves are cut wherever they cross an offsetting surface, and each crossing
				// starts a new sub-curve, so the gap shows as a break in the well. Each side of a
				// cut is offset using a probe 0.01 above or below the crossing.
				mbWell well = new mbWell(wellCrv.WellPath);
				
				XSectDefObjWellbore defWell = currSlice.getDefObjForWell(well);
				double tol = (defWell != null) ?  defWell.ToleranceMeters : .01;
				
				ArrayList wellCrvs2 = wellCrv.getTransIntersectionCurves();
	
				ArrayList newCrvs = null;

				currSubCurve.Clear();
				currSubCurve.AddRange(wellCrvs2);
				wellCrvs2.Clear();

				foreach (ArrayList subCrv in currSubCurve)
				{
					double[] crd = new double[subCrv.Count * 3];
					for (int pntIdx = 0; pntIdx < subCrv.Count; pntIdx++)
					{
						(subCrv[pntIdx] as XSectSliceWellCurve.wellCrvPnt).Coords.CopyTo(crd, pntIdx * 3);
					}
					crdSys.toModelSpace(crd, 3);
	
					intPnts.Clear();
	
					foreach(SurfaceOffsetInfo offsetInfo in data.surfOffsets)
					{
						double[] offsets = offsetInfo.getSurfaceCurve().Clone() as double[];
						crdSys.toModelSpace(offsets, 3);
	
						// Crossings are searched in model space within twice the well tolerance;
						// the well tolerance is 0.01 when the wellbore has no definition object.
						mbMathUtils.plgPlgMinDist(3, crd, null, offsets, null, tol * 2, 0, 2, intPnts);
					}
					foreach(mbMathUtils.PlgPlgIntPnt intPnt in intPnts)
					{
						// A crossing with weight 0 is moved to the end of the previous segment
						// with weight 1, so it is inserted in the walk order.
						if (intPnt.Weight == 0)
						{
							intPnt.Weight = 1;
							intPnt.SegIdx--;
						}
						crdSys.toUserSpace(intPnt.IntCoords, 3);
					}

					intPnts.Sort(new mbMathUtils.PlgPlgIntPntSorter());

					newCrvs = new ArrayList();
					wellCrvs2.Add(newCrvs);
					
					double lastZ = 0;
					double lastMd = 0;
					// insert the intersections into the curve array
					int intIdx = 0;
					int pointIdx;
					
					for (pointIdx = 0; pointIdx < subCrv.Count; pointIdx++)
					{
						XSectSliceWellCurve.wellCrvPnt currWellPnt = subCrv[pointIdx] as XSectSliceWellCurve.wellCrvPnt;
	
						int segIdx = pointIdx - 1;
						while (intIdx < intPnts.Count && (intPnts[intIdx] as mbMathUtils.PlgPlgIntPnt).SegIdx == segIdx)
						{
							mbMathUtils.PlgPlgIntPnt intPnt = intPnts[intIdx] as mbMathUtils.PlgPlgIntPnt;
							double newMd = lastMd + (currWellPnt.MD - lastMd) * intPnt.Weight;
							
							double offsVal = (lastZ < currWellPnt.Coords[2] ? -.01 : .01);
							
							XSectSliceWellCurve.wellCrvPnt newPnt = new XSectSliceWellCurve.wellCrvPnt(
								intPnt.IntCoords[0],
								intPnt.IntCoords[1],
								intPnt.IntCoords[2],
								newMd);
							newCrvs.Add(newPnt);
							
							intPnt.IntCoords.CopyTo(pnt, 0);
							pnt[2] += offsVal;
							double offsetVal = _findZOffset(data, pnt, null, null);
							newPnt.Coords[2] += offsetVal;
							
							newCrvs = new ArrayList();
							wellCrvs2.Add(newCrvs);
							
							newPnt = new XSectSliceWellCurve.wellCrvPnt(
								intPnt.IntCoords[0],
								intPnt.IntCoords[1],
								intPnt.IntCoords[2],
								newMd);
							newCrvs.Add(newPnt);
	
							intPnt.IntCoords.CopyTo(pnt, 0);
							pnt[2] -= offsVal;
							offsetVal = _findZOffset(data, pnt, null, null);
							newPnt.Coords[2] += offsetVal;
							intIdx++;
						}
						lastZ = currWellPnt.Coords[2];
						lastMd = currWellPnt.MD;
						double[] zPnt = currWellPnt.Coords;
						zPnt[2] += _findZOffset(data, zPnt, null, null);
	
						newCrvs.Add(currWellPnt);
					}
				}
			}
		}
		#endregion
		#region _transformExludedWellTops
		/// <summary>
		/// Well tops and projected well points that no earlier pass moved are shifted here and
		/// recorded in tranPnts, so they are shifted only once.
		/// </summary>
		private void _transformExcludedWellTops(XSectSlice currSlice, TransformPointCache tranPnts, GapTransformData data)
		{
			IXSectPointWelltop[] wellPnts = currSlice.findWellPoints();
			foreach (IXSectPointWelltop iPnt in wellPnts)
			{
				XSectPointWelltop point = iPnt as XSectPointWelltop;
				
				if (!tranPnts.contains(point))
				{
					double[] pnt = point.getTransCoords();
					double zOffsetVal = _findZOffset(data, pnt, null, null);
					pnt[2] += zOffsetVal;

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
					double[] pnt = wellSlicePnt.getTransCoords();
					double zOffsetVal = _findZOffset(data, pnt, null, null);
					pnt[2] += zOffsetVal;

					// Add this point to the cached points; so we don't transform it later
					tranPnts.addPoint(wellSlicePnt, zOffsetVal);
				}
			}
		}
		#endregion
		#region _transformAnnotationObjects
		private void _transformAnnotationObjects(XSectSlice currSlice, TransformPointCache tranPnts, GapTransformData data)
		{
			IXSectSliceAnnotation[] annos = currSlice.getAnnotations();
			
			double[] pnt = new double[3];
			
			foreach (IXSectSliceAnnotation iAnno in annos)
			{
				XSectSliceAnnotation anno = iAnno as XSectSliceAnnotation;
				
				SS3DPoint[] points = anno.getTransCoords();
				for (int p = 0; p < points.Length; p++)
				{
					pnt[0] = points[p].X;
					pnt[1] = points[p].Y;
					pnt[2] = points[p].Z;
					
					points[p].Z += _findZOffset(data, pnt, null, null);
				}
			}
		}
		
		#endregion // Annotation
	}
}

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Collections;

using mbCommonObjects;
using DORRORIA.SharedGraphics3XP;
using DORRORIA.smartSECTION3D.ZalveRen.Common;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
  /// <summary>
  /// One slice's share of a well path, kept as base curves (user space, unshifted) and transformed
  /// curves (clones with the projected well's vertical shift). Each point keeps its measured depth.
  /// </summary>
  public class XSectSliceWellCurve : IXSectSliceWellCurve, IDisposable, IDbgViewable, IXSectTransformable
  {
    /// <summary>
    ///		Raised whenever we are removed from the list of curves within a slice.
    /// </summary>
    [field:NonSerialized]
    public event XSectEventHandler Notify;

    public IXSectSlice Slice { get { return _slice; } }

    public mbWell WellPath { get { return _well; } }

    public XSectProjectedWell ProjectedWell { get { return _projWell; } }

    private XSectSlice _slice;
    private mbWell _well;

    private XSectProjectedWell _projWell;

    /// <summary>
    /// Each entry is an ArrayList of wellCrvPnt. The base curves are never changed once built; the
    /// transformed curves are rebuilt from them.
    /// </summary>
    private ArrayList _baseCrvs = new ArrayList();
    private ArrayList _transCrvs = new ArrayList();

    private bool _transformed;

    internal class wellCrvPnt
    {
      public double[] Coords = new double[3];
      /// <summary>
      /// -1.0 remains only if a point is built without a depth; the constructor always sets it.
      /// </summary>
      public double MD = -1.0;

      public wellCrvPnt(double x, double y, double z, double md)
      {
        Coords[0] = x;
        Coords[1] = y;
        Coords[2] = z;
        MD = md;
      }

      public wellCrvPnt Clone()
      {
        return new wellCrvPnt(Coords[0], Coords[1], Coords[2], MD);
      }
    };

    /// <summary>
    ///		Normal constructor.
    /// </summary>
    /// <param name="slice">The slice we lie in.</param>
    /// <param name="wellObj">The well we are derived from.</param>
    internal XSectSliceWellCurve(XSectSlice slice, XSectDefObjWellbore wellObj)
    {
      _projWell = null;
      _slice = slice;
      _well = wellObj.Well;
      _transformed = false;
      _findSubsetOnSlice(wellObj);
    }

    /// <summary>
    /// Both inputs are read by the same index i, so mdVals needs at least coords.Length / 3
    /// entries. For example, 12 coordinates give 4 points and read mdVals[0..3].
    /// </summary>
    internal XSectSliceWellCurve(XSectProjectedWell wellProj, XSectSlice slice, mbWell well, COCurveDouble baseCoords, mbDoubleVector mdVals)
    {
      _projWell = wellProj;
      _slice = slice;
      _well = well;
      ArrayList baseCrvCoords = new ArrayList();
      double[] coords = baseCoords.getCoords();
      int nCoordPnts = coords.Length / 3;
      for (int i = 0; i < nCoordPnts; i++)
      {
        baseCrvCoords.Add(new wellCrvPnt(coords[i * 3], coords[i * 3 + 1], coords[i * 3 + 2], mdVals[i]));
      }
      _baseCrvs.Add(baseCrvCoords);

      _transformed = false;
    }

    /// <summary>
    ///		Return the current set of intersection curves.
    /// </summary>
    /// <returns>The curves of intersection, in user coordinate space.</returns>
    public COCurveDouble[] getIntersectionCurves()
    {
      // If the transformed curves are not yet current, the cross-section transform engine runs
      // before _transCrvs is read.
      if (!_transformed) _slice.getCrossSection().getTransformEngine().transformModel();
      COCurveDouble[] coCrvs = new COCurveDouble[_transCrvs.Count];
      for (int crvIdx = 0; crvIdx < _transCrvs.Count; crvIdx++)
      {
        ArrayList sliceCurvePoints = _transCrvs[crvIdx] as ArrayList;
        double[] pnts = new double[sliceCurvePoints.Count * 3];
        for (int i = 0; i < sliceCurvePoints.Count; i++)
        {
          ((wellCrvPnt)sliceCurvePoints[i]).Coords.CopyTo(pnts, i * 3);
        }
        // The output copies the coordinates, so callers cannot alter the stored points.
        coCrvs[crvIdx] = new COCurveDouble(3, pnts, false);
      }
      return coCrvs;
    }

    /// <summary>
    ///		Return the current set of measured depths for points throughout the
    ///  curves.
    /// </summary>
    /// <returns>The measured depth values, in same
    ///  user coordinate space.</returns>
    public mbDoubleVector[] getMeasuredDepths()
    {
      // This uses the same guard as getIntersectionCurves, so the depths line up point for point
      // with the returned curves.
      if (!_transformed) _slice.getCrossSection().getTransformEngine().transformModel();
      mbDoubleVector[] dblCrvs = new mbDoubleVector[_transCrvs.Count];
      for (int crvIdx = 0; crvIdx < _transCrvs.Count; crvIdx++)
      {
        ArrayList sliceCurvePoints = _transCrvs[crvIdx] as ArrayList;
        mbDoubleVector vals = new mbDoubleVector(sliceCurvePoints.Count);
        for (int i = 0; i < sliceCurvePoints.Count; i++)
        {
          vals.Add(((wellCrvPnt)sliceCurvePoints[i]).MD);
        }
        dblCrvs[crvIdx] = vals;
      }
      return dblCrvs;
    }

    /// <summary>
    ///		Remove the well curve from the slice.
    /// </summary>
    public void Dispose()
    {
      // The projected well is told before the _slice check, so a second Dispose notifies it again.
      // Notify fires only once, because _slice is null afterwards.
      if (_projWell != null) _projWell.notifyWellCrvRemoved(this);
      if (_slice != null)
      {
        if (Notify != null)
          Notify(this, new XSectEventRemovedArgs(_slice.CrossSection, this));
        _slice = null;
        _well = null;
        _baseCrvs.Clear();
        _transCrvs.Clear();
      }
    }

    /// <summary>
    ///		View ourselves.
    /// </summary>
    public int[] draw(mbViewer viewer)
    {
      mbIntVector ints = new mbIntVector();
      if (viewer != null)
      {
        mbDoubleVector pnts = new mbDoubleVector();
        mbIntVector ends = new mbIntVector();
        COCurveDouble[] cvArr = getIntersectionCurves();
        foreach (COCurveDouble o in cvArr)
        {
          double[] vertices = o.getCoords();
          if (vertices != null)
          {
            pnts.Clear();
            pnts.AddRange(vertices);
            ends.Clear();
            // Each curve is drawn as one run, and ends holds the index of its last vertex. For
            // example, 5 points give 4.
            ends.Add(pnts.Count / 3 - 1);
            // The curves come back in user space; this converts only the local copy to model space
            // for the viewer.
            Slice.CrossSection.Project.getCoordSystem().toModelSpace(pnts, 3);
            ints.Add(viewer.drawPntsAndEnds(pnts, ends));
          }
        }
      }
      int[] outInts = new int[ints.Count];
      ints.CopyTo(outInts);
      return outInts;
    }
    /// <summary>
    ///		Return the transformed intersection curves.
    /// </summary>
    internal ArrayList getTransIntersectionCurves()
    {
      // The transformed curves are rebuilt only when empty. notifyTransformBegin and
      // notifyTransformChanged clear them to force a rebuild.
      if ((_transCrvs.Count == 0) && (_baseCrvs.Count != 0))
      {
        foreach (ArrayList sliceCurvePoints in _baseCrvs)
        {
          ArrayList coords = new ArrayList(sliceCurvePoints.Count);
          _transCrvs.Add(coords);
          // Without a projected well the shift is 0, so the transformed curves equal the base
          // curves.
          double delta_z_ft = (_projWell != null) ? _projWell.DeltaZFeet : 0;
          for (int i = 0; i < sliceCurvePoints.Count; i++)
          {
            // Clone so that the shift never reaches the base points.
            wellCrvPnt current_curve_point = (sliceCurvePoints[i] as wellCrvPnt).Clone();
            current_curve_point.Coords[2] += delta_z_ft;
            coords.Add(current_curve_point);
          }
        }
      }
      return _transCrvs;
    }
    internal ArrayList getBaseIntersectionCurves()
    {
      return _baseCrvs;
    }
    public void notifyTransformBegin()
    {
      // Start each transform from fresh copies of the base curves.
      _transCrvs.Clear();
      getTransIntersectionCurves();
    }
    public void notifyTransformComplete()
    {
      _transformed = true;
    }
    public void notifyTransformChanged()
    {
      if (_transformed)
      {
        _transCrvs.Clear();
        _transformed = false;
      }
    }
    public bool hasBeenTransformed()
    {
      return _transformed;
    }
    internal bool notifyCommandDone()
    {
      // If this well hasn't been transformed yet, we are coming off of the creation 
      //  of the intersections.
      if ((_transCrvs.Count == 0) && (_baseCrvs.Count != 0))
      {
        if (Notify != null)
          Notify(this, new XSectEventChangedArgs(Slice.CrossSection, this));
        return true;
      }
      return false;
    }
    /// <summary>
    ///		Return the point that corresponds to the given pair of segment points and
    ///  if it exists within the given test points.
    /// </summary>
    /// <param name="segPnt1">First point of segment to intersect with.</param>
    /// <param name="segPnt2">Second point of segment to intersect with.</param>
    /// <param name="testPnt1">First test point of assumed segment.</param>
    /// <param name="testPnt2">Second test point of assumed segment.</param>
    /// <returns>The intersection test points, or null if non found.</returns>
    private double[] _findPntOnSegment(double[] segPnt1, double[] segPnt2,
      double[] testPnt1, double[] testPnt2, ref double intPntFactor)
    {
      double[] retPnt = null;
      if (testPnt1 != null)
      {
        // A result of -1.0 is treated as no usable distance; only test points within 1e-10 squared
        // of the segment count.
        double sqDist = mbMathUtils.pntSegDistSq1(2, testPnt1, segPnt1, segPnt2, 1);
        //	Touching within tolerance.
        if ((sqDist != -1.0) && (sqDist < 1e-10))
        {
          // The caller's own array is returned, not a copy, and callers compare it by reference
          // against their slice ends.
          retPnt = testPnt1;
        }
      }
      if ((retPnt == null) && (testPnt2 != null))
      {
        double sqDist = mbMathUtils.pntSegDistSq1(2, testPnt2, segPnt1, segPnt2, 1);
        //	Touching within tolerance.
        if ((sqDist != -1.0) && (sqDist < 1e-10))
        {
          retPnt = testPnt2;
        }

      }
      if (retPnt != null)
      {
        double fullSegDist = mbMathUtils.segLength(2, segPnt1, segPnt2);
        double partSegDist = mbMathUtils.segLength(2, segPnt1, retPnt);
        // This is the fraction along the segment, e.g. length 10 with the hit 4 from segPnt1 gives
        // 0.4. A zero-length segment falls back to 0.5.
        intPntFactor = (fullSegDist != 0.0) ? partSegDist / fullSegDist : .5;
      }
      return retPnt;
    }
    /// <summary>
    ///		Given the slice path and the well object determine the simple curve
    ///  of intersection.
    /// </summary>
    /// <param name="wellObj">The well object.</param>
    private void _findSubsetOnSlice(XSectDefObjWellbore wellObj)
    {
      // Ends are {x0, y0, x1, y1} in model space. Only x and y are used for matching; elevation
      // comes from the well.
      double[] beginEndsSlice = _slice.findEndsMS();
      double[] slicePntBegin = new double[] { beginEndsSlice[0], beginEndsSlice[1] };
      double[] slicePntEnd = new double[] { beginEndsSlice[2], beginEndsSlice[3] };
      double vecSliceX = beginEndsSlice[2] - beginEndsSlice[0];
      double vecSliceY = beginEndsSlice[3] - beginEndsSlice[1];
      mbDoubleVector wellPath = new mbDoubleVector();
      // wellPath is flat with stride 4: x, y, elevation, MD per station.
      wellObj.findIncludedWellPath(true, wellPath);

      //	Cut the well path back if we are the beginning point and looking towards the
      //  ending point.
      if ((wellObj == _slice.getBeginDefObject()) && (_slice.getEndDefObject() != null))
      {
        // For a well that defines a slice end, only the leading stations near that end are kept.
        _findBeginWellCrvWithinTol(wellPath, slicePntBegin);
      }
      //	Else if we are the ending def object we need to cut it short wrt to the
      //  beginning point.
      else if (wellObj == _slice.getEndDefObject())
      {
        _findBeginWellCrvWithinTol(wellPath, slicePntEnd);
      }

      ArrayList resultingWellPoints = new ArrayList();
      bool hasStarted = false;
      double[] wellPntPrv = new double[2];
      double[] wellPntCur = new double[2];
      for (int i = 0; i < wellPath.Count; i += 4)
      {
        // Only x and y are compared; the plan view decides the intersection.
        wellPntCur[0] = wellPath[i]; wellPntCur[1] = wellPath[i + 1];
        if (!hasStarted)
        {
          bool addedCurrentPnt = false;
          //	Take care of first point being within desired range.
          if (mbMathUtils.segLengthSq(2, slicePntBegin, wellPntCur) < 1e-10)
          {
            hasStarted = true;
          }
          //	Take care of first point being the end of the slicing curve.
          else if (mbMathUtils.segLengthSq(2, slicePntEnd, wellPntCur) < 1e-10)
          {
            hasStarted = true;
            // The well reaches the slice's far end first, so the ends are swapped and the walk
            // heads toward the other end.
            double[] swap = slicePntBegin;
            slicePntBegin = slicePntEnd;
            slicePntEnd = swap;
            //	Don't calculate anything in this pass.
            //	Coordinates not added yet since we swapped, and we will need to recalculate
            //  for the last segment and will add the last point as appropriate.
          }
          //	Else take care of the segment being clipped by the curve not starting at 
          //  the current well point.
          else if (i != 0)
          {
            // Clipping uses the previous station, so it cannot run on the first one.
            wellPntPrv[0] = wellPath[i - 4]; wellPntPrv[1] = wellPath[i - 3];
            double fac = 0.0;
            double[] pntBreakSeg = _findPntOnSegment(wellPntPrv, wellPntCur, slicePntBegin, slicePntEnd, ref fac);
            if (pntBreakSeg != null)
            {
              // Linear interpolation between stations, e.g. elevations 100 and 200 with fac 0.4
              // give 140. MD uses the same rule.
              double breakWellElev = wellPath[i - 2] + (wellPath[i + 2] - wellPath[i - 2]) * fac;
              double breakWellMD = wellPath[i - 1] + (wellPath[i + 3] - wellPath[i - 1]) * fac;
              resultingWellPoints.Add(new wellCrvPnt(pntBreakSeg[0], pntBreakSeg[1], breakWellElev, breakWellMD));
              hasStarted = true;

              //	Swap the ends so we find the next intersection point.
              if (pntBreakSeg == slicePntEnd)
              {
                slicePntEnd = slicePntBegin;
                slicePntBegin = pntBreakSeg;
              }
              addedCurrentPnt = true;
            }
          }
          if (hasStarted)
          {
            //	If we added new intersection points on our segments.
            if (addedCurrentPnt)
            {
              //	Note that if the last segment has been started and we are just adding the
              //  point that completes the last segment, it will be appreciated.
              double slicePtFactor = mbMathUtils.pntSegProj2D(
                wellPath[i], wellPath[i + 1], beginEndsSlice[0], beginEndsSlice[1], beginEndsSlice[2], beginEndsSlice[3]);
              // The station is snapped onto the slice line at its projected fraction, keeping its
              // own elevation and MD.
              double intPntX = beginEndsSlice[0] + slicePtFactor * vecSliceX;
              double intPntY = beginEndsSlice[1] + slicePtFactor * vecSliceY;
              wellCrvPnt currPnt = new wellCrvPnt(intPntX, intPntY, wellPath[i + 2], wellPath[i + 3]);
              resultingWellPoints.Add(currPnt);
            }
            //	Else point plain and simple.
            else
            {
              resultingWellPoints.Add(new wellCrvPnt(wellPath[i], wellPath[i + 1], wellPath[i + 2], wellPath[i + 3]));
            }
          }
        }
        else
        {
          //	Reached the final point.
          if (mbMathUtils.segLengthSq(2, wellPntCur, slicePntEnd) < 1e-10)
          {
            resultingWellPoints.Add(new wellCrvPnt(wellPath[i], wellPath[i + 1], wellPath[i + 2], wellPath[i + 3]));
            break;
          }

          //	Take care of the segment being clipped by the curve not ending at 
          //  the current well point.
          if (i != 0)
          {
            wellPntPrv[0] = wellPath[i - 4]; wellPntPrv[1] = wellPath[i - 3];
            double fac = 0.0;
            // Only the far end is tested here; a hit ends the curve at the interpolated point.
            double[] pntBreakSeg = _findPntOnSegment(wellPntPrv, wellPntCur, slicePntEnd, null, ref fac);
            if (pntBreakSeg != null)
            {
              double breakWellElev = wellPath[i - 2] + (wellPath[i + 2] - wellPath[i - 2]) * fac;
              double breakWellMD = wellPath[i - 1] + (wellPath[i + 3] - wellPath[i - 1]) * fac;
              resultingWellPoints.Add(new wellCrvPnt(pntBreakSeg[0], pntBreakSeg[1], breakWellElev, breakWellMD));
              break;
            }
          }
          double slicePtFactor = mbMathUtils.pntSegProj2D(
                wellPath[i], wellPath[i + 1], beginEndsSlice[0], beginEndsSlice[1], beginEndsSlice[2], beginEndsSlice[3]);
          //	Omit segments that don't lie within the curve.
          if ((slicePtFactor < -1e-5) || (slicePtFactor > 1.00001))
            continue;
          double intPntX = beginEndsSlice[0] + slicePtFactor * vecSliceX;
          double intPntY = beginEndsSlice[1] + slicePtFactor * vecSliceY;
          wellCrvPnt currPnt = new wellCrvPnt(intPntX, intPntY, wellPath[i + 2], wellPath[i + 3]);
          resultingWellPoints.Add(currPnt);
        }
      }
      // No base curve is stored when nothing matched, so the curve lists stay empty.
      if (resultingWellPoints.Count != 0)
      {
        mbCoordSystem userCoordSys = Slice.CrossSection.Project.getCoordSystem();
        foreach (wellCrvPnt pnt in resultingWellPoints)
          userCoordSys.toUserSpace3(pnt.Coords);
        //	Save the interpolated curve as the base for transformations.
        _baseCrvs.Add(resultingWellPoints);
      }
    }
    /// <summary>
    /// Keeps the leading stations within PathTolFactor of pnt and drops everything from the first
    /// station outside it. The result is empty if the first station is already outside.
    /// </summary>
    private void _findBeginWellCrvWithinTol(mbDoubleVector wellPath, double[] pnt)
    {
      double maxPathTolSq = XSectDefObjWellbore.PathTolFactor * XSectDefObjWellbore.PathTolFactor;
      mbDoubleVector newWellPath = new mbDoubleVector();
      double[] testPnt = new double[2];
      for (int i = 0; i < wellPath.Count; i += 4)
      {
        testPnt[0] = wellPath[i]; testPnt[1] = wellPath[i + 1];
        double testDistSq = mbMathUtils.segLengthSq(2, pnt, testPnt);
        // Written as a negated less-than so that a NaN distance also stops the scan.
        if (!(testDistSq < maxPathTolSq))
          break;
        for (int j = 0; j < 4; j++)
        {
          newWellPath.Add(wellPath[i + j]);
        }
      }
      wellPath.Clear();
      wellPath.AddRange(newWellPath);
    }
  }
}

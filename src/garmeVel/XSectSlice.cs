/*
 * Represents one straight segment of a cross section between two map points, optionally tied to a
 * defining object at each end. From the section's model it lazily builds the trim curves, surface
 * intersection curves, intersection points, surface point sets and patches that lie on the
 * segment. Most queries call _updateModel, which rebuilds when the slice is stale, non-null and
 * not already rebuilding. Child events routed to child_Notify, and surface changes, mark the slice
 * stale and fire a changed event, so the next query rebuilds. The section drives transforms as
 * notifyTransformBegin, then notifyTransformChanged while moving, then notifyTransformComplete;
 * Dispose fires a removal event, detaches well tops and disposes the child collections.
 */
using System;
using cosmo;
using ClassLib;
using melvaVioCommon;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ggx.Infrastructure.Shared;
using System.Linq;

namespace garmeVel
{
  public class XSectSlice : IXSectSlice, IDisposable, IDbgViewable
  {
    /// <summary>
    /// Backing delegate for the NotifySlice event. Every notification in this class goes through it
    /// after a null check, so nothing is raised when there are no listeners.
    /// </summary>
    private XSectEventHandler NotifySliceEvents;
    /// <summary>
    /// Re-entrancy guard held for the length of _doUpdateModel, so a nested _updateModel call made
    /// while rebuilding returns at once instead of starting a second rebuild.
    /// </summary>
    private bool _isUpdating;
    /// <summary>
    /// Owning section; supplies the model, surfaces, annotations, well points and project. It is
    /// set to null in Dispose.
    /// </summary>
    private XSection _section;
    /// <summary>
    /// Position of this slice within the section, set through setSliceIdx. It is passed as both
    /// range arguments to model queries such as getUpperTrimCrv(_sliceIdx, _sliceIdx), and
    /// getSliceDistances matches it against the order of findSlices.
    /// </summary>
    private int _sliceIdx;
    private Point2 _beginPnt;
    private Point2 _endPnt;
    /// <summary>
    /// Measured depths at the two ends; they stay NaN when the slice has none.
    /// </summary>
    private double _beginMD = double.NaN;
    private double _endMD = double.NaN;
    /// <summary>
    /// Set when the endpoints nearly coincide; a null slice never rebuilds its model, so its child
    /// collections stay as the constructor left them.
    /// </summary>
    private bool _isNull;
    /// <summary>
    /// False until _doUpdateModel completes, and reset to false by InvalidateSlice.
    /// </summary>
    private bool _upToDate;
    private IXSectDefObj _defObj1;
    private IXSectDefObj _defObj2;
    /// <summary>
    /// System ids of the wellbore ends, or -1 when that end is missing or not a wellbore;
    /// getDefObjForWell compares against these instead of casting each time.
    /// </summary>
    private int _defObj1SystemId = -1;
    private int _defObj2SystemId = -1;
    /// <summary>
    /// Rebuilt on every model update; each is null when the model returns no points for that
    /// boundary.
    /// </summary>
    private XSectSliceTrimCurve _upperTrimCrv;
    private XSectSliceTrimCurve _lowerTrimCrv;
    private readonly ObservableCollection<XSectSliceSurfCurve> _surfIntCrvs = new ObservableCollection<XSectSliceSurfCurve>();
    private readonly ObservableCollection<XSectPointInt> _surfIntPnts = new ObservableCollection<XSectPointInt>();
    /// <summary>
    /// Soft points added through addWellHangPoint. They are cleared at the end of
    /// notifyTransformBegin and are not rebuilt by _updateModel.
    /// </summary>
    private readonly List<XSectPointSoft> _surfHangPoints = new List<XSectPointSoft>();
    private readonly ObservableCollection<XSectSliceSurfPoints> _surfPnts = new ObservableCollection<XSectSliceSurfPoints>();
    /// <summary>
    /// Well tops for surfaces that have no intersection curve on this slice. _updateInscnCrvs
    /// clears and refills this list on every update, and findUnattachedWellPoints reads it.
    /// </summary>
    private readonly List<XSectPointWelltop> _unattachedTops = new List<XSectPointWelltop>();
    private readonly ObservableCollection<XSectSlicePatch> _patches = new ObservableCollection<XSectSlicePatch>();
    private readonly ObservableCollection<XSectSliceWellCurve> _wellCurves = new ObservableCollection<XSectSliceWellCurve>();
    private readonly ObservableCollection<XSectSliceAnnotation> _annotations = new ObservableCollection<XSectSliceAnnotation>();
    private TimeSpan _updateTime;
    /// <summary>
    /// Counter shared by all slices. It gives each slice a distinct Id in creation order,
    /// independent of the slice index.
    /// </summary>
    private static int _count;
    private int _id;
    /// <summary>
    /// Points registered through handleAddProjectedPoint; findProjectedPoints returns only those
    /// the model reports as included.
    /// </summary>
    private readonly List<XSectPoint> _projectedPoints = new List<XSectPoint>();

    /// <summary>
    /// The model-derived children are not built here; the first query that calls _updateModel
    /// builds them. Only the well curves and the annotations are set up at once.
    /// </summary>
    internal XSectSlice(XSection section, 
      Point2 beginPnt, Point2 endPnt, double beginMD, double endMD, 
      IXSectDefObj obj1, IXSectDefObj obj2)
    {
      // Post-increment: this slice takes the current count and the counter advances, so the first
      // slice gets Id 0, the next 1.
      _id = _count++;

      _section = section;
      _beginPnt = beginPnt.Clone();
      _endPnt = endPnt.Clone();
      _beginMD = beginMD;
      _endMD = endMD;

      // Squared distance is compared, so the threshold is a length of 1e-3. For example, begin
      // (0,0) and end (0,0.0005) give 2.5e-7, below 1e-6, and the slice is marked null.
      double dist = _beginPnt.distanceSquared(_endPnt);
      if( dist < 1e-6)
        _isNull = true;

      _upToDate = false;
      _defObj1 = obj1;
      if (_defObj1 != null)
      {
        // Only wellbore ends record a system id. A well-point end keeps -1, so isDerivedFrom never
        // matches it.
        if (_defObj1 is XSectDefObjWellbore)
          _defObj1SystemId = (_defObj1 as XSectDefObjWellbore).Well.getSystemId();
      }
      _defObj2 = obj2;
      if (_defObj2 != null)
      {
        if (_defObj2 is XSectDefObjWellbore)
          _defObj2SystemId = (_defObj2 as XSectDefObjWellbore).Well.getSystemId();
      }

      // A well curve is created for each end that is a wellbore. The events fired below reach no
      // one, because nothing can subscribe before the constructor returns.
      var wb1 = obj1 as XSectDefObjWellbore;
      var wb2 = obj2 as XSectDefObjWellbore;
      if (wb1 != null)
      {
        XSectSliceWellCurve wellCrv = new XSectSliceWellCurve(wb1, this);
        _wellCurves.Add(wellCrv);
        if (NotifySliceEvents != null)
          NotifySliceEvents(this, new XSectEventNewArgs(CrossSection, wellCrv));
      }
      if (wb2 != null)
      {
        XSectSliceWellCurve wellCrv = new XSectSliceWellCurve(wb2, this);
        _wellCurves.Add(wellCrv);
        if (NotifySliceEvents != null)
          NotifySliceEvents(this, new XSectEventNewArgs(CrossSection, wellCrv));
      }

      // Picks up annotations already in the section whose first coordinate lies on this segment,
      // within ToleranceUser.
      _findAnnotationsForSlice();

      // Each observer hooks child_Notify onto an item when it enters the collection and unhooks it
      // when the item leaves, so a change in any held child marks this slice stale.
      new ObservableCollectionObserver<XSectSliceSurfCurve>(_surfIntCrvs,
        (surfCrv) =>
        {
          surfCrv.NotifySliceSurfCurve += child_Notify;
        },
        (surfCrv) =>
        {
          surfCrv.NotifySliceSurfCurve -= child_Notify;
        });
      new ObservableCollectionObserver<XSectSlicePatch>(_patches,
        (patch) =>
        {
          patch.NotifySlicePatch += child_Notify;
        },
        (patch) =>
        {
          patch.NotifySlicePatch -= child_Notify;
        });
      new ObservableCollectionObserver<XSectSliceWellCurve>(_wellCurves,
        (wellCrv) =>
        {
          wellCrv.NotifySliceWellCurve += child_Notify;
        },
        (wellCrv) =>
        {
          wellCrv.NotifySliceWellCurve -= child_Notify;
        });
      new ObservableCollectionObserver<XSectPointInt>(_surfIntPnts,
        (pntInt) =>
        {
          pntInt.NotifyPoint += child_Notify;
        },
        (pntInt) =>
        {
          pntInt.NotifyPoint -= child_Notify;
        });
      new ObservableCollectionObserver<XSectSliceSurfPoints>(_surfPnts,
        (surfPnts) =>
        {
          surfPnts.NotifySliceSurfPoints += child_Notify;
        },
        (surfPnts) =>
        {
          surfPnts.NotifySliceSurfPoints -= child_Notify;
        });
      new ObservableCollectionObserver<XSectSliceAnnotation>(_annotations,
        (ann) =>
        {
          ann.NotifySliceAnnotation += child_Notify;
        },
        (ann) =>
        {
          ann.NotifySliceAnnotation -= child_Notify;
        });
    }
    /// <summary>
    /// For debugging purposes
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      // Adds the slice index, the endpoints and the null flag to the base text; the endpoints are
      // skipped once Dispose has set them to null.
      string _toString = base.ToString();
      _toString += ", SliceIdx=" + _sliceIdx;
      if (_beginPnt != null)
        _toString += ", _beginPnt=" + _beginPnt.ToStringExt();
      if (_endPnt != null)
        _toString += ", _endPnt=" + _endPnt.ToStringExt();
      _toString += ", _isNull=" + _isNull;
      return _toString;
    }

    /// <summary>
    /// Handler for every child event. It marks the slice stale, and InvalidateSlice fires the
    /// changed event only on the first invalidation after an update, so a burst of child events
    /// gives one changed event.
    /// </summary>
    private void child_Notify(object source,
      XSectEventArgs args)
    {
      InvalidateSlice();
    }
    public event XSectEventHandler NotifySlice
    {
      add
      {
        NotifySliceEvents += value;
      }
      remove
      {
        NotifySliceEvents -= value;
      }
    }
    internal void setSliceIdx(int idx)
    {
      _sliceIdx = idx;
    }
    /// <summary>
    /// get the slice index
    /// </summary>
    public int getSliceIdx()
    {
      return _sliceIdx;
    }
    /// <summary>
    /// Find all of the defining objects.
    /// </summary>
    public IXSectDefObj[] findDefObjects()
    {
      if (_defObj1 != null && _defObj2 != null)
      {
        return new IXSectDefObj[] { _defObj1, _defObj2 };
      }
      else if (_defObj1 != null)
      {
        return new IXSectDefObj[] { _defObj1 };
      }
      else if (_defObj2 != null)
      {
        return new IXSectDefObj[] { _defObj2 };
      }
      return new IXSectDefObj[0];
    }
    public IXSectDefObj getBeginDefObject()
    {
      return _defObj1;
    }
    public IXSectDefObj getEndDefObject()
    {
      return _defObj2;
    }
    /// <summary>
    /// find the starting point for the slice
    /// </summary>
    public Point2 findStartPoint()
    {
      // The stored endpoint is handed out through Clone, as findEndPoint does.
      return _beginPnt.Clone();
    }
    /// <summary>
    /// Find the starting MD or Math.NAN for no MD
    /// </summary>
    public double findStartMD()
    {
      return _beginMD;
    }
    /// <summary>
    /// find the ending point for the slice
    /// </summary>
    public Point2 findEndPoint()
    {
      return _endPnt.Clone();
    }
    /// <summary>
    /// Find the ending MD, or Math.NAN if no MD
    /// </summary>
    public double findEndMD()
    {
      return _endMD;
    }
    /// <summary>
    /// Brings the model up to date first; the result is null when the model has no upper boundary
    /// points for this slice.
    /// </summary>
    public IXSectSliceTrimCurve getUpperTrimCurve()
    {
      _updateModel();
      return _upperTrimCrv;
    }
    /// <summary>
    /// Same as getUpperTrimCurve, for the lower boundary.
    /// </summary>
    public IXSectSliceTrimCurve getLowerTrimCurve()
    {
      _updateModel();
      return _lowerTrimCrv;
    }
    /// <summary>
    /// Id of this slice. Slice Id's are unique and do not necessarily
    /// match slice indices
    /// </summary>
    public int Id
    {
      get { return _id; }
    }
    /// <summary>
    /// Is this slice null?
    /// </summary>
    public bool IsNull
    {
      get { return _isNull; }
    }
    /// <summary>
    /// Get the tolerance
    /// </summary>
    public double ToleranceUser
    {
      get
      {
        double tol_user = 0;
        if (_defObj1 != null)
        {
          if (_defObj1 is XSectDefObjWellbore)
            tol_user = (_defObj1 as XSectDefObjWellbore).ToleranceUser;
        }
        if (_defObj2 != null)
        {
          if (_defObj2 is XSectDefObjWellbore)
          {
            if ((_defObj2 as XSectDefObjWellbore).ToleranceUser > tol_user)
              tol_user = (_defObj2 as XSectDefObjWellbore).ToleranceUser;
          }
        }
        if (tol_user == 0)
          tol_user = 0.1;
        return tol_user;
      }
    }
    /// <summary>
    /// Find the cross section for this slice
    /// </summary>
    public IXSection CrossSection
    {
      get { return _section; }
    }
    internal XSection getCrossSection()
    {
      return _section;
    }
    /// <summary>
    /// Get the total update time
    /// </summary>
    public TimeSpan UpdateTime
    {
      get { return _updateTime; }
    }
    /// <summary>
    /// Clear all of the timers
    /// </summary>
    public void clearTimers()
    {
      _updateTime = new TimeSpan(0);
    }
    /// <summary>
    /// Find the intersection curve for the incoming surface (by system id)
    /// </summary>
    public IXSectSliceSurfCurve findIntersectionCrv(int surfaceSystemId)
    {
      _updateModel();
      XSectSliceSurfCurve line = null;
      for (int lineIdx = 0; lineIdx < _surfIntCrvs.Count && line == null; lineIdx++)
      {
        XSectSliceSurfCurve _line = _surfIntCrvs[lineIdx];
        if (_line.SurfaceSystemId == surfaceSystemId)
        {
          line = _line;
        }
      }
      return line;
    }
    /// <summary>
    /// Find all of the intersection curves for this slice
    /// </summary>
    public IXSectSliceSurfCurve[] findIntersectionCrvs()
    {
      _updateModel();
      return _surfIntCrvs.ToArray();
    }
    /// <summary>
    /// Find all of the intersection points for this slice
    /// </summary>
    public IXSectPointInt[] findIntersectionPoints()
    {
      _updateModel();
      return _surfIntPnts.Cast<IXSectPointInt>().ToArray();
    }
    /// <summary>
    /// Find all of the surface points for this slice
    /// </summary>
    public IXSectPointSurf[] findSurfacePoints()
    {
      _updateSurfacePoints(_section.Model);
      List<XSectPointSurf> pnts = new List<XSectPointSurf>();
      foreach (XSectSliceSurfPoints i in _surfPnts)
      {
        pnts.AddRange(i.Points);
      }
      return pnts.ToArray();
    }
    /// <summary>
    /// Find all of the surface points for this slice
    /// </summary>
    public IXSectPointSurf[] findSurfacePoints(Surface surf)
    {
      // The match uses EqualsCosmo and stops at the first hit; with no match the result is empty.
      _updateSurfacePoints(_section.Model);
      IEnumerable<XSectPointSurf> pnts = Enumerable.Empty<XSectPointSurf>();
      foreach (XSectSliceSurfPoints i in _surfPnts)
      {
        if (i.SurfaceCache.Surface.EqualsCosmo(surf))
        {
          pnts = i.Points;
          break;
        }
      }
      return pnts.Cast<IXSectPointSurf>().ToArray();
    }
    /// <summary>
    /// Find the last point on the slice for the given surface. Note: This call will return a welltop if the surface is not found.
    /// </summary>
    public IXSectPoint getLastPointForSurf(Surface surf, ref IXSectPoint nextPnt)
    {
      nextPnt = null;
      IXSectPoint lastPnt = null;

      // findIntersectionCrv runs _updateModel, which also refills _unattachedTops before the
      // fallback search reads it.
      XSectSliceSurfCurve lineData = findIntersectionCrv(surf.getSystemId()) as XSectSliceSurfCurve;
      if (lineData != null)
      {
        lastPnt = lineData.getLastPoint(ref nextPnt);
      }

      if (lastPnt == null)
      {
        // Starting below zero lets even a top lying exactly at the begin point, distance 0, be
        // chosen.
        double maxDistSq = -1;
        IXSectPointWelltop[] wellPts = findUnattachedWellPoints(surf);
        foreach (IXSectPointWelltop _basePnt in wellPts)
        {
          XSectPointWelltop basePnt = _basePnt as XSectPointWelltop;

          Point2 pnt = basePnt.getBaseCoords().ToPoint2();
          double distSq = pnt.distanceSquared(_beginPnt);
          if (distSq > maxDistSq)
          {
            maxDistSq = distSq;
            lastPnt = basePnt;
          }
        }
      }
      return lastPnt;
    }

    /// <summary>
    /// Mirror of getLastPointForSurf: it falls back to the unattached top nearest the slice begin,
    /// starting from 1e38 so any real distance wins.
    /// </summary>
    public IXSectPoint getFirstPointForSurf(Surface surf, ref IXSectPoint nextPnt)
    {
      nextPnt = null;
      IXSectPoint firstPnt = null;

      XSectSliceSurfCurve lineData = findIntersectionCrv(surf.getSystemId()) as XSectSliceSurfCurve;
      if (lineData != null)
      {
        firstPnt = lineData.getFirstPoint(ref nextPnt);
      }

      if (firstPnt == null)
      {
        double minDistSq = 1e38;
        IXSectPointWelltop[] wellPts = findUnattachedWellPoints(surf);
        foreach (IXSectPointWelltop _basePnt in wellPts)
        {
          XSectPointWelltop basePnt = _basePnt as XSectPointWelltop;

          Point2 pnt = basePnt.getBaseCoords().ToPoint2();
          double distSq = pnt.distanceSquared(_beginPnt);
          if (distSq < minDistSq)
          {
            minDistSq = distSq;
            firstPnt = basePnt;
          }
        }
      }
      return firstPnt;
    }

    /// <summary>
    /// add a surface point to the slice
    /// </summary>
    /// <param name="surf">Surface on which to create the point</param>
    /// <param name="coord">Coordinates of the point</param>
    /// <returns>Created point.</returns>
    public IXSectPointSurf createSurfacePoint(Surface surf, Point3 coord)
    {
      // The point is added only if this surface already has a point set in _surfPnts whose points
      // are up to date; a stale set takes the new model point when it is rebuilt. The new-point
      // event fires either way.
      XSectPointSurf newPnt = new XSectPointSurf(this, surf, coord);
      foreach (XSectSliceSurfPoints i in _surfPnts)
      {
        if (i.SurfaceCache.Surface.EqualsCosmo(surf))
        {
          if (i.PointsUpToDate)
            i.Points.Add(newPnt);
          break;
        }
      }

      if (NotifySliceEvents != null)
        NotifySliceEvents(this, new XSectEventNewArgs(CrossSection, newPnt));
      return newPnt;
    }
    /// <summary>
    /// find the points that are along the surface.
    /// This includes the surface points and the well tops that lie on the
    /// intersection curve.
    /// </summary>
    public void findPointsForSurface(Surface surface, List<XSectPoint> pnts)
    {
      List<XSectPoint> newPnts = new List<XSectPoint>();
      List<Well> wells = new List<Well>();
      if (_defObj1 is XSectDefObjWellbore)
      {
        wells.Add((_defObj1 as XSectDefObjWellbore).Well);
      }
      else if (_defObj1 is XSectDefObjWellPoint)
      {
        wells.Add((_defObj1 as XSectDefObjWellPoint).Well);
      }
      if (_defObj2 is XSectDefObjWellbore)
      {
        wells.Add((_defObj2 as XSectDefObjWellbore).Well);
      }
      else if (_defObj2 is XSectDefObjWellPoint)
      {
        wells.Add((_defObj2 as XSectDefObjWellPoint).Well);
      }
      foreach (Well well in wells)
      {
        // For a vertical well, only tops lying on the segment are considered, and each is matched
        // by elevation against the surface's z values at the well head.
        if (!well.isDeviated())
        {
          List<XSectPoint> onSliceTops = new List<XSectPoint>();

          //Get suitable tops
          IXSectPointWelltop[] pnts_ = CrossSection.findWellPoints(surface, well);
          foreach (IXSectPointWelltop _pnt in pnts_)
          {
            XSectPointWelltop pnt = _pnt as XSectPointWelltop;
            if (isPntOnSlice(pnt.getBaseCoords().ToPoint2()))
            {
              onSliceTops.Add(pnt);
            }
          }

          //Move them to the top of the intersection curve
          if (onSliceTops.Count > 0)
          {
            Point3 wellHeadCoords = new Point3();
            // If the well head cannot be found, the vertical well contributes no tops, though its
            // restored tops are still checked below.
            if (well.findWellHead(ref wellHeadCoords))
            {
              // The surface can return several z values at one map position, and each z value may
              // add one matching top. For example, z values 100 and 250 with tops at 100 and 180
              // add only the top at 100.
              var zValues = surface.getZValues(wellHeadCoords.ToPoint2());
              XSectPointWelltop finalTop = null;
              double minZDiff = double.MaxValue;
              foreach (var zVal in zValues)
              {
                // Reset for each z value, so a match found for an earlier z value is not added
                // again.
                finalTop = null;
                foreach (var top in onSliceTops)
                {
                  var topXSectPnt = top as XSectPointWelltop;
                  var topCrossSecZ = topXSectPnt.getBaseCoords().z;
                  double zDiff = Math.Abs(zVal - topCrossSecZ);
                  // An exact z match wins and ends the inner search. Otherwise a top within 1e-10
                  // is taken. Each z value adds at most its own matching top.
                  if (zDiff == 0)
                  {
                    finalTop = topXSectPnt;
                    minZDiff = 0;
                    break;
                  }
                  else if (zDiff < 1e-10)  //Not quite zero.
                  {
                    finalTop = topXSectPnt;
                    minZDiff = Math.Min(zDiff, minZDiff);
                  }
                }
                if (finalTop != null)
                  newPnts.Add(finalTop);
              }
            }
          }
        }
        else //Not vertical well.
        {
          IXSectPointWelltop[] pnts_ = CrossSection.findWellPoints(surface, well);
          foreach (IXSectPointWelltop pnt_ in pnts_)
          {
            XSectPointWelltop pnt = pnt_ as XSectPointWelltop;
            if (isPntOnSlice(pnt.getBaseCoords().ToPoint2()))
            {
              newPnts.Add(pnt);
            }
          }
        }
        // Restored tops on the segment are added for both vertical and deviated wells.
        IXSectPointRestoredTop[] restPnts = CrossSection.findRestoredTops(surface, well, true);
        foreach (IXSectPointRestoredTop restPnt_ in restPnts)
        {
          XSectPointRestoredTop restPnt = restPnt_ as XSectPointRestoredTop;
          if (isPntOnSlice(restPnt.getBaseCoords().ToPoint2()))
          {
            newPnts.Add(restPnt);
          }
        }

      }
      // Only the first point set for this surface is used, compared by EqualsCosmo; its points
      // come after the well points.
      foreach (XSectSliceSurfPoints i in _surfPnts)
      {
        if (i.SurfaceCache.Surface.EqualsCosmo(surface))
        {
          newPnts.AddRange(i.Points.Cast<XSectPoint>());
          break;
        }
      }
      if (newPnts.Count == 0)
        return;

      // The model returns the indices of the coordinates it includes. When fewer come back, only
      // those candidates are kept, in the model's order; for example, five candidates and indices
      // [0,2,3] add three points. When the counts match, the candidates are added in their
      // original order.
      List<Point3> newPntCoords = newPnts.Select(xsp => xsp.getBaseCoords()).ToList();
      cosmo.CrossSection xsect = getCrossSection().Model;
      IList<int> idxs = xsect.getIncludedPointsExt(newPntCoords);
      if (idxs.Count != newPnts.Count)
      {
        pnts.AddRange(idxs.Select(pntIdx => newPnts[pntIdx]));
      }
      else
        pnts.AddRange(newPnts);
    }
    /// <summary>
    /// find well points for the cross section
    /// </summary>
    public IXSectPointWelltop[] findWellPoints()
    {
      List<IXSectPointWelltop> pnts = new List<IXSectPointWelltop>();
      if (_defObj1 != null && _defObj2 == null &&
        _defObj1 is XSectDefObjWellbore)
      {
        IXSectPointWelltop[] pnts_ = _section.findWellPoints((_defObj1 as XSectDefObjWellbore).Well);
        foreach (IXSectPointWelltop _pnt in pnts_)
        {
          XSectPointWelltop pnt = _pnt as XSectPointWelltop;
          if (pnt.pntIsOnSlice(this))
            pnts.Add(pnt);
        }
      }
      else
      {
        if (_defObj1 != null && _defObj1 is XSectDefObjWellbore)
        {
          IXSectPointWelltop[] pnts_ = _section.findWellPoints((_defObj1 as XSectDefObjWellbore).Well);
          foreach (IXSectPointWelltop _pnt in pnts_)
          {
            XSectPointWelltop pnt = _pnt as XSectPointWelltop;
            Point3 coords = pnt.getBaseCoords();
            if (Math.Abs(coords.x - _beginPnt.x) < 1e-10 &&
                Math.Abs(coords.y - _beginPnt.y) < 1e-10)
            {
              pnts.Add(pnt);
            }
          }
        }
        if (_defObj2 != null && _defObj2 is XSectDefObjWellbore)
        {
          IXSectPointWelltop[] pnts_ = _section.findWellPoints((_defObj2 as XSectDefObjWellbore).Well);
          foreach (IXSectPointWelltop _pnt in pnts_)
          {
            XSectPointWelltop pnt = _pnt as XSectPointWelltop;
            Point3 coords = pnt.getBaseCoords();
            if (Math.Abs(coords.x - _endPnt.x) < 1e-10 &&
                Math.Abs(coords.y - _endPnt.y) < 1e-10)
            {
              pnts.Add(pnt);
            }
          }
        }
      }
      return pnts.ToArray();
    }
    /// <summary>
    /// Find the welltops that do not have intersection curve
    /// </summary>
    /// <param name="surf">surface for the basepoints, or null for all basepoints</param>
    public IXSectPointWelltop[] findUnattachedWellPoints(Surface surf)
    {
      List<IXSectPointWelltop> pnts = new List<IXSectPointWelltop>();

      foreach (XSectPointWelltop _pt in _unattachedTops)
      {
        if (surf == null || (surf != null && _pt.Surface.EqualsCosmo(surf)))
          pnts.Add(_pt);
      }
      return pnts.ToArray();
    }
    public IXSectSlicePatch[] findPatches()
    {
      _updateModel();
      return _patches.Cast<IXSectSlicePatch>().ToArray();
    }
    /// <summary>
    /// Unlike the other overloads, this one does not update the model; it filters the current
    /// patches by reference to the given curve.
    /// </summary>
    public IXSectSlicePatch[] findPatches(XSectSliceSurfCurve surfCrv)
    {
      List<IXSectSlicePatch> patches = new List<IXSectSlicePatch>();
      foreach (XSectSlicePatch patch in _patches)
      {
        if (patch.Layer == surfCrv)
          patches.Add(patch);
      }
      return patches.ToArray();
    }
    /// <summary>
    /// Matches a patch's layer to the surface by system id; patches with no layer are skipped.
    /// </summary>
    public IXSectSlicePatch[] findPatches(Surface surf)
    {
      _updateModel();
      List<IXSectSlicePatch> patches = new List<IXSectSlicePatch>();
      foreach (XSectSlicePatch patch in _patches)
      {
        if (patch.Layer != null && patch.Layer.SurfaceSystemId == surf.getSystemId())
          patches.Add(patch);
      }
      return patches.ToArray();
    }
    /// <summary>
    /// Returns the patches that findLayerForPatch left without a layer during the last update.
    /// </summary>
    public IXSectSlicePatch[] findUnassignedPatches()
    {
      _updateModel();
      List<XSectSlicePatch> patches = new List<XSectSlicePatch>();
      foreach (XSectSlicePatch patch in _patches)
      {
        if (patch.Layer == null)
          patches.Add(patch);
      }
      return patches.Cast<IXSectSlicePatch>().ToArray();
    }
    /// <summary>
    /// Find all of the well curves in the model.
    /// </summary>
    public IXSectSliceWellCurve[] findWellCurves()
    {
      return _wellCurves.Cast<IXSectSliceWellCurve>().ToArray();
    }
    /// <summary>
    /// Find the well curve for the incoming well. Returns null if not found
    /// </summary>
    public IXSectSliceWellCurve findWellCurve(Well well)
    {
      foreach (IXSectSliceWellCurve wellCrv in _wellCurves)
      {
        if (wellCrv.WellPath.EqualsCosmo(well))
        {
          return wellCrv;
        }
      }
      return null;
    }

    /// <summary>
    /// Adds the curve only when no curve for the same well exists, so each well has at most one
    /// curve; adding it hooks child_Notify through the observer.
    /// </summary>
    internal void AddWellCurve(XSectSliceWellCurve wellCrv)
    {
      IXSectSliceWellCurve existingCrv = findWellCurve(wellCrv.WellPath);
      if (existingCrv == null)
      {
        _wellCurves.Add(wellCrv);
      }
    }
    public IXSectSliceAnnotation[] getAnnotations()
    {
      return _annotations.ToArray();
    }
    /// <summary>
    /// Compares annotation references, not contents.
    /// </summary>
    public bool sliceContainsAnnotation(IXSectAnnotation ann)
    {
      foreach (XSectSliceAnnotation annData in _annotations)
      {
        if (annData.Annotation == ann)
        {
          return true;
        }
      }
      return false;
    }
    public bool isDerivedFrom(int systemId)
    {
      XSectDefObjWellbore wellBore = getDefObjForWell(systemId);
      return (wellBore != null);
    }
    /// <summary>
    /// The -1 guards keep an end without a wellbore from matching when the caller passes -1. When
    /// both ends carry the same id, the begin object is returned.
    /// </summary>
    internal XSectDefObjWellbore getDefObjForWell(int systemId)
    {
      if (_defObj1SystemId != -1)
      {
        if (_defObj1SystemId == systemId)
          return _defObj1 as XSectDefObjWellbore;
      }
      if (_defObj2SystemId != -1)
      {
        if (_defObj2SystemId == systemId)
          return _defObj2 as XSectDefObjWellbore;
      }
      return null;
    }
    /// <summary>
    /// Replaces x and y with their perpendicular foot on the line through the endpoints. The
    /// parameter is not clamped here, unlike isPntOnSlice, so a point beyond an end projects past
    /// it.
    /// </summary>
    public void projectPntToSlice(ref double x, ref double y)
    {
      LineSegment line = _beginPnt.CreateLineSegment(_endPnt);
      double parm = line.GetParmAtMinDist(x, y);
      line.GetPointFromParm(out x, out y, parm);
    }
    /// <summary>
    /// Writes the projected position back into pnt's x and y; a null point is ignored. As in the
    /// overload above, the parameter is not clamped.
    /// </summary>
    public void projectPntToSlice(Point2 pnt)
    {
      if (pnt == null)
        return;
      LineSegment line = _beginPnt.CreateLineSegment(_endPnt);
      double parm = line.GetParmAtMinDist(pnt);
      line.GetPointFromParm(out pnt.x, out pnt.y, parm);
    }
    /// <summary>
    /// Does the incoming point lie on the slice?
    /// </summary>
    public bool isPntOnSlice(Point2 coords)
    {
      double dist = 0;
      return isPntOnSlice(coords, ref dist);
    }
    /// <summary>
    /// Returns false for null coordinates. The squared distance to the nearest point of the segment
    /// is returned through distSq and compared with the squared ToleranceUser.
    /// </summary>
    public bool isPntOnSlice(Point2 coords, ref double distSq)
    {
      if (coords == null)
        return false;

      double tol_Sq = ToleranceUser * ToleranceUser;

      LineSegment line = _beginPnt.CreateLineSegment(_endPnt);
      double parm = line.GetParmAtMinDist(coords);
      // Clamping to [0,1] measures distance to the segment, endpoints included, rather than to the
      // infinite line. With tolerance 0.1 (squared 0.01), a point 0.05 to the side gives 0.0025
      // and lies on the slice; a point 0.2 past the end gives 0.04 and does not.
      if (parm < 0)
      {
        parm = 0;
      }
      if (parm > 1)
      {
        parm = 1;
      }
      distSq = line.GetDistSqFromParmAndPoint(coords, parm);
      if (distSq < tol_Sq)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Appends, for the curve of the given well, every patch's intersection with that well to
    /// patchInfo.
    /// </summary>
    internal void findWellBorePatchInformation(Well well, bool isVertWell, List<IWellBorePatchInfo> patchInfo)
    {
      // For a vertical well, slices other than slice 0 add nothing when the well is their begin
      // object; its entries then come from slice 0 or from slices where it is the end object.
      if (isVertWell && _sliceIdx != 0)
      {
        if (_defObj1 is XSectDefObjWellbore && (_defObj1 as XSectDefObjWellbore).Well == well)
          return;
      }

      _updateModel();

      foreach (XSectSliceWellCurve wC in _wellCurves)
      {
        // Well curves are matched to the well by reference here, not by EqualsCosmo.
        if (wC.WellPath == well)
        {
          foreach (XSectSlicePatch p in _patches)
          {
            p.findWellBoreIntersections(wC, patchInfo);
          }
        }
      }
    }

    //-------------------------------------------------------------------
    //
    // The package is to be used internally.
    //
    //-------------------------------------------------------------------
    //
    internal void notifyFindSoftWellPntsChanged(bool findSoftPnts)
    {
      foreach (XSectSliceSurfCurve surfCrv in _surfIntCrvs)
      {
        surfCrv.notifyFindSoftWellPntsChanged(findSoftPnts);
      }
    }
    /// <summary>
    /// A surface point is removed from every point set for its surface, or from every set when its
    /// surface is null, but only where that set's points are current. An intersection point leaves
    /// _surfIntPnts, which unhooks its handler. The removal event fires in every case.
    /// </summary>
    internal void removePoint(IXSectPoint pnt)
    {
      if (pnt is XSectPointSurf)
      {
        var surfPnt = pnt as XSectPointSurf;
        Surface surf = surfPnt.Surface;
        foreach (var surfPnts in _surfPnts)
        {
          if (surf == null ||
            surfPnts.SurfaceCache.Surface.EqualsCosmo(surf))
          {
            if (surfPnts.PointsUpToDate)
            {
              surfPnts.Points.Remove(surfPnt);
            }
          }
        }
      }
      else if (pnt is XSectPointInt)
      {
        _surfIntPnts.Remove(pnt as XSectPointInt);
      }
      if (NotifySliceEvents != null)
        NotifySliceEvents(this, new XSectEventRemovedPointArgs(CrossSection, this, pnt));
    }
    /// <summary>
    /// A surface point goes into the first set for its surface whether or not that set is current,
    /// unlike createSurfacePoint. If no set matches, only the event fires.
    /// </summary>
    internal void addPoint(IXSectPoint pnt)
    {
      if (pnt is XSectPointSurf)
      {
        var surfPnt = pnt as XSectPointSurf;
        Surface surf = surfPnt.Surface;
        foreach (var surfPnts in _surfPnts)
        {
          if (surfPnts.SurfaceCache.Surface.EqualsCosmo(surf))
          {
            surfPnts.Points.Add(surfPnt);
            break;
          }
        }
      }
      else if (pnt is XSectPointInt)
      {
        _surfIntPnts.Add(pnt as XSectPointInt);
      }
      if (NotifySliceEvents != null)
        NotifySliceEvents(this, new XSectEventAddedPointArgs(CrossSection, this, pnt));
    }

    /// <summary>
    /// The removal event fires first, while CrossSection is still set. Well tops of the wellbore
    /// ends are then told the slice is gone, before the child collections are disposed and cleared.
    /// </summary>
    public void Dispose()
    {
      if (NotifySliceEvents != null)
        NotifySliceEvents(this, new XSectEventRemovedArgs(CrossSection, this));
      if (_defObj1 != null)
      {
        if (_defObj1 is XSectDefObjWellbore)
        {
          IXSectPointWelltop[] pnts = CrossSection.findWellPoints((_defObj1 as XSectDefObjWellbore).Well);
          foreach (IXSectPointWelltop _pnt in pnts)
          {
            XSectPointWelltop pnt = _pnt as XSectPointWelltop;
            pnt.notifySliceRemoved(this);
          }
        }
      }
      if (_defObj2 != null)
      {
        if (_defObj2 is XSectDefObjWellbore)
        {
          IXSectPointWelltop[] pnts = CrossSection.findWellPoints((_defObj2 as XSectDefObjWellbore).Well);
          foreach (IXSectPointWelltop _pnt in pnts)
          {
            XSectPointWelltop pnt = _pnt as XSectPointWelltop;
            pnt.notifySliceRemoved(this);
          }
        }
      }
      foreach (XSectSliceSurfCurve surfCrv in _surfIntCrvs)
      {
        surfCrv.Dispose();
      }
      _surfIntCrvs.Clear();

      foreach (XSectSlicePatch patch in _patches)
      {
        patch.Dispose();
      }
      _patches.Clear();

      foreach (XSectPointInt surfPtsInt in _surfIntPnts)
      {
        surfPtsInt.Dispose();
      }
      _surfIntPnts.Clear();

      foreach (XSectSliceSurfPoints surfPnts in _surfPnts)
      {
        surfPnts.Dispose();
      }
      _surfPnts.Clear();
      foreach (XSectPoint surfHangPnts in _surfHangPoints)
      {
        surfHangPnts.Dispose();
      }
      _surfHangPoints.Clear();

      foreach (XSectSliceWellCurve wellPts in _wellCurves)
      {
        wellPts.Dispose();
      }
      _wellCurves.Clear();
      // Each pass disposes the last annotation; the loop ends only when that disposal removes the
      // entry from _annotations, as notifyAnnotationRemoved does.
      while (_annotations.Count > 0)
      {
        _annotations[_annotations.Count - 1].Dispose();
      }

      // Methods that read the section, endpoints or defining objects must not be called after this
      // point.
      _section = null;
      _beginPnt = null;
      _endPnt = null;
      _defObj1 = null;
      _defObj1SystemId = -1;
      _defObj2 = null;
      _defObj2SystemId = -1;
    }
    //
    // The package is to be used internally.
    //
    //-------------------------------------------------------------------
    //
    internal void getSliceDistances(ref double begin, ref double end)
    {
      // Find this sections index
      IXSectSlice[] slices = _section.findSlices();
      int idx = 0;
      double prevEnd = 0;
      foreach (var sl in slices)
      {
        Point2 beginPnt = sl.findStartPoint();
        Point2 endPnt = sl.findEndPoint();
        double dist = beginPnt.distance(endPnt);
        if (idx == _sliceIdx)
        {
          begin = prevEnd;
          end = prevEnd + dist;
          break;
        }
        prevEnd += dist;
        idx++;
      }

    }

    //-------------------------------------------------------------------
    //
    // The package is to be used internally.
    //
    //-------------------------------------------------------------------
    //
    // Update the model if need be.
    //
    public void _updateModel()
    {
      if (_upToDate || this.IsNull)
        return;
      if (_isUpdating)
        return;
      try
      {
        _isUpdating = true;
        _doUpdateModel();
      }
      finally
      {
        _isUpdating = false;
      }
    }

    /// <summary>
    /// Order matters: the surface point sets are refreshed and the intersection points reconciled
    /// before the curves, because _updateInscnCrvs reads _surfIntPnts for each surface. Patches
    /// come last. Child events raised meanwhile reach InvalidateSlice while _upToDate is still
    /// false, so they neither fire a changed event nor cancel this rebuild.
    /// </summary>
    private void _doUpdateModel()
    {
      DateTime begin = DateTime.Now;
      cosmo.CrossSection model = _section.Model;
      IList<Point3> upPnts = model.getUpperTrimCrv(_sliceIdx, _sliceIdx);
      if (upPnts.Count > 0)
      {
        _upperTrimCrv = new XSectSliceTrimCurve(this, true);
        // The model's single polyline for this slice is wrapped as a one-element array of curves.
        _upperTrimCrv.setTrimmingCurves(new IList<Point3>[] { upPnts });
      }
      else
      {
        _upperTrimCrv = null;
      }
      IList<Point3> lowPnts = model.getLowerTrimCrv(_sliceIdx, _sliceIdx);
      if (lowPnts.Count > 0)
      {
        _lowerTrimCrv = new XSectSliceTrimCurve(this, false);
        _lowerTrimCrv.setTrimmingCurves(new IList<Point3>[] { lowPnts });
      }
      else
      {
        _lowerTrimCrv = null;
      }

      IList<cosmo.CrossSection.IntersectionPoint> intPnts = model.getIntersectionPoints(_sliceIdx, _sliceIdx);
      _updateSurfacePoints(model);
      List<XSectPointInt> newPnts = new List<XSectPointInt>();
      _updateInscnPnts(intPnts, newPnts);
      List<XSectSliceSurfCurve> newLines = new List<XSectSliceSurfCurve>();
      _updateInscnCrvs(model, newPnts, newLines);
      _updateInscnPatches();
      _upToDate = true;
      // Wall-clock time of this rebuild is added to the running total that clearTimers resets.
      _updateTime += DateTime.Now - begin;
    }

    /// <summary>
    /// Keeps _surfPnts in step with the section's surfaces, one set per surface compared by
    /// EqualsCosmo. Sets for surfaces that are gone are disposed and removed, and sets for new
    /// surfaces are created; existing sets are kept as they are.
    /// </summary>
    void _updateSurfacePoints(cosmo.CrossSection model)
    {
      IEnumerable<XSectSurface> xsectSurfs = _section.Surfaces;

      //Remove the surface points that aren't being used
      List<XSectSliceSurfPoints> toRemove = new List<XSectSliceSurfPoints>();
      foreach (XSectSliceSurfPoints surfPnts in _surfPnts)
      {
        bool found = false;
        foreach (XSectSurface xsectSurf in xsectSurfs)
        {
          if (xsectSurf.Surface.EqualsCosmo(surfPnts.SurfaceCache.Surface))
          {
            found = true;
            break;
          }
        }
        if (!found)
        {
          toRemove.Add(surfPnts);
        }
      }
      foreach (XSectSliceSurfPoints remPnts in toRemove)
      {
        remPnts.Dispose();
        _surfPnts.Remove(remPnts);
      }
      //Add surface points
      foreach (XSectSurface xsSurf in xsectSurfs)
      {
        bool found = false;
        foreach (XSectSliceSurfPoints surfPnts in _surfPnts)
        {
          if (surfPnts.SurfaceCache.Surface.EqualsCosmo(xsSurf.Surface))
          {
            found = true;
            break;
          }
        }
        if (!found)
        {
          _surfPnts.Add(new XSectSliceSurfPoints(this, xsSurf));
        }
      }
    }
    /// <summary>
    /// Refreshes the intersection curves in three passes: it drops curves whose surface left the
    /// model, creates, updates or removes curves from the model's per-surface polylines, and
    /// finally adds empty curves for section surfaces still without one. New curves are appended to
    /// newIntCrvs.
    /// </summary>
    void _updateInscnCrvs(cosmo.CrossSection model,
      List<XSectPointInt> newIntPnts,
      List<XSectSliceSurfCurve> newIntCrvs)
    {
      _unattachedTops.Clear();
      IList<Surface> surfs = model.getSurfaces();
      // Indices of curves still backed by a model surface. _findSliceCurve returns the first curve
      // with a given system id, so a later duplicate for the same surface is not kept.
      List<int> foundLinesIdx = new List<int>();
      //Remove the intersection curves that are no longer valid.
      foreach (Surface surf in surfs)
      {
        // Find the line data
        XSectSliceSurfCurve lineData = _findSliceCurve(surf);
        // add the index?
        for (int idx = 0; idx < _surfIntCrvs.Count; idx++)
        {
          var _line = _surfIntCrvs[idx];
          if (_line == lineData)
          {
            foundLinesIdx.Add(idx);
          }
        }
      }
      // Walking backwards keeps RemoveAt from shifting indices that have not been visited yet.
      for (int idx = _surfIntCrvs.Count - 1; idx >= 0; idx--)
      {
        if (!foundLinesIdx.Contains(idx))
        {
          if (NotifySliceEvents != null)
            NotifySliceEvents(this, new XSectEventRemovedArgs(CrossSection, _surfIntCrvs[idx]));
          _surfIntCrvs[idx].Dispose();
          _surfIntCrvs.RemoveAt(idx);
        }
      }
      foundLinesIdx.Clear();

      // Find the valid surfaces
      IList<cosmo.CrossSection.SurfaceCurve> verts = model.getSurfIntersections();

      // Merges the polylines for this slice per surface, so several model entries for one surface
      // add up to one list of pieces.
      Dictionary<cosmo.Surface, IList<List<cosmo.Point3>>> valLines = new Dictionary<cosmo.Surface, IList<List<cosmo.Point3>>>();
      foreach (cosmo.CrossSection.SurfaceCurve surfCrv in verts)
      {
        cosmo.Surface surf = surfCrv.getSurface();
        String surfName = surf.getName();
        IList<List<cosmo.Point3>> curves = surfCrv.getCurve(_sliceIdx, _sliceIdx);
        IList<List<cosmo.Point3>> allCurves;
        if (!valLines.TryGetValue(surf, out allCurves))
        {
          allCurves = new List<List<cosmo.Point3>>();
          valLines[surf] = allCurves;
        }
        foreach (List<cosmo.Point3> curve in curves)
        {
          allCurves.Add(curve);
        }
      }
      // Create all of the INSCN curves
      List<XSectPoint> pntReplace = new List<XSectPoint>();
      foreach (KeyValuePair<cosmo.Surface, IList<List<cosmo.Point3>>> nextVal in valLines)
      {
        cosmo.Surface surf = nextVal.Key;
        string surfName = surf.getName();
        IList<List<cosmo.Point3>> coords = nextVal.Value;
        XSectSliceSurfCurve line = _findSliceCurve(surf);
        // An existing curve whose surface has no pieces on this slice is removed; a surface with
        // pieces but no curve gets a new one; otherwise the curve is kept.
        if (coords.Count == 0 && line != null)
        {
          // Remove the line
          if (NotifySliceEvents != null)
            NotifySliceEvents(this, new XSectEventRemovedArgs(CrossSection, line));
          line.Dispose();
          _surfIntCrvs.Remove(line);
          line = null;
        }
        else if (coords.Count > 0 && line == null)
        {
          line = new XSectSliceSurfCurve(this, surf);
          _surfIntCrvs.Add(line);
          newIntCrvs.Add(line);
          if (NotifySliceEvents != null)
            NotifySliceEvents(this, new XSectEventNewArgs(CrossSection, line));
        }

        // find the points for this surface
        if (line != null && coords.Count > 0)
        {
          // The curve is given the intersection points that touch this surface plus the surface's
          // well, restored and user points, and updates its geometry with them.
          pntReplace.Clear();
          foreach (XSectPointInt intPnt in _surfIntPnts)
          {
            if (intPnt.includesSurface(surf))
            {
              pntReplace.Add(intPnt);
            }
          }

          // Find and replace the points on the surface points.
          // Also make sure that the well tops are valid.
          findPointsForSurface(surf, pntReplace);

          // Update with the new coordinates
          line.updateIntersection(coords, pntReplace);
        }
        else
        {
          // Find well points
          pntReplace.Clear();
          // A surface without pieces here still has its well tops looked up; those become
          // unattached tops, which getFirstPointForSurf and getLastPointForSurf fall back to.
          findPointsForSurface(surf, pntReplace);
          foreach (XSectPoint pnt in pntReplace)
          {
            if (pnt is XSectPointWelltop)
            {
              _unattachedTops.Add(pnt as XSectPointWelltop);
            }
          }
        }

      }

      {  
      // Only when the count of section surfaces differs from the count of curves is each surface
      // checked, and a missing one gets an empty curve.
      IList<cosmo.Surface> xSurfs = this.CrossSection.findSurfaces();
      if (xSurfs.Count != this._surfIntCrvs.Count)
        foreach (cosmo.Surface surf in xSurfs)
        {
        XSectSliceSurfCurve line = _findSliceCurve(surf);
        if (line == null)
          {
            line = new XSectSliceSurfCurve(this, surf);
            _surfIntCrvs.Add(line);
            newIntCrvs.Add(line);
            if (NotifySliceEvents != null)
            NotifySliceEvents(this, new XSectEventNewArgs(CrossSection, line));
          }
        }
      }
    }

    /// <summary>
    /// Patches are rebuilt from scratch on every update: all old patches are disposed, and each
    /// model patch with triangles is wrapped, given a layer from the sorted horizons and announced.
    /// </summary>
    private void _updateInscnPatches()
    {
      foreach (XSectSlicePatch patch in _patches)
      {
        patch.Dispose();
      }
      _patches.Clear();

      IList<Horizon> orderedHoriz = CrossSection.Project.getSortedHorizons();

      {
        IList<cosmo.CrossSection.Patch> patches = _section.Model.getPatches();
        foreach (cosmo.CrossSection.Patch patch in patches)
        {
          XSectSlicePatch slPatch = new XSectSlicePatch(this, patch);
          //Check that this patch contains triangles
          if (!slPatch.hasBasePatchTriangles())
          {
            slPatch.Dispose();
            continue;
          }
          slPatch.findLayerForPatch(orderedHoriz);
          _patches.Add(slPatch);
          if (NotifySliceEvents != null)
            NotifySliceEvents(this, new XSectEventNewArgs(CrossSection, slPatch));
        }
      }
    }

    /// <summary>
    /// Returns the first entry of sortedSurfs, in that order, that also appears in surfs by
    /// reference, or null when none does. The continue only moves the inner loop on; isFound ends
    /// the outer one.
    /// </summary>
    Surface _findFirstSurf(List<Surface> sortedSurfs, List<Surface> surfs)
    {
      cosmo.Surface ret = null;
      bool isFound = false;
      for (int sortIdx = 0; sortIdx < sortedSurfs.Count && !isFound; sortIdx++)
      {
        Surface sortSurf = sortedSurfs[sortIdx];
        foreach (Surface surf in surfs)
        {
          if (surf == sortSurf)
          {
            ret = surf;
            isFound = true;
            continue;
          }
        }
      }
      return ret;
    }

    /// <summary>
    /// Reconciles the model's intersection points with the existing ones so that matching points
    /// keep their identity. A match is reused through replace, an unmatched model point creates a
    /// new object of the kind its boundary needs, and old points left over are announced, disposed
    /// and removed.
    /// </summary>
    void _updateInscnPnts(IList<cosmo.CrossSection.IntersectionPoint> pnts,
      List<XSectPointInt> newPnts)
    {
      // A copy of the old points is taken, so that matches can be struck off while _surfIntPnts is
      // refilled in model order.
      List<XSectPointInt> oldPnts = _surfIntPnts.ToList();
      _surfIntPnts.Clear();
      List<XSectPointInt> foundPnts = new List<XSectPointInt>();
      XSectPointInt intPnt = null;
      foreach (cosmo.CrossSection.IntersectionPoint pnt in pnts)
      {
        foundPnts.Clear();
        _findIntPntsForSlicePnt(pnt, oldPnts, foundPnts);
        if (foundPnts.Count > 0)
        {
          intPnt = null;
          // Both positions are compared in model space, so the choice of nearest candidate does
          // not depend on the section's current transform.
          Point3 pntCoords = CrossSection.Project.transformToModelSpace(pnt.getCoords()) ;
          double closestDist = 1e38;
          foreach (XSectPointInt existPnt in foundPnts)
          {
            // A candidate without coordinates scores 1e37, which is still below the starting 1e38,
            // so intPnt is always set when at least one candidate matched.
            double curDist = 1e37;
            Point3 existPntCoords = existPnt.getBaseCoords();
            Point3 existPntCoords_Model = null;
            if (existPntCoords !=null)
              existPntCoords_Model = CrossSection.Project.transformToModelSpace(existPntCoords);
            if (existPntCoords_Model != null)
              curDist = existPntCoords_Model.distanceSquared(pntCoords);

            if (curDist < closestDist)
            {
              closestDist = curDist;
              intPnt = existPnt;
            }
          }
          intPnt.replace(pnt);
          _surfIntPnts.Add(intPnt);
          // Removing the reused point keeps another model point from claiming it and keeps it out
          // of the removal pass below.
          oldPnts.Remove(intPnt);
        }
        else  //Create a new point
        {
          var boundary = pnt.getBoundary();
          if (boundary is Faulting)
          {
            intPnt = new XSectPointIntBOP(this, pnt);
          }
          else if (boundary is UnconformityContact)
          {
            intPnt = new XSectPointIntUnconf(this, pnt);
          }
          else
            intPnt = new XSectPointInt(this, pnt);
          
          newPnts.Add(intPnt);
          _surfIntPnts.Add(intPnt);
          if (NotifySliceEvents != null)
            NotifySliceEvents(this, new XSectEventNewArgs(CrossSection, intPnt));
        }
      }
      // Remove the points that were not found again
      foreach (XSectPointInt oldPnt in oldPnts)
      {
        if (NotifySliceEvents != null)
          NotifySliceEvents(this, new XSectEventRemovedArgs(CrossSection, oldPnt));
        oldPnt.Dispose();
        _surfIntPnts.Remove(oldPnt);
      }
    }

    void _findAnnotationsForSlice()
    {
      IXSectAnnotation[] anns = _section.getAnnotations();
      foreach (IXSectAnnotation _ann in anns)
      {
        XSectAnnotation ann = _ann as XSectAnnotation;
        notifyNewAnnotation(ann);
      }
    }
    /// <summary>
    /// An annotation already on this slice is ignored. Otherwise it is added only when it has at
    /// least one coordinate and the first one lies on the segment within ToleranceUser; later
    /// coordinates are not checked.
    /// </summary>
    internal void notifyNewAnnotation(XSectAnnotation ann)
    {
      if (sliceContainsAnnotation(ann))
        return;
      IList<Point3MD> coords = ann.getBaseCoords();
      if (coords.Count > 0 && isPntOnSlice(coords[0].ToPoint2()))
      {
        XSectSliceAnnotation sliceAnn = new XSectSliceAnnotation(this, ann);
        _annotations.Add(sliceAnn);
        if (NotifySliceEvents != null)
          NotifySliceEvents(this, new XSectEventNewArgs(CrossSection, ann));
      }
    }
    /// <summary>
    /// Removes without firing an event. Annotation Dispose relies on this to shrink _annotations in
    /// the Dispose loop.
    /// </summary>
    internal void notifyAnnotationRemoved(XSectSliceAnnotation ann)
    {
      _annotations.Remove(ann);
    }

    /// <summary>
    /// An old point is a candidate only when its kind fits the model point's boundary: fault
    /// boundaries pair with BOP points, unconformity contacts with unconformity points, and any
    /// other boundary with points of neither kind. matches then decides.
    /// </summary>
    void _findIntPntsForSlicePnt(cosmo.CrossSection.IntersectionPoint slicePnt,
      IEnumerable<XSectPointInt> oldPnts,
      List<XSectPointInt> intPnts)
    {
      foreach (XSectPointInt oldPnt in oldPnts)
      {
        if (oldPnt is IXSectPointIntBOP && !(slicePnt.getBoundary() is Faulting))
          continue;
        else if (slicePnt.getBoundary() is Faulting && !(oldPnt is IXSectPointIntBOP))
          continue;
        else if (oldPnt is IXSectPointIntUnconf && !(slicePnt.getBoundary() is UnconformityContact))
          continue;
        else if (slicePnt.getBoundary() is UnconformityContact && !(oldPnt is IXSectPointIntUnconf))
          continue;

        if (oldPnt.matches(slicePnt))
          intPnts.Add(oldPnt);
      }
    }

    /// <summary>
    /// Matches by surface system id rather than by reference, and returns the first such curve.
    /// </summary>
    private XSectSliceSurfCurve _findSliceCurve(cosmo.Surface surf)
    {
      foreach (XSectSliceSurfCurve line in _surfIntCrvs)
      {
        if (line.SurfaceSystemId == surf.getSystemId())
        {
          return line;
        }
      }
      return null;
    }
    /// <summary>
    /// A null surface returns every intersection point; otherwise the points that include the
    /// surface are returned.
    /// </summary>
    private XSectPointInt[] _findIntersectionPoints(cosmo.Surface surf)
    {
      List<XSectPointInt> pnts = new List<XSectPointInt>();
      foreach (XSectPointInt pnt in _surfIntPnts)
      {
        if (surf == null || pnt.includesSurface(surf))
        {
          pnts.Add(pnt);
        }
      }
      return pnts.ToArray();
    }

    /// <summary>
    /// Finds pnt by reference in the point lists of the surface's intersection curve, returning
    /// that list and setting idx to the position. With no match it returns null and idx -1. The
    /// surface must have a curve on this slice, since crv is used without a null check.
    /// </summary>
    internal List<XSectPoint> findPoint(XSectPoint pnt,
      Surface surf, ref int idx)
    {
      IXSectSliceSurfCurve crv = findIntersectionCrv(surf.getSystemId());
      List<List<XSectPoint>> crvPts = new List<List<XSectPoint>>();
      crv.findIntersectionCurves(crvPts);
      foreach (var crvPt in crvPts)
      {
        for (int crvPtIdx = 0; crvPtIdx < crvPt.Count; crvPtIdx++)
        {
          if (crvPt[crvPtIdx] == pnt)
          {
            idx = crvPtIdx;
            return crvPt;
          }
        }
      }
      idx = -1;
      return null;
    }
    /// <summary>
    /// A wellSystemId of -1 means any well; a specific id adds nothing unless the slice has that
    /// well as a wellbore end. A null surface gathers from every curve. Hang points are then added
    /// when they match the surface by reference and the well by system id.
    /// </summary>
    internal void findSoftWellPoints(int wellSystemId,
      Surface surf, List<XSectPointSoft> softPoints)
    {
      // Find the points that fall onto the surface
      if (wellSystemId != -1 && isDerivedFrom(wellSystemId) == false)
        return;
      _updateModel();
      if (surf != null)
      {
        XSectSliceSurfCurve line = findIntersectionCrv(surf.getSystemId()) as XSectSliceSurfCurve;
        if (line != null)
        {
          softPoints.AddRange(line.findSoftWellPoints(wellSystemId));
        }
      }
      else
      {
        foreach (XSectSliceSurfCurve line in _surfIntCrvs)
        {
          softPoints.AddRange(line.findSoftWellPoints(wellSystemId));
        }
      }

      // Add all of the hang points as well, if any exist
      foreach (XSectPointSoft hang in _surfHangPoints)
      {
        if (hang == null)
          continue;
        if ((surf == null) || (surf != null && hang.Surface == surf))
        {
          if (wellSystemId == -1 ||
            ((wellSystemId != -1) && (hang.Well.getSystemId() == wellSystemId)))
          {
            softPoints.Add(hang);
          }
        }
      }
    }
    //
    // The package is to be used internally.
    //
    //-------------------------------------------------------------------
    //
    internal void fireNotifySlice(XSectEventArgs args)
    {
      if (NotifySliceEvents != null)
        NotifySliceEvents(this, args);
    }
    private void fireChangedSlice()
    {
      fireNotifySlice(new XSectEventChangedArgs(CrossSection, this));
    }
    //-------------------------------------------------------------------
    //
    // Manages changes to surfaces in the model.
    //
    private void _handleSurfaceChange(Surface surf)
    {
      // Notify all of the surface points and intersection curve points
      if (surf == null)
      {
        foreach (var surfPnts in _surfPnts)
        {
          surfPnts.notifyTransformChanged();
        }
      }
      else
      {
        foreach (var surfPnts in _surfPnts)
        {
          if (surfPnts.SurfaceCache.Surface.EqualsCosmo(surf))
          {
            surfPnts.notifyTransformChanged();
          }
        }
      }

      // notify all of the lines
      foreach (XSectSliceSurfCurve line in _surfIntCrvs)
      {
        line.notifySurfaceChanged(surf);
      }

      // find the unattached well points and notify
      IXSectPointWelltop[] wellPts = findUnattachedWellPoints(null);

      foreach (IXSectPointWelltop _wellPt in wellPts)
      {
        XSectPointWelltop wellPt = _wellPt as XSectPointWelltop;
        wellPt.notifyTransformChanged();
      }

      // Find the related intersection points
      {
        XSectPointInt[] intPnts = _findIntersectionPoints(surf);
        foreach (XSectPointInt intPt in intPnts)
        {
          intPt.notifySurfaceChanged();
        }

        InvalidateSlice();
      }
    }
    /// <summary>
    /// Fires the changed event only on the transition from current to stale, so repeated
    /// invalidations before the next update fire once.
    /// </summary>
    private void InvalidateSlice()
    {
      if (_upToDate)
      {
        _upToDate = false;
        // Notify everything
        fireChangedSlice();
      }
    }
    internal void notifySurfaceChange(cosmo.Surface surf)
    {
      _handleSurfaceChange(surf);
    }

    internal void notifySurfaceRemoved(XSectSurface xSectSurface)
    {
      // Iterating over a copy allows removal during the loop. The removed set is disposed, as in
      // _updateSurfacePoints.
      foreach (XSectSliceSurfPoints surfPnts in _surfPnts.ToList())
      {
        if (surfPnts.SurfaceCache == xSectSurface)
        {
          surfPnts.Dispose();
          _surfPnts.Remove(surfPnts);
        }
      }
      notifySurfaceChange(xSectSurface.Surface);
    }

    /// <summary>
    /// Removing the curve from the observed collection also unhooks child_Notify; the curve itself
    /// is not disposed here.
    /// </summary>
    public void handleRemoveWellCurve(XSectSliceWellCurve crv)
    {
      _wellCurves.Remove(crv);
    }

    public void handleRemoveProjectedPoint(XSectPoint pnt)
    {
      _projectedPoints.Remove(pnt);
    }

    public void handleAddProjectedPoint(XSectPoint pnt)
    {
      // The section's transform is refreshed before the projected point is registered. A point is
      // added only once.
      _section.notifyTransformChanged();
      if (!_projectedPoints.Contains(pnt))
        _projectedPoints.Add(pnt);
    }
    /// <summary>
    /// Get the projected points
    /// </summary>
    public IXSectPoint[] findProjectedPoints()
    {
      var projPts = _projectedPoints.Select(proj => proj.getBaseCoords()).ToList();
      var ptsIncluded = getCrossSection().Model.getIncludedPointsExt(projPts);
      List<IXSectPoint> ptsOnSlice = new List<IXSectPoint>(ptsIncluded.Count);
      for (int ptIdx = 0; ptIdx < ptsIncluded.Count; ptIdx++)
      {
        ptsOnSlice.Add(_projectedPoints[ptsIncluded[ptIdx]]);
      }
      return ptsOnSlice.ToArray();
    }
    /// <summary>
    /// is the incoming surface in this model?
    /// </summary>
    public bool isSurfInModel(Surface surf)
    {
      if (_section == null || _section.Model == null)
        return false;
      return _section.Model.isSurfInModel(surf);
    }

    /// <summary>
    /// Brings the model up to date, then asks the curve for one surface, or every curve when surf
    /// is null, for the restored tops it includes for the given well.
    /// </summary>
    internal void findIncludedRestoredTops(Surface surf, int wellSystemId, List<IXSectPointRestoredTop> restoredTops)
    {
      _updateModel();
      List<IXSectSliceSurfCurve> surfCurvs = new List<IXSectSliceSurfCurve>();
      if (surf != null)
      {
        IXSectSliceSurfCurve crv = findIntersectionCrv(surf.getSystemId());
        if (crv != null)
          surfCurvs.Add(crv);
      }
      else
      {
        surfCurvs.AddRange(findIntersectionCrvs());
      }
      foreach (XSectSliceSurfCurve surfCurv in surfCurvs)
      {
        restoredTops.AddRange(surfCurv.findIncludedRestoredTops(wellSystemId));
      }
    }

    /// <summary>
    /// Hang points are appended without a duplicate check and are dropped again at the end of
    /// notifyTransformBegin.
    /// </summary>
    internal void addWellHangPoint(XSectPointSoft pnt)
    {
      _surfHangPoints.Add(pnt);
    }

    internal void clearWellHangPoints()
    {
      _surfHangPoints.Clear();
    }

    internal XSectPointSoft[] getWellHangPoints()
    {
      return _surfHangPoints.ToArray();
    }
    //-------------------------------------------------------------------
    //
    // Call this function before transforming the Section.
    //
    internal void notifyTransformBegin()
    {
      _updateModel();
      if (_upperTrimCrv != null)
        _upperTrimCrv.notifyTransformBegin();
      if (_lowerTrimCrv != null)
        _lowerTrimCrv.notifyTransformBegin();
      foreach (XSectSliceSurfCurve surfCrv in _surfIntCrvs)
        surfCrv.notifyTransformBegin();

      foreach (XSectSlicePatch patch in _patches)
        patch.notifyTransformBegin();

      foreach (XSectSliceWellCurve wellPnts in _wellCurves)
        wellPnts.notifyTransformBegin();

      foreach (XSectPointInt surfIntPnt in _surfIntPnts)
        surfIntPnt.notifyTransformBegin();

      foreach (XSectSliceSurfPoints slPnts in _surfPnts)
      {
        foreach (XSectPointSurf surfPnt in slPnts.Points)
        {
          surfPnt.notifyTransformBegin();
        }
      }

      foreach (XSectSliceAnnotation ann in _annotations)
        ann.notifyTransformBegin();

      if (_defObj1 != null
          && _defObj1 is XSectDefObjWellbore)
      {
        IXSectPointWelltop[] pnts = _section.findWellPoints((_defObj1 as XSectDefObjWellbore).Well);
        foreach (IXSectPointWelltop _pnt in pnts)
        {
          XSectPointWelltop pnt = _pnt as XSectPointWelltop;

          if (pnt.pntIsOnSlice(this))
          {
            pnt.notifyTransformBegin();
          }
        }
      }

      if (_defObj2 != null
          && _defObj2 is XSectDefObjWellbore)
      {
        IXSectPointWelltop[] pnts =
          _section.findWellPoints((_defObj2 as XSectDefObjWellbore).Well);
        foreach (IXSectPointWelltop _pnt in pnts)
        {
          XSectPointWelltop pnt = _pnt as XSectPointWelltop;
          if (pnt.pntIsOnSlice(this))
          {
            pnt.notifyTransformBegin();
          }
        }
      }

      foreach(IXSectTransformablePoint projPnt in _projectedPoints)
      {
        projPnt.notifyTransformBegin();
      }
      clearWellHangPoints();
    }
    //-------------------------------------------------------------------
    //
    // Call this function after transforming the Section.
    //
    internal void notifyTransformComplete()
    { 
      if (_upperTrimCrv != null)
        _upperTrimCrv.notifyTransformComplete();
      if (_lowerTrimCrv != null)
        _lowerTrimCrv.notifyTransformComplete();
      foreach (XSectSliceSurfCurve surfCrv in _surfIntCrvs)
        surfCrv.notifyTransformComplete();

      foreach (XSectSlicePatch patch in _patches)
        patch.notifyTransformComplete();

      foreach (XSectSliceWellCurve wellPnts in _wellCurves)
        wellPnts.notifyTransformComplete();

      foreach (XSectPointInt surfIntPnt in _surfIntPnts)
        surfIntPnt.notifyTransformComplete();

      foreach (XSectSliceSurfPoints slPnts in _surfPnts)
      {
        foreach (XSectPointSurf surfPnt in slPnts.Points)
        {
          surfPnt.notifyTransformComplete();
        }
      }

      foreach (XSectSliceAnnotation ann in _annotations)
        ann.notifyTransformComplete();

      if (_defObj1 != null
          && _defObj1 is XSectDefObjWellbore)
      {
        IXSectPointWelltop[] pnts = _section.findWellPoints((_defObj1 as XSectDefObjWellbore).Well);
        foreach (IXSectPointWelltop _pnt in pnts)
        {
          XSectPointWelltop pnt = _pnt as XSectPointWelltop;

          if (pnt.pntIsOnSlice(this))
          {
            pnt.notifyTransformComplete();
          }
        }
      }

      if (_defObj2 != null
          && _defObj2 is XSectDefObjWellbore)
      {
        IXSectPointWelltop[] pnts = _section.findWellPoints((_defObj2 as XSectDefObjWellbore).Well);
        foreach (IXSectPointWelltop _pnt in pnts)
        {
          XSectPointWelltop pnt = _pnt as XSectPointWelltop;

          if (pnt.pntIsOnSlice(this))
          {
            pnt.notifyTransformComplete();
          }
        }
      }
      foreach (IXSectTransformablePoint projPnt in _projectedPoints)
      {
        projPnt.notifyTransformComplete();
      }
      foreach (XSectPointSoft hangPnt in _surfHangPoints)
      {
        hangPnt.notifyTransformComplete();
      }
    }
    //-------------------------------------------------------------------
    //
    // Call this function while the Section is moving.
    //
    internal void notifyTransformChanged()
    {
      if (_upperTrimCrv != null)
        _upperTrimCrv.notifyTransformChanged();
      if (_lowerTrimCrv != null)
        _lowerTrimCrv.notifyTransformChanged();
      foreach (XSectSliceSurfCurve surfCrv in _surfIntCrvs)
        surfCrv.notifyTransformChanged();

      foreach (XSectSlicePatch patch in _patches)
        patch.notifyTransformChanged();

      foreach (XSectSliceWellCurve wellPnts in _wellCurves)
        wellPnts.notifyTransformChanged();

      foreach (XSectPointInt surfIntPnt in _surfIntPnts)
        surfIntPnt.notifyTransformChanged();

      foreach (XSectSliceSurfPoints slPnts in _surfPnts)
      {
        foreach (XSectPointSurf surfPnt in slPnts.Points)
        {
          surfPnt.notifyTransformChanged();
        }
      }

      foreach (XSectSliceAnnotation ann in _annotations)
        ann.notifyTransformChanged();

      foreach (IXSectTransformablePoint projPnt in _projectedPoints)
        projPnt.notifyTransformChanged();
    }
    //-------------------------------------------------------------------
    //
    // Call this function when a well top is removed from the slice.
    //
    internal void notifyWelltopRemovedFromSlice(XSectPointWelltop top)
    {
      IXSectSliceSurfCurve curve = findIntersectionCrv(top.Surface.getSystemId());
      if (curve != null)
      {
        (curve as XSectSliceSurfCurve).notifyWelltopRemovedFromSlice(top);
      }
    }

    /// <summary>
    /// Returns an empty array; the slice draws nothing itself.
    /// </summary>
    public int[] draw(melvaVioCommon.mbViewer viewer)
    {
      return new int[0];
    }
  }
}

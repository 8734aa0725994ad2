using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using gsSS3DUtils;
using mbCommonObjects;
using DORRORIA.smartSECTION3D.ZalveRen.Common;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection {
/// <summary>
/// an XSection object represents a cross section defined by a set of wellbores,
/// polylines and points. It is a delegating facade over the xSection object in
/// gsSS3DUtils.
/// </summary>
public class XSection : IXSection, IDisposable, IDbgViewable, IMbObserver
{
  //This class wraps up the Model code
  private XSectEventHandler _notify;
  private mbProject _project;
  private gsSS3DUtils.xSection _section;
  private SS3DMbObserver _observer;
  private XSectTransformEngine _transEngine;
  private bool _findSoftWellPoints;
  private ArrayList _slices = new ArrayList();
  private ArrayList _pathObjects = new ArrayList();
  private ArrayList _wellTops = new ArrayList();
  private ArrayList _annotations = new ArrayList();
  private ArrayList _curves = new ArrayList();
  private ArrayList _faultCones = new ArrayList();
  private ArrayList _projectedWells = new ArrayList();

  /// <summary>
  /// Creates a new cross section for the given project
  /// </summary>
  /// <param name="project">the project this cross section belongs to</param>
  public XSection(mbProject project)
  {
    _project = project;
    _observer = new SS3DMbObserver(this, new mbObservable[] { _project });
    _transEngine = new XSectTransformEngine(this);
    _section = new gsSS3DUtils.xSection(project);
    _section.Notify += new XSectionEventHandler(_section_Notify);
    _section.NotifyModelReset += new XSectionModelResetHandler(_section_NotifyModelReset);
  }

  /// <summary>
  /// Adds an event handler that will be called whenever something 
  /// happens to the cross section
  /// </summary>
  public event XSectEventHandler Notify
  {
    [MethodImpl(MethodImplOptions.Synchronized)]
    add
    {
      _notify += value;
    }
    [MethodImpl(MethodImplOptions.Synchronized)]
    remove
    {
      _notify -= value;
    }
  }

  /// <summary>
  /// The mbProject for this IXSection
  /// </summary>
  public mbProject Project
  {
    get { return _project; }
  }

  /// <summary>
  /// Controls whether soft well points get added to the cross section or not.
  /// </summary>
  public bool AddSoftWellPoints
  {
    get { return _findSoftWellPoints; }
    set 
    { 
      if (value != _findSoftWellPoints)
      {
        _findSoftWellPoints = value;
        foreach (XSectSlice slice in _slices)
          slice.notifyFindSoftWellPntsChanged(value);
      }
    }
  }

  /// <summary>
  /// Controls whether or not the cross section decimates the model. Default is true.
  /// To improve performance (and decrease accuracy) use decimate = true.
  /// </summary>
  public bool Decimate
  {
    get 
    {
      if (_section != null) return _section.decimate();
      return false;
    }
    set
    {
      if (_section != null) _section.setDecimate( value );
    }
  }

  /// <summary>
  /// Replaces the path that defines this xsection. The parameter is an
  /// array of IXSectionDefObj - a collection of wellbores, points, and polylines
  /// that define an xsection. The elements in the array must be in the order 
  /// that they appear in the section.
  /// </summary>
  public void replacePath( IXSectDefObj[] path )
  {
    // Soft tops are cached per well and depend on the path, so every path change clears them
    // before slices are rebuilt.
    _clearCachedSoftWellPoints();

    foreach (XSectSlice slice in _slices)
      slice.Dispose();
    _slices.Clear();

    foreach( WellTopsCollection coll in _wellTops )
      coll.Dispose();
    _wellTops.Clear();


    // Handlers are detached first so objects leaving the path stop calling back; each incoming
    // object gets its handler inside addToPath.
    foreach (IXSectDefObj obj in _pathObjects)
      obj.Notify -= _notifyDefObjs;
    _pathObjects.Clear();


    foreach( IXSectDefObj obj in path )
    {
      // Curve and well-top updates are held back while objects are added one at a time and run
      // once at the end.
      addToPath( obj, false );
    }
    _updateLOS();
    _updateIncludedObjects();
  }
  
  /// <summary>
  /// Pushes the current slice endpoints to the model as the line of section, then tells projected
  /// wells and all dependants that the transform has changed. Does nothing once the model has been
  /// disposed.
  /// </summary>
  private void _updateLOS()
  {
    if (_section != null)
    {
      double[] losPath = findPathCoords();
      _section.setLineOfSection(losPath);

      foreach (XSectProjectedWell projWell in _projectedWells)
        projWell.notifyLOSChanged();

      this.notifyTransformChanged();
    }
  }

  /// <summary>
  /// Adds the given object to the end of the path. The object should define a 
  /// wellbore, polyline, or policurve.
  /// </summary>
  /// <param name="obj">a new IXSectDefObj to add to the XSection</param>
  public void addToPath( IXSectDefObj obj)
  {
    this.addToPath(obj, true);
  }
  
  /// <summary>
  /// Adds the given object to the end of the path. The object should define a
  /// wellbore, polyline, or policurve.
  /// </summary>
  /// <param name="obj">a new IXSectDefObj to add to the XSection</param>
  /// <param name="updateCurveItems">determines whether the curve items get recomputed</param>
  public void addToPath(IXSectDefObj obj, bool updateCurveItems)
  {
    _clearCachedSoftWellPoints();
    obj.Notify += _notifyDefObjs;
    this._pathObjects.Add(obj);
    if (obj is XSectDefObjWellbore || obj is XSectDefObjWellPoint)
      _createWellPoints(obj);

    if (_pathObjects.Count > 1)
    {
      IXSectDefObj obj1 = _pathObjects[_pathObjects.Count - 2] as IXSectDefObj;
      IXSectDefObj obj2 = _pathObjects[_pathObjects.Count - 1] as IXSectDefObj;
      // Only the newest object's own segments are created here; the previous object's segments
      // already exist from when it was added, so just the joining slice is new.
      _createSlices(obj1, false, obj2, true, -1);
    }
    else _createSlices(_pathObjects[_pathObjects.Count-1] as IXSectDefObj, true, null, false, -1);

    _updateLOS();

    if (updateCurveItems)
      _updateIncludedObjects();
  }

  /// <summary>
  /// Removes the given object from the path. This object must previously
  /// have been added and not yet removed.
  /// </summary>
  /// <param name="obj">The object to remove from the XSection path</param>
  public void removeFromPath(IXSectDefObj obj)
  {
    this.removeFromPath(obj, true);
  }
  
  /// <summary>
  /// Removes the given object from the path. This object must previously
  /// have been added and not yet removed.
  /// </summary>
  /// <param name="obj">The object to remove from the XSection path</param>
  ///<param name="updateCurveItems">determines whether the curve items get removed</param>
  public void removeFromPath(IXSectDefObj obj, bool updateCurveItems)
  {
    if (_pathObjects.Contains(obj))
    {
      _clearCachedSoftWellPoints();

      int objIndex = _pathObjects.IndexOf(obj);

      IXSectDefObj obj1 = _pathObjects[objIndex] as IXSectDefObj;
      IXSectDefObj obj2 = null;
      IXSectDefObj obj3 = null;

      if (objIndex > 0)
      {
        obj2 = _pathObjects[objIndex - 1] as IXSectDefObj;
      }
      if (objIndex < _pathObjects.Count - 1)
      {
        obj3 = _pathObjects[objIndex + 1] as IXSectDefObj;
      }

      // Stays 0 when the object has no predecessor; it is only used when both neighbours exist,
      // and then it is always set from the predecessor's joining slice.
      int sliceIdx = 0;
      if (obj2 != null)
      {
        sliceIdx = _removeSliceBetween(obj2, obj1);
      }
      if (obj3 != null)
        _removeSliceBetween(obj1, obj3);

      // Removes the object's own segments after its joining slices are gone.
      _removeSlices(obj1);

      if (obj2 != null && obj3 != null)
      {
        // Once the object in the middle is gone, its two neighbours are joined directly, and the
        // new slice goes into the slot the old left joining slice occupied so slice order still
        // follows path order.
        _createSlices(obj2, false, obj3, false, sliceIdx);
      }

      // The object leaves _pathObjects only after its slices are handled, because the slice
      // lookups above rely on its index in the path.
      _pathObjects.Remove(obj);
      obj.Notify -= _notifyDefObjs;
      // Well tops for the well are dropped only when no other wellbore in the path still refers to
      // the same well.
      if (obj is XSectDefObjWellbore)
        _notifyWellboreRemoved( (obj as XSectDefObjWellbore).Well );
 
      _updateLOS();

      if (updateCurveItems)
        _updateIncludedObjects();
    }
  }

  /// <summary>
  /// Inserts a new object into the path, after the specified object. If the
  /// specified object doesn't exist or has been removed from the path, this method
  /// will just add the object to the end of the path.
  /// </summary>
  /// <param name="newObj">The object to add into the path</param>
  /// <param name="afterObj">The object is inserted into the path after this object</param>
  /// <returns>true if the object was successfully added into the path</returns>
  public bool insertIntoPath( IXSectDefObj newObj, IXSectDefObj afterObj)
  {
    return this.insertIntoPath( newObj, afterObj, true );
  }

  /// <summary>
  /// Inserts a new object into the path, after the specified object. If the
  /// specified object doesn't exist or has been removed from the path, this method
  /// will just add the object to the end of the path.
  /// </summary>
  /// <param name="newObj">The object to add into the path</param>
  /// <param name="afterObj">The object is inserted into the path after this object</param>
  /// <param name="updateCurveItems">determines whether the curve items get recomputed</param>
  /// <returns>true if the object was successfully added into the path</returns>
  public bool insertIntoPath(IXSectDefObj newObj, IXSectDefObj afterObj, bool updateCurveItems)
  {
    _clearCachedSoftWellPoints();

    if ((newObj is XSectDefObjWellbore || newObj is XSectDefObjWellPoint) &&
        (afterObj == null || _pathObjects.Contains(afterObj)))
      _createWellPoints(newObj);

    if (afterObj == null)
    {
      IXSectDefObj afterObj2 = null;
      if (_pathObjects.Count > 0)
        afterObj2 = _pathObjects[0] as IXSectDefObj;
      // A null afterObj puts the new object at the front: its own segments come first, then a
      // joining slice to the old first object, from slice index 0. With an empty path afterObj2 is
      // null, so only the new object's own segments are created.
      _createSlices(newObj, true, afterObj2, false, 0);
      _pathObjects.Insert(0, newObj);
      newObj.Notify += _notifyDefObjs;


      _updateLOS();

      if (updateCurveItems)
        _updateIncludedObjects();
      return true;
    }
    else if (_pathObjects.Contains(afterObj))
    {
      int afterObjIndex = _pathObjects.IndexOf(afterObj);
      if (afterObjIndex + 1 < _pathObjects.Count)
      {
        // The object goes between afterObj and its successor: the old joining slice is removed,
        // then afterObj→newObj (with newObj's own segments) and newObj→successor are created at
        // the freed index, keeping slice order the same as path order.
        int sliceIdx = _removeSliceBetween(afterObj, _pathObjects[afterObjIndex + 1] as IXSectDefObj);
        sliceIdx = _createSlices(afterObj, false, newObj, true, sliceIdx);
        _createSlices(newObj, false, _pathObjects[afterObjIndex + 1] as IXSectDefObj, false, sliceIdx);
        // Inserted into _pathObjects only after the slices are built, since the successor is read
        // at afterObjIndex + 1 above.
        _pathObjects.Insert(afterObjIndex + 1, newObj);
        newObj.Notify += _notifyDefObjs;


        _updateLOS();

        if (updateCurveItems)
          _updateIncludedObjects();
        return true;
      }
      else
      {
        // When afterObj is last in the path, the new object is simply appended.
        addToPath(newObj, updateCurveItems);
        return true;
      }
    }
    else return false;
  }

  /// <summary>
  /// Returns the sequence of IXSectDefObj that comprise the path of this section.
  /// </summary>
  /// <returns>An array of IXSectDefObj representing the XSection path</returns>
  public IXSectDefObj[] findPath()
  {
    IXSectDefObj[] path = new IXSectDefObj[this._pathObjects.Count];
    _pathObjects.CopyTo(path);
    return path;
  }

  /// <summary>
  /// Returns the path of this cross section in X-Y coordinates
  /// </summary>
  /// <returns>a double array of x and y coordinates</returns>
  public double[] findPathCoords()
  {
    // The start point is taken from the first slice only; after that each slice adds only its end
    // point, because adjacent slices share endpoints. Three slices give 4 points, or 8 doubles.
    // With no slices the result is empty.
    mbDoubleVector doubVec = new mbDoubleVector();
    bool firstOne = false;
    foreach (XSectSlice slice in _slices)
    {
      if (firstOne == false)
      {
        doubVec.AddRange( slice.findStartPoint() ); 
        firstOne = true;
      }
      doubVec.AddRange( slice.findEndPoint() ); 
    }
    double[] path = new double[doubVec.Count];
    doubVec.CopyTo(path);
    return path;
  }

  /// <summary>
  /// Tests whether the passed in well is part of the cross section path
  /// </summary>
  /// <param name="well">The well to test</param>
  /// <returns>true if the well is in the path</returns>
  public bool pathContainsWell( mbWell well )
  {
    foreach (IXSectDefObj obj in _pathObjects)
    {
      XSectDefObjWellbore wellObj = obj as XSectDefObjWellbore;
      if (wellObj != null && wellObj.Well == well)
        return true;
    }
    return false;
  }


  /// <summary>
  /// Projects a point onto the path of the section
  /// </summary>
  /// <param name="projPnt">a double array representing the user space coordinates of the point to project</param>
  /// <param name="losProjPnt">a double array that will receive the user space coordinates of the point after projection</param>
  /// <returns>true if the projection was successful, false if it was unable to compute the projection</returns>
  public bool findBestOrthProjection(double[] projPnt, double[] losProjPnt)
  {
    bool retVal = false;
    if (_section != null)
    {
      double[] tmp = projPnt.Clone() as double[];
      this.Project.getCoordSystem().toModelSpace2(tmp);
      retVal = _section.findBestOrthProjection(tmp, losProjPnt);
      this.Project.getCoordSystem().toUserSpace2(losProjPnt);
    }
    return retVal;
  }

  /// <summary>
  /// Determines whether each given point is "on" the path or not.
  /// The parameter is an array of double that stores the coords of a point.
  /// The x-coord of point 0 starts at index 0 in the array, the y-coord of 
  /// that point at index 1, z-coord of that point at index 2
  /// then the x, y, z coords of the next point. This pnts array order should
  /// be xyz xyz xyz xyz, etc.
  /// The return value is an array of booleans, one for each point, indicating 
  /// whether the point is on the section or not, in the order the points are
  /// listed in pnts.
  /// </summary>
  /// <param name="pnts">the array of points</param>
  /// <returns>true if the points are on the path, false otherwise</returns>
  public bool[] arePntsOnPath( double[] pnts )
  {
    if (_section != null)
    {
      // The search brush is the widest wellbore tolerance in the path, passed on doubled. With no
      // wellbores it falls back to 1.0, so a wellbore tolerance of 25 gives a width of 50 and no
      // wellbores gives 2.0.
      double brushSize = 0;
      foreach (IXSectDefObj obj in _pathObjects)
      {
        XSectDefObjWellbore wbObj = obj as XSectDefObjWellbore;
        if (wbObj != null)
        {
          brushSize = Math.Max(brushSize, wbObj.ToleranceMeters);
        }
      }
      // some of the paths might not have wellbores at all ...
      if (brushSize == 0)
        brushSize = 1.0;
      // The caller's array is cloned so the conversion to model space does not change it.
      double[] tmp = pnts.Clone() as double[];
      this.Project.getCoordSystem().toModelSpace( tmp, 3 );
      return _section.arePntsOnPath( tmp, 2.0*brushSize );
    }
    return new bool[0];
  }
  
  /// <summary>
  /// Sets the z range of the cross section
  /// </summary>
  /// <param name="minZ">the minimum z value of the cross section</param>
  /// <param name="maxZ">the maximum z value of the cross section</param>
  public void setZRange(double minZ, double maxZ)
  {
    if (_section != null)
    {
      // Any clipping surfaces are cleared before a fixed z range is applied, so the new range
      // replaces whatever clipping was set.
      this.clearLowerClippingSurface();
      this.clearUpperClippingSurface();
      // Both limits are converted to model space on their own; their order is passed through
      // unchanged.
      double minZms = minZ;
      double maxZms = maxZ;
      this.Project.getCoordSystem().toModelSpaceZ( ref minZms );
      this.Project.getCoordSystem().toModelSpaceZ( ref maxZms );
      _section.setZRange( minZms, maxZms );
    }
  }

  /// <summary>
  /// Gets the current z range of the cross section
  /// </summary>
  /// <param name="minZ">the current min z value of the cross section</param>
  /// <param name="maxZ">the current max z value of the cross section</param>
  /// <returns>false if the z range hasn't been set, true otherwise.</returns>
  public bool getZRange(ref double minZ, ref double maxZ)
  {
    if (_section == null) return false;

    double minLocal = 0;
    double maxLocal = 0;
    bool retVal = _section.getZRange( ref minLocal, ref maxLocal);
    if (retVal)
    {
      this.Project.getCoordSystem().toUserSpaceZ( ref minLocal );
      this.Project.getCoordSystem().toUserSpaceZ( ref maxLocal );
      minZ = minLocal;
      maxZ = maxLocal;
    }
    return retVal;
  }

  /// <summary>
  /// Tests whether a custom z range has been set on this cross section
  /// </summary>
  /// <returns>false if a z range hasn't been set</returns>
  public bool zBoundarySet()
  {
    return (_section != null) && _section.zBoundarySet();
  }

  /// <summary>
  /// Clears any z ranges that have been set on this xsection
  /// </summary>
  public void clearZBoundary()
  {
    if (_section != null) _section.clearZBoundary();
  }

  /// <summary>
  /// Sets an upper clipping surface and a number of feet above that surface.
  /// When set, only portions of the xsection above this clipping
  /// surface (plus a little bit) will be included in computations and drawn as part
  /// of the xsection.
  /// </summary>
  /// <param name="surf">The surface to stay above</param>
  /// <param name="feetAbove">How far the surface clipping plane should be above the given surface</param>
  public void setUpperClippingSurface(mbSurfaceFeature surf, double feetAbove)
  {
    if( _section != null )
    {
      // Only a distance is converted here, scaled rather than shifted, because the interval is
      // relative to the surface and not an absolute depth.
      double intervalInMS = feetAbove;
      Project.getCoordSystem().scaleZDistToMS( ref intervalInMS );
      _section.setUpperClippingSurface(surf, intervalInMS);
    }
  }

  /// <summary>
  /// Gets the current upper clipping surface settings
  /// </summary>
  /// <param name="surf">will receive the upper clipping surface</param>
  /// <param name="feetAbove">will receive the interval in user space (currently ft or meters)</param>
  /// <returns>false if there is no upper clipping surface</returns>
  public bool getUpperClippingSurface(ref mbSurfaceFeature surf, ref double feetAbove)
  {
    if (_section != null)
    {
      double interval = 0;
      mbSurfaceFeature retSurf = _section.getUpperClippingSurface( ref interval );
      if (retSurf != null)
      {
        Project.getCoordSystem().scaleZDistToUS( ref interval );
        feetAbove = interval;
        surf = retSurf;
        return true;
      }
    }
    return false;

  }

  /// <summary>
  /// Clears any upper clipping surface on this section.
  /// </summary>
  public void clearUpperClippingSurface()
  {
    if (_section != null) _section.clearUpperClippingSurface();
  }

  /// <summary>
  /// Sets a lower clipping surface and a number of feet below that surface. When set,
  /// only portions of the xsection below this clipping surface (plus a little bit)
  /// will be included in computations and drawn as part of the xsection.
  /// </summary>
  /// <param name="surf">The surface to stay below</param>
  /// <param name="feetBelow">How far below the given surface the clipping plane should be</param>
  public void setLowerClippingSurface(mbSurfaceFeature surf, double feetBelow)
  {
    if (_section != null)
    {
      double dist = feetBelow;
      Project.getCoordSystem().scaleZDistToMS( ref dist );
      _section.setLowerClippingSurface(surf, dist);
    }
  }

  /// <summary>
  /// Clears any lower clipping surface set on this section.
  /// </summary>
  public void clearLowerClippingSurface()
  {
    if (_section != null) _section.clearLowerClippingSurface();
  }

  /// <summary>
  /// Gets the current lower clipping surface settings
  /// </summary>
  /// <param name="surf">will receive the lower clipping surface</param>
  /// <param name="feetBelow">will receive the interval in user space (currently ft or meters)</param>
  /// <returns>false if there is no lower clipping surface</returns>
  public bool getLowerClippingSurface(ref mbSurfaceFeature surf, ref double feetBelow)
  {
    if (_section != null)
    {
      double interval = 0;
      mbSurfaceFeature retSurf = _section.getLowerClippingSurface( ref interval );
      if (retSurf != null)
      {
        this.Project.getCoordSystem().scaleZDistToUS( ref interval );
        feetBelow = interval;
        surf = retSurf;
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Tests whether any clipping surfaces (upper or lower) have been set.
  /// </summary>
  /// <returns>false if no clipping surfaces are set</returns>
  public bool hasClipping()
  {
    return (_section != null) && _section.hasClipping();
  }

  /// <summary>
  /// Tests whether an upper clipping surface has been set.
  /// </summary>
  /// <returns>false if no upper clipping surface is set</returns>
  public bool hasUpperClipping()
  {
    return (_section != null) && _section.hasUpperClipping();
  }

  /// <summary>
  /// Tests whether a lower clipping surface has been set.
  /// </summary>
  /// <returns>false if no lower clipping surface is set</returns>
  public bool hasLowerClipping()
  {
    return (_section != null) && _section.hasLowerClipping();
  }

  /// <summary>
  /// queries this xsection to determine which of the pnts should be included.
  /// The parameter is an array of double that stores the coords of a point.
  /// The x-coord of point 0 starts at index 0 in the array, the y-coord of 
  /// that point at index 1, z-coord of that point at index 2
  /// then the x, y, z coords of the next point. This coords array order should
  /// be xyz xyz xyz xyz, etc. 
  /// The return value is an array of ints that tell which of the passed in pnts
  /// are included in this xsection. The indices refer to the indices of the points
  /// in the coords array - and assume that each point consists of 3 consecutive
  /// elements in the coords array.
  /// </summary>
  /// <param name="coords">the array of points</param>
  /// <returns>the indices that are included within the section</returns>
  public int[] findIncludedPoints(double[] coords)
  {
    int[] includedIndices = null;
    // With no clipping every point is kept, so the result is simply 0..n-1 for n = coords.Length /
    // 3. Any leftover values that do not make up a whole triple are ignored.
    if (!this.hasClipping())
    {
      includedIndices = new int[ coords.Length / 3 ];
      for (int i=0; i<includedIndices.Length; i++)
        includedIndices[i] = i;
    }
    else if (_section != null)
    {
      // The points are in the transformed section space, so each one is first turned back through
      // the transform engine and then converted to model space before the model tests them. The
      // copy leaves the caller's coordinates unchanged.
      double[] coords2 = coords.Clone() as double[];
      for (int i = 0; i < coords2.Length; i += 3)
        TransformEngine.revTransformPoint(ref coords2[i], ref coords2[i + 1], ref coords2[i + 2]);

      this.Project.getCoordSystem().toModelSpace( coords2, 3);
      includedIndices = _section.getIncludedPoints(coords2);
    }
    else includedIndices = new int[0];

    return includedIndices;
  }

  /// <summary>
  /// Projects the passed in user space xy coordinates onto the line of section.
  /// </summary>
  /// <param name="xIn">x coordinate in user space</param>
  /// <param name="yIn">y coordinate in user space</param>
  /// <param name="dirX">x component of direction</param>
  /// <param name="dirY">y component of direction</param>
  /// <param name="xOut">stores x coordinate of result in user space</param>
  /// <param name="yOut">stores y coordinate of result in user space</param>
  ///  <param name="losSeg">Said segment of the LOS to which the point was projected</param>
  /// <returns>true if the projection succeeded. false if the projection failed.</returns>
  public bool projectPntToLOS(double xIn, double yIn, double dirX, double dirY, out double xOut, out double yOut, out int losSeg )
  {
    // The z value is set only so the array has room for a third coordinate; only x and y are
    // converted.
    double[] ptIn = new double[3] { xIn, yIn, 0 };
    ptIn[0] = xIn;
    ptIn[1] = yIn;
    double[] dir = new double[2] { dirX, dirY };
    Project.getCoordSystem().toModelSpace( ptIn , 2);
    double[] ptOut = new double[3];
    int tmp = -1;
    bool retVal = getModel().projectPntToLOS(ptIn, dir, ptOut, out tmp);
    if (!retVal)
    {
      // On failure the outputs are NaN and losSeg is -1 rather than left unset.
      xOut = Double.NaN;
      yOut = Double.NaN;
      losSeg = -1;
      return false;
    }
    Project.getCoordSystem().toUserSpace(ptOut, 2);
    xOut = ptOut[0];
    yOut = ptOut[1];
    losSeg = tmp;
    return true;
  }

  /// <summary>
  /// Creates and returns a new projected well object for this section based on the
  /// passed well and azimuth of projection
  /// </summary>
  /// <param name="well">the well to project.</param>
  /// <param name="azimuthOfProjection">The direction the well should be projected in, expressed in degrees from north and measured clockwise</param>
  ///  <returns>a new IXSectProjectedWell representing the projection</returns>
  public IXSectProjectedWell projectWellToSection(
    mbWell well, 
    double azimuthOfProjection
    )
  {
    IXSectProjectedWell newProj = new XSectProjectedWell( this, well, azimuthOfProjection);
    this._projectedWells.Add( newProj);
    return newProj;
  }
  
  /// <summary>
  /// Creates and returns a new projected well object for this section based on the
  /// portion of the passed in well from mdBeginFeet to mdEndFeet and based on the
  /// azimuth of projection
  /// </summary>
  /// <param name="well">the well to project.</param>
  /// <param name="azimuthOfProjection">The direction the well should be projected in, expressed in degrees from north and measured clockwise</param>
  /// <param name="mdBeginFeet">The beginning portion of the well to project, expressed in feet measured depth</param>
  /// <param name="mdEndFeet">The ending portion of the well to project, expressed in feet measured depth</param>
  ///  <returns>a new IXSectProjectedWell representing the projection</returns>
  public IXSectProjectedWell projectWellToSection(
    mbWell well, 
    double azimuthOfProjection, 
    double mdBeginFeet, 
    double mdEndFeet)
  {
    IXSectProjectedWell newProj = new XSectProjectedWell(this, well, azimuthOfProjection, mdBeginFeet, mdEndFeet);
    this._projectedWells.Add( newProj);
    return newProj;
  }

  /// <summary>
  /// Returns an array of the previously projected wells for this xsection.
  /// </summary>
  /// <returns></returns>
  public IXSectProjectedWell[] findProjectedWells()
  {
    IXSectProjectedWell[] wells = new IXSectProjectedWell[_projectedWells.Count];
    _projectedWells.CopyTo( wells);
    return wells;
  }

  internal void removeProjectedWell( XSectProjectedWell projWell)
  {
    this._projectedWells.Remove( projWell);
  }

  /// <summary>
  /// Returns an array of the slices of this cross section. A slice represents
  /// a straight portion of the cross section.
  /// </summary>
  /// <returns>an arra of IXSectionSlice</returns>
  public IXSectSlice[] findSlices()
  {
    IXSectSlice[] arr = new IXSectSlice[_slices.Count];
    _slices.CopyTo(arr);
    return arr;
  }

  /// <summary>
  /// Finds the set of slices that are on, or close to, the specified point.
  /// The x and y coordinates of the point must be in user space. This
  /// method returns an array of IXSectSlices that cross within a small
  /// brush of the given point. If no slices cross the point, this method
  /// returns an empty array.
  /// </summary>
  /// <param name="xCoord">the x coordinate of the point in user space</param>
  /// <param name="yCoord">the y coordinate of the point in user space</param>
  /// <returns>an array of IXSectSlices that cross the given point</returns>
  public IXSectSlice[] findSlicesForPoint(double xCoord, double yCoord)
  {
    //transform coordinate from user space to model space
    double xLocal = xCoord;
    double yLocal = yCoord;
    this.Project.getCoordSystem().toModelSpace2(ref xLocal, ref yLocal);
    double[] coords = new double[2] { xLocal, yLocal };

    ArrayList list = new ArrayList();

    XSectSlice bestSlice = null;
    // 1.0e38 works as "no slice found yet"; any real distance reported for a point on a slice is
    // smaller.
    double minDist = 1.0e38;
    double dist = 0;
    foreach( XSectSlice slice in _slices )
    {
      if (slice.isMSPntOnSlice( coords, ref dist ))
      {
        if (dist < minDist)
        {
          minDist = dist;
          bestSlice = slice;
        }
        list.Add( slice );
      }
    }
    IXSectSlice[] retArr = null;
    if (bestSlice != null)
    {
      // The nearest slice always comes first in the result, and the other matching slices follow
      // in path order.
      list.Remove( bestSlice);
      retArr = new IXSectSlice[ list.Count+1];
      retArr[0] = bestSlice;
      if (list.Count > 0) list.CopyTo(retArr, 1);
    }
    else retArr = new IXSectSlice[0];

    return retArr;
  }
  
  /// <summary>
  /// Finds the slice that's on, within a small brush, to the
  /// specified point. The x and y coordinates of the point must be
  /// in user space. This
  /// method returns an IXSectSlices that crosses within a small
  /// brush of the given point. If no slices cross the point, this method
  /// returns null
  /// </summary>
  /// <param name="xCoord">the x coordinate of the point in user space</param>
  /// <param name="yCoord">the y coordinate of the point in user space</param>
  /// <returns>an array of IXSectSlices that cross the given point</returns>
  public IXSectSlice findClosestSlice(double xCoord, double yCoord)
  {
    //transform coordinate from user space to model space
    double[] coords = new double[2]{xCoord, yCoord};
    this.Project.getCoordSystem().toModelSpace2(coords);

    // The index from the model is checked against the local slice list, because the two lists can
    // get out of step.
    int idx = (_section != null ? _section.findClosestSliceIdx( coords) : -1);
    if (idx >= 0 && idx < _slices.Count) return _slices[idx] as IXSectSlice;
    return null;
  }

  /// <summary>
  /// Adds all faults, horizons, and old style surfaces in the project to the
  /// section. Because smartSECTION3D cache's its computations, on small sets of data
  /// adding all of the surfaces may be quicker than adding surfaces as they are needed.
  /// </summary>
  public void addAllSurfaces()
  {
    ArrayList surfList = new ArrayList();
    _project.findSurfaces(surfList, true);
    foreach (mbSurfaceFeature surf in surfList)
      this.addSurface(surf);
  }

  /// <summary>
  /// Adds all horizons in the project to the section.
  /// </summary>
  public void addAllHorizons()
  {
    ArrayList surfList = new ArrayList();
    _project.findSurfaces(surfList, true);
    foreach( mbSurfaceFeature surf in surfList )
      if (surf.getFeatureType() != mbFeatureEnum.Fault)
        this.addSurface(surf);
  }

  /// <summary>
  /// Adds all faults in the project to the section.
  /// </summary>
  public void addAllFaults()
  {
    ArrayList surfList = new ArrayList();
    _project.findSurfaces(surfList, true);
    foreach (mbSurfaceFeature surf in surfList)
      if (surf.getFeatureType() == mbFeatureEnum.Fault)
        this.addSurface(surf);
  }

  /// <summary>
  /// Adds the passed surface to our list in this xsection.
  /// </summary>
  /// <param name="surf">the surface to add</param>
  public void addSurface(mbSurfaceFeature surf)
  {
    if (_section == null) return;

    // Every slice is updated and the transform marked dirty before clients hear about the surface,
    // so a handler reading the section sees the new geometry.
    _section.addSurface(surf);
    foreach (XSectSlice slice in _slices)
    {
      slice.handleSurfaceChange(surf);
    }

    notifyTransformChanged();

    foreach (XSectProjectedWell projWell in _projectedWells)
      projWell.notifySurfaceAdded(surf);

    if (_notify != null)
    {
      _notify(this, new XSectEventSurfAddedArgs(this, this, surf));
    }
  }

  /// <summary>
  /// Removes the surface from the list of surfaces that pass through this 
  /// cross section
  /// </summary>
  /// <param name="surf"></param>
  public void removeSurface(mbSurfaceFeature surf)
  {
    if (_section == null) return;

    _section.removeSurface(surf);
    foreach (XSectSlice slice in _slices)
    {
      slice.handleSurfaceChange(surf);
    }

    notifyTransformChanged();

    foreach (XSectProjectedWell projWell in _projectedWells)
      projWell.notifySurfaceRemoved(surf);

    if (_notify != null)
    {
      _notify(this, new XSectEventSurfRemovedArgs(this, this, surf));
    }
  }

  /// <summary>
  /// Finds all of the surfaces that this cross section is currently dealing with.
  /// Surfaces that don't intersect this cross section will not normally be included in
  /// these results.
  /// </summary>
  ///  <returns>an array of surfaces</returns>
  public mbSurfaceFeature[] findSurfaces()
  {
    if (_section == null) return new mbSurfaceFeature[0];
    return _section.getSurfaces();
  }

  /// <summary>
  /// Returns an array of the fault cones that have been added to this xsection
  /// </summary>
  /// <returns>an array of IXSectFaultCone</returns>
  public IXSectFaultCone[] findFaultCones()
  {
    // The array is typed as XSectFaultCone, so CopyTo requires every stored cone to be that
    // concrete class.
    IXSectFaultCone[] cones = new XSectFaultCone[this._faultCones.Count];
    _faultCones.CopyTo( cones);
    return cones;
  }

  /// <summary>
  /// Adds a fault cone to the cross section. A fault cone represents a uncertainty
  /// cone around a fault surface. It is an a narrow volume that extends radially
  /// outward from the fault surface.
  /// </summary>
  /// <param name="faultCone">The cone to add to the cross section. This fault cone should have already added to the project</param>
  /// <returns>An IXSectFaultCone object.</returns>
  public IXSectFaultCone addFaultCone(SS3DFaultCone faultCone)
  {
    XSectFaultCone newCone = new XSectFaultCone(this, faultCone);
    this._faultCones.Add( newCone );
    if (this._notify != null) this._notify(this, new XSectEventNewArgs(this, newCone));

    // Slices created later pick up all existing cones in _createSlice, so here only the current
    // slices need the new cone.
    foreach( XSectSlice slice in _slices)
      slice.addFaultCone( newCone );

    return newCone;
  }
  
  /// <summary>
  /// Removes the given fault cone from the xsection. This removes the fault cone
  /// from this xsection, but does not remove the cone from the project.
  /// </summary>
  /// <param name="faultCone">the cone to remove from the xsection</param>
  public void removeFaultCone(SS3DFaultCone faultCone)
  {
    // Dispose of the cone is expected to call back into the internal removeFaultCone overload,
    // which takes it out of _faultCones.
    IXSectFaultCone xsFaultCone = this.findFaultCone( faultCone);
    if (xsFaultCone != null)
      xsFaultCone.Dispose();
  }

  internal void removeFaultCone(IXSectFaultCone faultCone)
  {
    if (_faultCones.Contains( faultCone))
      _faultCones.Remove( faultCone);
  }

  /// <summary>
  /// Finds the XSection fault cone associated with the given SS3DFaultCone or
  /// returns null if the fault cone isn't a member of this xsection.
  /// </summary>
  /// <param name="faultCone">The SS3DFaultCone to query</param>
  /// <returns>the associated XSection fault cone</returns>
  public IXSectFaultCone findFaultCone(SS3DFaultCone faultCone)
  {
    foreach( XSectFaultCone xFc in _faultCones )
      if (xFc.FaultCone == faultCone) return xFc;
    return null;
  }

  /// <summary>
  /// Returns an array of well points in this cross section.
  /// </summary>
  /// <returns>an array of IXSectWellPoints</returns>
  public IXSectPointWelltop[] findWellPoints()
  {
    ArrayList arr = new ArrayList();
    foreach (WellTopsCollection coll in _wellTops)
      arr.AddRange(coll._tops);

    // The array is typed as XSectPointWelltop, so every stored top must be that concrete class.
    IXSectPointWelltop[] tops = new XSectPointWelltop[arr.Count];
    arr.CopyTo(tops);
    return tops;
  }

  /// <summary>
  /// Returns an array of well points in this cross section associated with
  /// the passed surface
  /// </summary>
  /// <param name="surf">the surface to query</param>
  /// <returns>the well points</returns>
  public IXSectPointWelltop[] findWellPoints(mbSurfaceFeature surf)
  {
    ArrayList arr = new ArrayList();
    foreach (WellTopsCollection coll in _wellTops)
    {
      foreach (XSectPointWelltop pnt in coll._tops)
        if (pnt.Surface == surf) arr.Add(pnt);
    }
    IXSectPointWelltop[] retArr = new XSectPointWelltop[arr.Count];
    arr.CopyTo( retArr);
    return retArr;
  }

  /// <summary>
  /// Returns an array of well points in this cross section associated with
  /// the passed well
  /// </summary>
  /// <param name="well">the well to query</param>
  /// <returns>the well points</returns>
  public IXSectPointWelltop[] findWellPoints(mbWell well)
  {
    foreach (WellTopsCollection coll in _wellTops)
    {
      if (coll._well == well)
      {
        IXSectPointWelltop[] retArr = new IXSectPointWelltop[ coll._tops.Count ];
        coll._tops.CopyTo( retArr );
        return retArr;
      }
    }
    return new IXSectPointWelltop[0];
  }

  /// <summary>
  /// Returns an array of well points in this cross section associated with
  /// the passed surface and well
  /// </summary>
  /// <param name="surf">the surface associated with the points</param>
  /// <param name="well">the well associated with the points</param>
  /// <returns>the well points</returns>
  public IXSectPointWelltop[] findWellPoints(mbSurfaceFeature surf, mbWell well)
  {
    foreach (WellTopsCollection coll in _wellTops)
    {
      if (coll._well == well)
      {
        ArrayList arr = new ArrayList();
        foreach (XSectPointWelltop pnt in coll._tops)
          if (pnt.Surface == surf) arr.Add(pnt);

        IXSectPointWelltop[] retArr = new XSectPointWelltop[arr.Count];
        arr.CopyTo( retArr);
        return retArr;
      }
    }
    return new IXSectPointWelltop[0];
  }

  /// <summary>
  /// Creates and returns a new well point for the specified well and surface
  /// and at the specified coordinates. This method adds the porperites
  /// smart_sect_xposition and smart_sect_yposition to the underlying 
  /// mbSinglePoint that represents the well point.
  /// x, y and z are all in user space coordinates.
  /// </summary>
  /// <param name="well">the well for this point</param>
  /// <param name="surf">the surface to associate with this point</param>
  /// <param name="xCoord">the user space x-coordinate of this point</param>
  /// <param name="yCoord">the user space y-coordinate of this point</param>
  /// <param name="zCoord">the user space z-coordinate of this point</param>
  /// <returns></returns>
  public IXSectPointWelltop createWellPoint(mbWell well, mbSurfaceFeature surf, 
    double xCoord, double yCoord, double zCoord)
  {
    return createWellPoint( well, surf, xCoord, yCoord, zCoord, mbWellTop.getMdNotSetValue() );
  }

  /// <summary>
  /// Creates and returns a new well point for the specified well and surface
  /// and at the specified coordinates. This method adds the porperites
  /// smart_sect_xposition and smart_sect_yposition to the underlying 
  /// mbSinglePoint that represents the well point.
  ///  x, y and z are all in user space coordinates.
  /// </summary>
  /// <param name="well">the well for this point</param>
  /// <param name="surf">the surface to associate with this point</param>
  /// <param name="xCoord">the user space x-coordinate of this point</param>
  /// <param name="yCoord">the user space y-coordinate of this point</param>
  /// <param name="zCoord">the user space z-coordinate of this point</param>
  /// <returns></returns>
  public IXSectPointWelltop createWellPointRealSpace(mbWell well, mbSurfaceFeature surf, 
    double xCoord, double yCoord, double zCoord)
  {
    return createWellPointRealSpace(well, surf, xCoord, yCoord, zCoord, mbWellTop.getMdNotSetValue() );
  }

  /// <summary>
  /// Creates and returns a new well point for the specified well and surface
  /// and at the specified coordinates. The user-space x/y coordinates are
  /// backgtransformed into real coordinates, and then the method
  /// createWellPointRealSpace is called.
  /// </summary>
  /// <param name="well">the well for this point</param>
  /// <param name="surf">the surface to associate with this point</param>
  /// <param name="xCoord">the user space x-coordinate of this point</param>
  /// <param name="yCoord">the user space y-coordinate of this point</param>
  /// <param name="zCoord">the user space z-coordinate of this point</param>
  /// <param name="mdFeet">the measured depth of this point (in input units)</param>
  /// <returns></returns>
  public IXSectPointWelltop createWellPoint(
    mbWell well, mbSurfaceFeature surf, 
    double xCoord, double yCoord, double zCoord,
    double mdFeet
    )
  {
    double xu = xCoord;
    double yu = yCoord;
    double zu = zCoord;
    // User-space coordinates are first turned back through the section transform, then handed to
    // the real-space overload, which converts them to model space.
    TransformEngine.revTransformPoint(ref xu, ref yu, ref zu);

    return createWellPointRealSpace(well, surf, xu, yu, zu, mdFeet);
  }

  /// <summary>
  /// Creates and returns a new well point for the specified well and surface
  /// and at the specified coordinates, and with the given measured depth.
  /// x, y and z are all in user space coordinates.
  /// </summary>
  /// <param name="well">the well for this point</param>
  /// <param name="surf">the surface to associate with this point</param>
  /// <param name="xCoord">the user space x-coordinate of this point</param>
  /// <param name="yCoord">the user space y-coordinate of this point</param>
  /// <param name="zCoord">the user space z-coordinate of this point</param>
  /// <param name="mdFeet">the measured depth of this point (in input units)</param>
  /// <returns>the new well point</returns>
  public IXSectPointWelltop createWellPointRealSpace(mbWell well, mbSurfaceFeature surf, 
    double xCoord, double yCoord, double zCoord,
    double mdFeet)
  {
    double md = mdFeet;
    // The sentinel for "measured depth not set" is passed through as it is; only real depths are
    // scaled, because scaling the sentinel would turn it into an ordinary depth.
    if (mdFeet != mbWellTop.getMdNotSetValue())
    {
      this.Project.getCoordSystem().scaleZDistToMS( ref md );
    }
    double xms = xCoord;
    double yms = yCoord;
    double zms = zCoord;
    this.Project.getCoordSystem().toModelSpace3(ref xms, ref yms, ref zms);

    // Coordinates go into model space before the mbWellTop is created. The matching
    // XSectPointWelltop is expected to be added by the well-path-point-added event that reaches
    // WellTopsCollection.
    mbWellTop top = well.newMbWellTop(surf, xms, yms, zms, md);
    top.activate();
    
    well.reorderWelltop( top);
    IXSectPointWelltop ret = null;
    // With create false this is null when the well has no collection yet; the result is then
    // null.
    WellTopsCollection coll = getCollectionForWell( well, false );
    if (coll != null)
    {
      foreach (XSectPointWelltop wt in coll._tops)
      {
        if (wt.WellTop == top)
        {
          ret = wt;
          break;
        }
      }
    }

    if (_notify != null)
    {
      _notify(this, new XSectEventNewArgs(this, ret));
    }
    // Null when no section point wraps the new top; the notify call above is still made with that
    // null.
    return ret;
  }


  /// <summary>
  /// Returns an array of software intersection points on this cross section. These
  /// are the well tops that were computed at the intersection of a well 
  /// and a surface as opposed to read in as well tops.
  /// </summary>
  /// <returns></returns>
  public IXSectPointSoft[] findSoftWellPoints()
  {
    return findSoftWellPoints( null, null, true );
  }

  /// <summary>
  /// Returns an array of software intersection points on this cross section, limited
  /// to a specific well
  /// </summary>
  /// <param name="well">the well to limit the results to</param>
  /// <returns>an array of software intersection points</returns>
  public IXSectPointSoft[] findSoftWellPoints(mbWell well)
  {
    return findSoftWellPoints( well, null, true );
  }

  /// <summary>
  /// Returns an array of software intersection points on this cross section, limited
  /// to a specific surface
  /// </summary>
  /// <param name="surf">the surface to limit the results to</param>
  /// <returns>an array of software intersection points</returns>
  public IXSectPointSoft[] findSoftWellPoints(mbSurfaceFeature surf)
  {
    return findSoftWellPoints(null, surf, true );
  }

  /// <summary>
  /// Returns an array of software intersection points on this cross section, limited
  /// to a specific surface and well. 
  /// </summary>
  /// <param name="well">the well to limit the results to</param>
  /// <param name="surf">the surface to limit the results to</param>
  /// <param name="filterDuplicates">a duplicate removalflag - true if we should remove duplicate well tops.</param>
  /// <returns>an array of software intersection points</returns>
  public IXSectPointSoft[] findSoftWellPoints(mbWell well, mbSurfaceFeature surf, bool filterDuplicates)
  {
    ArrayList tmpArr = new ArrayList();
    if (well != null)
    {
      // Wells on the path get soft points from each slice; other wells use the cached
      // intersections in their collection, which are computed on first use.
      if (pathContainsWell( well )  && _slices.Count>0)
      {
        foreach (XSectSlice slice in _slices)
          slice.findSoftWellPoints( well, surf, tmpArr );
      }
      else
      {
        WellTopsCollection coll = this.getCollectionForWell( well, true );
        tmpArr.AddRange( coll.findSoftTops( surf ) );
      }
    }
    else foreach (WellTopsCollection coll in _wellTops)
    {
        if (pathContainsWell( coll._well ) && _slices.Count>0)
        {
          foreach (XSectSlice slice in _slices)
            slice.findSoftWellPoints( coll._well, surf, tmpArr );
        }
        else
        {
          tmpArr.AddRange( coll.findSoftTops( surf ) );
        }
    }
    ArrayList softTops = null;
    // Two soft points count as duplicates when they share well and surface and lie closer than the
    // square root of 0.001 (about 0.032) in model space. Only the first one found is kept, so the
    // result depends on slice order.
    if (filterDuplicates)
    {
      softTops = new ArrayList();
      foreach (XSectPointSoft pnt1 in tmpArr)
      {
        bool dupWellAndSurfExists = false;
        foreach (XSectPointSoft pnt1b in softTops)
        {
          if (pnt1b.Well == pnt1.Well && pnt1b.Surface == pnt1.Surface)
          {
            double[] coords1 = pnt1.getBaseCoordsMS();
            double[] coords2 = pnt1b.getBaseCoordsMS();
            if (mbMathUtils.segLengthSq(3, coords1, coords2) < 1.0e-3)
            {
              dupWellAndSurfExists = true;
              break;
            }
          }
        }
        if (!dupWellAndSurfExists)
          softTops.Add(pnt1);
      }
    }
    else softTops = tmpArr;

    IXSectPointSoft[] arr = new IXSectPointSoft[softTops.Count];
    softTops.CopyTo(arr);
    return arr;
  }

  /// <summary>
  /// Finds missing tops along this cross section. If a missing top hasn't
  /// been gapped ended, and normally has a gap ended by this xsection
  /// object (see createMissingTop) this method will still return
  /// that missing top.
  /// </summary>
  /// <returns>an array of IXSectPointMissingTop</returns>
  public IXSectPointMissingTop[] findMissingTops()
  {
    return findMissingTops( null, null );
  }
  /// <summary>
  /// Finds missing tops along this cross section. If a missing top hasn't
  /// been gapped ended, and normally has a gap ended by this xsection
  /// object (see createMissingTop) this method will still return
  /// that missing top. This method returns an array of missing
  /// tops filtered by the specified surface.
  /// </summary>
  /// <returns>an array of IXSectPointMissingTop</returns>
  public IXSectPointMissingTop[] findMissingTops(mbSurfaceFeature surf)
  {
    return findMissingTops( surf, null);
  }
  /// <summary>
  /// Finds missing tops along this cross section. If a missing top hasn't
  /// been gapped ended, and normally has a gap ended by this xsection
  /// object (see createMissingTop) this method will still return
  /// that missing top. This method returns an array of missing
  /// tops filtered by the specified well.
  /// </summary>
  /// <returns>an array of IXSectPointMissingTop</returns>
  public IXSectPointMissingTop[] findMissingTops(mbWell well)
  {
    return findMissingTops( null, well );
  }
  /// <summary>
  /// Finds missing tops along this cross section. If a missing top hasn't
  /// been gapped ended, and normally has a gap ended by this xsection
  /// object (see createMissingTop) this method will still return
  /// that missing top. This method returns an array of missing
  /// tops filtered by the given surface and well
  /// </summary>
  /// <returns>an array of IXSectPointMissingTop</returns>
  public IXSectPointMissingTop[] findMissingTops(mbSurfaceFeature surf, mbWell well)
  {
    ArrayList collList = null;
    // Filtering on a well that has no collection gives an empty list rather than every well.
    if (well != null) // filter on well
    {
      collList = new ArrayList();
      WellTopsCollection coll = getCollectionForWell( well, false);
      if (coll != null) collList.Add( coll );
    }
    else collList = _wellTops;

    ArrayList list = new ArrayList();
    foreach (WellTopsCollection coll in collList)
    {
      foreach (XSectPointWelltop pnt in coll._tops)
      {
        foreach (XSectPointMissingTop top in pnt.getMissingTops())
        {
          if (surf == null || surf == top.Surface) //filter on surface
            list.Add( top );
        }
      }
    }
    IXSectPointMissingTop[] arr = new IXSectPointMissingTop[list.Count];
    list.CopyTo( arr );
    return arr;
  }

  /// <summary>
  /// Creates a missing top object corresponding to the given well top real
  /// world object. The missing top will be projected from the well top along the
  /// normal of the surface by a distance equal to the thickness of the surface *
  /// percentGap.
  /// </summary>
  /// <param name="wellTop">the well top that the missing top is based on</param>
  /// <param name="surf">the surface the well top is associated with</param>
  /// <param name="percentGap">the percent of the surface thickness that the missing top shuld be projected</param>
  /// <param name="gapPropName">the label of the missing top - this is the property value stored in wellpath.attributes.r_xsec_gapname. </param>
  /// <returns>the new missing top</returns>
  public IXSectPointMissingTop createMissingTop(mbWellTop wellTop, mbSurfaceFeature surf, double percentGap, string gapPropName)
  {
    XSectPointWelltop pnt = this._findPntForWelltop( wellTop);
    if (pnt == null) return null;

    return pnt.newMissingTop( surf, percentGap, gapPropName);
  }

  /// <summary>
  /// Finds restored tops on this xection. This returns all restored tops
  /// on this cross section wether they are trimmed or not.
  /// If includeTrimmed is false, it returns only restored tops visible
  /// in the cross section.
  /// </summary>
  /// <param name="includeTrimmed">Flag that determines whether trimmed restored tops are returned</param>
  /// <returns>an array of IXSectPointRestoredTop of restored tops on this cross sect</returns>
  public IXSectPointRestoredTop[] findRestoredTops(bool includeTrimmed)
  {
    return findRestoredTops( null, null, includeTrimmed);
  }

  /// <summary>
  /// Finds restored tops on this xection that have been generated from the given
  /// surface. This returns all restored tops on this cross section wether they 
  /// are trimmed or not. If includeTrimmed is false, it returns only restored tops 
  /// visible in the cross section.
  /// </summary>
  /// <param name="surf">Filter out results not from the given surface</param>
  /// <param name="includeTrimmed">Flag that determines whether trimmed restored tops are returned</param>
  /// <returns>an array of IXSectPointRestoredTop of restored tops on this cross sect</returns>
  public IXSectPointRestoredTop[] findRestoredTops(mbSurfaceFeature surf, bool includeTrimmed)
  {
    return findRestoredTops( surf, null, includeTrimmed);
  }

  /// <summary>
  /// Finds restored tops on this xection that have been generated from the given
  /// well. This returns all restored tops on this cross section wether they 
  /// are trimmed or not. If includeTrimmed is false, it returns only restored tops 
  /// visible in the cross section.
  /// </summary>
  /// <param name="well">Filter out results not from the given well</param>
  /// <param name="includeTrimmed">Flag that determines whether trimmed restored tops are returned</param>
  /// <returns>an array of IXSectPointRestoredTop of restored tops on this cross sect</returns>
  public IXSectPointRestoredTop[] findRestoredTops(mbWell well, bool includeTrimmed)
  {
    return findRestoredTops( null, well, includeTrimmed);
  }

  /// <summary>
  /// Finds restored tops on this xection that have been generated from the given
  /// well and surface. This returns all restored tops on this cross section wether they 
  /// are trimmed or not. If includeTrimmed is false, it returns only restored tops 
  /// visible in the cross section.
  /// </summary>
  /// <param name="surf">Filter out results not from the given surface</param>
  /// <param name="well">Filter out results not from the given well</param>
  /// <param name="includeTrimmed">Flag that determines whether trimmed restored tops are returned</param>
  /// <returns>an array of IXSectPointRestoredTop of restored tops on this cross sect</returns>
  public IXSectPointRestoredTop[] findRestoredTops(mbSurfaceFeature surf, mbWell well, bool includeTrimmed)
  {
    ArrayList restoredTops = new ArrayList();
    // Without trimmed tops the slices decide what is visible. With includeTrimmed, or with no
    // slices at all, every restored top of every matching missing top is returned.
    if (!includeTrimmed && _slices.Count>0)
    {
      foreach (XSectSlice slice in _slices)
      {
        restoredTops.AddRange( slice.findIncludedRestoredTops(surf, well));
      }
    }
    else
    {
      IXSectPointMissingTop[] missingTops = this.findMissingTops( surf, well );
      foreach (XSectPointMissingTop miss in missingTops)
      {
        restoredTops.AddRange( miss.findRestoredTops() );
      }
    }
    //filter out duplicates
    ArrayList uniqueTops = new ArrayList();
    // The same restored top can be reached from more than one slice or missing top. Contains uses
    // Equals, so this removes repeated references, and the check is quadratic in the count.
    foreach (XSectPoint pnt in restoredTops)
    {
      if ( ! uniqueTops.Contains(pnt) )
        uniqueTops.Add( pnt );
    }
    IXSectPointRestoredTop[] arr = new IXSectPointRestoredTop[ uniqueTops.Count];
    uniqueTops.CopyTo( arr );
    return arr;
  }

  /// <summary>Finds all of the patch geometry along the given well.</summary>
  /// <param name="well">the well to obtain patch information for.</param>
  /// <returns>an array of IWellBorePatchInfo.</returns>
  /// <see cref="IWellBorePatchInfo"/>
  public IWellBorePatchInfo[] findWellBorePatchInformation(mbWell well)
  {
    ArrayList arr = new ArrayList();
    // Whether the well is straight so far is passed to the first slice as the starting value.
    bool vertSoFar = ! well.isDeviated();
    foreach (XSectSlice slice in _slices)
    {
      slice.findWellBorePatchInformation(well, vertSoFar, arr);
    }

    if (arr.Count != 0)
    {
      IComparer comparer = new SortWellBorePatchInfo();
      // Sorted by start z, highest first. Patches on the same surface whose start exactly matches
      // the previous kept patch's end are merged into it by moving its end point, so for example
      // 100→90 and 90→80 become 100→80.
      arr.Sort(comparer);

      ArrayList arr2 = new ArrayList();
      WellBorePatchInfo last = null;
      for (int i = 0; i < arr.Count; ++i)
      {
        WellBorePatchInfo curr = arr[i] as WellBorePatchInfo;
        // adjacentAfter compares coordinates with exact equality, so neighbouring patches merge
        // only when their shared point is bit-for-bit the same.
        if (curr.adjacentAfter(last))
          last.resetEndPoint(curr.endPoint);
        else
        {
          arr2.Add(curr);
          last = curr;
        }
      }
      arr = arr2;
    }

    IWellBorePatchInfo[] info = new IWellBorePatchInfo[arr.Count];
    arr.CopyTo(info);
    return info;
  }

  /// <summary>
  /// Creates a new user curve for the given surface
  /// </summary>
  /// <param name="surf"></param>
  /// <returns></returns>
  public IXSectCurve createSurfaceCurve( mbSurfaceFeature surf)
  {
    IXSectCurve curve = new XSectCurve( this, surf);
    _curves.Add( curve);
    if (_notify != null) _notify(this, new XSectEventNewArgs(this, curve));
    return curve;
  }
  
  /// <summary>
  /// Creates a new user curve for the given surface from a list of user
  /// space coordinates. Each pair of coordinates represent an xy
  /// coordinate, with the first pair starting at index 0, and each
  /// element alternating between x and y
  /// </summary>
  /// <param name="surf"></param>
  /// <returns></returns>
  public IXSectCurve createSurfaceCurve( mbSurfaceFeature surf, double[] points)
  {
    IXSectCurve curve = new XSectCurve( this, surf, points);
    _curves.Add( curve);
    if (_notify != null) _notify(this, new XSectEventNewArgs(this, curve));
    return curve;
  }

  /// <summary>
  /// Finds all user curves
  /// </summary>
  /// <returns>An array of IXSectCurve</returns>
  public IXSectCurve[] findSurfaceCurves()
  {
    IXSectCurve[] retArr = new IXSectCurve[_curves.Count];
    _curves.CopyTo(retArr);
    return retArr;
  }

  /// <summary>
  /// Finds all user curves associated with the given surface
  /// </summary>
  /// <param name="surf">the surface to filter on</param>
  /// <returns>An array of IXSectCurve</returns>
  public IXSectCurve[] findSurfaceCurves(mbSurfaceFeature surf)
  {
    ArrayList list = new ArrayList();
    foreach (XSectCurve curve in this._curves)
    {
      if (surf == curve.Surface)
        list.Add( curve );
    }
    IXSectCurve[] retArr = new IXSectCurve[ list.Count ];
    list.CopyTo( retArr );
    return retArr;
  }

  /// <summary>
  /// Finds the points in curves that belong on the given slice.
  /// </summary>
  /// <param name="slice">the slice to filter on</param>
  /// <returns>An array of IXSectPointPolyline</returns>
  public IXSectPointPolyline[] findSurfaceCurvePntsForSlice(IXSectSlice slice)
  {
    ArrayList list = new ArrayList();
    foreach (XSectCurve curve in this._curves)
    {
      IXSectPoint[] curvePnts = curve.findPoints();
      foreach (IXSectPoint pnt2 in curvePnts)
      {
        if (pnt2 is IXSectPointPolyline && pnt2.pntIsOnSlice(slice))
          list.Add(pnt2);
      }
    }
    IXSectPointPolyline[] retArr = new IXSectPointPolyline[list.Count];
    list.CopyTo(retArr);
    return retArr;
  }

  /// <summary>
  /// Finds all of the points where the path of the xsection intersects the
  /// given surface
  /// </summary>
  /// <param name="surf">The surface</param>
  /// <returns>An array of IXSectPointSurf</returns>
  public IXSectPointSurf[] findSurfacePoints( mbSurfaceFeature surf)
  {
    ArrayList list = new ArrayList();
    foreach( XSectSlice slice in this._slices )
    {
      IXSectPointSurf[] sips = slice.findSurfacePoints(surf);
      if (sips != null) list.AddRange(sips);
    }
    IXSectPointSurf[] retArr = new IXSectPointSurf[list.Count];
    list.CopyTo( retArr);
    return retArr;
  }

  /// <summary>
  /// Finds all points where the path of the xsections intersects all
  /// surfaces in the xsection.
  /// </summary>
  /// <returns>An array of IXSectPointSurf</returns>
  public IXSectPointSurf[] findSurfacePoints()
  {
    ArrayList list = new ArrayList();
    foreach (XSectSlice slice in this._slices)
    {
      IXSectPointSurf[] sips = slice.findSurfacePoints();
      if (sips != null) list.AddRange(sips);
    }
    IXSectPointSurf[] retArr = new IXSectPointSurf[list.Count];
    list.CopyTo(retArr);
    return retArr;
  }

  /// <summary>
  /// Creates an annotation object along a specified well.
  /// </summary>
  /// <param name="well">the well this annotation should be tied to</param>
  /// <returns>a new IXSectAnnotation</returns>
  public IXSectAnnotation createAnnotation(mbWell well)
  {
    XSectAnnotation ann = new XSectAnnotation(this, well);
    this.processNewAnnotation( ann);
    return ann;
  }

  /// <summary>
  /// Creates an annotation object between two points in user space, which will
  /// be paralellized with the initial azimuth of the specified well.
  /// </summary>
  /// <param name="well">the well the annotation should be anchored to</param>
  /// <param name="coords">the two points in user space to anchor the annotation</param>
  /// <returns>a new IXSectAnnotation</returns>
  public IXSectAnnotation createAnnotation( mbWell well, SS3DPoint[] coords)
  {
    XSectAnnotation ann = new XSectAnnotation(this, well, coords);
    this.processNewAnnotation( ann);
    return ann;
  }

  /// <summary>
  /// Creates an annotation object between two points in user space, which will
  /// be paralellized with the initial azimuth of the specified well. Also 
  /// initializes the event handler associated wiht this annotation object.
  /// </summary>
  /// <param name="well">the well the annotation should be anchored to</param>
  /// <param name="coords">the two points in user space to anchor the annotation</param>
  /// <param name="handler">the event handler this annoation will send user events to</param>
  /// <returns>a new IXSectAnnotation</returns>
  public IXSectAnnotation createAnnotation(mbWell well, SS3DPoint[] coords, XSectEventHandler handler)
  {
    XSectAnnotation ann = new XSectAnnotation(this, well, coords, handler);
    this.processNewAnnotation( ann);
    return ann;
  }

  private void processNewAnnotation(XSectAnnotation ann)
  {
    this._annotations.Add( ann);
    if (_notify != null)
    {
      _notify(this, new XSectEventNewArgs(this, ann ));
    }

    foreach (XSectSlice slice in this._slices)
      slice.notifyNewAnnotation( ann);
    
    // Only the transform engine is marked dirty; slices and well tops are not asked to refresh
    // here.
    _transEngine.notifyTransformChanged();
  }

  /// <summary>
  /// Returns the annotations on this xsection
  /// </summary>
  /// <returns>An array of IXSectAnnotation anotations</returns>
  public IXSectAnnotation[] getAnnotations()
  {
    IXSectAnnotation[] anns = new IXSectAnnotation[_annotations.Count];
    _annotations.CopyTo( anns);
    return anns;
  }
  
  /// <summary>
  /// Returns the transform engine smartSECTION3d is using to put the cross section
  /// into user space.
  /// </summary>
  public IXSectTransformEngine TransformEngine
  {
    get { return _transEngine; }
  }

  internal XSectTransformEngine getTransformEngine()
  {
    return _transEngine;
  }

  /// <summary>
  /// Disposes all underlying resources associated with the cross section (geometries, 
  /// curve and annotation listener, etc).
  /// Notification objects are removed from the underlying objects (well objects, 
  /// surfaces) and future class methods will not work properly. This class is no
  /// longer handed out to clients when it is disposed.
  /// </summary>
  public void Dispose()
  {
    // Listeners are told about the removal before anything is torn down, so they can still query
    // the section.
    if (_notify != null)
    {
      _notify(this, new XSectEventRemovedArgs(this, this ));
    }

    if (_section != null) _section.Dispose();
    // Clearing _section makes the public members that test it for null do nothing or return empty
    // results.
    _section = null;

    // Each Dispose removes its own item from the list through a callback. A Dispose that left the
    // item in place would make these loops run forever.
    while( _projectedWells.Count > 0) //will also remove from the list implicitly
      (_projectedWells[0] as XSectProjectedWell).Dispose();

    while( _faultCones.Count > 0) //will also remove from the list implicitly
      (_faultCones[0] as XSectFaultCone).Dispose();

    while( _annotations.Count>0 ) //will also remove from the list implicitly
      (_annotations[_annotations.Count - 1] as XSectAnnotation).Dispose();

    while ( _pathObjects.Count>0 ) //will also remove from the list implicitly
    {
      // Path objects are disposed from the end. Each one is expected to raise a removal event that
      // runs removeFromPath, which detaches it and drops its slices, so the handler is removed
      // afterwards in case it is still attached.
      IXSectDefObj defObj = _pathObjects[_pathObjects.Count-1] as IXSectDefObj;
      defObj.Dispose();
      defObj.Notify -= _notifyDefObjs;
    }

    // Slices and well tops left over after the path has emptied are disposed directly.
    foreach (XSectSlice slice in _slices)
      slice.Dispose();
    _slices.Clear();

    foreach (WellTopsCollection coll in _wellTops)
      coll.Dispose();
    _wellTops.Clear();

    foreach (XSectCurve curve in _curves)
      curve.Dispose();
    _curves.Clear();

    if (_transEngine != null)
      _transEngine.Dispose();
    _transEngine = null;

    if (_observer != null)
      _observer.Dispose();
    _observer = null;
    // The project reference goes last, because the teardown above may still reach the coordinate
    // system through it.
    _project = null;

  }

  /// <summary>
  /// Draws the model seen by this xsection
  /// </summary>
  public void drawModel()
  {
    if (_section != null)
      _section.draw();
  }

  /// <summary>
  /// Debugging method that draws some basic items in low level mbsurface code
  /// </summary>
  /// <param name="drawSurfaces"></param>
  /// <param name="drawSlices"></param>
  public void debugDraw(bool drawSurfaces, bool drawSlices)
  {
    mbViewer view = new mbViewer();
    view.clear();

    if (drawSurfaces)
    {
      mbSurfaceFeature[] surf = findSurfaces();
      foreach (mbSurfaceFeature s in surf)
      {
        view.setRandomColor();
        s.debugDraw();
      }
    }

    IXSectPointSoft[] softs = findSoftWellPoints();
    view.Red();
    view.setPointSize(10.0);
    foreach (IXSectPointSoft pnt in softs)
    {
      XSectPointSoft soft = (XSectPointSoft)pnt;
      double[] pnt1 = soft.getCoords();
      Project.getCoordSystem().toModelSpace3(pnt1);
      view.drawPoint(pnt1[0], pnt1[1], pnt1[2]);
    }

    view.setPointSize(5.0);
    if (drawSlices)
    {
      IXSectSlice[] slices = findSlices();
      foreach (IXSectSlice slice in slices)
      {
        XSectSlice slic = (XSectSlice)slice;
        slic.draw(view);
      }
    }
  }

  /// <summary>
  /// Draws the cross section 
  /// </summary>
  /// <param name="viewer">The viewer that will display the xsecton drawing</param>
  /// <returns>An array of newly created ZalveRen viewer indices.</returns>
  public int[] draw(mbViewer viewer)
  {
    if ( viewer != null)
    {
      int[] inds = null;
      mbIntVector vec = new mbIntVector();
      foreach( XSectSlice slice in _slices )
      {
        inds = slice.draw( viewer);
        if (inds != null) vec.AddRange( inds);
      }

      foreach( XSectCurve curve in _curves )
      {
        inds = curve.draw(viewer);
        if (inds != null) vec.AddRange(inds);
      }

      foreach (XSectFaultCone cone in _faultCones)
      {
        inds = cone.draw(viewer);
        if (inds != null) vec.AddRange(inds);
      }

      int[] retArr = new int[vec.Count];
      vec.CopyTo( retArr);
      return retArr;
    }
    return new int[0];
  }


  #region Internal Members

  internal void notifyTransformChanged()
  {
    _transEngine.notifyTransformChanged();
    foreach (XSectSlice slice in _slices)
      slice.notifyTransformChanged();

    foreach (WellTopsCollection coll in _wellTops)
      coll.notifyTransformChanged();
  }

  internal void notifyTransformBegin()
  {
    foreach (XSectProjectedWell projWell in _projectedWells)
      projWell.updateProjection();
  }

  internal void notifyAnnotationRemoved( XSectAnnotation annotation )
  {
    _annotations.Remove(annotation);
  }

  internal void notifyNewPoint(XSectPoint newPnt)
  {
    if (_notify != null)
    {
      _notify(this, new XSectEventNewArgs(this, newPnt));
    }
  }

  internal gsSS3DUtils.xSection getModel()
  {
    return _section;
  }
  #endregion

  #region IMbObserver Members

  /// <summary>
  /// Handles events from the project: refreshes the section when a command
  /// is done and disposes the section when the project is removed.
  /// </summary>
  /// <param name="evnt">the event</param>
  /// <param name="target">the object that raised the event</param>
  public void handleMbEvent(mbEvent evnt, mbObservable target)
  {
    mbObject obj = target as mbObject;
    // Only events raised by this section's own project count. After a command, surface geometry is
    // updated first so that every dependant below refreshes against current surfaces. One Changed
    // event is raised if any of them reports a change.
    if (obj != null && obj == _project && evnt is mbCommandDone)
    {
      updateSurfaceGeometry();
      bool changed = false;
      foreach (XSectSlice slice in _slices)
        changed |= slice.notifyCommandDone();
      foreach (WellTopsCollection coll in _wellTops)
        changed |= coll.notifyCommandDone();
      foreach (XSectCurve curve in _curves)
        changed |= curve.notifyCommandDone();
      foreach (XSectFaultCone cone in _faultCones)
        changed |= cone.notifyCommandDone();
      foreach (XSectProjectedWell projWell in _projectedWells)
        changed |= projWell.notifyCommandDone();

      if (changed && _notify != null)
        _notify(this, new XSectEventChangedArgs(this, this));
    }
    else if (obj != null && obj == _project && evnt is mbRemoved)
    {
      // Removing the project takes down the whole section.
      Dispose();
    }
  }

  #endregion

  #region Private Members

  /// <summary>
  /// Builds the slices for a path step in order: obj1's own segments, then one joining slice from
  /// obj1's last point to obj2's first point, then obj2's own segments. Returns the index just past
  /// the last slice created, or the list count when appending with -1.
  /// </summary>
  private int _createSlices(IXSectDefObj obj1, bool createObj1Slices, IXSectDefObj obj2, bool createObj2Slices, int insertIdx)
  {
    int idx = insertIdx;
    double[] path1 = null;
    double[] path2 = null;
    if (obj1 != null)
      path1 = obj1.getPath();
    if (obj2 != null)
      path2 = obj2.getPath();

    double[] beginPnt = new double[2];
    double[] endPnt = new double[2];
    if (createObj1Slices && path1 != null && path1.Length > 2)
    {
      // Paths are flat x,y pairs, so each slice runs from pair i-2,i-1 to pair i,i+1. A path of 6
      // values (3 points) yields 2 slices; a single point (2 values) yields none.
      for (int i = 2; i < path1.Length; i += 2)
      {
        beginPnt[0] = path1[i - 2];
        beginPnt[1] = path1[i - 1];
        endPnt[0] = path1[i];
        endPnt[1] = path1[i + 1];
        // The same beginPnt and endPnt arrays are reused for every slice, so each new slice must
        // not hold onto them between iterations.
        _createSlice(beginPnt, endPnt, obj1, null, ref idx);
      }
    }

    // The joining slice needs at least one full point on each side; it uses the last pair of path1
    // and the first pair of path2.
    if (path1 != null && path1.Length > 1 && path2 != null && path2.Length > 1)
    {
      beginPnt[0] = path1[path1.Length - 2];
      beginPnt[1] = path1[path1.Length - 1];
      endPnt[0] = path2[0];
      endPnt[1] = path2[1];
      _createSlice(beginPnt, endPnt, obj1, obj2, ref idx);
    }

    if (createObj2Slices && path2 != null && path2.Length > 2)
    {
      for (int i = 2; i < path2.Length; i += 2)
      {
        beginPnt[0] = path2[i - 2];
        beginPnt[1] = path2[i - 1];
        endPnt[0] = path2[i];
        endPnt[1] = path2[i + 1];
        _createSlice(beginPnt, endPnt, obj2, null, ref idx);
      }
    }
    return idx;
  }

  private XSectSlice _createSlice(double[] beginPnt, double[] endPnt, IXSectDefObj obj1, IXSectDefObj obj2, ref int insertIdx)
  {
    XSectSlice slice = new XSectSlice(this, beginPnt, endPnt, obj1, obj2);
    if (insertIdx != -1)
    {
      _slices.Insert(insertIdx, slice);
      insertIdx = insertIdx + 1;
      // Inserting shifts every later slice one place, so indices are rewritten from the new slice
      // to the end to keep each slice's stored index equal to its list position.
      for (int i = insertIdx - 1; i < _slices.Count; i++)
        (_slices[i] as XSectSlice).setSliceIdx(i);
    }
    else
    {
      _slices.Add(slice);
      // Appending leaves insertIdx one past the new slice, so a following call with -1 keeps
      // appending while a caller passing the returned index can insert right after it.
      insertIdx = _slices.Count;
      slice.setSliceIdx(insertIdx - 1);
    }
    slice.addFaultCones(_faultCones);

    if (_notify != null)
    {
      _notify(this, new XSectEventNewArgs(this, slice));
    }
    return slice;
  }

  private int _removeSliceBetween(IXSectDefObj obj1, IXSectDefObj obj2)
  {
    // Finds the first slice from obj1 to obj2 and returns its former index, so a replacement can
    // go into the same slot. Returns -1 when there is none, and inserting at -1 appends.
    for (int i = 0; i < _slices.Count; i++)
    {
      XSectSlice slice = _slices[i] as XSectSlice;
      if (slice.getBeginDefObject() == obj1 && slice.getEndDefObject() == obj2)
      {
        _removeSlice(slice);
        return i;
      }
    }
    return -1;
  }

  private void _removeSlices(IXSectDefObj obj)
  {
    // Own segments are marked by a null end object.
    ArrayList toRemove = new ArrayList();
    foreach (XSectSlice slice in _slices)
    {
      if (slice.getBeginDefObject() == obj && slice.getEndDefObject() == null)
        toRemove.Add(slice);
    }
    foreach (XSectSlice slice in toRemove)
      _removeSlice(slice);
  }

  private void _removeSlice(XSectSlice slice)
  {
    // Removal closes the gap in the list, so every slice after it has its index renumbered.
    int idx = _slices.IndexOf(slice);
    if (idx != -1)
    {
      _slices.RemoveAt(idx);
      for (int i = idx; i < _slices.Count; i++)
        (_slices[i] as XSectSlice).setSliceIdx(i);
    }
    // The slice is disposed even when it was not in the list.
    slice.Dispose();

    if (_notify != null)
    {
      _notify(this, new XSectEventRemovedArgs(this, slice));
    }
  }

  private XSectPointWelltop _findPntForWelltop(mbWellTop top)
  {
    WellTopsCollection coll = getCollectionForWell(top.getWell(), false);
    if (coll != null)
    {
      foreach (XSectPointWelltop pnt in coll._tops)
      {
        if (pnt.WellTop == top) return pnt;
      }
    }
    return null;
  }

  /// <summary>
  /// Collects the well's existing points that are not yet wrapped and that convert to a well top.
  /// The collection is created if needed, so a wellbore always leaves a collection behind even when
  /// it has no tops.
  /// </summary>
  private void _createWellPoints(IXSectDefObj defObj)
  {
    mbWell well = null;
    if (defObj is XSectDefObjWellbore)
      well = (defObj as XSectDefObjWellbore).Well;
    else if (defObj is XSectDefObjWellPoint)
      well = (defObj as XSectDefObjWellPoint).Well;

    if (well == null) return;

    ArrayList pnts = new ArrayList();
    well.findWellPoints(pnts);
    WellTopsCollection coll = getCollectionForWell(well, true);
    foreach (mbSinglePoint pnt in pnts)
    {
      if (!coll.contains(pnt))
      {
        mbWellTop wellTop = new mbWellTop(pnt);
        if (!wellTop.isNull())
        {
          IXSectPointWelltop newPnt = new XSectPointWelltop(this, wellTop);
          coll._tops.Add(newPnt);
          if (_notify != null)
          {
            _notify(this, new XSectEventNewArgs(this, newPnt));
          }
        }
      }
    }
  }

  private void _updateIncludedObjects()
  {
    _updateCurves();
    _updateWelltops();
  }

  private void _updateWelltops()
  {
    foreach (WellTopsCollection coll in _wellTops)
    {
      foreach (XSectPointWelltop pnt in coll._tops)
        pnt.handleLOSChange();
    }
  }

  private void _updateCurves()
  {
    // Curves are tested against the line of section in model space. A curve whose xy points stop
    // lying on the line within 0.01 is disposed. Every existing curve's polyline is taken out of
    // the candidate list, so a kept curve gets no duplicate and a disposed one is not added back
    // straight away.
    mbDoubleVector losVec = new mbDoubleVector(findPathCoords());
    Project.getCoordSystem().toModelSpace(losVec, 2);
    double[] losCoords = new double[losVec.Count];
    losVec.CopyTo(losCoords);

    double[] curveCoords = null;
    double[] curveXY = null;
    mbDoubleVector workVec = new mbDoubleVector();
    ArrayList polylines = new ArrayList();
    mbSurfaceFeature[] surfs = findSurfaces();
    foreach (mbSurfaceFeature surf in surfs)
      surf.findPolylines(polylines, mbPolylineEnum.XSection);

    ArrayList staleCurves = new ArrayList();
    foreach (XSectCurve curve in _curves)
    {
      curveCoords = curve.findCoords();
      // The 3D coordinates are reduced to xy, because on-path tests ignore depth. 9 values (3
      // points) become 6.
      curveXY = new double[curveCoords.Length / 3 * 2];
      for (int i = 0; i < curveCoords.Length / 3; i++)
      {
        curveXY[i * 2] = curveCoords[i * 3];
        curveXY[i * 2 + 1] = curveCoords[i * 3 + 1];
      }
      if (!mbMathUtils.pntsOnCurve(2, curveXY, losCoords, workVec, 0.01))
      {
        staleCurves.Add(curve);
      }
      polylines.Remove(curve.Polyline);
    }

    foreach (XSectCurve curve in staleCurves)
    {
      curve.Dispose();
      _curves.Remove(curve);
      if (_notify != null)
      {
        _notify(this, new XSectEventRemovedArgs(this, curve));
      }
    }

    mbDoubleVector polyCoords = new mbDoubleVector();
    foreach (mbPolyline poly in polylines)
    {
      mbSurfacePolyline surfPoly = new mbSurfacePolyline(poly);
      if (!surfPoly.isNull())
      {
        polyCoords.Clear();
        surfPoly.findCoords(polyCoords);
        double[] polyXY = new double[polyCoords.Count / 3 * 2];
        for (int i = 0; i < polyCoords.Count / 3; i++)
        {
          polyXY[i * 2] = polyCoords[i * 3];
          polyXY[i * 2 + 1] = polyCoords[i * 3 + 1];
        }
        // Each remaining XSection polyline that now lies on the line of section becomes a new
        // curve.
        if (mbMathUtils.pntsOnCurve(2, polyXY, losCoords, workVec, 0.01))
        {
          XSectCurve newCurve = new XSectCurve(this, surfPoly);
          _curves.Add(newCurve);
          if (_notify != null)
          {
            _notify(this, new XSectEventNewArgs(this, newCurve));
          }
        }
      }
    }
  }

  /// <summary>
  /// There is at most one collection per well, found by reference. With create false a missing
  /// collection gives null.
  /// </summary>
  private WellTopsCollection getCollectionForWell(mbWell well, bool create)
  {
    foreach (WellTopsCollection coll in _wellTops)
    {
      if (coll._well == well) return coll;
    }

    WellTopsCollection newColl = null;
    if (create)
    {
      newColl = new WellTopsCollection(this, well);
      _wellTops.Add(newColl);
    }
    return newColl;
  }

  private void _clearCachedSoftWellPoints()
  {
    foreach (WellTopsCollection coll in _wellTops)
      coll.clearSoftWelltops();
  }

  private void _section_Notify(mbEvent evnt, mbSurfaceFeature surf)
  {
    // A surface removed from the model is also taken out of the section. A geometry change clears
    // the cached soft tops, updates the slices and marks the transform dirty.
    if (evnt is mbRemoved)
    {
      removeSurface(surf);
    }
    else if (evnt is mbGeometryChanged)
    {
      _clearCachedSoftWellPoints();
      foreach (XSectSlice slice in _slices)
        slice.handleSurfaceChange(surf);
      _transEngine.notifyTransformChanged();
    }
  }

  private void _section_NotifyModelReset()
  {
    _transEngine.notifyTransformChanged();
  }

  private void updateSurfaceGeometry()
  {
    ArrayList surfs = new ArrayList(findSurfaces());
    mbObject.updateGeometry(surfs);
  }

  private void _notifyDefObjs(object section, XSectEventArgs args)
  {
    IXSectDefObj defObj = args.Target as IXSectDefObj;
    if (defObj == null) return;

    // Removal events from a path object drop it from the path without running the curve update.
    if (args is XSectEventRemovedArgs)
    {
      removeFromPath(defObj, false);
    }
    else if (args is XSectEventChangedArgs)
    {
      // When a path object changes, its slices are rebuilt by removing it and inserting it again
      // after its old predecessor. A null predecessor puts it back at the front, so its place in
      // the path stays the same.
      int idx = _pathObjects.IndexOf(defObj);
      if (idx >= 0)
      {
        IXSectDefObj prevObj = null;
        if (idx > 0)
          prevObj = _pathObjects[idx - 1] as IXSectDefObj;
        removeFromPath(defObj);
        insertIntoPath(defObj, prevObj);
      }
    }
  }

  private void _notifyWellboreRemoved(mbWell well)
  {
    if (!pathContainsWell(well))
    {
      WellTopsCollection coll = getCollectionForWell(well, false);
      if (coll != null)
      {
        coll.Dispose();
        _wellTops.Remove(coll);
      }
    }
  }

  /// <summary>
  /// Holds one well's tops for the section, plus a lazy cache of soft tops. _softTops being null
  /// means the cache needs recomputing; an empty list means it was computed and nothing was found.
  /// </summary>
  private class WellTopsCollection : IMbObserver
  {
    public mbWell _well;
    public ArrayList _tops;
    public ArrayList _softTops;
    public XSection _section;
    private SS3DMbObserver _observer;
    /// <summary>
    /// Watches the well so tops added or removed on the well path keep _tops in step.
    /// </summary>
    public WellTopsCollection(XSection section, mbWell well)
    {
      _tops = new ArrayList();
      _section = section;
      _well = well;
      _observer = new SS3DMbObserver(this, _well);
    }
    
    public void Dispose()
    {
      if (_observer != null) _observer.Dispose();
      _observer = null;

      foreach (XSectPointWelltop top in _tops)
        top.Dispose();
      _tops.Clear();
      _tops = null;
      _softTops = null;

      _well = null;
      _section = null;
    }

    public bool notifyCommandDone()
    {
      bool retVal = false;
      foreach (XSectPointWelltop pnt in _tops)
      {
        retVal |= pnt.notifyCommandDone();
      }
      return retVal;
    }

    public bool contains(mbSinglePoint pnt)
    {
      foreach (XSectPointWelltop wt in _tops)
      {
        if (wt.WellTop == pnt) return true;
      }
      return false;
    }

    /// <summary>
    /// Fills the cache if it is empty. A surface filter returns only tops on that surface; with no
    /// filter every cached top is returned.
    /// </summary>
    public IXSectPointSoft[] findSoftTops( mbSurfaceFeature surf)
    {
      computeSoftWelltops();
      
      if (surf != null && _softTops != null)
      {
        ArrayList fittedTops = new ArrayList();
        foreach (XSectPointSoft pnt in _softTops)
          if (pnt.Surface == surf) fittedTops.Add(pnt);
        
        IXSectPointSoft[] retArr2 = new IXSectPointSoft[ fittedTops.Count ];
        fittedTops.CopyTo( retArr2);
        return retArr2;
      }

      int count = (_softTops != null ? _softTops.Count : 0);
      IXSectPointSoft[] retArr = new IXSectPointSoft[count];
      if (count != 0)
        _softTops.CopyTo( retArr );
      return retArr;
    }

    public void clearSoftWelltops()
    {
      _softTops = null;
    }

    #region IMbObserver Members

    public void handleMbEvent(mbEvent evnt, mbObservable target)
    {
      mbObject obj = target as mbObject;
      if (obj != null && _well == obj)
      {
        if (evnt is mbWellPathPointAdded)
          this.notifyWellTopAdded();
        else if (evnt is mbWellPathPointRemoved)
          this.notifyWellTopRemoved();
      }
    }

    #endregion

    private void computeSoftWelltops()
    {
      // Returns at once when the cache is filled, or when the collection has been disposed and
      // _well is null.
      if (_softTops != null || _well == null ) return;

      _softTops = new ArrayList();
      mbSurfaceFeature[] surfs = _section.findSurfaces();

      mbDoubleVector pnts = new mbDoubleVector();
      _well.findWellPath(pnts);
      // A path needs more than one xyz point, that is more than 3 values, before it can cross a
      // surface.
      if (pnts.Count > 3)
      {
        mbDoubleVector posVec = new mbDoubleVector();
        mbDoubleVector thicknessVert = new mbDoubleVector();
        mbDoubleVector thicknessPerp = new mbDoubleVector();

        ArrayList calcIntPnts = new ArrayList();

        double x = 0, y = 0, z = 0, x2 = 0, y2 = 0, z2 = 0;
        foreach (mbSurfaceFeature surf in surfs)
        {
          posVec.Clear(); thicknessPerp.Clear(); thicknessVert.Clear();
          surf.intersectCurve(pnts, posVec, thicknessVert, thicknessPerp);
          if (posVec.Count > 0)
          {
            calcIntPnts.Clear();
            this._well.findWellTops(surf, calcIntPnts);
            // Intersections come back as xyz triples in model space. One that lies within 0.1 on
            // every axis of a stored top for the same surface duplicates that top and is skipped.
            for (int i = 0; i < posVec.Count; i += 3)
            {
              x2 = posVec[i];
              y2 = posVec[i + 1];
              z2 = posVec[i + 2];
              bool foundDupl = false;
              foreach (mbWellTop pnt in calcIntPnts)
              {
                pnt.findCoords(ref x, ref y, ref z);
                if (Math.Abs(x - x2) < 0.1 && Math.Abs(y - y2) < 0.1 && Math.Abs(z - z2) < 0.1)
                {
                  foundDupl = true;
                  break;
                }
              }
              if (!foundDupl)
              {
                // Only kept intersections are converted to user space, since the duplicate test
                // needs model coordinates.
                _section.Project.getCoordSystem().toUserSpace3(ref x2, ref y2, ref z2);
                XSectPointSoft softPnt =
                  new XSectPointSoft(_section, surf, _well, x2, y2, z2);
                this._section.notifyNewPoint(softPnt);
                this._softTops.Add(softPnt);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Drops the first wrapped top whose well point has gone from the well, one per event. The
    /// break ends the loop right after the change, so the list is not changed while the loop is
    /// still walking it. The dropped top is disposed.
    /// </summary>
    private void notifyWellTopRemoved()
    {
      ArrayList tops = new ArrayList();
      _well.findWellPoints( tops );
      foreach (XSectPointWelltop top in _tops)
      {
        if (! tops.Contains( top.WellTop))
        {
          _tops.Remove( top );
          top.Dispose();
          break;
        }
      }
    }

    /// <summary>
    /// Wraps every well point not yet wrapped that converts to a well top, as _createWellPoints
    /// does.
    /// </summary>
    private void notifyWellTopAdded()
    {
      ArrayList tops = new ArrayList();
      _well.findWellPoints( tops );
      foreach (mbSinglePoint pnt in tops)
      {
        bool notFound = true;
        foreach (XSectPointWelltop top in _tops)
        {
          if (top.WellTop == pnt ) 
          {
            notFound = false;
            break;
          }
        }
        if (notFound)
        {
          mbWellTop wellTop = new mbWellTop(pnt);
          if (!wellTop.isNull())
          {
            XSectPointWelltop newPnt = new XSectPointWelltop(_section, wellTop);
            _tops.Add( newPnt );
            _section.notifyNewPoint( newPnt);
          }
        }
      }
    }

    internal void notifyTransformChanged()
    {
      foreach (XSectPointWelltop pnt in _tops)
        pnt.notifyTransformChanged();
      // Soft tops are stored in user space, so a transform change makes the cache out of date.
      this.clearSoftWelltops();
    }
  }

  public class WellBorePatchInfo : IWellBorePatchInfo
  {
    private XSectSlicePatch _patch;
    private double[] _startPoint;
    private double[] _endPoint;

    public WellBorePatchInfo(double[] stPnt, double[] endPnt, XSectSlicePatch ptch)
    {
      _startPoint = stPnt.Clone() as double[];
      _endPoint = endPnt.Clone() as double[];
      _patch = ptch;
    }

    public double[] startPoint { get { return _startPoint; } }

    public double[] endPoint { get { return _endPoint; } }

    public IXSectSlicePatch patch { get { return _patch; } }

    internal void resetEndPoint(double[] newPnt)
    {
      _endPoint = newPnt.Clone() as double[];
    }

    /// <summary>
    /// Adjacent means the same surface, with this patch's start exactly equal to the last patch's
    /// end on all three axes.
    /// </summary>
    internal bool adjacentAfter(WellBorePatchInfo lastPatch)
    {
      if (lastPatch == null) return false;
      if (lastPatch.patch.Layer.Surface != this.patch.Layer.Surface) return false;
      if (lastPatch.endPoint[0] != this.startPoint[0])
        return false;
      if (lastPatch.endPoint[1] != this.startPoint[1])
        return false;
      if (lastPatch.endPoint[2] != this.startPoint[2])
        return false;
      return true;
    }
  }

  public class SortWellBorePatchInfo : IComparer
  {
    /// <summary>
    /// Sorts by descending start z, highest first. Entries that are not WellBorePatchInfo, or that
    /// have the same z, compare as equal, and ArrayList.Sort is not stable.
    /// </summary>
    public int Compare(object x, object y)
    {
      WellBorePatchInfo info1 = x as WellBorePatchInfo;
      WellBorePatchInfo info2 = y as WellBorePatchInfo;
      if (info1 != null && info2 != null)
      {
        if (info1.startPoint[2] < info2.startPoint[2])
          return 1;
        else if (info1.startPoint[2] > info2.startPoint[2])
          return -1;
      }
      return 0;
    }
  }
  #endregion
}
}

/*
 * Wraps a cosmo cross-section made from the project and keeps an ordered path of definition
 * objects whose point lists are cut into ordered slices. After every path edit, the line of
 * section is rebuilt from the slice end points. Edits that path objects report through their own
 * events are only queued, then applied by removing and reinserting the object on the next path
 * read or edit. Per-well tops collections, projected wells, surfaces and annotations are kept
 * beside the slices and told about surface, line-of-section and transform changes. Child events
 * are re-raised through NotifyXSect, and model events arrive through handleMbEvent.
 */
using cosmo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using gsSS3DCommon;
using ggx.Infrastructure.Shared;
using ClassLib;
using ClassLib.EventLogger;

namespace garmeVel
{
    /// <summary>
    /// Implements IMbObserver so that handleMbEvent can take the model events for the section, its
    /// added surfaces and the project.
    /// </summary>
    public class XSection : IXSection, IDisposable, IDbgViewable, IMbObserver
    {
        /// <summary>
        /// Backing delegate for NotifyXSect. Every raise passes this instance as sender and first
        /// checks the field for null, so raising with no subscribers is a no-op.
        /// </summary>
        private XSectEventHandler _notifyXSect;

        private cosmo.Project _project = null;
        private cosmo.CrossSection _section = null;
        /// <summary>
        /// Given this instance as the observer. It watches the section from construction and each
        /// surface passed to addSurface, until removeSurface unobserves it or Dispose disposes the
        /// observer.
        /// </summary>
        private gsSS3DCommon.SS3DMbObserver _observer = null;  // MTS-1980
        /// <summary>
        /// Turns section display coordinates back to real space through
        /// TransformEngine.revTransformPoint, and is told of transform changes before the slices
        /// and tops are. It is null after Dispose.
        /// </summary>
        private XSectTransformEngine _transEngine = null;
        /// <summary>
        /// Kept in path order: each path object's own slices, then the connecting slice to the next
        /// object. Each slice's stored index is renumbered whenever slices are inserted or removed,
        /// so it always equals its position here.
        /// </summary>
        private readonly ObservableCollection<XSectSlice> _slices = new ObservableCollection<XSectSlice>();
        /// <summary>
        /// Ordered path definition objects. Each one is subscribed to _notifyDefObjs while it sits
        /// in this list and unsubscribed when it leaves.
        /// </summary>
        private readonly List<IXSectDefObj> _pathObjects = new List<IXSectDefObj>();
        /// <summary>
        /// Queue of path objects that reported removal. It may hold duplicates, since
        /// _updatePathObjects applies Distinct before draining it.
        /// </summary>
        private readonly List<IXSectDefObj> _removedPathObjects = new List<IXSectDefObj>();
        /// <summary>
        /// Queue of path objects that reported a change. They are rebuilt by removal and
        /// reinsertion in _updatePathObjects.
        /// </summary>
        private readonly List<IXSectDefObj> _changedPathObjects = new List<IXSectDefObj>();
        /// <summary>
        /// Holds at most one tops collection per well as long as it is only grown through
        /// getCollectionForWell, which searches by EqualsCosmo before creating.
        /// </summary>
        private readonly ObservableCollection<XSectWellTopsCollection> _wellTops = new ObservableCollection<XSectWellTopsCollection>();
        /// <summary>
        /// Holds only XSectAnnotation instances, which the cast in Dispose relies on.
        /// </summary>
        private readonly List<IXSectAnnotation> _annotations = new List<IXSectAnnotation>();
        private readonly ObservableCollection<XSectProjectedWell> _projectedWells = new ObservableCollection<XSectProjectedWell>();
        /// <summary>
        /// One wrapper is added per addSurface call, with no duplicate check. removeSurface drops
        /// the first wrapper whose Surface matches by EqualsCosmo.
        /// </summary>
        private readonly List<XSectSurface> _surfaces = new List<XSectSurface>();

        /// <summary>
        /// Pushed to every slice when AddSoftWellPoints changes.
        /// </summary>
        private bool _findSoftWellPoints = false;  

        #region Public fns

        /// <summary>
        /// The observer and transform engine are built before the section exists. The section is
        /// observed only after its name is set.
        /// </summary>
        public XSection(cosmo.Project project, String name)
        {
	        _project = project;

	        _observer = new SS3DMbObserver(this, _project);  // MTS-1980
	        _transEngine = new XSectTransformEngine(this);

            _section = project.makeCrossSection();
            // A null or empty name keeps whatever name makeCrossSection gave. The one-argument
            // constructor always takes this path by passing "".
            if (!String.IsNullOrEmpty(name))
            {
                _section.setName(name);
            }
            _observer.observe(_section);

            // Each collection observer gets a subscribe lambda and an unsubscribe lambda for
            // child_Notify, so slices, tops collections and projected wells forward their events
            // while they are held.
            new ObservableCollectionObserver<XSectSlice>(_slices, slice => slice.NotifySlice += child_Notify, slice => slice.NotifySlice -= child_Notify);
            new ObservableCollectionObserver<XSectWellTopsCollection>(_wellTops, tops => tops.NotifyWellTops += child_Notify, tops => tops.NotifyWellTops -= child_Notify);
            new ObservableCollectionObserver<XSectProjectedWell>(_projectedWells, projWell => projWell.NotifyProjectedWell += child_Notify, projWell => projWell.NotifyProjectedWell -= child_Notify);
        }

        /// <summary>
        /// Discards the child's source and args and raises a plain changed event whose target is
        /// the section itself. Any slice, tops or projected-well event therefore reaches
        /// subscribers as "the section changed".
        /// </summary>
        void child_Notify(object source, XSectEventArgs args)
        {
            if (this._notifyXSect != null)
            {
                this._notifyXSect(this, new XSectEventChangedArgs(this, this));
            }
        }

        public XSection(cosmo.Project project) : this(project, "") { }

        /// <summary>
        /// Builds a diagnostic string from object.ToString (the full type name), the section name
        /// when the section still exists, and three counts, e.g. "garmeVel.XSection: Main,
        /// _slices=3, _pathObjects=2, _surfaces=1". After Dispose the name part is left out.
        /// </summary>
        public override string ToString()
        {
            String str = base.ToString();
            if (_section != null)
                str += ": " + _section.getName();
            str += ", _slices=" + _slices.Count;
            str += ", _pathObjects=" + _pathObjects.Count;
            str += ", _surfaces=" + _surfaces.Count;
            return str;
        }

        // Supports WPF data classes.
        public event XSectEventHandler NotifyXSect
        {
            // Subscribing and unsubscribing are serialized by locking this instance.
            add { lock (this) _notifyXSect += value; }
            remove { lock (this) _notifyXSect -= value; }
        }
        
        // IXSectionBase
	    public Project Project { get { return _project; } }

	    /// <summary>
	    /// Null after Dispose. projectPntToLOS dereferences it directly, unlike the other section
	    /// wrappers.
	    /// </summary>
	    public CrossSection Model { get { return _section; } }

        /// <summary>
        /// The setter does nothing when the value is unchanged. Otherwise it stores the value and
        /// pushes it to each slice currently in _slices.
        /// </summary>
        public Boolean AddSoftWellPoints
        {
            get { return _findSoftWellPoints; }
            set
            {
                if (value != _findSoftWellPoints)
                {
                    _findSoftWellPoints = value;
                    foreach (var slice in _slices)
                    {
                        slice.notifyFindSoftWellPntsChanged(value);
                    }
                }
            }
        }

        /// <summary>
        /// Reads false and ignores writes once the section is gone, as it is after Dispose.
        /// </summary>
        public Boolean Decimate 
        { 
            get { return _section == null ? false : _section.decimate(); }
            set 
            { 
                if (_section != null) 
                    _section.setDecimate(value); 
            }
            
        }
	    /// <summary>
	    /// Returns the internal list itself typed as IEnumerable, so callers see later addSurface
	    /// and removeSurface changes.
	    /// </summary>
	    public IEnumerable<XSectSurface> Surfaces { get { return _surfaces; } }
        /// <summary>
        /// Reading this property can change the path. Pending removals and changes are applied
        /// first, which may remove, create and renumber slices and reset the line of section before
        /// the list is returned.
        /// </summary>
        private IEnumerable<IXSectDefObj> PathObjects
        {
            get {
                if (_removedPathObjects.Any() ||
                    _changedPathObjects.Any())
                {
                        _updatePathObjects();
                }
                return _pathObjects;
            }
        }

        /// <summary>
        /// Order matters here. Pending edits are applied and soft caches cleared, then all slices
        /// and tops collections are disposed and emptied. Old objects are unsubscribed but not
        /// disposed, and each new object is appended without the welltop update, which runs once at
        /// the end. Emptying _wellTops means addToPath rebuilds collections only for wells in the
        /// new path. An empty array leaves no slices and an empty line of section.
        /// </summary>
        public void replacePath(IXSectDefObj[] path)
        {
            _updatePathObjects();

            _clearCachedSoftWellPoints();

            foreach (XSectSlice slice in _slices)
            {
                slice.Dispose();
            }
            _slices.Clear();
            foreach (XSectWellTopsCollection tops in _wellTops)
            {
                tops.Dispose();
            }
            _wellTops.Clear();

	        // Unsubscribing before the clear stops the old objects from queuing changes into the
	        // rebuilt path.
	        foreach (var o in _pathObjects)
	            o.NotifyDefObj -= _notifyDefObjs;

            _pathObjects.Clear();
	        // Each addToPath call still rebuilds the line of section. Only the welltop update is
	        // deferred to the single call below.
	        foreach (IXSectDefObj obj in path)
	        {
                addToPath(obj, false);
	        }
	        _updateLOS();
	        _updateIncludedObjects();
        }

        // Actually update cosmo crossection path.
        private void _updateLOS()
        {
            if (_section == null)
                return;
            var cpath = findPathCoords().ToList();
            // A null start or end point from any slice stops the update before the section is
            // touched.
            if (cpath.Any(p => p == null))
                throw new GGXException("Path cannot contain null points");
            _section.isInModel();
            _section.setLineOfSection(cpath);
            foreach (var projWell in _projectedWells)
            {
                projWell.notifyLOSChanged();
            }
            notifyTransformChanged();
        }

        public void addToPath(IXSectDefObj obj)
        {
            addToPath(obj, true);
        }

        /// <summary>
        /// Appends obj. If the path already had an object, the connecting slice from the previous
        /// last object plus obj's own slices are appended; the previous object's own slices already
        /// exist. Example: path [A] with A = a0,a1, then add B = b0,b1,b2 gives slices a0→a1,
        /// a1→b0, b0→b1, b1→b2. A lone first object with one point creates no slice, so the line of
        /// section stays empty.
        /// </summary>
        public void addToPath(IXSectDefObj obj, Boolean updateCurveItems)
        {
            _updatePathObjects();

            _clearCachedSoftWellPoints();

            obj.NotifyDefObj += _notifyDefObjs;
            _pathObjects.Add(obj);

            // Done before the slices are made, for the same reason given in insertIntoPath.
            if (obj is XSectDefObjWellbore || obj is XSectDefObjWellPoint)
            {
                _createWellPoints(obj);
            }

            if (_pathObjects.Count > 1)
            { // Create slices between last obj and new obj... ignore obj1 MDs.
                IXSectDefObj obj1 = _pathObjects[_pathObjects.Count - 2];
                IXSectDefObj obj2 = _pathObjects[_pathObjects.Count - 1];
                _createSlices(obj1, false, obj2, true, -1);
            }
            else
            { // Create slice from obj itself
                _createSlices(_pathObjects[_pathObjects.Count - 1], true, null, false, -1);
            }
            _updateLOS();
            // Pass false to defer handleLOSChange on every welltop when several objects are added
            // in a row.
            if (updateCurveItems)
            {
                _updateIncludedObjects();
            }
        }

        public void removeFromPath(IXSectDefObj obj)
        {
            removeFromPath(obj, true);
        }

        /// <summary>
        /// Removes the first occurrence of obj and rebuilds around it. The connecting slice from
        /// the previous neighbour is removed and its index remembered, then the slice to the next
        /// neighbour and obj's own slices go. When both neighbours exist, a bridging slice is
        /// inserted at that index. Example: slices [A own, A→B, B own, B→C, C own]; removing B puts
        /// A→C where A→B was. An object not in the path changes nothing.
        /// </summary>
        public void removeFromPath(IXSectDefObj obj, Boolean updateCurveItems)
        {
            _updatePathObjects();

	        if (_pathObjects.Contains(obj))
	        {
                _clearCachedSoftWellPoints();

                Int32 pathObjRemovalIndex = _pathObjects.IndexOf(obj);
                IXSectDefObj objToRemove = _pathObjects[pathObjRemovalIndex];
                IXSectDefObj firstPathObj = null;
                IXSectDefObj secondPathObj = null;

                if (pathObjRemovalIndex > 0)
                {
                    firstPathObj = _pathObjects[pathObjRemovalIndex - 1];
                }

                if (pathObjRemovalIndex < _pathObjects.Count - 1)
                {
                    secondPathObj = _pathObjects[pathObjRemovalIndex + 1];
                }

                // Stays 0 when obj is first, but it is only used when both neighbours exist, and
                // then it holds the found index, or -1, which appends.
                Int32 reinsertionIndex = 0;

                if (firstPathObj != null)
                {
                    reinsertionIndex = _removeSliceBetween(firstPathObj, objToRemove);
                }

                if (secondPathObj != null)
                {
                    _removeSliceBetween(objToRemove, secondPathObj);
                }

                _removeSlices(objToRemove);

                if (firstPathObj != null && secondPathObj != null)
                {
                    // Neither side's own slices are recreated, only the connecting slice between
                    // them, ending at the first point of the next object.
                    _createSlices(firstPathObj, false, secondPathObj, false, reinsertionIndex);
                }

                _pathObjects.Remove(obj);
		        obj.NotifyDefObj -= _notifyDefObjs;

                // The check runs after the object has left _pathObjects, so its tops collection is
                // dropped only if no other wellbore object for the same well remains. Well point
                // objects never trigger this.
                XSectDefObjWellbore well = obj as XSectDefObjWellbore;
                if (well != null)
                {
                    this._notifyWellboreRemoved(well.Well);
                }

                _updateLOS();
                if (updateCurveItems)
                {
                    _updateIncludedObjects();
                }
	        }
        }

        // Returns false if afterObj was not in the path
        public Boolean insertIntoPath(IXSectDefObj newObj, IXSectDefObj afterObj)
        {
            return insertIntoPath(newObj, afterObj, true);
        }

        // Returns false if afterObj was not in the path
        public Boolean insertIntoPath(IXSectDefObj newObj, IXSectDefObj afterObj, Boolean updateCurveItems)
        {
            _updatePathObjects();

            _clearCachedSoftWellPoints();

            // Well points are created before any path change so that the tops collection exists
            // for every later slice notification, and only when the object will be inserted.
            if ((newObj is XSectDefObjWellbore || newObj is XSectDefObjWellPoint) &&
                (afterObj == null || _pathObjects.Contains(afterObj)))
            {
                _createWellPoints(newObj);
            }

            if (afterObj == null)
            { // New front of path, remove old front and and new obj at the front
                IXSectDefObj oldFront = null;
                // For an empty path, oldFront stays null and only newObj's own slices are created.
                if (_pathObjects.Count > 0)
                {
                    oldFront = _pathObjects[0];
                }
                _createSlices(newObj, true, oldFront, false, 0);
                _pathObjects.Insert(0, newObj);
                newObj.NotifyDefObj += _notifyDefObjs;

                _updateLOS();

                if (updateCurveItems)
                {
                    _updateIncludedObjects();
                }
                return true;
            }
            else if (_pathObjects.Contains(afterObj))
            {
                Int32 objIdx = _pathObjects.IndexOf(afterObj);

                if (objIdx + 1 < _pathObjects.Count)
                {
                    // If no connecting slice is found this is -1, and the slices that follow are
                    // appended at the end.
                    Int32 removalIdx = _removeSliceBetween(afterObj, _pathObjects[objIdx + 1]);
                    // The returned index points just past the last slice created, so the next call
                    // continues the run. Example: r = 4 and newObj has 3 points gives
                    // afterObj→newObj at 4, own slices at 5 and 6, and newObj→next at 7.
                    removalIdx = _createSlices(afterObj, false, newObj, true, removalIdx);
                    _createSlices(newObj, false, _pathObjects[objIdx + 1], false, removalIdx);
                    _pathObjects.Insert(objIdx + 1, newObj);
                    newObj.NotifyDefObj += _notifyDefObjs;

                    _updateLOS();

                    if (updateCurveItems)
                    {
                        _updateIncludedObjects();
                    }
                    return true;
                }
                else
                {
                    // If afterObj is the last entry, then just use addToPath
                    addToPath(newObj, updateCurveItems);
                    // addToPath calls _createWellPoints again, but tops already in the collection
                    // are skipped there, so no duplicates appear.
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

	    /// <summary>
	    /// Returns a snapshot after any pending path edits are applied.
	    /// </summary>
	    public IXSectDefObj[] findPath()
	    {
		    return PathObjects.ToArray();
	    }

        /// <summary>
        /// Takes the start point of the first slice, then the end point of every slice, relying on
        /// consecutive slices sharing end points. Example: slices p0→p1 and p1→p2 give [p0, p1,
        /// p2]. No slices gives an empty array.
        /// </summary>
        public Point2[] findPathCoords() 
        {
            List<Point2> pnts = new List<Point2>();
            Boolean first = false;
            foreach (XSectSlice slice in _slices)
            {
                if (!first)
                {
                    pnts.Add(slice.findStartPoint());
                    first = true;
                }
                pnts.Add(slice.findEndPoint());
            }
            return pnts.ToArray();
        }

	    // Determines whether the specified well is included in the xsection path.
	    public Boolean pathContainsWell(cosmo.Well well)
	    {
            foreach (var obj in PathObjects)
            {
                XSectDefObjWellbore wellObj = obj as XSectDefObjWellbore;
                if (wellObj != null && wellObj.Well.EqualsCosmo(well))
                    return true;
            }
            return false;
	    }

        /// <summary>
        /// Returns false without projecting once the section is gone. The section receives a clone
        /// of projPnt, so the caller's point is not passed on.
        /// </summary>
        public Boolean findBestOrthProjection(Point2 projPnt, Point2 losProjPnt)
        {
	        Boolean projected = false;
            if (_section != null)
            {
                projected = _section.findBestOrthProjection(projPnt.Clone(), ref losProjPnt);
            }
	        return projected;
        }

	    /// <summary>
	    /// The tolerance is twice the largest ToleranceUser among wellbore path objects, or 2.0
	    /// when there are none or all are 0. Example: tolerances 5 and 12.5 give 25. With no
	    /// section, the result is an empty array rather than one entry per point.
	    /// </summary>
	    public Boolean[] arePntsOnPath(IList<Point2> pnts)
	    {
            if (_section != null)
            {
                double tol = 0;
                foreach (var obj in PathObjects)
                {
                    XSectDefObjWellbore wellObj = obj as XSectDefObjWellbore;
                    if (wellObj != null)
                        tol = Math.Max(tol, wellObj.ToleranceUser);
                }
                if (tol == 0)
                    tol = 1.0;

                return _section.arePntsOnPath(pnts, 2.0 * tol).ToArray();
            }
		    return new Boolean[0];
	    }

        /// <summary>
        /// A fixed z range replaces both clipping surfaces, so they are cleared before the range is
        /// set.
        /// </summary>
        public void setZRange(double minZ, double maxZ)
        {
            if (_section != null)
            {
                clearLowerClippingSurface();
                clearUpperClippingSurface();
                _section.setZRange(minZ, maxZ);
            }
        }

        /// <summary>
        /// minZ and maxZ are written only when the section reports a range; otherwise the caller's
        /// values are left untouched.
        /// </summary>
        public Boolean getZRange(ref double minZ, ref double maxZ)
        {
            if (_section == null)
                return false;
            double a, b;
            Boolean ret = _section.getZRange(out a, out b);
            if (ret)
            {
                minZ = a;
                maxZ = b;
            }
            return ret;
        }

        /// <summary>
        /// Setting a minimum bound clears only the lower clipping surface; setMaxZBound clears only
        /// the upper one.
        /// </summary>
        public void setMinZBound(double minZ)
        {
            if (_section != null)
            {
                clearLowerClippingSurface();
                _section.setMinZBound(minZ);
            }
        }

        public Boolean getMinZBound(ref double minZ)
        {
            if (_section == null)
                return false;
            double a;
            Boolean ret = _section.getMinZBound(out a);
            if (ret)
            {
                minZ = a;
            }
            return ret;
        }
        
	    public void setMaxZBound(double maxZ)
	    {
		    if (_section != null)
		    {
                clearUpperClippingSurface();
			    _section.setMaxZBound(maxZ);
		    }
	    }

        public Boolean getMaxZBound(ref double maxZ)
        {
            if (_section == null)	
                return false;
            double a;
            Boolean ret = _section.getMaxZBound(out a);
            if (ret)
            {
                maxZ = a;
            }
            return ret;
        }

        public Boolean zBoundarySet()
        {
            return _section != null ? _section.zBoundarySet() : false;
        }

        /// <summary>
        /// Leaves the clipping surfaces as they are.
        /// </summary>
        public void clearZBoundary()
        {
            if (_section != null)
            {
                _section.clearZBoundary();
            }
        }

        public void setUpperClippingSurface(Surface surf, double dz)
        {
            if (_section != null)
            {
                _section.setUpperClippingSurface(surf, dz);
            }
        }

        /// <summary>
        /// Returns true and writes both outputs only when an upper clipping surface is set;
        /// otherwise surf and dz keep their inputs.
        /// </summary>
        public Boolean getUpperClippingSurface(ref Surface surf, ref double dz)
        {
            if (_section != null)
            {
                double clipDist;
                Surface useSurf = _section.getUpperClippingSurface(out clipDist);
                if (useSurf != null)
                {
                    dz = clipDist;
                    surf = useSurf;
                    return true;
                }
            }
            return false;
        }

        public void clearUpperClippingSurface()
        {
            if (_section != null)
            {
                _section.clearUpperClippingSurface();
            }
        }

        public void setLowerClippingSurface(Surface surf, double dz)
        {
            if (_section != null)
            {
                _section.setLowerClippingSurface(surf, dz);
            }
        }

        public void clearLowerClippingSurface()
        {
            if (_section != null)
            {
                _section.clearLowerClippingSurface();
            }
        }

        /// <summary>
        /// Same contract as getUpperClippingSurface, for the lower surface.
        /// </summary>
        public Boolean getLowerClippingSurface(ref Surface surf, ref double dz)
        {
            if (_section != null)
            {
                double clipDist;
                Surface useSurf = _section.getLowerClippingSurface(out clipDist);
                if (useSurf != null)
                {
                    dz = clipDist;
                    surf = useSurf;
                    return true;
                }
            }
            return false;
        }

        public Boolean hasClipping()
        {
            return _section != null ? _section.hasClipping() : false;
        }

        public Boolean hasUpperClipping()
        {
            return _section != null ? _section.hasUpperClipping() : false;
        }

        public Boolean hasLowerClipping()
        {
            return _section != null ? _section.hasLowerClipping() : false;
        }

        /// <summary>
        /// Returns indices into coords of the points kept by clipping. With no clipping, including
        /// when the section is gone, every index is kept: 3 coords give [0, 1, 2]. With clipping,
        /// each coord is cloned and turned back to real space before the section tests it, so the
        /// caller's points are not transformed.
        /// </summary>
        public Int32[] findIncludedPoints(IList<Point3> coords)
        {
            Int32[] retpoints = null;
	        if (!hasClipping())
            {
                retpoints = new Int32[coords.Count];
                for (Int32 i = 0; i < retpoints.Length; ++i)
                {
                    retpoints[i] = i;
                }
            }
            else if (_section != null)
            {
                IList<Point3> useCoords = new List<Point3>();
                foreach (Point3 pnt in coords)
                {
                    Point3 useCoord = pnt.Clone();
                    TransformEngine.revTransformPoint(ref useCoord);
                    useCoords.Add(useCoord);
                }

                retpoints = _section.getIncludedPointsExt(useCoords).ToArray();
            }
            else
                retpoints = new Int32[0];
            return retpoints;
        }

	    /// <summary>
	    /// The 2D point is lifted to z 0 for the section's projection. On failure Out is (NaN, NaN)
	    /// and losSeg is -1.
	    /// </summary>
	    public Boolean projectPntToLOS(Point2 In, Point2 dir, out Point2 Out, out Int32 losSeg)
        {
            Point3 endForDir = new Point3(In.x, In.y, 0); // z doesn't matter it turns out.
	        Point3 Out3D = new Point3();
	        Int32 losSeg3D = -1;
	        if (!Model.projectPntToLOS(endForDir, dir, ref Out3D, ref losSeg3D))
	        {
		        Out = new Point2(Double.NaN, Double.NaN);
		        losSeg = -1;
		        return false;
	        }
	        Out = new Point2(Out3D.x, Out3D.y);
            losSeg = losSeg3D;
	        return true;
        }

	    /// <summary>
	    /// Adding to _projectedWells subscribes the new well's events and includes it in
	    /// line-of-section, surface and transform-begin notifications.
	    /// </summary>
	    public IXSectProjectedWell projectWellToSection(cosmo.Well well, double azimuthOfProjection)
	    {
		    var projWell = new XSectProjectedWell(this, well, azimuthOfProjection); 
            _projectedWells.Add(projWell);
            return projWell;
	    }

	    public IXSectProjectedWell projectWellToSection(cosmo.Well well, double azimuthOfProjection, double mdBegin, double mdEnd, Boolean userNotFeet)
	    {
		    var projWell = new XSectProjectedWell(this, well, azimuthOfProjection, mdBegin, mdEnd, userNotFeet);
            _projectedWells.Add(projWell);
            return projWell;
	    }

	    public IXSectProjectedWell[] findProjectedWells()
	    {
            return _projectedWells.Cast<IXSectProjectedWell>().ToArray();
	    }
        /// <summary>
        /// Dispose's loop over _projectedWells ends only if each projected well's Dispose removes
        /// it from the collection through this method.
        /// </summary>
        internal void removeProjectedWell(XSectProjectedWell projWell)
        {
            _projectedWells.Remove(projWell);
        }

        /// <summary>
        /// Returns a snapshot; later path edits do not change the array.
        /// </summary>
        public IXSectSlice[] findSlices()
        {
            return _slices.ToArray();
        }

        /// <summary>
        /// Returns every slice the point lies on, with the closest slice first and the rest in
        /// slice order. Example: hits on s0 at distance 4, s2 at 1 and s3 at 7 give [s2, s0, s3].
        /// On a tie, the earlier slice stays closest because the test is strict. No hit gives an
        /// empty array.
        /// </summary>
        public IXSectSlice[] findSlicesForPoint(Point2 coord)
        {
            List<IXSectSlice> matches = new List<IXSectSlice>();
            XSectSlice closestMatch = null;
            double minDist = 1e+38;
            double useDist = 0;
            foreach (var slice in _slices)
            {
                if (slice.isPntOnSlice(coord, ref useDist))
                {
                    if (useDist < minDist)
                    {
                        minDist = useDist;
                        closestMatch = slice;
                    }
                    matches.Add(slice);
                }
            }
            IXSectSlice[] ret = new IXSectSlice[0];
            if (closestMatch != null)
            {
                matches.Remove(closestMatch);
                ret = new IXSectSlice[matches.Count + 1];
                ret[0] = closestMatch;
                if (matches.Count > 0)
                    matches.CopyTo(ret, 1);
            }
            else
            {
                ret = new IXSectSlice[0];
            }
            return ret;
        }

        /// <summary>
        /// Uses the section's slice index directly as a position in _slices. Null is returned for a
        /// missing section or an index outside the list.
        /// </summary>
        public IXSectSlice findClosestSlice(Point2 coord)
        {
            int idx = _section != null ? _section.findClosestSliceIdx(coord) : -1;
            if (idx >= 0 && idx < _slices.Count)
                return _slices[idx];
            return null;
        }

        // cosmo.CrossSection functions

        public void addAllSurfaces()
        {
            // Each surface goes through addSurface, so each one is observed, wrapped and announced
            // on its own.
            IList<Surface> surfs = _project.getSurfaces();
            foreach (var surf in surfs)
            {
                this.addSurface(surf);
            }
        }

        public void addAllHorizons()
        {
            IList<Horizon> horizs = _project.getHorizons();
            foreach (var horiz in horizs)
            {
                this.addSurface(horiz);
            }
        }

        public void addAllFaults()
        {
            IList<Fault> faults = _project.getFaults();
            foreach (var fault in faults)
            {
                this.addSurface(fault);
            }
        }

        /// <summary>
        /// Order: the section gets the surface, the observer starts watching it, a wrapper is
        /// stored, then slices, transform dependents and projected wells are told, and only then is
        /// the added event raised. Adding the same surface twice is not checked and yields two
        /// wrappers.
        /// </summary>
        public void addSurface(Surface surf)
        {
            if (_section == null)
                return;

            _section.addSurface(surf);

            this._observer.observe(surf);  // MTS-1980

            this._surfaces.Add(new XSectSurface(this, surf));

	        foreach (var slice in _slices)
	        {
                slice.notifySurfaceChange(surf);
	        }
            notifyTransformChanged();
            foreach (var projWell in _projectedWells)
            {
                projWell.notifySurfaceAdded(surf);
            }
	        if (this._notifyXSect != null)
	        {
		        this._notifyXSect(this, new XSectEventSurfAddedArgs(this, this, surf));
	        }
        }

        /// <summary>
        /// Section and observer cleanup happen only when a wrapper matches. The transform update,
        /// projected-well notices and removed event run even for a surface that was never added.
        /// Also reached from _section_Notify when a surface is deleted.
        /// </summary>
        public void removeSurface(Surface surf)
        {
            if (_section == null)
                return;
            var xSurf = _surfaces.FirstOrDefault(c => c.Surface.EqualsCosmo(surf));
            if (xSurf != null)
            {
                if (xSurf.Surface != null)
                {
                    _section.removeSurface(xSurf.Surface);
                    this._observer.unobserve(xSurf.Surface); // MTS-1980
                }

                this._surfaces.Remove(xSurf);
                foreach (var slice in _slices)
                {
                    slice.notifySurfaceRemoved(xSurf);
                }
            }
            notifyTransformChanged();
            
            foreach (var projWell in _projectedWells)
            {
                projWell.notifySurfaceRemoved(surf);
            }
            if (this._notifyXSect != null)
            {
			    this._notifyXSect(this, new XSectEventSurfRemovedArgs(this, this, surf));
            }
        }

        /// <summary>
        /// Lists what the section itself holds, not the _surfaces wrappers.
        /// </summary>
        public Surface[] findSurfaces()
        {
            if (_section == null)
            {
                return new Surface[0];
            }

            return _section.getSurfaces().ToArray();
        }

        /// <summary>
        /// Concatenates the tops of every collection in _wellTops order.
        /// </summary>
        public IXSectPointWelltop[] findWellPoints()
        {
            List<IXSectPointWelltop> welltops = new List<IXSectPointWelltop>();
            foreach(XSectWellTopsCollection wps in _wellTops)
            {
                welltops.AddRange(wps.Tops.Cast<IXSectPointWelltop>());
            }
            return welltops.ToArray();
        }

        public IXSectPointWelltop[] findWellPoints(Surface surf)
        {
            List<IXSectPointWelltop> welltops = new List<IXSectPointWelltop>();
            foreach (XSectWellTopsCollection wps in _wellTops)
            {
                foreach (XSectPointWelltop top in wps.Tops)
                {
                    if (top.Surface.EqualsCosmo(surf))
                        welltops.Add(top);
                }
            }
            return welltops.ToArray();
        }

        /// <summary>
        /// Stops at the first matching collection, which is the only one when collections come from
        /// getCollectionForWell.
        /// </summary>
        public IXSectPointWelltop[] findWellPoints(Well well)
        {
            List<IXSectPointWelltop> welltops = new List<IXSectPointWelltop>();
            foreach (XSectWellTopsCollection wps in _wellTops)
            {
                if (wps.Well.EqualsCosmo(well))
                {
                    welltops.AddRange(wps.Tops.Cast<IXSectPointWelltop>());
                    return welltops.ToArray();
                }
            }
            return welltops.ToArray();
        }

        public IXSectPointWelltop[] findWellPoints(Surface surf, Well well)
        {
            List<IXSectPointWelltop> welltops = new List<IXSectPointWelltop>();
            foreach (XSectWellTopsCollection wps in _wellTops)
            {
                if (wps.Well.EqualsCosmo(well))
                {
                    foreach (XSectPointWelltop top in wps.Tops)
                    {
                        if (top.Surface.EqualsCosmo(surf))
                            welltops.Add(top);
                    }
                    return welltops.ToArray();
                }
            }
            return welltops.ToArray();
        }

        // These functions are pointless if clipping surfaces Z extents are set,
        //   since you'd be moving the welltop off xsection then back on.

        public IXSectPointWelltop createWellPoint(Well well, Surface surf, Point3 coord)
        {
            // Passing the not-set MD value makes createWellPointRealSpace build the top from the
            // coordinate alone.
            return createWellPoint(well, surf, coord, CosmoExtensions.getWellTopMdNotSetValue(), true);
        }

        public IXSectPointWelltop createWellPointRealSpace(Well well, Surface surf, Point3 coord)
        {
            return createWellPointRealSpace(well, surf, coord, CosmoExtensions.getWellTopMdNotSetValue(), true);
        }

        /// <summary>
        /// coord is given in section display space. A clone is turned back to real space, so the
        /// caller's point is unchanged.
        /// </summary>
        public IXSectPointWelltop createWellPoint(Well well, Surface surf, Point3 coord, double md, Boolean userNotFeet)
        {
            Point3 realPoint = coord.Clone();
            TransformEngine.revTransformPoint(ref realPoint);
            return createWellPointRealSpace(well, surf, realPoint, md, userNotFeet);
        }

        /// <summary>
        /// Makes the well top on the well itself, with an MD only when md differs from the not-set
        /// value. The result is the matching wrapper in this section's tops collection for the
        /// well, or null when the well has no collection or no wrapper matches. The new-point event
        /// is raised even when the target is null.
        /// </summary>
        public IXSectPointWelltop createWellPointRealSpace(Well well, Surface surf, Point3 coord, double md, Boolean userNotFeet)
        {
            WellTop wellTop;
            if ( md == CosmoExtensions.getWellTopMdNotSetValue() )
            {
                wellTop = well.makeWellTop(coord, surf);
            }
            else
            {
                Point3MD coordMD = new Point3MD(coord, md);
                wellTop = well.makeWellTop(coordMD, surf);
            }

            // Use reorder function so 3d-window welltop upper/lower curves get properly sorted.
            well.reorderWellTop(wellTop);

            IXSectPointWelltop addedXSWelltop = null;
            XSectWellTopsCollection wps = this.getCollectionForWell(well, false);
            if (wps != null)
            {
                foreach (XSectPointWelltop top in wps.Tops)
                {
                    if (top.WellTop.EqualsCosmo(wellTop))
                    {
                        addedXSWelltop = top;
                        break;
                    }
                }
            }
            if (this._notifyXSect != null)
		    {
			    this._notifyXSect(this, new XSectEventNewArgs(this, addedXSWelltop));
		    }
		    return addedXSWelltop;
        }

        public IXSectPointSoft[] findSoftWellPoints()
        {
            return findSoftWellPoints(null, null, true);
        }

        public IXSectPointSoft[] findSoftWellPoints(cosmo.Well well)
        {
            return findSoftWellPoints(well, null, true);
        }

        public IXSectPointSoft[] findSoftWellPoints(cosmo.Surface surf)
        {
            return findSoftWellPoints(null, surf, true);
        }

        /// <summary>
        /// For each well, soft points come from the slices when the well has a wellbore in the path
        /// and slices exist; otherwise they come from its tops collection. With a specific well, a
        /// missing collection is created and kept in _wellTops. Duplicates are then dropped.
        /// </summary>
        public IXSectPointSoft[] findSoftWellPoints(cosmo.Well well, cosmo.Surface surf, bool filterDuplicates)
        {
            int wellId = well == null ? -1 : well.getSystemId();
            List<XSectPointSoft> softWellPoints = new List<XSectPointSoft>();
            if (well != null)
            {
                if (this.pathContainsWell(well) && this._slices.Count > 0)
                {
                    foreach (var slice in this._slices)
                    {
                        slice.findSoftWellPoints(wellId, surf, softWellPoints);
                    }
                }
                else
                {
                    XSectWellTopsCollection wellPoints = this.getCollectionForWell(well, true);
                    softWellPoints.AddRange(wellPoints.findSoftTops(surf).Cast<XSectPointSoft>());
                }
            }
            else
            {
                // Find all soft wellpoints for all wells.
                foreach (var wps in _wellTops)
                {
                    if (this.pathContainsWell(wps.Well) && this._slices.Count > 0)
                    {
                        foreach (var slice in this._slices)
                        {
                            slice.findSoftWellPoints(wps.Well.getSystemId(), surf, softWellPoints);
                        }
                    }
                    else
                    {
                        softWellPoints.AddRange(wps.findSoftTops(surf).Cast<XSectPointSoft>());
                    }
                }
            }

            // Filter duplicate soft wellpoints by a distance check.
            List<IXSectPointSoft> noDupes = new List<IXSectPointSoft>();
            if (filterDuplicates)
            {
                // A point is a duplicate when an already kept point has the same Well and Surface
                // references and a squared distance under 0.001 (about 0.032 units). Example: two
                // points 0.02 apart give 0.0004, so only the first is kept. Every point is
                // compared with every kept point.
                foreach (var sfTop in softWellPoints)
                {
                    Boolean dupWellAndSurfExists = false;
                    foreach (XSectPointSoft nsfTop in noDupes)
                    {
                        if (nsfTop.Well == sfTop.Well && nsfTop.Surface == sfTop.Surface)
                        {
                            Point3 c1 = sfTop.getBaseCoordsMS();
                            Point3 c2 = nsfTop.getBaseCoordsMS();
                            if (c1.distanceSquared(c2) < 0.001)
                            {
                                dupWellAndSurfExists = true;
                                break;
                            }
                        }
                    }
                    if (!dupWellAndSurfExists)
                        noDupes.Add(sfTop);
                }
            }
            else
            {
                noDupes.AddRange(softWellPoints.Cast<IXSectPointSoft>());
            }
            return noDupes.ToArray();
        }

        public IXSectPointMissingTop[] findMissingTops()
        {
            return findMissingTops(null, null);
        }

        public IXSectPointMissingTop[] findMissingTops(Surface surf)
        {
            return findMissingTops(surf, null);
        }

        public IXSectPointMissingTop[] findMissingTops(Well well)
        {
            return findMissingTops(null, well);
        }

        /// <summary>
        /// With a well, only its existing collection is searched, and none is created. Without one,
        /// every collection is searched. A null surf keeps all missing tops; otherwise matching
        /// uses EqualsCosmo.
        /// </summary>
        public IXSectPointMissingTop[] findMissingTops(Surface surf, Well well)
        {
            List<XSectWellTopsCollection> topsCollections = null;
            if (well != null)
            {
                topsCollections = new List<XSectWellTopsCollection>();
                XSectWellTopsCollection topsCollection = this.getCollectionForWell(well, false);
                if (topsCollection != null)
                    topsCollections.Add(topsCollection);
            }
            else
            {
                topsCollections = _wellTops.ToList();
            }

            List<IXSectPointMissingTop> missingTops = new List<IXSectPointMissingTop>();           
            foreach (var tops in topsCollections)
            {
                foreach (XSectPointWelltop top in tops.Tops)
                {
                    foreach (XSectPointMissingTop missing in top.getMissingTops())
                    {
                        if (surf == null || surf.EqualsCosmo(missing.Surface))
                        {
                            missingTops.Add(missing);
                        }
                    }
                }
            }
            return missingTops.ToArray();
        }

        // Missing tops cannot overlap anything else that you happen to want on the slice.
        //   used by user after soft welltops have been calculated.
        public IXSectPointMissingTop createMissingTop(cosmo.WellTop wellTop, Horizon surf, double percentGap)
        {
            // Find Point
            XSectPointWelltop wellPnt = _findPntForWelltop(wellTop);
            // Null when the well top has no wrapper in this section; the lookup matches the
            // wrapper by reference.
            if (wellPnt == null)
                return null;

            // Return missing top...
            return wellPnt.newMissingTop(surf, percentGap);
        }

        public IXSectPointRestoredTop[] findRestoredTops(Boolean includeTrimmed)
        {
            return findRestoredTops(null, null, includeTrimmed);
        }

        public IXSectPointRestoredTop[] findRestoredTops(Surface surf, Boolean includeTrimmed)
        {
            return findRestoredTops(surf, null, includeTrimmed);
        }

        public IXSectPointRestoredTop[] findRestoredTops(Well well, Boolean includeTrimmed)
        {
            return findRestoredTops(null, well, includeTrimmed);
        }

        /// <summary>
        /// When trimmed tops are excluded and slices exist, the slices collect the restored tops
        /// they include. Otherwise every restored top of every matching missing top is taken.
        /// Duplicates are removed by List.Contains, keeping the first of each.
        /// </summary>
        public IXSectPointRestoredTop[] findRestoredTops(Surface surf, Well well, Boolean includeTrimmed)
        {
            int wellId = well == null ? -1 : well.getSystemId();
            List<IXSectPointRestoredTop> restoredTops = new List<IXSectPointRestoredTop>();                        
            if (!includeTrimmed && this._slices.Count > 0)
            {
                foreach (var slice in this._slices)
                {
                    slice.findIncludedRestoredTops(surf, wellId, restoredTops);
                }
            }
            else
            {
                IXSectPointMissingTop[] missingTops = this.findMissingTops(surf, well);
                foreach (IXSectPointMissingTop missingTop in missingTops)
                {
                    // findMissingTops builds its array only from XSectPointMissingTop items, so
                    // this cast holds.
                    XSectPointMissingTop concRel = (XSectPointMissingTop)missingTop;
                    restoredTops.AddRange(concRel.findRestoredTops());
                }
            }

            List<IXSectPointRestoredTop> noDupes = new List<IXSectPointRestoredTop>();
            foreach(var top in restoredTops)
            {
                if (!noDupes.Contains(top))
                    noDupes.Add(top);
            }
            return noDupes.ToArray();
        }

        public IWellBorePatchInfo[] findWellBorePatchInformation(cosmo.Well well)
        {
            List<IWellBorePatchInfo> patchInfo = new List<IWellBorePatchInfo>();
            // A well that is not deviated is passed to the slices as useSurface true.
            Boolean useSurface = !well.isDeviatedExt();
            foreach (var slice in _slices)
            {
                slice.findWellBorePatchInformation(well, useSurface, patchInfo);
            }

            // Sort by start point z
            if (patchInfo.Count > 0)
            {
                // Sorts by descending start z, with nulls and equal z treated as equal. List.Sort
                // is not stable, so equal-z patches may come out in any order.
                patchInfo.Sort(new SortWellBorePatchInfo());

                // Merge patch info where, surf0 bottom, surf1 top, surf1 bottom
                // and adjacent end/start
                List<IWellBorePatchInfo> sortedPatchInfo = new List<IWellBorePatchInfo>();
                WellBorePatchInfo lastPatch = null;
                for (Int32 i = 0; i < patchInfo.Count; ++i)
                {
                    // Every item from the slices must be a WellBorePatchInfo; any other
                    // implementation gives null here and fails at the call below.
                    var patch = patchInfo[i] as WellBorePatchInfo;
                    // A run of patches is merged into the last kept one while each starts exactly
                    // where the previous ended on the same surface id. Example: 100→80, 80→50 and
                    // 50→30 on one surface become one patch 100→30, because the kept patch's end
                    // point moves each time.
                    if (patch.adjacentAfter(lastPatch))
                    {
                        lastPatch.resetEndPoint(patch.endPoint);
                    }
                    else
                    {
                        sortedPatchInfo.Add(patch);
                        lastPatch = patch;
                    }
                }
                patchInfo = sortedPatchInfo;
            }

            return patchInfo.ToArray();
        }

        /// <summary>
        /// One run of a well bore through a slice patch, between a start and an end point. The end
        /// point can be pushed out while adjacent runs are merged.
        /// </summary>
        public class WellBorePatchInfo : IWellBorePatchInfo
        {
            public WellBorePatchInfo(Point3 stPnt, Point3 endPnt, XSectSlicePatch ptch)
            {
                this._startPoint = stPnt.Clone();
                this._endPoint = endPnt.Clone();
                this._patch = ptch;
            }
            public Point3 startPoint
            {
                get { return _startPoint; }
            }
            public Point3 endPoint
            {
                get { return _endPoint; }
            }
            public IXSectSlicePatch patch
            {
                get { return _patch; }
            }
            internal void resetEndPoint(Point3 newPnt)
            {
                _endPoint = newPnt.Clone();
            }
            /// <summary>
            /// True only when lastPatch exists, has the same layer surface id and ends exactly
            /// where this one starts. The coordinates are compared with exact floating-point
            /// equality, so nearly touching runs are not merged.
            /// </summary>
            internal Boolean adjacentAfter(XSection.WellBorePatchInfo lastPatch)
            {
                if (lastPatch == null ||
                    lastPatch.patch.Layer.SurfaceSystemId != this.patch.Layer.SurfaceSystemId ||
                    lastPatch.endPoint.x != this.startPoint.x ||
                    lastPatch.endPoint.y != this.startPoint.y ||
                    lastPatch.endPoint.z != this.startPoint.z)
                    return false;
                return true;
            }
            cosmo.Point3 _startPoint;
            cosmo.Point3 _endPoint;
            XSectSlicePatch _patch;
        }

        public class SortWellBorePatchInfo : IComparer<IWellBorePatchInfo>
        {
            /// <summary>
            /// Orders higher start z first: x with a lower z sorts after y. Any null argument
            /// compares as equal.
            /// </summary>
            public Int32 Compare(IWellBorePatchInfo x, IWellBorePatchInfo y)
            {
                if (x != null && y != null)
                {
                    if (x.startPoint.z < y.startPoint.z)
                        return 1;
                    if (x.startPoint.z > y.startPoint.z)
                        return -1;
                }
                return 0;
            }
        }


        /// <summary>
        /// Concatenates each slice's points in slice order, skipping slices that return null.
        /// </summary>
        public IXSectPointSurf[] findSurfacePoints(Surface surf)
        {
            List<IXSectPointSurf> retPnts = new List<IXSectPointSurf>();
            foreach (var slice in _slices)
            {
                IXSectPointSurf[] sliceSurfPoints = slice.findSurfacePoints(surf);
                if (sliceSurfPoints != null)
                {
                    retPnts.AddRange(sliceSurfPoints);
                }
            }
            return retPnts.ToArray();
        }

        public IXSectPointSurf[] findSurfacePoints()
        {
            List<IXSectPointSurf> retPnts = new List<IXSectPointSurf>();
            foreach (var slice in _slices)
            {
                IXSectPointSurf[] sliceSurfPoints = slice.findSurfacePoints();
                if (sliceSurfPoints != null)
                {
                    retPnts.AddRange(sliceSurfPoints);
                }
            }
            return retPnts.ToArray();
        }

        public IXSectAnnotation createAnnotation(Well well)
        {
            XSectAnnotation newAnn = new XSectAnnotation(this, well);
            processNewAnnotation(newAnn);
            return newAnn;
        }

        public IXSectAnnotation createAnnotation(Well well, IList<Point3MD> coords)
        {
            XSectAnnotation newAnn = new XSectAnnotation(this, well, coords);
            processNewAnnotation(newAnn);
            return newAnn;
        }

        /// <summary>
        /// Order: the annotation is stored, the new event is raised, then every slice is told about
        /// it.
        /// </summary>
        private void processNewAnnotation(XSectAnnotation ann)
        {
            _annotations.Add(ann);

            if (this._notifyXSect != null)
            {
                this._notifyXSect(this, new XSectEventNewArgs(this, ann));
            }

            foreach (var slice in this._slices)
            {
                slice.notifyNewAnnotation(ann);
            }
        }

        /// <summary>
        /// Returns a snapshot. Annotations leave the list through notifyAnnotationRemoved.
        /// </summary>
        public IXSectAnnotation[] getAnnotations()
        {
            return _annotations.ToArray();
        }

        /// <summary>
        /// Same object as getTransformEngine, typed as the interface; null after Dispose.
        /// </summary>
        public IXSectTransformEngine TransformEngine
        {
            get { return _transEngine; }
        }

        internal XSectTransformEngine getTransformEngine()
        {
            return _transEngine;
        }

        // Dispose any XSectionSubObjs attached to the xsection
        public virtual void Dispose()
        {
            if (_notifyXSect != null)
            {
                _notifyXSect(this, new XSectEventRemovedArgs(this, this));
            }

            if (_section != null)
            {
                try
                {
                    _section.deleteFromModel();
                }
                catch (Exception ex)
                {
                    EventLogger.Logger.LogErrorEvent(ex);
                }
            }

            _section = null;
            // Disposes from the front, relying on each projected well removing itself through
            // removeProjectedWell.
            while (_projectedWells.Count > 0)
                _projectedWells[0].Dispose();
            // Disposes from the back, so the loop ends only if each annotation's Dispose removes
            // it through notifyAnnotationRemoved.
            while (_annotations.Count > 0)
                (_annotations[_annotations.Count - 1] as XSectAnnotation).Dispose();

            // Unsubscribe DefObjs and dispose them.
            foreach (var obj in _pathObjects)
            {
                obj.NotifyDefObj -= _notifyDefObjs;
                obj.Dispose();
            }
            _pathObjects.Clear();
            _removedPathObjects.Clear();
            _changedPathObjects.Clear();

            foreach (var slice in _slices)
            {
                slice.Dispose();
            }
            _slices.Clear();
            foreach (var wp in _wellTops)
            {
                wp.Dispose();
            }
            _wellTops.Clear();
            if (_transEngine != null)
                _transEngine.Dispose();
            _transEngine = null;
            foreach (var surf in _surfaces)
            {
                surf.Dispose();
            }
            _surfaces.Clear();
            if (_observer != null)
                _observer.Dispose();
            _observer = null;

            _project = null;
        }
        #endregion Public fns

        #region XSectionBase fns

        public void drawModel()
        {
        }

        public void debugDraw(bool drawSurfaces, bool drawSlices)
        {
        }

        #endregion XSectionBase fns

        #region mbDrawable fns

        public Int32[] draw(mbViewer viewer)
        {
            return new int[0];
        }

        /// <summary>
        /// The engine is told before the slices and tops collections. _transEngine is used without
        /// a null check, so this must not run after Dispose.
        /// </summary>
        internal void notifyTransformChanged()
        {
            _transEngine.notifyTransformChanged();
            foreach (var slice in _slices)
            {
                slice.notifyTransformChanged();
            }
            foreach (var tops in _wellTops)
            {
                tops.notifyTransformChanged();
            }
        }

        /// <summary>
        /// Makes each projected well recompute its projection before the transform change is
        /// applied.
        /// </summary>
        internal void notifyTransformBegin()
        {
            foreach (var projWell in _projectedWells)
            {
                projWell.updateProjection();
            }

        }

        internal void notifyAnnotationRemoved(XSectAnnotation annotation)
        {
            _annotations.Remove(annotation);            
        }

        #endregion mbDrawable fns

        #region Private

        // This function creates only new slices that has been added to the path
        // it doesnt remove any slice or do any thing with the existing one 
        // if no slices need be created it doesnt do any thing 
        // slices with null define obj are only created if there is single point in path 
        
        private Int32 _createSlices(IXSectDefObj obj1, Boolean createObj1Slices, IXSectDefObj obj2, Boolean createObj2Slices, Int32 insertIdx)
        {
            // With -1, the first slice is appended and the index becomes the slice count. Later
            // slices of this call therefore also land at the end, and the count is returned.
            Int32 useInsertIdx = insertIdx;

            IList<Point2> ptSet1 = null;
            IList<Point2> ptSet2 = null;
            if (obj1 != null)
            {
                var obj1PathPnts = obj1.getWellPath();
                if (obj1PathPnts != null)
                {
                    ptSet1 = obj1PathPnts.Cast<Point2>().ToArray();
                }
                else
                {
                    ptSet1 = obj1.getPath();
                }
            }
            if (obj2 != null)
            {
                var obj2PathPnts = obj2.getWellPath();
                if (obj2PathPnts != null)
                {
                    ptSet2 = obj2PathPnts.Cast<Point2>().ToArray();
                }
                else
                {
                    ptSet2 = obj2.getPath();
                }
            }

            Point2 tmp1 = new Point2(0, 0);
            Point2 tmp2 = new Point2(0, 0);

            // create slices of xsection from the midpoints of normal paths (no md).

            if (createObj1Slices && ptSet1 != null && ptSet1.Count > 1)
            {
                for (var i = 1; i < ptSet1.Count; i++)
                {
                    Point2 bgn = ptSet1[i - 1];
                    Point2 end = ptSet1[i];

                    Double tmp1md = double.NaN;
                    Double tmp2md = double.NaN;

                    // Only WellPoint2 points carry an MD; any other point gives NaN.
                    if (bgn is WellPoint2)
                    {
                        tmp1md = ((WellPoint2)bgn).WellPoint.md;
                    }
                    if (end is WellPoint2)
                    {
                        tmp2md = ((WellPoint2)end).WellPoint.md;
                    }

                    tmp1 = bgn.Clone();
                    tmp2 = end.Clone();
                    _createSlice(tmp1, tmp2, tmp1md, tmp2md, obj1, null, ref useInsertIdx);
                }
            }

            // Needs both objects to have at least one point. A null obj2, as in the first
            // addToPath, creates no connecting slice.
            if (ptSet1 != null && ptSet1.Count > 0 && ptSet2 != null && ptSet2.Count > 0)
            {
                // connecting slice
                Point2 bgn = ptSet1[ptSet1.Count - 1];
                Point2 end = ptSet2[0];

                Double tmp1md = double.NaN;
                Double tmp2md = double.NaN;

                if (bgn is WellPoint2)
                {
                    tmp1md = ((WellPoint2)bgn).WellPoint.md;
                }
                if (end is WellPoint2)
                {
                    tmp2md = ((WellPoint2)end).WellPoint.md;
                }

                tmp1 = bgn.Clone();
                tmp2 = end.Clone();
                _createSlice(tmp1, tmp2, tmp1md, tmp2md, obj1, obj2, ref useInsertIdx);
            }

            if (createObj2Slices && ptSet2 != null && ptSet2.Count > 1)
            {
                for (var i = 1; i < ptSet2.Count; i++)
                {
                    Point2 bgn = ptSet2[i - 1];
                    Point2 end = ptSet2[i];

                    Double tmp1md = double.NaN;
                    Double tmp2md = double.NaN;
                    if (bgn is WellPoint2)
                    {
                        tmp1md = ((WellPoint2)bgn).WellPoint.md;
                    }
                    if (end is WellPoint2)
                    {
                        tmp2md = ((WellPoint2)end).WellPoint.md;
                    }

                    tmp1 = bgn.Clone();
                    tmp2 = end.Clone();
                    _createSlice(tmp1, tmp2, tmp1md, tmp2md, obj2, null, ref useInsertIdx);
                }
            }

            return useInsertIdx;
        }

        /// <summary>
        /// With an index, the slice is inserted there and the index is advanced. Every slice from
        /// that position to the end is renumbered, so stored indices match positions. With -1, the
        /// slice is appended and the index becomes the new count. Each created slice raises its own
        /// new event.
        /// </summary>
        private XSectSlice _createSlice(Point2 beginPnt, Point2 endPnt, Double beginMD, Double endMD, IXSectDefObj obj1, IXSectDefObj obj2, ref Int32 insertIdx)
        {
            XSectSlice slice = new XSectSlice(this, beginPnt, endPnt, beginMD, endMD, obj1, obj2);
            if (insertIdx != -1)
            {
                _slices.Insert(insertIdx, slice);
                insertIdx = insertIdx + 1;

                // correct index values
                for (Int32 i = insertIdx - 1; i < _slices.Count; i++)
                {
                    _slices[i].setSliceIdx(i);
                }
            }
            else
            {
                _slices.Add(slice);
                insertIdx = _slices.Count;
                slice.setSliceIdx(insertIdx - 1);
            }
            if (this._notifyXSect != null)
            {
                this._notifyXSect(this, new XSectEventNewArgs(this, slice));
            }
            return slice;
        }

        // Returns the index of the removed slice (or -1 if none removed)
        private Int32 _removeSliceBetween(IXSectDefObj obj1, IXSectDefObj obj2)
        {
            for (Int32 i = 0; i < _slices.Count; ++i)
            {
                var slice = _slices[i];
                if (slice.getBeginDefObject() == obj1 &&
                    slice.getEndDefObject() == obj2)
                {
                    _removeSlice(slice);
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// An object's own slices, its internal segments, are those that begin at it and whose end
        /// object is null.
        /// </summary>
        private void _removeSlices(IXSectDefObj obj) 
        {
            // remove any slices where the obj is at the end
            var slicesToRemove = new List<XSectSlice>();
            // Matches are collected first, because removing from _slices while enumerating it
            // would throw an InvalidOperationException.
            foreach (var slice in _slices)
            {
                if (slice.getBeginDefObject() == obj && slice.getEndDefObject() == null)
                {
                    slicesToRemove.Add(slice);
                }
            }
            foreach (var slice in slicesToRemove)
            {
                _removeSlice(slice);
            }
        }

        /// <summary>
        /// The slices after the removed one are renumbered down by one. A slice not in the list is
        /// still disposed and reported as removed.
        /// </summary>
        private void _removeSlice(XSectSlice slice)
        {
            Int32 i = _slices.IndexOf(slice);
            if (i != -1)
            {
                _slices.RemoveAt(i);
                // correct indexes
                for (Int32 j = i; j < _slices.Count; j++)
                {
                    _slices[j].setSliceIdx(j);
                }
            }
            slice.Dispose();
            if (_notifyXSect != null)
            {
                _notifyXSect(this, new XSectEventRemovedArgs(this, slice));
            }
        }

        /// <summary>
        /// Uses the well's existing collection without creating one, and compares wrappers by
        /// reference rather than EqualsCosmo.
        /// </summary>
        private XSectPointWelltop _findPntForWelltop(cosmo.WellTop top)
        {
            XSectWellTopsCollection wps = this.getCollectionForWell(top.getWell(), false);
            if (wps != null)
            {
                foreach (XSectPointWelltop pnt in wps.Tops)
                {
                    if (pnt.WellTop == top)
                        return pnt;
                }
            }
            return null;
        }

        /// <summary>
        /// Acts only on wellbore and well point objects. It creates the well's collection if needed
        /// and adds a wrapper for each non-null well top not already in it, so repeated calls for
        /// the same well add nothing new.
        /// </summary>
        private void _createWellPoints(IXSectDefObj defObj)
        {
            Well well = null;
            if (defObj is XSectDefObjWellbore)
            {
                well = ((XSectDefObjWellbore)defObj).Well;
            }
            else if (defObj is XSectDefObjWellPoint)
            {
                well = ((XSectDefObjWellPoint)defObj).Well;
            }
            if (well == null) return;

            IList<WellTop> tops = well.getWellTops();

            XSectWellTopsCollection wps = this.getCollectionForWell(well, true);

            // coords are curve sets in ms space - they will be transformed using the ms engine.
            // if we were to move a welltop here it would get updated in the xsection engine also!
	        foreach (WellTop top in tops)
	        {
		        if (wps.contains(top))
		        {
			        continue;
		        }
		        else
		        {
			        if (top != null)
			        {
                        var newTop = new XSectPointWelltop(this, top);
                        wps.addTop(newTop);
			        }
		        }
	        }
        }

        private void _updateIncludedObjects()
        {
            // The only included objects updated are the welltops, each through handleLOSChange
            // after the line of section moves.
            _updateWelltops();        
        }
        private void _updateWelltops()
        {
            foreach(var wps in _wellTops)
            {
                foreach (XSectPointWelltop top in wps.Tops)
                {
                    top.handleLOSChange();
                }
            }
        }

        /// <summary>
        /// Linear search by EqualsCosmo. With create set, a new collection is appended to
        /// _wellTops, which hooks its events through the collection observer. Otherwise a missing
        /// well gives null.
        /// </summary>
        private XSectWellTopsCollection getCollectionForWell(Well well, Boolean create)
        {
            foreach (var collection in this._wellTops)
            {
                if (collection.Well.EqualsCosmo(well))
                {
                    return collection;
                }
            }
            XSectWellTopsCollection wpColl = null;
            if (create)
            {
                wpColl = new XSectWellTopsCollection(this, well);
                this._wellTops.Add(wpColl);
            }
            return wpColl;
        }

        /// <summary>
        /// Runs at the start of each path edit that changes something and on surface geometry
        /// changes.
        /// </summary>
        private void _clearCachedSoftWellPoints()
        {
            foreach (var wps in _wellTops)
            {
                wps.clearSoftWelltops();
            }
        }

        #endregion

        // Notifies each included object of the changes
        private void _section_Notify(Event evnt, Surface surf)
        {
            // The event does not tell whether it was hetero or conformal,
            //   MTS-77, for now we assume geometry change when it happens.
            if (evnt is DeletedEvent)
            {
                removeSurface(surf);
            }
            else if (evnt.IsGeometryChangedEvent())
            {
                _clearCachedSoftWellPoints();
                foreach (var slice in _slices)
                {
                    slice.notifySurfaceChange(surf);
                }
                _transEngine.notifyTransformChanged();
            }

        }

        /// <summary>
        /// Every slice is told with a null surface, then the engine is updated.
        /// </summary>
        private void _section_NotifyModelReset()
        {
            foreach (var slice in _slices)
                slice.notifySurfaceChange(null);
            _transEngine.notifyTransformChanged();
        }

        #region MbObserver Members

        /// <summary>
        /// Dispatches on the object type. The Surface test comes first. Any event on a cross
        /// section counts as a reset, and only a deletion event on this project disposes the whole
        /// section.
        /// </summary>
        public void handleMbEvent(Event evnt, ModelObject obj)
        {
            if (obj is Surface)
            {
                _section_Notify(evnt, obj as Surface);
            }
            else if (obj is CrossSection)
            {
                _section_NotifyModelReset();
            }
            else if (obj != null && obj.EqualsCosmo(_project) &&
                     evnt is DeletedEvent)
            {
                this.Dispose();
            }
        }

        // DEFOBJ Subscription Methods
        private void _notifyDefObjs(Object section, XSectEventArgs args)
        {
            var defobj = args.Target as IXSectDefObj;
            if (defobj == null)
                return;
            if (args is XSectEventRemovedArgs)
                _notifyPathObjRemoved(defobj);
            else if (args is XSectEventChangedArgs)
                _notifyPathObjChanged(defobj);
        }

        private void _notifyPathObjRemoved(IXSectDefObj pathObj)
        {
            _removedPathObjects.Add(pathObj);
        }

        private void _notifyPathObjChanged(IXSectDefObj pathObj)
        {
            _changedPathObjects.Add(pathObj);
        }

        /// <summary>
        /// Both queues are emptied before anything is applied, so the nested removeFromPath and
        /// insertIntoPath calls return at once from their own _updatePathObjects. Removals run
        /// first. Each changed object still in the path is then removed and reinserted after its
        /// previous neighbour, or at the front, rebuilding its slices from its current points.
        /// Example: B changed in [A, B, C] gives A→C, then A→B, B's own slices and B→C.
        /// </summary>
        private void _updatePathObjects()
        {
            if (_removedPathObjects.Count == 0 && _changedPathObjects.Count == 0)
                return;

            List<IXSectDefObj> uniqueRemoved = _removedPathObjects.Distinct().ToList();
            _removedPathObjects.Clear();

            List<IXSectDefObj> uniqueChanged = _changedPathObjects.Distinct().ToList();
            _changedPathObjects.Clear();

            foreach (IXSectDefObj obj in uniqueRemoved)
            {
                removeFromPath(obj, false);
            }

            Int32 idx;
            IXSectDefObj afterObj;
            foreach (IXSectDefObj obj in uniqueChanged)
            {
                idx = _pathObjects.IndexOf(obj);
                // A changed object that was also queued for removal is no longer in the path and
                // is skipped.
                if (idx >= 0)
                {
                    afterObj = null;
                    if (idx > 0)
                    {
                        afterObj = _pathObjects[idx - 1];
                    }
                    removeFromPath(obj, false);
                    insertIntoPath(obj, afterObj, false);
                    _updateIncludedObjects();
                }
            }
        }

        /// <summary>
        /// Drops and disposes the well's tops collection only when no wellbore object for that well
        /// remains in the path.
        /// </summary>
        private void _notifyWellboreRemoved(Well well)
        {
            if (!this.pathContainsWell(well))
            {
                XSectWellTopsCollection wellTops = this.getCollectionForWell(well, false);
                if (wellTops != null)
                {
                    wellTops.Dispose();
                    this._wellTops.Remove(wellTops);
                }
            }
        }

        #endregion

        /// <summary>
        /// Re-raises a new-point event for a point created elsewhere, with this section as sender.
        /// </summary>
        internal void notifyNewPointXSect(XSectPoint newPnt)
        {
            if (_notifyXSect != null)
            {
                _notifyXSect(this, new XSectEventNewArgs(this, newPnt));
            }
        }
    }
}

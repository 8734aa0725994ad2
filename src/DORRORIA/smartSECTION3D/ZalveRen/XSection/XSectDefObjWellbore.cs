/*
 * Builds a simplified 2D map polyline along a well's trajectory for a cross-section, optionally
 * limited to a measured-depth range and ordered top-to-bottom or reversed. updatePath fetches the
 * 3D path from either the deviation survey or the well path, then drops z and consecutive
 * near-duplicate points. It collects the vertices that sit on the well's own points and decimates
 * with a tolerance scaled by PathTolFactor. Finally it converts to user space, stores the result
 * in _path and raises Notify. Each member that changes the range, UseAllPoints or the direction
 * calls updatePath. Only the well is observed, and its removal disposes the object.
 */
using System;
using System.Collections;
using mbCommonObjects;
using DORRORIA.smartSECTION3D.ZalveRen.Common;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    /// <summary>
    /// Path defining object for a wellbore
    /// </summary>
    public class XSectDefObjWellbore : IXSectDefObj,IDisposable,IMbObserver
    {
        private XSectEventHandler _handler;
        /// <summary>
        /// When false and the well has a deviation survey, findIncludedWellPath takes the path from
        /// the survey instead of the full well path.
        /// </summary>
        private bool _useAllPnts = true;
        private bool _traverseTopToBottom;
        private mbWell _well;
        /// <summary>
        /// Tolerance in meters from the last updatePath; _tolFt holds the same value in feet.
        /// </summary>
        private double _tol;
        private double _tolFt;
        /// <summary>
        /// User-space x, y pairs in traversal order; getPath hands out copies.
        /// </summary>
        private double[] _path;
        private mbProject _project;
        /// <summary>
        /// -1 means no range is set. setMDRange and clearMDRange always change both ends together,
        /// so checks look at the begin value only.
        /// </summary>
        private double _mdFeetBegin = -1;
        private double _mdFeetEnd = -1;
        private SS3DMbObserver _observer;

        /// <summary>
        /// TolFactor * width of the model is the tolerance used in path simplification.
        /// The default value is 0.001 but this property can be set to anything
        /// between 0 and 1.  The smaller this value the smaller the tolerance and 
        /// hence the greater the number of points in the path that represents this
        /// wellbore.
        /// </summary>
        static public double PathTolFactor = .001;

        /// <summary>
        /// The path is built at once. No listener can be attached yet, so the event inside
        /// updatePath is not raised here.
        /// </summary>
        public XSectDefObjWellbore(mbProject project, mbWell well, bool traverseTopToBottom)
        {
            _project = project;
            _traverseTopToBottom = traverseTopToBottom;
            _well = well;
            // Only the well is observed, so the object rebuilds only through its own members, and
            // the only reaction is to the well's removal.
            _observer = new SS3DMbObserver(this, new mbObservable[] { _well });
            updatePath();
            return;
        }
        
        /// <summary>
        /// True if all points defining the wellbore are to be used to define the path.
        /// If false, only those points defining horizontal curves are used.
        /// </summary>
        public bool UseAllPoints
        {
            get
            {
                return _useAllPnts;
            }
            set
            {
                if (value != _useAllPnts)
                {
                    _useAllPnts = value;
                    updatePath();
                }
            }
        }


        /// <summary>
        /// Set the range of the measured depth that is to be used to define the path
        /// for this wellbore.
        /// </summary>
        /// <param name="beginMDFeet">Feet. Bigger in value than the assumed wellbore begining measured depth accounting
        /// for the kelly bushing height</param>
        /// <param name="endMDFeet">Feet. </param>
        public void setMDRange(double beginMDFeet,double endMDFeet)
        {
            // Both checks run before any state changes. For example, (-1, 100) and (500, 500)
            // throw and leave the old range in place, and the -1 "no range" value can never be set
            // here.
            if (beginMDFeet < 0)
            {
                throw new Exception("Invalid Begining interval value");
            }
            if (beginMDFeet >= endMDFeet)
            {
                throw new Exception("Invalid measured depth interval");
            }
            _mdFeetBegin = beginMDFeet;
            _mdFeetEnd = endMDFeet;
            updatePath();
            return;
        }

        /// <summary>
        /// Reports -1 for both ends when no range is set.
        /// </summary>
        public void getMDRange(ref double beginMDFeet,ref double endMDFeet)
        {
            if (_mdFeetBegin != -1)
            {
                beginMDFeet = _mdFeetBegin;
                endMDFeet = _mdFeetEnd;
                return;
            }
            beginMDFeet = -1;
            endMDFeet = -1;
            return;
        }

        /// <summary>
        /// Returns early when no range is set, so no rebuild or event happens.
        /// </summary>
        public void clearMDRange()
        {
            if (_mdFeetBegin == -1)
            {
                return;
            }
            _mdFeetBegin = -1;
            _mdFeetEnd = -1;
            updatePath();
        }

        /// <summary>
        /// True if the path should traverse the wellbore from
        /// the top to the bottom.
        /// </summary>
        public bool TraverseTopToBottom
        {
            get
            {
                return _traverseTopToBottom;
            }
            set
            {
                if (_traverseTopToBottom != value)
                {
                    _traverseTopToBottom = value;
                    updatePath();
                    // updatePath already raises an ObjectChanged event when a listener exists, so
                    // a direction change raises a second one here.
                    if (_handler != null)
                    {
                        _handler(this, new XSectEventObjectChangedArgs(null, this));
                    }
                }
            }
        }

        /// <summary>
        /// The tolerance in feet that was used in simplifying the path that represents
        /// this wellbore.
        /// </summary>
        public double ToleranceFeet
        {
            get
            {
                return _tolFt;
            }
        }

        /// <summary>
        /// The tolerance in meters that was used in simplifying the path that represents
        /// this wellbore.
        /// </summary>
        public double ToleranceMeters
        {
            get
            {
                return _tol;
            }
        }

        /// <summary>
        /// The well associated with this path.
        /// </summary>
        public mbWell Well { get { return _well; } }

        public event XSectEventHandler Notify
        {
            add
            {
                _handler += value;
            }
            remove
            {
                _handler -= value;
            }
        }
        /// <summary>
        /// A copy is returned so callers cannot alter the stored path; an empty array is returned
        /// when none was built.
        /// </summary>
        public double[] getPath()
        {
            if (_path != null)
            {
                return _path.Clone() as double[];
            }
            return new double[0];
        }
        public void handleMbEvent(mbEvent evnt, mbObservable obj)
        {
            mbObject target = obj as mbObject;
            if (target == null)
            {
                return;
            }
            if (_well == target)
            {
                if (evnt is mbRemoved)
                {
                    Dispose();
                    return;
                }
            }
            return;
        }

        /// <summary>
        /// Listeners hear of the removal before the references are cleared; after that, _well is
        /// null and later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_well != null)
            {
                if (_handler != null)
                {
                    _handler(this, new XSectEventRemovedArgs(null,this));
                }
                if (_observer != null)
                {
                    _observer.Dispose();
                }
                _observer = null;
                _well = null;
                _project = null;
            }
        }

        /// <summary>
        /// The survey path is used only when a survey exists, UseAllPoints is false and measured
        /// depth is not requested. Otherwise the well path is used, limited to the range when one
        /// is set. Range ends are scaled from feet to meters first.
        /// </summary>
        public void findIncludedWellPath(bool includeMD, mbDoubleVector pathPoints)
        {
            bool ckRange = true;
            double begMD = _mdFeetBegin;
            double endMD = _mdFeetEnd;
            if (begMD == -1)
            {
                ckRange = false;
            }
            else
            {
                mbCoordSystem.scale(ref begMD, mbUnitEnum.mbLENGTH_FEET, mbUnitEnum.mbLENGTH_METERS);
                mbCoordSystem.scale(ref endMD, mbUnitEnum.mbLENGTH_FEET, mbUnitEnum.mbLENGTH_METERS);
            }
            mbDeviationSurvey survey = _well.getDevSurvey();

            if (!survey.isNull() && !_useAllPnts && !includeMD)
            {
                if (ckRange)
                {
                    survey.findPath(pathPoints, begMD, endMD);
                }
                else
                {
                    survey.findPath(pathPoints);
                }
            }
            else
            {
                if (ckRange)
                {
                    _well.findWellPath(begMD, endMD, true, pathPoints, includeMD);
                }
                else
                {
                    _well.findWellPath(pathPoints, includeMD);
                }
            }
            return;
        }

        /// <summary>
        /// Keeps x and y of each 3D point, skipping a point whose x and y are both within 0.00001
        /// of the last kept one. For example, (0,0,0), (0,0,-100), (5,0,-200) become (0,0), (5,0),
        /// so a vertical stretch collapses to one point.
        /// </summary>
        private mbDoubleVector  _find2DPath()
        {
            mbDoubleVector pathPoints3D = new mbDoubleVector();
            findIncludedWellPath(false,pathPoints3D);
            int pointCount = pathPoints3D.Count / 3;
            mbDoubleVector pathPoints2D = new mbDoubleVector();
            int finalPoints2DIdx = 0;
            if (pointCount > 0)
            {
                pathPoints2D.Add(pathPoints3D[0]);
                pathPoints2D.Add(pathPoints3D[1]);
            }
            for (int i = 1; i < pointCount; i++)
            {
                if (System.Math.Abs(pathPoints3D[i * 3] - pathPoints2D[finalPoints2DIdx * 2]) > .00001 ||
                    System.Math.Abs(pathPoints3D[i * 3 + 1] - pathPoints2D[finalPoints2DIdx * 2 + 1]) > .00001)
                {
                    pathPoints2D.Add(pathPoints3D[i * 3]);
                    pathPoints2D.Add(pathPoints3D[i * 3 + 1]);
                    finalPoints2DIdx++;
                }
            }
            return pathPoints2D;
        }

        public void updatePath()
        {
            mbDoubleVector pathPoints2D = _find2DPath();

            // maxDim, computed over the 2D points, sets the decimation tolerance below.
            double maxDim = mbMathUtils.plgLength(2, pathPoints2D);
           
            mbIntVector surveyStaPnts = new mbIntVector();
            ArrayList wellPoints = new ArrayList();
            _well.findWellPoints(wellPoints);
            double[] coords = new double[2];
            double[] refCoords = new double[2];
            double x, y, z;
            // For each well point, every path vertex within 0.001 of it in x, y is recorded by
            // vertex index. A vertex matched by several well points is recorded only once.
            foreach (mbSinglePoint wellPnt in wellPoints)
            {
                x = 0;
                y = 0;
                z = 0;
                wellPnt.findCoords(ref x, ref y, ref z);
                coords[0] = x;
                coords[1] = y;
                for (int i = 0; i < pathPoints2D.Count; i += 2)
                {
                    refCoords[0] = pathPoints2D[i];
                    refCoords[1] = pathPoints2D[i + 1];
                    double dist = mbVecUtils.xVecDist(coords, refCoords);
                    if (dist < .001)
                    {
                        if (!surveyStaPnts.Contains(i / 2))
                        {
                            surveyStaPnts.Add(i / 2);
                        }
                    }
                }
            }
            // For example, maxDim 10000 gives a tolerance of 10 (about 32.81 ft), while maxDim 200
            // gives 0.2, which is raised to 0.5.
            _tol = Math.Max(maxDim*PathTolFactor,.5);
            double feetTol = _tol;
            mbCoordSystem.scale(ref feetTol, mbUnitEnum.mbLENGTH_METERS,  mbUnitEnum.mbLENGTH_FEET);
            _tolFt = feetTol;
            mbDoubleVector simpPath = new mbDoubleVector();
            // The recorded vertex indices are passed along with the tolerance; the decimated pairs
            // land in simpPath.
            mbMathUtils.plgDecim(2, 2, pathPoints2D, surveyStaPnts, _tol, 1, simpPath);
            int numPoints = simpPath.Count / 2;
            _path = new double[numPoints * 2];

            // convert LOS to User Space
            _project.getCoordSystem().toUserSpace(simpPath, 2);

            int j;
            int k;
            // Writing starts at the last slot and steps back when not traversing top to bottom.
            // For example, three points p0, p1, p2 are stored as p2, p1, p0.
            if (_traverseTopToBottom)
            {
                j = 0;
                k = 1;
            }
            else
            {

                j = numPoints - 1;
                k = -1;
            }
            for (int i = 0; i < numPoints; i++)
            {
                for (int t = 0; t < 2; t++)
                {
                    _path[j * 2 + t] = simpPath[i * 2 + t];
                }
                j = j + k;
            }
            if (_handler != null)
            {
                _handler(this, new XSectEventObjectChangedArgs(null, this));
            }
        }
    }
}

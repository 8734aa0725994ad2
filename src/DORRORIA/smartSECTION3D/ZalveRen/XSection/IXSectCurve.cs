/*
 * Defines the contract for a cross-section data model, with IXSection as the root that owns a path
 * of definition objects, the slices along it, projected wells, surface curves, fault cones,
 * annotations and a transform engine. Point kinds all extend IXSectPoint, which ties each point to
 * its section, its surface and, when IsProjected, a projected well. Most editable point kinds
 * offer paired coordinate setters, one plain and one suffixed RealSpace. Curves, patches and trim
 * curves are reached through the slice that holds them. Most interfaces derive from
 * System.IDisposable, so whoever holds an instance is expected to dispose it, and change notices
 * flow through Notify events of the shared XSectEventHandler type.
 */
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using mbCommonObjects;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    /// <summary>
    /// Every Notify event declared in this namespace uses this signature, so one handler method can
    /// subscribe to sections, slices, points and curves alike.
    /// </summary>
    public delegate void XSectEventHandler(object source, XSectEventArgs args);

    /// <summary>
    /// A curve edited point by point for one surface. Its geometry can be read either as point
    /// objects through findPoints or as plain doubles through findCoords, and replaceCurve rewrites
    /// the whole curve from a double array in one call.
    /// </summary>
    public interface IXSectCurve : System.IDisposable, IDbgViewable
    {
        event XSectEventHandler Notify;
        IXSection CrossSection { get; }
        mbPolyline Polyline { get; }
        mbSurfaceFeature Surface { get; }

        IXSectPoint[] findPoints();

		double[]		findCoords();

        /// <summary>
        /// The addPoint overloads accept an existing surface point, an existing well-top point or
        /// bare coordinates, and each returns an IXSectPoint, so callers treat the result the same
        /// way whatever the input was.
        /// </summary>
        IXSectPoint addPoint(IXSectPointSurf point);

        IXSectPoint addPoint(IXSectPointWelltop point);

		IXSectPoint		addPoint(double xCoord, double yCoord, double zCoord);

		IXSectPoint		removePoint(IXSectPoint point);

        /// <summary>
        /// The insertPoint overloads take the same three kinds of input as addPoint, plus the
        /// existing point to insert after as the last argument.
        /// </summary>
        IXSectPoint insertPoint(IXSectPointSurf newPoint, IXSectPoint afterPnt);

        IXSectPoint insertPoint(IXSectPointWelltop newPoint, IXSectPoint afterPnt);

		IXSectPoint		insertPoint(double xCoord, double yCoord, double zCoord, IXSectPoint afterPnt);

		void			replaceCurve(double[] points);
    }

    /// <summary>
    /// These are the building blocks of a section's path. IXSection.replacePath, addToPath,
    /// insertIntoPath and removeFromPath all take IXSectDefObj values, and getPath returns an
    /// object's own coordinates as doubles.
    /// </summary>
    public interface IXSectDefObj : System.IDisposable
    {
        double[]		getPath();
        event XSectEventHandler Notify;
    }

    /// <summary>
    /// Wraps an SS3DFaultCone for one section. Position, dip angle and triangle count each have a
    /// getter and a setter, and position also has a RealSpace setter. Unlike most objects here, the
    /// slice it belongs to can be reassigned.
    /// </summary>
    public interface IXSectFaultCone : System.IDisposable, IDbgViewable
    {
        event XSectEventHandler Notify;
        IXSection CrossSection { get; }
        SS3DFaultCone FaultCone { get; }
        IXSectSlice Slice { get; set; }

        double[]		getCoords();
        void			setCoords(double xCoord, double yCoord, double zCoord);
        void			setCoordsRealSpace(double xCoord, double yCoord, double zCoord);
        double			getDipAngle();
        void			setDipAngle(double angleDeg);
        int				getNumTris();
        void			setNumTris(int numTris);
    }

    /// <summary>
    /// The base for every point kind here. getBaseCoords and getCoordsRealSpace give two coordinate
    /// readings in addition to those inherited from IPoint. A point can be checked against one
    /// slice with pntIsOnSlice or can list all of its slices with getSlices.
    /// </summary>
    public interface IXSectPoint : IPoint, System.IDisposable, IDbgViewable
    {
        event XSectEventHandler Notify;
        IXSection CrossSection { get; }
        IXSectProjectedWell ProjectedWell { get; }
        bool IsProjected { get; }
        mbSurfaceFeature Surface { get; }

        double[]		getBaseCoords();

		double[]		getCoordsRealSpace();

		bool			pntIsOnSlice(IXSectSlice slice);

        IXSectSlice[] getSlices();

		/// <summary>
		/// getOtherSlice takes one slice and returns a slice, which suits points that getSlices
		/// reports on more than one slice.
		/// </summary>
		IXSectSlice		getOtherSlice(IXSectSlice slice);
    }

    /// <summary>
    /// A gap point is also a transform point, so it wraps another point. PairedPoint returns
    /// another IXSectPointGap, which lets two gap points refer to each other, and IsUpperPoint says
    /// which side of the pair this one is.
    /// </summary>
    public interface IXSectPointGap : IXSectPointTransform, IXSectTransformablePoint, IXSectTransformable, IXSectPoint, IPoint, System.IDisposable, IDbgViewable
    {
        bool IsUpperPoint { get; }
        IXSectPointGap PairedPoint { get; }
    }

    /// <summary>
    /// An intersection point belongs to exactly one Slice but can carry a mutable set of surfaces,
    /// managed through addSurface, removeSurface and includesSurface.
    /// </summary>
    public interface IXSectPointInt : IXSectPoint, IPoint, System.IDisposable, IDbgViewable
    {
        IXSectSlice Slice { get; }

        mbSurfaceFeature[] findSurfaces();

		void			addSurface(mbSurfaceFeature surf);

		void			removeSurface(mbSurfaceFeature surf);

		bool			includesSurface(mbSurfaceFeature surf);
    }

    /// <summary>
    /// This interface has the same members as IXSectPointIntUnconf except for the type of
    /// BndryPair, which is mbHFBndryPair here and mbUBndryPair there. Code that handles both must
    /// branch on the interface type.
    /// </summary>
    public interface IXSectPointIntBOP : IXSectPointInt, IXSectPoint, IPoint, System.IDisposable, IDbgViewable
    {
        void			setCoords(double xCoord, double yCoord, double zCoord);

		void			setCoordsRealSpace(double xCoord, double yCoord, double zCoord);

		void			clearConstraint();

		bool			isConstrained();

        /// <summary>
        /// The constraint methods work as a group: isConstrained tests whether a constraint is set,
        /// getConstraintPoint returns it and clearConstraint removes it.
        /// </summary>
        mbBndryPairConstraintPoint  getConstraintPoint();

        mbHFBndryPair BndryPair { get; }
    }

    /// <summary>
    /// This is the unconformity-pair counterpart of IXSectPointIntBOP, with an identical coordinate
    /// and constraint API.
    /// </summary>
    public interface IXSectPointIntUnconf : IXSectPointInt, IXSectPoint, IPoint, System.IDisposable, IDbgViewable
    {
        void			setCoords(double xCoord, double yCoord, double zCoord);

		void			setCoordsRealSpace(double xCoord, double yCoord, double zCoord);

		void			clearConstraint();

		bool			isConstrained();

        mbBndryPairConstraintPoint  getConstraintPoint();

        mbUBndryPair	BndryPair { get; }
    }

    /// <summary>
    /// A missing-top point keeps a settable PercentGap, an optional linked well top and a property.
    /// deleteFromModel removes it from the underlying model rather than only from this section.
    /// </summary>
    public interface IXSectPointMissingTop : IXSectPoint, IPoint, System.IDisposable, IDbgViewable
    {
        void deleteFromModel();

		double			PercentGap { get; set; }

        mbMissingTop MissingTop { get; }
        mbWellTop LinkedTop { get; set; }
        mbProperty Property { get; set; }

        IXSectPointRestoredTop[] findRestoredTops();
    }

    /// <summary>
    /// Unlike the void setters on intersection points, setCoords and setCoordsRealSpace here return
    /// a double array.
    /// </summary>
    public interface IXSectPointPolyline : IXSectPoint, IPoint, System.IDisposable, IDbgViewable
    {
        double[]		setCoords(double xCoord, double yCoord, double zCoord);

		double[]		setCoordsRealSpace(double xCoord, double yCoord, double zCoord);

        mbPoint ModelPoint { get; }

		void			deleteFromModel();
    }

    /// <summary>
    /// A read-only point fixed by a well and a measured depth along that well.
    /// IXSection.findRestoredTops can filter these by surface, by well and by whether trimmed
    /// points are included.
    /// </summary>
    public interface IXSectPointRestoredTop : IXSectPoint, IPoint, System.IDisposable, IDbgViewable
    {
        mbRestoredTop RestoredTop { get; }
        mbWell Well { get; }
        double MeasuredDepth { get; }
    }

    /// <summary>
    /// Soft well points are read-only as well. TrimmedPoint flags the trimmed case, and
    /// IXSection.AddSoftWellPoints is the switch that governs them at section level.
    /// </summary>
    public interface IXSectPointSoft : IXSectPoint, IPoint, System.IDisposable, IDbgViewable
    {
        mbWell Well { get; }
        double MeasuredDepth { get; }
        IXSectSlice Slice { get; }
        bool TrimmedPoint { get; }
    }

    /// <summary>
    /// Exposes both the generic mbPoint and the mbSurfacePoint behind this point, so callers can
    /// reach surface-specific data without casting.
    /// </summary>
    public interface IXSectPointSurf : IXSectPoint, IPoint, System.IDisposable, IDbgViewable
    {
        double[]		setCoords(double xCoord, double yCoord, double zCoord);

		double[]		setCoordsRealSpace(double xCoord, double yCoord, double zCoord);

        mbPoint ModelPoint { get; }
        mbSurfacePoint  SurfacePoint { get; }

		void			deleteFromModel();
    }

    /// <summary>
    /// Wraps another point, which WrappedPoint exposes. The transformed coordinates come from
    /// getTransCoords, inherited through IXSectTransformablePoint.
    /// </summary>
    public interface IXSectPointTransform : IXSectTransformablePoint, IXSectTransformable, IXSectPoint, IPoint, System.IDisposable, IDbgViewable
    {
        IXSectPoint WrappedPoint { get; }
    }

    /// <summary>
    /// A well-top point that can be moved with or without an explicit measured depth. MeasuredDepth
    /// is also settable on its own, so depth can change without touching x, y or z.
    /// </summary>
    public interface IXSectPointWelltop : IXSectPoint, IPoint, System.IDisposable, IDbgViewable
    {
		double[]		setCoords(double xCoord, double yCoord, double zCoord);

		double[]		setCoordsRealSpace(double xCoord, double yCoord, double zCoord);

		double[]		setCoords(double xCoord, double yCoord, double zCoord, double md);

		double[]		setCoordsRealSpace(double xCoord, double yCoord, double zCoord, double md);

		IXSectPointMissingTop[] findMissingTops();

		/// <summary>
		/// This is one of three ways to create a missing top. The other two are
		/// IXSectProjectedWell.createMissingTop and IXSection.createMissingTop, both of which take
		/// an mbWellTop explicitly instead of using this point.
		/// </summary>
		IXSectPointMissingTop	newMissingTop(mbSurfaceFeature surf, double percentGap, string gapPropName);

        mbWellTop WellTop { get; }
        mbPoint ModelPoint { get; }
        double MeasuredDepth { get; set; }   

		void			deleteFromModel();
    }

    /// <summary>
    /// A well projected onto the section along ProjectionAzimuth, with DeltaZFeet as a settable
    /// offset. The projected range can be limited by measured depth through setMDRange and removed
    /// again with clearMDRange.
    /// </summary>
    public interface IXSectProjectedWell : System.IDisposable, IDbgViewable
    {
        event XSectEventHandler Notify;
        IXSection CrossSection { get; }
        mbWell WellPath { get; }
        IXSectSliceWellCurve[] getSliceWellCurves();

        IXSectPoint[] getProjectedPoints();
        IXSectPoint[] getProjectedPoints(mbSurfaceFeature surf);
        /// <summary>
        /// Each creation method comes in plain and RealSpace forms, and each form has an overload
        /// with a measured depth and one without.
        /// </summary>
        IXSectPointWelltop createWellPoint(mbSurfaceFeature surf, double x, double y, double z, double mdFeet);
        IXSectPointWelltop createWellPointRealSpace(mbSurfaceFeature surf, double xCoord, double yCoord, double zCoord, double mdFeet);
        IXSectPointWelltop createWellPoint(mbSurfaceFeature surf, double xCoord, double yCoord, double zCoord);
        IXSectPointWelltop createWellPointRealSpace(mbSurfaceFeature surf, double xCoord, double yCoord, double zCoord);       

        IXSectPointMissingTop createMissingTop(mbWellTop wellTop, mbSurfaceFeature surf, double percentGap, string gapPropName);

        double ProjectionAzimuth { get; set; }
        double DeltaZFeet { get; set; }
        double[] ProjectionVectorMS { get; }
        void setMDRange(double beginMDFeet, double endMDFeet);
        /// <summary>
        /// Both arguments are passed by ref, so under C# rules the caller must assign both
        /// variables before the call, and the method may overwrite them.
        /// </summary>
        void getMDRange(ref double beginMDFeet, ref double endMDFeet);
        void clearMDRange();

    }

    public interface IXSectSlice : System.IDisposable
    {
        /// <summary>
        /// Fires when  Boundary removed/added from/to XSectModel
        /// </summary>
        event XSectEventHandler Notify;

        // ========================================================================================
        // General Section Queries
        // ========================================================================================
        IXSectDefObj[] findDefObjects();
        /// <summary>
        /// These return the definition objects at the two ends of the slice, while findDefObjects
        /// returns the whole array.
        /// </summary>
        IXSectDefObj getBeginDefObject();
        IXSectDefObj getEndDefObject();

        /// <summary>
        /// Is the supplied well in this slice
        /// </summary>
        bool isDerivedFrom(mbWell well);

        /// <summary>
        /// Find the start model point for this slice
        /// </summary>
        /// <returns>x,y [crs-units]</returns>
        double[] findStartPoint();

        /// <summary>
        /// Find the end model point for this slice
        /// </summary>
        /// <returns>x,y [crs-units]</returns>
        double[]	findEndPoint();

        /// <summary>
        /// Returns the upper trim boundary coordinates in X,Z,Z form
        /// </summary>
        IXSectSliceTrimCurve	getUpperTrimCurve();

        /// <summary>
        /// Returns the lower trim boundary coordinates in X,Z,Z form
        /// </summary>
        IXSectSliceTrimCurve	getLowerTrimCurve();

        IXSection CrossSection { get; }
        bool IsNull { get; }
        // ========================================================================================
        // Intersection Curve Queries
        // ========================================================================================
        IXSectSliceSurfCurve findIntersectionCrv(mbSurfaceFeature surf);

		IXSectSliceSurfCurve[] findIntersectionCrvs();

        // ========================================================================================
        // Intersection Point Queries
        // ========================================================================================
        IXSectPointInt[] findIntersectionPoints();

        /// <summary>
        /// This overload filters by surface. The parameterless overload below returns surface
        /// points for all surfaces.
        /// </summary>
        IXSectPointSurf[] findSurfacePoints(mbSurfaceFeature surf);

		IXSectPointSurf[] findSurfacePoints();

		IXSectPointSurf	createSurfacePoint(mbSurfaceFeature surf, double xCoord, double yCoord, double zCoord);

        // ========================================================================================
        // Well Curve Queries
        // ========================================================================================
        IXSectSliceWellCurve[] findWellCurves();

        // ========================================================================================
        // Projected Point Queries
        // ========================================================================================
        IXSectPoint[] findProjectedPoints();

        // ========================================================================================
        // Color Fill Patch Queries
        // ========================================================================================
        IXSectSlicePatch[]	findPatches();

		/// <summary>
		/// This overload takes the concrete XSectSliceSurfCurve class, not the IXSectSliceSurfCurve
		/// interface, so a caller holding only the interface must have the concrete instance to use
		/// it.
		/// </summary>
		IXSectSlicePatch[]	findPatches(XSectSliceSurfCurve surfCrv);

		IXSectSlicePatch[]	findPatches(mbSurfaceFeature surf);

		IXSectSlicePatch[]	findUnassignedPatches();

        // ========================================================================================
        // Fault Cone Queries
        // ========================================================================================
        IXSectSliceFaultConeCurve addFaultCone(IXSectFaultCone faultCone);

        void removeFaultCone(IXSectFaultCone faultCone);

		IXSectSliceFaultConeCurve[] findFaultConeCurves();

        // ========================================================================================
        // Annotation Queries
        // ========================================================================================
        IXSectSliceAnnotation[] getAnnotations();

		/// <summary>
		/// Takes the section-level IXSectAnnotation, whereas getAnnotations returns the per-slice
		/// IXSectSliceAnnotation objects.
		/// </summary>
		bool sliceContainsAnnotation(IXSectAnnotation ann);

        // ========================================================================================
        // Interactive Selection Methods
        // ========================================================================================
        /// <summary>
        /// Given a point, it will find the closest location on this slice
        /// </summary>
		void			projectPntToSlice(double[] pnt, bool inModelSpace);

		/// <summary>
		/// Neither overload returns a value, so the projected location can come back only through
		/// the array elements or the ref arguments. inModelSpace chooses which coordinate space the
		/// input is in.
		/// </summary>
		void			projectPntToSlice(ref double x, ref double y, bool inModelSpace);
    }

    /// <summary>
    /// Reads return a flat double array, but writes take SS3DPoint objects, in either plain or
    /// RealSpace form.
    /// </summary>
    public interface IXSectSliceAnnotation : IXSectTransformable
    {
        event XSectEventHandler Notify;

        double[] getCoords();
        void setCoords(SS3DPoint[] coords);
		void setCoordsRealSpace(SS3DPoint[] coords);


        IXSection CrossSection { get; }
        IXSectSlice Slice { get; }        
        IXSectAnnotation Annotation { get; }
    }

    public interface IXSectSliceFaultConeCurve : System.IDisposable, IDbgViewable
    {
        event XSectEventHandler Notify;
        IXSectSlice Slice { get; }
        IXSectFaultCone FaultCone { get; }

        COCurveDouble[] getIntersectionCurves();
    }

    public interface IXSectSlicePatch : System.IDisposable, IDbgViewable
    {
        event XSectEventHandler Notify;
        /// <summary>
        /// Slice and Layer are typed as the concrete XSectSlice and XSectSliceSurfCurve classes,
        /// not as interfaces, and Layer is the only settable member.
        /// </summary>
        XSectSlice Slice { get; }
        XSectSliceSurfCurve Layer { get; set; }

        double[] getFillPolygon();
        mbSurfaceFeature[] getBoundingSurfaces();
        /// <summary>
        /// getBoundingObjects returns object values, so callers must test the type of each element.
        /// getBoundingSurfaces returns only the surface features.
        /// </summary>
        object[] getBoundingObjects();        
    }

    public interface IXSectSliceSurfCurve : System.IDisposable, IDbgViewable
    {
        event XSectEventHandler Notify;
        IXSectSlice Slice { get; }
        mbSurfaceFeature Surface { get; }

        /// <summary>
        /// These find methods return void and take a caller-supplied non-generic ArrayList, so
        /// results come back by being added to that list, and each element must be cast before use.
        /// </summary>
        void findIntersectionCurves(System.Collections.ArrayList curves);

        void findStraightLineCurves(System.Collections.ArrayList curves, bool includeEndPnts);

        void findWellCurves(System.Collections.ArrayList curves, bool includeEndPnts);

        void findMissingSectionCurves(System.Collections.ArrayList curves);

        /// <summary>
        /// Returns an array of ArrayList values, so the elements of each inner list also need
        /// casts.
        /// </summary>
        System.Collections.ArrayList[] getGapPolygons();
        /// <summary>
        /// includeMSPnts chooses whether MS points are considered in the nearest-point search.
        /// </summary>
        IXSectPoint getClosestPoint(bool includeMSPnts, double xCoord, double yCoord, double zCoord);
    }

    /// <summary>
    /// The same interface serves both trim boundaries, distinguished by IsUpperTrimCurve and
    /// IsLowerTrimCurve. NumTrimCrvs counts the curves, and getTrimCurves returns them as a jagged
    /// array.
    /// </summary>
    public interface IXSectSliceTrimCurve : System.IDisposable
    {
        IXSectSlice Slice { get; }

        bool IsUpperTrimCurve { get; }
        bool IsLowerTrimCurve { get; }

        int NumTrimCrvs { get; }
        double[][]	getTrimCurves();
    }

    public interface IXSectSliceWellCurve : System.IDisposable, IDbgViewable
    {
        event XSectEventHandler Notify;
        IXSectSlice Slice { get; }
        mbWell WellPath { get; }

        COCurveDouble[] getIntersectionCurves();
        /// <summary>
        /// Returns mbDoubleVector arrays next to the COCurveDouble intersection curves from
        /// getIntersectionCurves.
        /// </summary>
        mbDoubleVector[] getMeasuredDepths();
    }

    /// <summary>
    /// Both methods work in place on three ref coordinates and take the slice as context.
    /// revTransformPoint is the reverse of transformPoint.
    /// </summary>
    public interface IXSectTransform : System.IDisposable
    {
		void		transformPoint(IXSectSlice slice, ref double xCoord, ref double yCoord, ref double zCoord);
		void		revTransformPoint(IXSectSlice slice, ref double xCoord, ref double yCoord, ref double zCoord);
    }

    /// <summary>
    /// Holds a list of IXSectTransform objects that can be added, removed and listed, and
    /// transformsPresent tests whether the list has any. Point and coordinate transforms are
    /// offered with or without a slice, in both directions.
    /// </summary>
    public interface IXSectTransformEngine
    {
        void addTransform(IXSectTransform transform);
        void removeTransform(IXSectTransform transform);
        IXSectTransform[] getTransforms();
        bool transformsPresent();

        IXSection CrossSection { get; }

        bool ThrowOnInvalidTransform { get; set; }

        /// <summary>
        /// This overload takes a point object instead of three ref doubles.
        /// </summary>
        void transformPoint(IXSectPoint point);
		void		transformPoint(ref double xCoord, ref double yCoord, ref double zCoord);
		void		transformPoint(IXSectSlice slice, ref double xCoord, ref double yCoord, ref double zCoord);
		void		revTransformPoint(ref double xCoord, ref double yCoord, ref double zCoord);
		void		revTransformPoint(IXSectSlice slice, ref double xCoord, ref double yCoord, ref double zCoord);
		double[]	getCompositeOffsetData();
		double[]	getCompositeOffsetData(IXSectSlice slice);
    }

    /// <summary>
    /// Three notification methods with no arguments, plus hasBeenTransformed, which reports whether
    /// a transform has been applied.
    /// </summary>
    public interface IXSectTransformable
    {
        void notifyTransformBegin();
		void		notifyTransformComplete();

		void		notifyTransformChanged();
        bool hasBeenTransformed();
    }

    public interface IXSectTransformablePoint : IXSectTransformable, IXSectPoint, IPoint, System.IDisposable, IDbgViewable
    {
		double[]		getTransCoords();
    }

    /// <summary>
    /// Main interfaced into cross section data model
    /// </summary>
    public interface IXSection : System.IDisposable
    {    
        /// <summary>
        /// Fires when Boundary, Type or Select changes
        /// </summary>
        event XSectEventHandler Notify;

        mbProject Project { get; }
        IXSectTransformEngine TransformEngine { get; }
        bool AddSoftWellPoints { get; set; }
        bool Decimate { get; set; }

        // ========================================================================================
        // Primitives
        // ========================================================================================
        void		replacePath(IXSectDefObj[] path);

        /// <summary>
        /// Each path-editing method has an overload with an updateCurveItems flag and one without
        /// it. insertIntoPath returns a bool, while addToPath and removeFromPath return nothing.
        /// </summary>
        void		addToPath(IXSectDefObj obj, bool updateCurveItems);
        void addToPath(IXSectDefObj obj);

        void		removeFromPath(IXSectDefObj obj, bool updateCurveItems);
        void removeFromPath(IXSectDefObj obj);

        bool insertIntoPath(IXSectDefObj newObj, IXSectDefObj afterObj);
        bool insertIntoPath(IXSectDefObj newObj, IXSectDefObj afterObj, bool updateCurveItems);
        IXSectDefObj[] findPath();

		double[]	findPathCoords();

		/// <summary>
		/// Returns a bool, and the projection can be written back only through the two array
		/// arguments.
		/// </summary>
		bool		findBestOrthProjection(double[] projPnt, double[] losProjPnt);

		bool[]		arePntsOnPath(double[] pnts);

        // ========================================================================================
        // Clipping
        // ========================================================================================
        void		setZRange(double minZ, double maxZ);

        /// <summary>
        /// Both arguments are passed by ref, so they must be assigned before the call. The bool
        /// return tells the caller how to read them afterward.
        /// </summary>
        bool		getZRange(ref double minZ, ref double maxZ);
        bool		zBoundarySet();
        void		clearZBoundary();
        void		setUpperClippingSurface(mbSurfaceFeature surf, double feetAbove);

        /// <summary>
        /// surf is passed by ref, so callers must initialize it, for example to null, before asking
        /// for the upper clipping surface.
        /// </summary>
        bool		getUpperClippingSurface(ref mbSurfaceFeature surf, ref double feetAbove);

        void		clearUpperClippingSurface();
        void		setLowerClippingSurface(mbSurfaceFeature surf, double feetBelow);

        bool		getLowerClippingSurface(ref mbSurfaceFeature surf, ref double feetBelow);

        void		clearLowerClippingSurface();

        /// <summary>
        /// hasClipping sits beside separate upper and lower checks. The z range has its own test,
        /// zBoundarySet.
        /// </summary>
        bool		hasClipping();
        bool		hasUpperClipping();
        bool		hasLowerClipping();
        
        
        int[]		findIncludedPoints(double[] coords);

		/// <summary>
		/// xOut, yOut and losSeg are out parameters, so C# requires the method to assign all three
		/// before any normal return, including a false one.
		/// </summary>
		bool		projectPntToLOS(double xIn, double yIn, double dirX, double dirY, out double xOut, out double yOut, out int losSeg);
        // ========================================================================================
        // Projected Wells
        // ========================================================================================
        IXSectProjectedWell projectWellToSection(mbWell well, double azimuthOfProjection);

		/// <summary>
		/// This overload limits the projection to a measured-depth range from the start. The result
		/// is an IXSectProjectedWell, whose setMDRange can change that range later.
		/// </summary>
		IXSectProjectedWell projectWellToSection(mbWell well, double azimuthOfProjection, double mdBeginFeet, double mdEndFeet);

		IXSectProjectedWell[] findProjectedWells();

        // ========================================================================================
        // Slices
        // ========================================================================================
        IXSectSlice[] findSlices();

		IXSectSlice[]	findSlicesForPoint(double xCoord, double yCoord);

        // ========================================================================================
        // Corresponding to Model Surfaces
        // ========================================================================================

        void		addAllSurfaces();

		void		addAllHorizons();

		void		addAllFaults();

		void		addSurface(mbSurfaceFeature surf);

		void		removeSurface(mbSurfaceFeature surf);

        mbSurfaceFeature[] findSurfaces();

        /// <summary>
        /// The four overloads return all well points or filter them by surface, by well, or by both
        /// together.
        /// </summary>
        IXSectPointWelltop[] findWellPoints();
        IXSectPointWelltop[] findWellPoints(mbSurfaceFeature surf);
        IXSectPointWelltop[] findWellPoints(mbWell well);
        IXSectPointWelltop[] findWellPoints(mbSurfaceFeature surf, mbWell well);

        IXSectPointWelltop createWellPoint(mbWell well, mbSurfaceFeature surf, double xCoord, double yCoord, double zCoord, double mdFeet);
        IXSectPointWelltop createWellPointRealSpace(mbWell well, mbSurfaceFeature surf, double xCoord, double yCoord, double zCoord, double mdFeet);
        IXSectPointWelltop createWellPoint(mbWell well, mbSurfaceFeature surf, double xCoord, double yCoord, double zCoord);
        IXSectPointWelltop createWellPointRealSpace(mbWell well, mbSurfaceFeature surf, double xCoord, double yCoord, double zCoord);

        IXSectPointSoft[] findSoftWellPoints();
        IXSectPointSoft[] findSoftWellPoints(mbWell well);
        IXSectPointSoft[] findSoftWellPoints(mbSurfaceFeature surf);
        /// <summary>
        /// Only this overload exposes filterDuplicates, and it also requires both a well and a
        /// surface.
        /// </summary>
        IXSectPointSoft[] findSoftWellPoints(mbWell well, mbSurfaceFeature surf, bool filterDuplicates);

        IXSectPointMissingTop[] findMissingTops();
        IXSectPointMissingTop[] findMissingTops(mbSurfaceFeature surf);
        IXSectPointMissingTop[] findMissingTops(mbWell well);
        IXSectPointMissingTop[] findMissingTops(mbSurfaceFeature surf, mbWell well);
        IXSectPointMissingTop createMissingTop(mbWellTop wellTop, mbSurfaceFeature surf, double percentGap, string gapPropName);

        /// <summary>
        /// Every restored-top query requires includeTrimmed, so callers must choose explicitly
        /// whether trimmed points are returned.
        /// </summary>
        IXSectPointRestoredTop[] findRestoredTops(bool includeTrimmed);
        IXSectPointRestoredTop[] findRestoredTops(mbSurfaceFeature surf, bool includeTrimmed);
        IXSectPointRestoredTop[] findRestoredTops(mbWell well, bool includeTrimmed);
        IXSectPointRestoredTop[] findRestoredTops(mbSurfaceFeature surf, mbWell well, bool includeTrimmed);

        IWellBorePatchInfo[] findWellBorePatchInformation(mbWell well);

        IXSectFaultCone[] findFaultCones();
		IXSectFaultCone	addFaultCone(SS3DFaultCone faultCone);

		void			removeFaultCone(SS3DFaultCone faultCone);

        IXSectCurve[] findSurfaceCurves();
        IXSectCurve[] findSurfaceCurves(mbSurfaceFeature surf);        
        IXSectCurve createSurfaceCurve(mbSurfaceFeature surf);
		/// <summary>
		/// This overload creates a curve with initial geometry from raw doubles, whereas the
		/// single-argument form takes only the surface.
		/// </summary>
		IXSectCurve		createSurfaceCurve(mbSurfaceFeature surf, double[] points);

        IXSectPointSurf[] findSurfacePoints(mbSurfaceFeature surf);
		IXSectPointSurf[] findSurfacePoints();

        IXSectAnnotation createAnnotation(mbWell well);

		IXSectAnnotation	createAnnotation(mbWell well, SS3DPoint[] coords);

		/// <summary>
		/// The handler argument has the shared XSectEventHandler type and is passed in at the
		/// moment the annotation is created.
		/// </summary>
		IXSectAnnotation	createAnnotation(mbWell well, SS3DPoint[] coords, XSectEventHandler handler);
        IXSectAnnotation[] getAnnotations();
    }
}

using System;
using System.Linq;
using System.Collections.Generic;
using cosmo;

namespace garmeVel
{
    using gsSS3DCommon;

    /// <summary>
    /// Base interface for every point shown on a cross-section, linking it to its surface, well and
    /// slices.
    /// </summary>
    public interface IXSectPoint: IPoint, IDisposable, IDbgViewable
    {
        event XSectEventHandler NotifyPoint;

        /* Design notes:
         * These interface methods are for clients, not for friendly access from
         * XSect objects.  If clients want to delete points, then they delete the
         * control point or whatever it is the wrap in theXSect2D domain.
         * 
         * If we make this interface extend the IXSectNode interface, then these
         * methods implicitly become required of all the XSection control types.
         * The problem is, we want the methods, but without around inheritance,
         * we're wrapping into a family of OO classes.  However, it's too late now
         * to perturb the class structure by making the control types implement
         * these interfaces instead.
         */
        IXSection CrossSection { get; }
        IXSectProjectedWell ProjectedWell { get; }
        bool IsProjected { get; }
        Surface Surface { get; }
        string SurfaceID { get; }
        Point3 getBaseCoords();
        Point3 getCoordsRealSpace();
        bool pntIsOnSlice(IXSectSlice slice);
        IEnumerable<IXSectSlice> getSlices();
        /// <summary>
        /// Gives the slice on the other side of the given one, for points shared by two slices.
        /// </summary>
        IXSectSlice getOtherSlice(IXSectSlice slice);
    }

    /// <summary>
    /// One of a pair of points bounding a gap; IsUpperPoint tells which of the two it is.
    /// </summary>
    public interface IXSectPointGap: IXSectPoint, IXSectPointTransform
    {
        bool IsUpperPoint { get; }
        IXSectPointGap PairedPoint { get; }
    }

    public interface IXSectPointInt: IXSectPoint
    {
        IXSectSlice Slice { get; }
        Surface[] findSurfaces();
        bool includesSurface(Surface surf);
    }

    /// <summary>
    /// Intersection point on a fault boundary that can be pinned to a control point.
    /// </summary>
    public interface IXSectPointIntBOP: IXSectPointInt, IXSectPoint
    {
        void setCoords(Point3 coord);
        void setCoordsRealSpace(Point3 coord);

        void clearConstraint();
        bool isConstrained();
        Boundary.ControlPoint getConstraintPoint();

        Faulting BndryPair { get; }
    }

    /// <summary>
    /// Intersection point on an unconformity contact that can be pinned to a control point.
    /// </summary>
    public interface IXSectPointIntUnconf : IXSectPointInt, IXSectPoint
    {
        void setCoords(Point3 coord);
        void setCoordsRealSpace(Point3 coord);

        void clearConstraint();
        bool isConstrained();
        Boundary.ControlPoint getConstraintPoint();

        UnconformityContact BndryPair { get; }
    }

    /// <summary>
    /// Marks a top absent at a well, placed by a percentage of the gap and possibly linked to an
    /// existing top.
    /// </summary>
    public interface IXSectPointMissingTop: IXSectPoint
    {
        void deleteFromModel();

        double PercentGap { get; set; }
        MissingTop MissingTop { get; }

        WellTop LinkedTop { get; set; }

        IXSectPointRestoredTop[] findRestoredTops();
    }

    public interface IXSectPointRestoredTop: IXSectPoint
    {
        RestoredTop RestoredTop { get; }
        Well Well { get; }
        double MeasuredDepth { get; }

    }

    /// <summary>
    /// Intersection of a well and a surface that has no well top behind it.
    /// </summary>
    public interface IXSectPointSoft: IXSectPoint
    {
        Well Well { get; }
        double MeasuredDepth { get; }
        IXSectSlice Slice { get; }
        bool TrimmedPoint { get; }
    }

    public interface IXSectPointSurf: IXSectPoint
    {
        Point3 setCoords(Point3 coord);
        Point3 setCoordsRealSpace(Point3 coord);

        Point ModelPoint { get; }
        Point SurfacePoint { get; }

        void deleteFromModel();
    }

    public interface IXSectPointTransform: IXSectTransformablePoint, IXSectPoint
    {
        IXSectPoint WrappedPoint { get; }
    }

    public interface IXSectPointWelltop: IXSectPoint
    {
        Point3 setCoords(Point3 coord);
        Point3 setCoordsRealSpace(Point3 coord);

        /// <summary>
        /// A negative md marks the depth as invalid.
        /// </summary>
        Point3 setCoords(Point3 coord, double md);     // md < 0 => invalid
        Point3 setCoordsRealSpace(Point3 coord, double md);  // md < 0 => invalid

        double MeasuredDepth { get; set; }

        void addOrRemoveConstraint(double val);

        IXSectPointMissingTop[] findMissingTops();

        IXSectPointMissingTop newMissingTop(Horizon surf, double percentGap);

        WellTop WellTop { get; }

        Point ModelPoint { get; }

        void deleteFromModel();
    }
}

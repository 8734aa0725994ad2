using System;
using System.Linq;
using cosmo;

namespace garmeVel
{
    /// <summary>
    /// One slice of a cross section, reached through IXSection.findSlices or findSlicesForPoint. It
    /// owns the surface curves, well curves, patches, trim curves and slice annotations found on
    /// it, and drops them on Dispose, after which IsNull reports true. A slice can come from more
    /// than one defining object, so callers should not assume a single begin/end pair per slice.
    /// Start and end measured depths use the original well when it can still be found, and fall
    /// back to a straight wellbore when it cannot. Results from such a slice are estimates and may
    /// not line up with well points computed against the real path.
    /// </summary>
    public interface IXSectSlice : IDisposable
    {
        /// <summary>
        /// sent when any property of the slice base changes. This typically means that trimmed curves have changed
        /// </summary>
        event XSectEventHandler NotifySlice;

        /// <summary>
        /// find all the defining objects for this slice. There may be more than one if the user drew an S path.
        /// </summary>
        /// <returns></returns>
        IXSectDefObj[] findDefObjects();

        /// <summary>
        /// find the first defining object of the slice
        /// </summary>
        /// <returns></returns>
        IXSectDefObj getBeginDefObject();

        /// <summary>
        /// find the last defining object of the slice
        /// </summary>
        /// <returns></returns>
        IXSectDefObj getEndDefObject();

        /// <summary>
        /// returns true if the slice has a begin/end point on a line defined by the passed systemId
        /// </summary>
        /// <param name="systemId"></param>
        /// <returns></returns>
        bool isDerivedFrom(int systemId);

        /// <summary>
        /// start point of the slice in display coordinates
        /// </summary>
        /// <returns></returns>
        Point2 findStartPoint();

        /// <summary>
        /// find the measured distance of the start point from the upper left corner of the section. This code needs access to the original
        /// well to get accurate results. if the original well or source interval cannot be found (as a result of dropping the peril) 
        /// the MD will be based on the idea that the wellbore is straight
        /// </summary>
        /// <returns></returns>
        double findStartMD();

        /// <summary>
        /// end point of the slice
        /// </summary>
        /// <returns></returns>
        Point2 findEndPoint();

        /// <summary>
        /// find the measured distance of the end point from the upper left corner of the section. This code needs access to the original
        /// well to get accurate results. if the original well or source interval cannot be found (as a result of dropping the peril) 
        /// the MD will be based on the idea that the wellbore is straight
        /// </summary>
        /// <returns></returns>
        double findEndMD();

        /// <summary>
        /// return an upper trim curve, which at each xsect offset contains the first traversal of a surface at the same xsect offset
        /// </summary>
        /// <returns></returns>
        IXSectSliceTrimCurve getUpperTrimCurve();

        /// <summary>
        /// return a lower trim curve, which at each xsect offset contains the last traversal of a surface at the same xsect offset
        /// </summary>
        /// <returns></returns>
        IXSectSliceTrimCurve getLowerTrimCurve();

        /// <summary>
        /// the cross section the slice was found on
        /// </summary>
        IXSection CrossSection { get; }

        /// <summary>
        /// returns true if the object has been disposed of (Dispose method has been called)
        /// </summary>
        bool IsNull { get; }

        /// <summary>
        /// find the index of the slice relative to the cross section
        /// </summary>
        /// <returns></returns>
        int getSliceIdx();

        /// <summary>
        /// find the intersection curve for the surface given its systemId
        /// </summary>
        /// <param name="surfaceSystemId"></param>
        /// <returns></returns>
        IXSectSliceSurfCurve findIntersectionCrv(int surfaceSystemId);

        /// <summary>
        /// find all the intersection curves on a slice
        /// </summary>
        /// <returns></returns>
        IXSectSliceSurfCurve[] findIntersectionCrvs();

        /// <summary>
        /// find all the interseciton points (ie. XSectPointInt) on a slice
        /// </summary>
        /// <returns></returns>
        IXSectPointInt[] findIntersectionPoints();

        /// <summary>
        /// find all the section points on a slice for a given surface
        /// </summary>
        /// <param name="surf"></param>
        /// <returns></returns>
        IXSectPointSurf[] findSurfacePoints(Surface surf);

        /// <summary>
        /// find all the section points on a slice for all surfaces
        /// </summary>
        /// <returns></returns>
        IXSectPointSurf[] findSurfacePoints();

        /// <summary>
        /// create a surface point on the slice
        /// </summary>
        /// <param name="surf"></param>
        /// <param name="coord"></param>
        /// <returns></returns>
        IXSectPointSurf createSurfacePoint(Surface surf, Point3 coord);

        /// <summary>
        /// find all the wellbore points on the slice
        /// </summary>
        /// <returns></returns>
        IXSectSliceWellCurve[] findWellCurves();

        /// <summary>
        /// find all the proejcted points on the section
        /// </summary>
        /// <returns></returns>
        IXSectPoint[] findProjectedPoints();

        /// <summary>
        /// find all the patches of surfaces on the slice
        /// </summary>
        /// <returns></returns>
        IXSectSlicePatch[] findPatches();

        /// <summary>
        /// find all the patches of surfaces on the slice on the same side of the surface curve
        /// </summary>
        /// <returns></returns>
        IXSectSlicePatch[] findPatches(XSectSliceSurfCurve surfCrv);

        /// <summary>
        /// find all the patches of a given surface on the slice
        /// </summary>
        /// <param name="surf"></param>
        /// <returns></returns>
        IXSectSlicePatch[] findPatches(Surface surf);

        /// <summary>
        /// find all patches on this slice that haven't been assigned to a surface intersection curve
        /// </summary>
        /// <returns></returns>
        IXSectSlicePatch[] findUnassignedPatches();

        /// <summary>
        /// find all the annotations painted on the slice
        /// </summary>
        /// <returns></returns>
        IXSectSliceAnnotation[] getAnnotations();

        /// <summary>
        /// return true if the passed annotation is in this slice
        /// </summary>
        /// <param name="ann"></param>
        /// <returns></returns>
        bool sliceContainsAnnotation(IXSectAnnotation ann);

        /// <summary>
        /// project an xsection display point to the slice given its x,y location.
        /// the resulting Point2 is in real space coordinates and 
        /// the corresponding line of sight length is in the z component.
        /// </summary>
        /// <param name="pnt"></param>
        void projectPntToSlice(Point2 pnt);

        /// <summary>
        /// convenience method to project an xsection display point to the slice
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        void projectPntToSlice(ref double x, ref double y);
    }
}

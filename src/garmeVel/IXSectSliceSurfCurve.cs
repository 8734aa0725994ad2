using System;
using System.Collections.Generic;
using cosmo;

namespace garmeVel
{
    /// <summary>
    /// The cut of a single surface through a slice. The find methods append their results to the
    /// list passed in and return nothing, so the caller supplies the list and decides whether to
    /// clear it. findMissingSectionCurves yields the same number of elements as
    /// findIntersectionCurves, so the two results can be walked index by index. getClosestPoint
    /// takes includeMSPnts to say whether missing section points count as candidates in the search.
    /// </summary>
    public interface IXSectSliceSurfCurve : IDisposable, gsSS3DCommon.IDbgViewable
    {
        /// <summary>
        /// sent when any property of the slice surface curve changes, ie. its points
        /// </summary>
        event XSectEventHandler NotifySliceSurfCurve;

        /// <summary>
        /// the slice the object is in
        /// </summary>
        IXSectSlice Slice { get; }

        /// <summary>
        /// the surface this curve represents
        /// </summary>
        cosmo.Surface Surface { get; }

        /// <summary>
        /// get the intersection curve for a given surface
        /// </summary>
        /// <param name="curves"></param>
        void findIntersectionCurves(List<List<XSectPoint>> curves);

        /// <summary>
        /// get the set of points that have missing sections but split line
        /// segments with well planned straight lines. This can be used for rendering
        /// stratigraphy in a section
        /// </summary>
        /// <param name="curves"></param>
        void findStraightLineCurves(List<List<IXSectPoint>> curves, bool includeEndPnts);

        /// <summary>
        /// get the set of points that have missing sections but split line
        /// segments at well points
        /// </summary>
        /// <param name="curves"></param>
        void findWellCurves(List<List<IXSectPoint>> curves, bool includeEndPnts);

        /// <summary>
        /// returns curves with the same number of elements as findIntersectionCurves
        /// but with the missing section elements replaced with missing section points. This
        /// can be used to fill in the gaps for well logs for example.
        /// </summary>
        /// <param name="curves"></param>
        void findMissingSectionCurves(List<List<XSectPoint>> curves);

        /// <summary>
        /// find all the missing section curves on the curve
        /// </summary>
        /// <returns></returns>
        List<List<XSectPointGap>> getGapPolygons();

        /// <summary>
        /// get the closest point (either point or missing point) on the curve
        /// </summary>
        /// <param name="includeMSPnts">when set to true, include missing sections in the closest
        /// point search, otherwise, just include regular points</param>
        /// <param name="coord"></param>
        /// <returns></returns>
        IXSectPoint getClosestPoint(bool includeMSPnts, Point3 coord);
    }
}

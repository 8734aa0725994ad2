using System;
using System.Collections.Generic;
using cosmo;
using gsSS3DCommon;

namespace garmeVel
{
    /// <summary>
    /// an object that represents the intersection curve of a wellbore in a slice. The intersection curve
    /// is a bit different than the well projected into the cross section because of rectangular shaped bounding box
    /// that is set on the cross section and the way we compute the clipping shapes.
    /// </summary>
    public interface IXSectSliceWellCurve : IDisposable, IDbgViewable
    {
        /// <summary>
        /// sent when any observed properties of the object changes
        /// </summary>
        event XSectEventHandler NotifySliceWellCurve;

        /// <summary>
        /// the slice object this intersection curve is on
        /// </summary>
        IXSectSlice Slice { get; }

        /// <summary>
        /// the well path of this intersuection curve
        /// </summary>
        Well WellPath { get; }

        /// <summary>
        /// the xsection space interseciton curve for the well
        /// </summary>
        /// <returns></returns>
        List<List<cosmo.Point3MD>> getIntersectionCurves();

        /// <summary>
        /// the measured depths of the intersection points. We can't use Point3MD b/c
        /// they have to be expressed in real distance - not z order in sections (eg. for
        /// computations related to course length).
        /// </summary>
        /// <returns></returns>
        List<List<double>> getMeasuredDepths();
    }
}

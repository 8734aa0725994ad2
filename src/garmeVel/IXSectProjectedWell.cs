/*
 * Contract for a well projected onto a cross-section. It yields slice curves and projected points,
 * and it creates well-top and missing-top points. It also carries a projection azimuth, a vertical
 * offset and an optional measured-depth range.
 */
using System;
using gsSS3DCommon;
using cosmo;

namespace garmeVel
{
    public interface IXSectProjectedWell : IDisposable, IDbgViewable
    {
        event XSectEventHandler NotifyProjectedWell;

        IXSection CrossSection { get; }
        Well WellPath { get; }

        IXSectSliceWellCurve[] getSliceWellCurves();
        IXSectPoint[] getProjectedPoints();
        IXSectPoint[] getProjectedPoints(cosmo.Surface surf);
        /// <summary>
        /// In the class below, this overload takes cross-section coordinates and reverse-transforms
        /// them, while the RealSpace overload takes model coordinates directly.
        /// </summary>
        IXSectPointWelltop createWellPoint(
            Surface surf, Point3 coord, double md, bool userNotFeet);
        IXSectPointWelltop createWellPointRealSpace(
            Surface surf, Point3 coord, double md, bool userNotFeet);
        IXSectPointWelltop createWellPoint(Surface surf, Point3 coord);
        IXSectPointWelltop createWellPointRealSpace(Surface surf, Point3 coord);
        IXSectPointMissingTop createMissingTop(WellTop wellTop, Horizon surf, double percentGap);
        double ProjectionAzimuth { get; set; }
        double DeltaZ { get; set; }
        Point2 ProjectionVector { get; }
        /// <summary>
        /// In the class below, -1 for both bounds means no range is set, and getMDRange reports
        /// that same pair.
        /// </summary>
        void setMDRange(double beginMD, double endMD, bool userNotFeet);
        void getMDRange(ref double beginMD, ref double endMD, bool userNotFeet);

        void clearMDRange();
    }
}

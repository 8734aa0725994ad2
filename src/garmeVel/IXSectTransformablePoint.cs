using System;
using gsSS3DCommon;
using cosmo;

namespace garmeVel
{
    /// <summary>
    /// A point that can carry offsets. getTransCoords gives its coordinates with every transform
    /// applied, as opposed to the raw point coordinates.
    /// </summary>
    public interface IXSectTransformablePoint : IXSectTransformable, IXSectPoint, IPoint, IDisposable, gsSS3DCommon.IDbgViewable
    {
        /// <summary>
        /// get the recomputed point coordinates after the transforms have all been applied
        /// </summary>
        /// <returns></returns>
        Point3 getTransCoords();
    }
}

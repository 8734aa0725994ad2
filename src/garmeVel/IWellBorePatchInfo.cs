/*
 * Read-only contract for a start point, an end point and a slice patch.
 */
using cosmo;

namespace garmeVel
{
    public interface IWellBorePatchInfo
    {
        Point3 startPoint { get; }
        Point3 endPoint { get;  }
        IXSectSlicePatch patch { get; }
    }
}

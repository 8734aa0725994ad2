using System;
using cosmo;

namespace garmeVel
{
    /// <summary>
    /// A display offset applied to slice points. Input z is the line of sight length, and its unit
    /// depends on the kind of point, such as feet or OWT depth. Each curve uses one unit
    /// throughout, so the transform does not need to know which one it has. revTransformPoint maps
    /// z back to the original depth and leaves x and y in display space. Offsets that depend on
    /// depth and are computed on the fly must not go through here, because layers will not
    /// recompute them when a third party applies the transform.
    /// </summary>
    public interface IXSectTransform : IDisposable
    {
        /// <summary>
        /// transform a point in the slice coordinate frame (ie. x-y is cross section space and
        /// z is the length of the LOS to the origin of the intersecting point). Note that the 
        /// LOS can be in feet, as in the case of an IXSectPointInt and an IXSectPointWell or
        /// it can be in OWT depth as in in an IXSectPointSurf. The units is not important
        /// since it is the same for all vertices of a given curve. Transform 
        /// transformPoint will transform it into display space so you can just add it to vertices of curves
        /// as you are doing your rendering.
        ///
        /// NOTE: do NOT use this method to accomplish real space offsets that are computed on the fly
        /// and are dependent on depth, because the XSectLayers will not transform them to dependent values
        /// if they are transformed by a third party
        /// </summary>
        /// <param name="slice"></param>
        /// <param name="coord"></param>
        void transformPoint(IXSectSlice slice, ref Point3 coord);

        /// <summary>
        /// compute the reverse transform of a point in the slice coordinate frame into its original depth (z location). The x-y
        /// location will still be in cross section display space
        /// </summary>
        /// <param name="slice"></param>
        /// <param name="coord"></param>
        void revTransformPoint(IXSectSlice slice, ref Point3 coord);
    }
}

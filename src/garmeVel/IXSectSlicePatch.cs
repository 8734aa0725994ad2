using System;
using System.Collections.Generic;

using cosmo;

namespace garmeVel
{
    /// <summary>
    /// A region of one or more surfaces cut by a slice. getBoundingSurfaces returns either no
    /// surfaces or two, so callers must handle the empty case. Layer is filled in while the slice
    /// objects are built and may still be null afterwards. findUnassignedPatches on the slice lists
    /// the patches whose Layer is null.
    /// </summary>
    public interface IXSectSlicePatch : IDisposable, gsSS3DCommon.IDbgViewable
    {
        /// <summary>
        /// send when any property of the patch changes
        /// </summary>
        event XSectEventHandler NotifySlicePatch;
        
        /// <summary>
        /// get the slice object
        /// </summary>
        XSectSlice Slice { get; }

        /// <summary>
        /// if the patch is assigned to a surface intersection curve, it will be returned here. Note that
        /// it may return null if this is the case. This number gets set when creating slice objects
        /// </summary>
        XSectSliceSurfCurve Layer { get; set; }

        /// <summary>
        /// return a polygon describing the patch in real space eg. as originally specified in the cosmo model
        /// </summary>
        /// <returns></returns>
        IList<Point3> getFillPolygon();

        /// <summary>
        /// returns an array of the surfaces bounding the patch. There may be an empty
        /// or two entry array returned 
        /// </summary>
        /// <returns></returns>
        cosmo.Surface[] getBoundingSurfaces();
    }
}

using System.Collections.Generic;

namespace garmeVel
{
    /// <summary>
    /// an instance of this object represent an annotation in a cross section slice. Logically it is the
    /// intersection of an annotation projected from real space into a cross section slice.
    /// </summary>
    public interface IXSectSliceAnnotation : IXSectTransformable
    {
        /// <summary>
        /// get the coordinates in the section display space, where x & y are the display coords and
        /// z is the measured depth in the well.
        /// </summary>
        cosmo.Point3MD[] getCoords();

        /// <summary>
        /// set the coordinates of the annotation from the xsection display space
        /// </summary>
        /// <param name="coords"></param>
        void setCoords(IEnumerable<cosmo.Point3MD> coords);

        /// <summary>
        /// set the coordinates of the annotation from the real space
        /// </summary>
        /// <param name="coords"></param>
        void setCoordsRealSpace(IEnumerable<cosmo.Point3MD> coords);

        /// <summary>
        /// cross section it is located in
        /// </summary>
        IXSection CrossSection { get; }

        /// <summary>
        /// This annotation slice is part of
        /// </summary>
        IXSectSlice Slice { get; }

        /// <summary>
        /// original real space annotation for which this is an intersection of it with the seciton
        /// </summary>
        IXSectAnnotation Annotation { get; }

        /// <summary>
        /// sent when any property of the object changes
        /// </summary>
        event XSectEventHandler NotifySliceAnnotation;
    }
}

using System;
using System.Collections.Generic;
using cosmo;

namespace garmeVel
{
    /// <summary>
    /// A boundary curve of a slice, either upper or lower. The upper one holds the first surface
    /// traversal at each offset and the lower one holds the last. getTrimCurves yields NumTrimCrvs
    /// separate point lists, one for each piece left where the slice is split. Callers should not
    /// join these pieces into one line.
    /// </summary>
    public interface IXSectSliceTrimCurve : IDisposable
    {
        /// <summary>
        /// return the slice associated with this trim curve
        /// </summary>
        IXSectSlice Slice { get; }

        /// <summary>
        /// return true if the curve is an upper trim curve, ie. it computes the upper surface of a portion of wellbore
        /// that is covered by various surfaces
        /// </summary>
        bool IsUpperTrimCurve { get; }

        /// <summary>
        /// return tru if the curve is a lower trim curve
        /// </summary>
        bool IsLowerTrimCurve { get; }

        /// <summary>
        /// returns the number of curves the trim curve is made up of (eg. if the slice has been
        /// split in one or more places)
        /// </summary>
        int NumTrimCrvs { get; }

        /// <summary>
        /// get all the curves this object is composed of
        /// </summary>
        List<List<Point3>> getTrimCurves();
    }
}

using cosmo;
using System;

namespace garmeVel
{
    /// <summary>
    ///  Class used to mark wells that belong to a cross section
    /// </summary>
    public class WellPoint2 : Point2, ICloneable
    {
        /// <summary>
        /// Get well point
        /// </summary>
        public Point3MD WellPoint { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="wellPoint">Instance of <see cref="Point3MD"/> of the well</param>
        public WellPoint2(Point3MD wellPoint): base(wellPoint.x, wellPoint.y)
        {
            // The x and y passed to the base come from wellPoint, so keep both in step.
            WellPoint = wellPoint;
        }
        #region ICloneable Members

        /// <summary>
        /// Creates a copy referring to the same well point.
        /// </summary>
        /// <returns>Copy of this instance</returns>
        public object Clone()
        {
            // The copy shares the same Point3MD instance, so its well data is not duplicated.
            return new WellPoint2(WellPoint);
        }

        #endregion        
    }
}

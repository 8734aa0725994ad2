using System.Linq;

namespace garmeVel
{
    /// <summary>
    /// Objects that can be moved around in the cross section implement this interface
    /// </summary>
    public interface IXSectTransformable
    {
        /// <summary>
        /// Call notifyTransformBegin first and notifyTransformComplete after it. hasBeenTransformed
        /// is true only once both have been called.
        /// </summary>
        void notifyTransformBegin();
        /// <summary>
        /// This call ends the move that notifyTransformBegin started. Skipping it leaves
        /// hasBeenTransformed false.
        /// </summary>
        void notifyTransformComplete();
        /// <summary>
        /// This signals a change to an object that is already transformed.
        /// </summary>
        void notifyTransformChanged();

        /// <summary>
        /// return true when the object has been moved from it's origin (ie. notifyTransformBegin and notifyTransformComplete have both been called)
        /// </summary>
        /// <returns></returns>
        bool hasBeenTransformed();
    }
}

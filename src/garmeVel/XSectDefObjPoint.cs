using System;
using gsSS3DCommon;
using cosmo;

namespace garmeVel
{
    /// <summary>
    /// Defines cross-section defining object, that is defined by single point.
    /// </summary>
    public class XSectDefObjPoint : IXSectDefObj, IDisposable
    {
        /// <summary>
        /// Coordinates of the point.
        /// </summary>
        private Point2 _coords;

        /// <summary>
        /// See <see cref="IXSectDefObj.NotifyDefObj">IXSectDefObj.NotifyDefObj</see>
        /// </summary>
        public event XSectEventHandler NotifyDefObj;

        /// <summary>
        /// Constructor: Creates new object.
        /// </summary>
        /// <param name="coord">Point defining the object.</param>
        public XSectDefObjPoint(Point2 coord)
        {
            // Stores a Clone rather than the caller's instance, so the caller's later edits to
            // coord do not move this object.
            _coords = coord.Clone();
        }

        /// <summary>
        /// Get defining path.
        /// </summary>
        /// <returns>See <see cref="IXSectDefObj.getPath()">IXSectDefObj.getPath()</see></returns>
        public Point2[] getPath()
        {
            // Always a one-element path. It returns a Clone each time, so callers cannot change
            // the stored coordinates through it.
            return new Point2[1] { _coords.Clone() };
        }

        /// <summary>
        /// Get path of defining wells.
        /// </summary>
        /// <returns>See <see cref="IXSectDefObj.getWellPath()">IXSectDefObj.getWellPath()</see></returns>
        public WellPoint2[] getWellPath()
        {
            // A point definition has no wells, so callers must handle null.
            return null;
        }

        /// <summary>
        /// Invalidates the object.
        /// </summary>
        public void Dispose()
        {
            // Without this check, raising an event with no subscribers would throw.
            if (NotifyDefObj != null)
            {
                // The section is null and this object is the target. Nothing guards repeat calls,
                // so each Dispose raises the event again.
                NotifyDefObj(this, new XSectEventRemovedArgs(null, this));
            }
        }
    }
}

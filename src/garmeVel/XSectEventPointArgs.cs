using System.Linq;
using gsSS3DCommon;
using cosmo;

namespace garmeVel
{
    /// <summary>
    /// Defines <see cref="XSectEventArgs"/> for notification that <see cref="IXSectPoint"/> has been removed from a <see cref="IXSectSlice"/>.
    /// </summary>
    public class XSectEventRemovedPointArgs : XSectEventArgs
    {
        /// <summary>
        /// Removed point.
        /// </summary>
        private IXSectPoint _point;

        /// <summary>
        /// Constructor: Creates new instance.
        /// </summary>
        /// <param name="section"><see cref="XSectEventArgs.CrossSection"/></param>
        /// <param name="slice">Slice the point has been removed from.</param>
        /// <param name="point"><see cref="Point"/></param>
        public XSectEventRemovedPointArgs(IXSection section, IXSectSlice slice, IXSectPoint point) : base(section, slice)
        {
            // The point is stored as given and not cloned, so handlers see the same instance the
            // slice held. The slice travels to the base class as the notification target, not as a
            // separate property.
            _point = point;
        }

        /// <summary>
        /// Removed point.
        /// </summary>
        public IXSectPoint Point
        {
            // Read-only. No setter exists, so the point cannot be swapped after the event has been
            // raised.
            get { return _point; }
        }
    }

    /// <summary>
    /// Defines <see cref="XSectEventArgs"/> for notification that a <see cref="IXSectPoint"/> has been added to a <see cref="IXSectSlice"/>.
    /// </summary>
    public class XSectEventAddedPointArgs : XSectEventArgs
    {
        /// <summary>
        /// New point.
        /// </summary>
        private IXSectPoint _point;

        /// <summary>
        /// Constructor: Creates new instance.
        /// </summary>
        /// <param name="section"><see cref="XSectEventArgs.CrossSection"/></param>
        /// <param name="slice">Slice the point has been added to.</param>
        /// <param name="point"><see cref="Point"/></param>
        public XSectEventAddedPointArgs(IXSection section, IXSectSlice slice, IXSectPoint point) : base(section, slice)
        {
            // The point is stored as given and not cloned, so handlers see the same instance that
            // was added. The slice goes to the base class as the target.
            _point = point;
        }

        /// <summary>
        /// New point.
        /// </summary>
        public IXSectPoint Point
        {
            // Read-only, so every handler of one notification sees the same point.
            get { return _point; }
        }
    }
}

using System;
using gsSS3DCommon;
using cosmo;

namespace garmeVel
{
    /// <summary>
    /// Defines <see cref="XSectEventArgs"/> for notification that <see cref="IXSection"/> has been created.
    /// </summary>
    public class XSectEventNewArgs : XSectEventArgs
    {
        /// <summary>
        /// Constructor: Creates new instance.
        /// </summary>
        /// <param name="xsect"><see cref="XSectEventArgs.CrossSection"/></param>
        /// <param name="target">Object the notification relates to.</param>
        public XSectEventNewArgs(IXSection xsect, object target)
            : base(xsect, target)
        {
        }
    }

    /// <summary>
    /// Defines <see cref="XSectEventArgs"/> for notification that <see cref="IXSection"/> has been removed.
    /// </summary>
    public class XSectEventRemovedArgs : XSectEventArgs
    {
        /// <summary>
        /// Constructor: Creates new instance.
        /// </summary>
        /// <param name="xsect"><see cref="XSectEventArgs.CrossSection"/></param>
        /// <param name="target">Object the notification relates to.</param>
        public XSectEventRemovedArgs(IXSection xsect, object target)
            : base(xsect, target)
        {
        }
    }
}

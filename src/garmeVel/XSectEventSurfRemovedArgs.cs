/*
 * Carries changed-event arguments for a cross section, plus the surface that was removed, which
 * Surface exposes read-only to handlers.
 */
using cosmo;

namespace garmeVel
{
    #region Declarations

    #region Structures and Classes

    #endregion

    public class XSectEventSurfRemovedArgs : XSectEventChangedArgs
    {
        private Surface _surf = null;

        public XSectEventSurfRemovedArgs(IXSection xsect, object target, Surface surf)
            : base(xsect, target)
        {
            _surf = surf;
        }

        public Surface Surface => _surf;
    }
    #endregion
}

/*
 * Carries changed-event arguments for a cross section, plus the surface that was added, which
 * Surface exposes read-only.
 */
using cosmo;

namespace garmeVel
{
    #region Declarations

    #region Structures and Classes
    #endregion

    public class XSectEventSurfAddedArgs : XSectEventChangedArgs
    {
        private Surface _surf = null;

        public XSectEventSurfAddedArgs(IXSection xsect, object target, Surface surf)
            :base(xsect,target)
        {
            _surf = surf;
        }

        public Surface Surface => _surf;
    }
    #endregion
}

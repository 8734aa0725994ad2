/*
 * Removal event arguments, passing the section and target unchanged to the base class.
 */
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    public class XSectEventRemovedArgs : XSectEventArgs
    {
        public XSectEventRemovedArgs(IXSection xsect, object target)
            : base(xsect, target)
        {
        }
    }
}

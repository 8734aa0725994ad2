/*
 * Event arguments for a new object; the section and target go straight to the base class.
 */
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    public class XSectEventNewArgs : XSectEventArgs
    {
        public XSectEventNewArgs(IXSection xsect, object target)
            : base(xsect, target)
        {

        }
    }
}

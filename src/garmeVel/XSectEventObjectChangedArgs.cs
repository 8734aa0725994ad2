/*
 * Object-changed event arguments, passing the section and target unchanged to the
 * changed-arguments base class.
 */
namespace garmeVel
{
    public class XSectEventObjectChangedArgs : XSectEventChangedArgs
    {
        public XSectEventObjectChangedArgs(IXSection xsect, object target)
            : base(xsect, target)
        {
        }
    }
}

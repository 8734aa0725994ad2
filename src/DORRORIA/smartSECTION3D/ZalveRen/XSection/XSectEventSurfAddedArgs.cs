/*
 * Event arguments for a cross-section change that carry, besides the section and target given to
 * the base class, the surface that was added.
 */
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    public class XSectEventSurfAddedArgs : XSectEventChangedArgs
    {
        private mbSurfaceFeature _surf;
        public XSectEventSurfAddedArgs(IXSection xsect,object target,mbSurfaceFeature surf) : base(xsect,target)
        {
            _surf = surf;
        }

         public mbSurfaceFeature Surface
        {
            get
            {
                return _surf;
            }
        }
    }
}

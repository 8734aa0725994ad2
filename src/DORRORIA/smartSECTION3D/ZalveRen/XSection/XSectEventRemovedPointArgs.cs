/*
 * Event arguments for a point removed from a section slice; section and slice go to the base
 * constructor, and Point returns the removed point.
 */
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    public class XSectEventRemovedPointArgs : XSectEventArgs
    {
        private IXSectPoint _point;
        public XSectEventRemovedPointArgs(IXSection section, IXSectSlice slice, IXSectPoint point)
            : base(section, slice)
        {
            this._point = point;
        }
        public IXSectPoint Point
        {
            get
            {
                return _point;
            }
        }

    }
}

/*
 * Event arguments for a point added to a section slice; section and slice go to the base
 * constructor, and Point returns the point.
 */
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    public class XSectEventAddedPointArgs : XSectEventArgs
    {
        IXSectPoint _point;
        public XSectEventAddedPointArgs(IXSection section, IXSectSlice slice,IXSectPoint point)
            : base(section,slice)
        {
           this._point=point;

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

/*
 * Event payloads for XSectEventHandler subscribers pair a cross-section with the object the event
 * concerns. The derived types add no data, so a handler tells a change notice apart by its runtime
 * type; XSectSliceAnnotation's annotation handler does this with as-casts.
 */
using gsSS3DCommon;

namespace garmeVel
    {
    public class XSectEventArgs
        {
        private IXSection _section;
        private object _target;

        public XSectEventArgs(IXSection xsect, object target)
            {
            _section = xsect;
            _target = target;
            }

        public IXSection CrossSection
            {
            get { return _section; }
            }

        public object Target
            {
            get { return _target; }
            }
        }

    public class XSectEventChangedArgs : XSectEventArgs
        {
        public XSectEventChangedArgs(IXSection xsect, object target)
            : base(xsect, target)
            {
            }
        }

    public class XSectEventPntCrvChangedArgs : XSectEventChangedArgs
        {
        public XSectEventPntCrvChangedArgs(IXSection xsect, IXSectPoint target)
            : base(xsect, target)
            {
            }
        }
    }

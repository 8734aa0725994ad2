/*
 * Defines the exception raised for transforms that receive invalid input, and two changed-event
 * argument types that carry the point added to or removed from a curve.
 */
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using mbCommonObjects;
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection {
    /// <summary>
    /// Thrown by XSectTranVirtualDatum.applyTransformL when it is given a null slice and the
    /// engine's ThrowOnInvalidTransform is set.
    /// </summary>
    public class InvalidTransform : System.Exception {
        public InvalidTransform(string message) : base(message) {
        }
    }
    /// <summary>
    /// Adds the affected point to the section and target curve already held by the base arguments.
    /// </summary>
    public class XSectEventCrvAddPntArgs : XSectEventChangedArgs {
        private IXSectPoint _pnt;
        public XSectEventCrvAddPntArgs(DORRORIA.smartSECTION3D.ZalveRen.Common.IXSection xsect,
            IXSectCurve target, IXSectPoint point) : base(xsect, target) {
            _pnt = point;
        }
        public IXSectPoint Point {
            get {
                return _pnt;
            }
        }
    }
    public class XSectEventCrvRmvPntArgs : XSectEventChangedArgs {
        private IXSectPoint _pnt;
        public XSectEventCrvRmvPntArgs(DORRORIA.smartSECTION3D.ZalveRen.Common.IXSection xsect,
            IXSectCurve target, IXSectPoint point) : base(xsect, target) {
            _pnt = point;
        }
        public IXSectPoint Point {
            get {
                return _pnt;
            }
        }
    }
}

// TEMPORARY: stands for XSectTranGap until its port from the older version lands in XSectTranGap.cs.
using cosmo;

namespace garmeVel
{
    public class XSectTranGap : XSectTransform, IXSectTransform
    {
        public XSectTranGap(XSection section) : base(section) { Section.getTransformEngine().addTransform(this); }
        internal override void applyTransformL(XSectSlice slice, TransformPointCache tranPnts, ITransformData data) { }
        internal override double findZOffset(ITransformData data, Point3 pnt) { return 0; }
        internal override ITransformData createCache(XSectSlice slice, TransformPointCache tranPnts) { return null; }
        internal double findDistInGaps(XSectSlice slice, double x, double y, double wellZ, double intZ) { return 0; }
        public void Dispose() { Section.getTransformEngine().removeTransform(this); }
    }
}

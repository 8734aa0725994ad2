/*
 * `XSectPointTransform` wraps an existing point and places it on a single slice. It passes the
 * surface and base coordinates through to the wrapped point, while the slice code supplies its
 * transformed coordinates. Its slice membership is fixed to the slice given at construction.
 * `XSectPointGap` adds a link to a paired gap point and a flag marking it as the upper or lower
 * point.
 */
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    using DORRORIA.smartSECTION3D.ZalveRen.Common;

    public class XSectPointTransform : XSectPoint, IXSectPointTransform
    {
        private XSectPoint _wrappedPoint;
        private XSectSlice _slice;

        internal XSectPointTransform(XSectSlice slice, XSectPoint pnt)
            : base(slice.CrossSection)
        {
            _wrappedPoint = pnt;
            // Membership queries compare against this field directly.
            _slice = slice;    // Optimization, so & as avoid calling pntIsOnSlice or getSlices
        }

        public override void Dispose()
        {
            // The removed event fires before the wrapped point is released.
            fireNotify(new XSectEventRemovedArgs(CrossSection, this));

            _wrappedPoint = null;

            base.Dispose();
        }

        internal override void clearDependentData()
        {
            _slice = null;
        }

        public IXSectPoint WrappedPoint
        {
            get
            {
                return _wrappedPoint;
            }
        }

        public override mbSurfaceFeature Surface
        {
            get
            {
                return _wrappedPoint.Surface;
            }
        }

        public override bool pntIsOnSlice(IXSectSlice slice)
        {
            // Compares by reference, so only the construction slice matches.
            return _slice == slice;
        }

        public override IXSectSlice[] getSlices()
        {
            if (_slice != null)
            {
                return new IXSectSlice[] { _slice };
            }
            else
            {
                // Reached after `clearDependentData`, when the point belongs to no slice.
                return new IXSectSlice[0];
            }
        }

        public override IXSectSlice getOtherSlice(IXSectSlice slice)
        {
            // Returns the single slice whatever is passed in, or null after `clearDependentData`.
            return _slice;
        }

        #region IXSectPoint Members

        public override double[] getBaseCoords()
        {
            return _wrappedPoint.getBaseCoords();
        }

        public override double[] getBaseCoordsMS()
        {
            return _wrappedPoint.getBaseCoordsMS();
        }
        #endregion

        #region IXSectPointTransform Members

        internal void setTransformedCoords(double[] newCoords)
        {
            // The array is stored by reference, not copied, so later changes by the caller show
            // through.
            _transCoords = newCoords;
        }
        #endregion 
    }


    public class XSectPointGap : XSectPointTransform, IXSectPointGap
    {
        private XSectPointGap _pairedPnt;
        private bool _isUpperPnt;
        
        /// <summary>
        /// The pair may be passed as null and linked later through `PairedPoint`.
        /// </summary>
        internal XSectPointGap(XSectSlice slice, XSectPoint wrappedPnt, XSectPointGap pairedPnt, bool isOnUpperCrv)
            :base( slice, wrappedPnt )
        {
            _pairedPnt = pairedPnt;
            _isUpperPnt = isOnUpperCrv;
        }
        
        public override void Dispose()
        {
            // Clears only this side of the pair; the partner keeps its own reference.
            _pairedPnt = null;
            base.Dispose();
        }

        public IXSectPointGap PairedPoint
        {
            get
            {
                return _pairedPnt;
            }
            set
            {
                // A value that is not an `XSectPointGap` becomes null.
                _pairedPnt = value as XSectPointGap;
            }
        }

        public bool IsUpperPoint
        {
            get 
            {
                return _isUpperPnt;
            }
        }
    }
}

/*
 * Holds an (x, y) point as a cross-section definition object and tells subscribers when it is
 * disposed. The constructor stores both coordinates in a two-element array, getPath hands out a
 * copy of them, and Dispose raises the Notify event with removal arguments that carry a null
 * section and the point itself as the target.
 */
using System;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    public class XSectDefObjPoint : IXSectDefObj, IDisposable
    {
        private XSectEventHandler _Notify;
        /// <summary>
        /// XSection point has coordinates x,y
        /// </summary>

        private double[] _coords;
        public XSectDefObjPoint(double xCoord, double yCoord)
        {
            _coords = new double[2];
            _coords[0] = xCoord;
            _coords[1] = yCoord;
        }
        /// <summary>
        /// Copies into a fresh array, so callers who change the result leave the stored point
        /// unchanged.
        /// </summary>
        public double[] getPath()
        {
            double[] p = new double[2];
            p[0] = this._coords[0];
            p[1] = this._coords[1];
            return p;
        }
        public void Dispose()
        {
            if (_Notify != null)
            {
                _Notify(this, new XSectEventRemovedArgs(null, this));
            }
        }
        public event XSectEventHandler Notify
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _Notify += value; }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _Notify -= value; }


        }
    }
}

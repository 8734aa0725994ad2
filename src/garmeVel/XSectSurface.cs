/*
 * Wraps a surface for a cross-section and caches its points on the first read of SinglePoints. An
 * observer on the surface drops the cache on a geometry change and raises SurfaceGeometryChanged,
 * but only when a cache exists, so the event fires at most once between reads. A deletion event
 * clears both the surface and the cache, after which SinglePoints returns null.
 */
using System;
using System.Collections.Generic;
using cosmo;

namespace garmeVel
{
    /*
     * Note: See additional notes in XSectProjectedWell.cs prior to modifying any code
     */

    using gsSS3DCommon;

    public class XSectSurface: IMbObserver
    {
        public IList<Point> SinglePoints
        {
            get
            {
                // Points are fetched only when no cache exists and the surface is still set.
                if (_pnts == null && _surface != null)
                {
                    _pnts = _surface.getPoints();
                }

                return _pnts;
            }
        }

        public Surface Surface
        {
            get
            {
                return _surface;
            }
        }

        public event EventHandler SurfaceGeometryChanged;

        public XSectSurface(XSection section, Surface surface)
        {
            _section = section;
            _surface = surface;

            _observer = new SS3DMbObserver(this, new ModelObject[] { _surface });
        }

        public void Dispose()
        {
            // The null check lets Dispose run twice without failing.
            if (_observer != null) 
            {
                _observer.Dispose();
            }

            _observer = null;
            
            _pnts = null;
            _surface = null;
            _section = null;
        }

        public void handleMbEvent(Event evnt, ModelObject obj)
        {
            // Deletion is tested first because it nulls _surface, which the comparison below
            // dereferences.
            if (evnt is DeletedEvent)
            {
                _surface = null;
                _pnts = null;
                return;
            }

            if (obj != null && 
                _surface.EqualsCosmo(obj) && 
                evnt.IsGeometryChangedEvent() && 
                _pnts != null)
            {
                // The cache is dropped before the event is raised, so handlers that read
                // SinglePoints get fresh points.
                _pnts = null;
                if (SurfaceGeometryChanged != null)
                {
                    SurfaceGeometryChanged(this, EventArgs.Empty);
                }
            }
        }

        private Surface _surface;
        private XSection _section;
        private IList<Point> _pnts;
        private SS3DMbObserver _observer;
    }
}

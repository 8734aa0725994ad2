/*
 * Contract for a disposable annotation with measured-depth base coordinates, an ID, its
 * cross-section, a settable well and a change event.
 */
using System;
using System.Collections.Generic;
using cosmo;

namespace garmeVel
{
    public interface IXSectAnnotation: IDisposable
    {
        Point3MD[] getBaseCoords();
        void setBaseCoords(IEnumerable<Point3MD> coords);
        string ID { get; set; }
        IXSection CrossSection { get; }
        Well Well { get; set; }

        event XSectEventHandler NotifyAnnotation;
    }
}

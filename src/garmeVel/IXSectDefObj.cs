/*
 * Contract for a disposable object that supplies a 2D path, a well path and an event.
 */
using System;
using cosmo;

namespace garmeVel
{
    public interface IXSectDefObj : IDisposable
    {
        Point2[] getPath();
        WellPoint2[] getWellPath();
        event XSectEventHandler NotifyDefObj;
      
    }
}

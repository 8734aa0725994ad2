using System;
using cosmo;

namespace gsSS3DCommon
{
    /// <summary>Receives a PropertyMap's notifications; source is the map.</summary>
    public delegate void SS3DEventHandler(object source, SS3DEventArgs args);

    public class SS3DEventArgs : EventArgs
    {
    }

    /// <summary>The map's values changed.</summary>
    public class SS3DEventObjectChangedArgs : SS3DEventArgs
    {
    }

    /// <summary>The map was deleted.</summary>
    public class SS3DEventRemovedArgs : SS3DEventArgs
    {
    }

    /// <summary>
    /// A property given over a surface, such as the gap a gap transform opens beneath it. The caller
    /// supplies the value at a point as a function of x, y and z; NaN means there is no value there.
    /// </summary>
    public class PropertyMap
    {
        private readonly Surface _surface;
        private Func<double, double, double, double> _values;

        public PropertyMap(Surface surface, Func<double, double, double, double> values)
        {
            _surface = surface;
            _values = values;
        }

        public Surface Surface
        {
            get { return _surface; }
        }

        public event SS3DEventHandler Notify;

        /// <summary>The value at a point; false where the map has none.</summary>
        public bool eval(double x, double y, double z, out double value)
        {
            value = _values(x, y, z);
            return !double.IsNaN(value);
        }

        /// <summary>Gives the map new values and tells the listeners.</summary>
        public void setValues(Func<double, double, double, double> values)
        {
            _values = values;
            fire(new SS3DEventObjectChangedArgs());
        }

        /// <summary>Deletes the map: the listeners are told it is removed.</summary>
        public void deleteFromModel()
        {
            fire(new SS3DEventRemovedArgs());
        }

        private void fire(SS3DEventArgs args)
        {
            if (Notify != null)
            {
                Notify(this, args);
            }
        }
    }
}

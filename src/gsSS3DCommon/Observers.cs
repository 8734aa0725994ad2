using System;
using System.Collections.Generic;
using cosmo;

namespace gsSS3DCommon
{
    /// <summary>Receives the model events of the objects an SS3DMbObserver watches.</summary>
    public interface IMbObserver
    {
        void handleMbEvent(Event evnt, ModelObject obj);
    }

    /// <summary>
    /// Forwards the model events of the observed objects to a handler until it is disposed.
    /// </summary>
    public class DelegateMbObserver : IDisposable
    {
        private readonly Action<Event, ModelObject> _handler;
        private readonly List<ModelObject> _observed = new List<ModelObject>();

        public DelegateMbObserver(Action<Event, ModelObject> handler, params ModelObject[] observed)
        {
            _handler = handler;
            foreach (var obj in observed)
                observe(obj);
        }

        public void observe(ModelObject obj)
        {
            if (obj == null || _observed.Contains(obj))
                return;
            _observed.Add(obj);
            obj.ModelEvent += _handler;
        }

        public void unobserve(ModelObject obj)
        {
            if (obj != null && _observed.Remove(obj))
                obj.ModelEvent -= _handler;
        }

        public void Dispose()
        {
            foreach (var obj in _observed)
                obj.ModelEvent -= _handler;
            _observed.Clear();
        }
    }

    /// <summary>Forwards the model events of the observed objects to an IMbObserver until it is disposed.</summary>
    public class SS3DMbObserver : DelegateMbObserver
    {
        public SS3DMbObserver(IMbObserver observer, params ModelObject[] observed)
            : base(observer.handleMbEvent, observed)
        {
        }
    }
}

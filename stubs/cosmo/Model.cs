// Stand-in for the cosmo modelling kernel (not the real kernel): model objects, events and the project.
// Every result is computed from what the caller built; real space equals model space.
using System;
using System.Collections.Generic;
using System.Linq;

namespace cosmo
{
    /// <summary>A model event. Subclasses tell what happened.</summary>
    public class Event
    {
        public virtual bool IsGeometryChangedEvent() { return false; }
    }

    public class GeometryChangedEvent : Event
    {
        public override bool IsGeometryChangedEvent() { return true; }
    }

    public class DeletedEvent : Event
    {
    }

    /// <summary>Base of every model object: a system id unique in its project, a name and its events.</summary>
    public class ModelObject
    {
        private static int _nextId = 1;
        private readonly int _systemId;
        private string _name;
        protected Project _project;

        /// <summary>Raised with each event of this object; observers subscribe here.</summary>
        public event Action<Event, ModelObject> ModelEvent;

        protected ModelObject(Project project, string name)
        {
            _project = project;
            _name = name ?? "";
            _systemId = _nextId++;
        }

        public int getSystemId() { return _systemId; }
        public string getName() { return _name; }
        public void setName(string name) { _name = name; }
        public Project getProject() { return _project; }

        /// <summary>Removes the object from its project and raises DeletedEvent.</summary>
        public virtual void deleteFromModel()
        {
            if (_project != null)
                _project.remove(this);
            fire(new DeletedEvent());
        }

        protected internal void fire(Event evnt)
        {
            ModelEvent?.Invoke(evnt, this);
        }

        protected internal void fireGeometryChanged()
        {
            fire(new GeometryChangedEvent());
        }

        public override string ToString() { return GetType().Name + " " + _name + " #" + _systemId; }
    }

    public class Project : ModelObject
    {
        private readonly List<ModelObject> _objects = new List<ModelObject>();

        public Project() : base(null, "project") { _project = this; }

        internal T add<T>(T obj) where T : ModelObject
        {
            _objects.Add(obj);
            return obj;
        }

        internal void remove(ModelObject obj)
        {
            _objects.Remove(obj);
        }

        public Horizon makeHorizon(string name, params Point3[] controlPoints)
        {
            var horizon = add(new Horizon(this, name));
            foreach (var p in controlPoints)
                horizon.makePoint(p);
            return horizon;
        }

        public Fault makeFault(string name, params Point3[] controlPoints)
        {
            var fault = add(new Fault(this, name));
            foreach (var p in controlPoints)
                fault.makePoint(p);
            return fault;
        }

        /// <summary>A well along the given path; the MD of each point is its length along the path from the head.</summary>
        public Well makeWell(string name, params Point3[] path)
        {
            var pathMD = new List<Point3MD>();
            double md = 0;
            for (int i = 0; i < path.Length; i++)
            {
                if (i > 0)
                    md += Math.Sqrt(path[i].distanceSquared(path[i - 1]));
                pathMD.Add(new Point3MD(path[i], md));
            }
            return makeWell(name, pathMD);
        }

        public Well makeWell(string name, IList<Point3MD> path)
        {
            return add(new Well(this, name, path));
        }

        public CrossSection makeCrossSection()
        {
            return add(new CrossSection(this));
        }

        public IList<Surface> getSurfaces() { return _objects.OfType<Surface>().ToList(); }
        public IList<Horizon> getHorizons() { return _objects.OfType<Horizon>().ToList(); }
        public IList<Fault> getFaults() { return _objects.OfType<Fault>().ToList(); }
        internal IList<Well> getWells() { return _objects.OfType<Well>().ToList(); }

        /// <summary>Horizons in stratigraphic order, the deepest first: ordered by their height at the middle of the project.</summary>
        public IList<Horizon> getSortedHorizons()
        {
            Point3 min = null, max = null;
            getMinMaxBox(ref min, ref max);
            var mid = new Point2((min.x + max.x) / 2, (min.y + max.y) / 2);
            return getHorizons().OrderBy(h => h.zAt(mid)).ToList();
        }

        public ModelObject getObjectForSystemId(int systemId)
        {
            return _objects.FirstOrDefault(o => o.getSystemId() == systemId);
        }

        internal T find<T>(Func<T, bool> match) where T : ModelObject
        {
            return _objects.OfType<T>().FirstOrDefault(match);
        }

        // Real space equals model space in this stand-in.
        public Point3 transformToModelSpace(Point3 p) { return p == null ? null : p.Clone(); }
        public double transformToModelSpace(double length) { return length; }
        public Point3 transformFromModelSpace(Point3 p) { return p == null ? null : p.Clone(); }

        /// <summary>Bounding box of the wells and of the surfaces' control points; (0,0,0) when empty.</summary>
        public void getMinMaxBox(ref Point3 min, ref Point3 max)
        {
            var pnts = new List<Point3>();
            foreach (var s in _objects.OfType<Surface>())
                pnts.AddRange(s.controlCoords());
            foreach (var w in _objects.OfType<Well>())
                pnts.AddRange(w.getWellPath());
            if (pnts.Count == 0)
                pnts.Add(new Point3(0, 0, 0));
            min = new Point3(pnts.Min(p => p.x), pnts.Min(p => p.y), pnts.Min(p => p.z));
            max = new Point3(pnts.Max(p => p.x), pnts.Max(p => p.y), pnts.Max(p => p.z));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using cosmo;
using gsSS3DCommon;
using ggx.Infrastructure.Shared;

namespace garmeVel
{
    /// <summary>
    /// cross section class for displaying IOW data on spline sections
    /// </summary>
    internal class XSectWellTopsCollection : IMbObserver
    {
        /// <summary>
        /// Raised at most once per invalidation: InvalidateTops fires it only while the tops are
        /// marked up to date.
        /// </summary>
        public event XSectEventHandler NotifyWellTops;

        public IEnumerable<XSectPointWelltop> Tops
        {
            get
            {
                // Reading Tops rebuilds the list from the well when it is stale, so simply
                // enumerating it can create points and send new-point notifications.
                updateWellTops();

                return _tops;
            }
        }

        public Well Well
        {
            get
            {
                return _well;
            }
        }

        /// <summary>
        /// Well this <see cref="T:XSect.XSection"/> references.
        /// </summary>
        private Well _well;

        /// <summary>
        /// Indicates if the <see cref="WellTop"/>s represented by this datasource are up to date
        /// and in sync with the Model.
        /// </summary>
        private bool _topsUpToDate;

        // surface - welltop intersections, with no Point in Cosmo model
        private List<XSectPointSoft> _softTops;

        // parent xsection section
        private XSection _section;

        SS3DMbObserver _observer;

        #region Listen to changes.
        /// <summary>
        /// The collection observer subscribes to every point added to this list and unsubscribes
        /// from every point removed, so any change to a point marks the tops stale.
        /// </summary>
        readonly ObservableCollection<XSectPointWelltop> _tops = new ObservableCollection<XSectPointWelltop>();

        #endregion

        /// <summary>
        /// Creates a new <see cref="XSectWellTopsCollection"/>.
        /// </summary>
        /// <param name="section">Base section this <see cref="XSectWellTopsCollection"/> is part of.</param>
        /// <param name="well">Well this <see cref="XSectWellTopsCollection"/> refers to.</param>
        public XSectWellTopsCollection(XSection section, Well well)
        {
            _section = section;
            _well = well;

            // Observes the well; handleMbEvent reacts only to geometry changes of that well.
            _observer = new SS3DMbObserver(this, well);

            // listen to the changed surfaces
            new ObservableCollectionObserver<XSectPointWelltop>(
                _tops,
                tops => tops.NotifyPoint += child_Notify,
                tops => tops.NotifyPoint -= child_Notify);
        }

        private void child_Notify(object source, XSectEventArgs args)
        {
            InvalidateTops();
        }

        /// <summary>
        /// Dispose object and all it's dependencies.
        /// </summary>
        public void Dispose()
        {
            if (_observer != null)
            {
                _observer.Dispose();
            }
            _observer = null;

            foreach (XSectPointWelltop top in _tops)
            {
                top.Dispose();
            }

            _tops.Clear();

            // make sure console does not call these any more
            _softTops = null;

            _well = null;
            _section = null;
        }

        /// <summary>
        /// Add <see cref="WellTop"/>  to <see cref="XSectWellTopsCollection"/>.
        /// </summary>
        /// <param name="xsPnt"></param>
        public void addTop(XSectPointWelltop xsPnt)
        {
            // Brought up to date first, otherwise a later rebuild could add the well's own top for
            // this point a second time.
            updateWellTops();

            _tops.Add(xsPnt);

            _section.notifyNewPointXSect(xsPnt);
        }

        /// <summary>
        /// Check whether this datasource contains the specified pnt.
        /// </summary>
        /// <param name="pnt">pnt to check</param>
        /// <returns>if the pnt is present or not</returns>
        public bool contains(Point pnt)
        {
            foreach (XSectPointWelltop iowTop in Tops)
            {
                if (iowTop.WellTop.EqualsCosmo(pnt))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// returns soft tops for this surface
        /// </summary>
        /// <param name="surf"></param>
        /// <returns></returns>
        public IXSectPointSoft[] findSoftTops(Surface surf)
        {
            // Intersections are computed lazily and cached until clearSoftWelltops sets the list
            // to null.
            computeSoftWelltops();

            List<IXSectPointSoft> softs = new List<IXSectPointSoft>();

            // A null surface returns every soft top instead of filtering.
            if (surf != null && _softTops != null)
            {
                foreach (XSectPointSoft pnt in _softTops)
                {
                    if (pnt.Surface == surf)
                    {
                        softs.Add(pnt);
                    }
                }

                return softs.ToArray();
            }
            else
            {
                int count = _softTops != null ? _softTops.Count : 0;

                if (count > 0)
                {
                    softs.AddRange(_softTops.Cast<XSectPointSoft>());
                }
                return softs.ToArray();
            }
        }

        /// <summary>
        ///     clear out the soft welltops and recompute them.  Should be called when the well moves
        /// </summary>
        public void clearSoftWelltops()
        {
            _softTops = null;
        }

        /// <summary>
        /// Handles the events fired by the model
        /// </summary>
        /// <param name="evnt">model event</param>
        /// <param name="obj"></param>
        public void handleMbEvent(Event evnt, ModelObject obj)
        {
            if (obj != null && _well.EqualsCosmo(obj))
            {
                if (evnt.IsGeometryChangedEvent())
                {
                    notifyWellTopsChanged();
                }
            }
        }

        /// <summary>
        /// get the computed intersections as a list of tops that are
        /// computed intersections between the well and the surfaces.  
        /// These are not actual top objects, just intersect points with the 
        /// surface
        /// </summary>
        private void computeSoftWelltops()
        {
            // With no well nothing is computed and _softTops stays null, so every call returns an
            // empty array.
            if (_softTops != null || _well == null)
            {
                return;
            }

            _softTops = new List<XSectPointSoft>();

            IList<Surface> surfaces = _section.findSurfaces();

            IList<Point3> wellPath = _well.getWellPath();

            // A path of fewer than two points has no segment to intersect, so the list stays
            // empty.
            if (wellPath.Count > 1)
            {
                IList<WellTop> wtops = new List<WellTop>();

                foreach (Surface surf in surfaces)
                {
                    IList<Point3> wpnts = surf.intersectCurve(wellPath);

                    if (wpnts.Count > 0)
                    {
                        // wtops is reassigned only for surfaces that the well path crosses.
                        // Otherwise it keeps the previous surface's tops, but with no
                        // intersections the loop below does not use them.
                        wtops = _well.getWellTops(surf);
                    }

                    // for each intersection, make a new computed pnt
                    for (int p = 0; p < wpnts.Count; p++)
                    {
                        Point3 wpnt = wpnts[p].Clone();

                        bool bIsWellTop = false;

                        foreach (WellTop iowt in wtops)
                        {
                            Point3 wtpnt = iowt.getCoords();

                            // An intersection within 0.1 on every axis of an existing well top is
                            // treated as that top and gets no soft point. For example, (10.00,
                            // 5.00, -200.05) against a top at (10.05, 5.02, -200.00) is skipped.
                            if (Math.Abs(wtpnt.x - wpnt.x) < .1 && Math.Abs(wtpnt.y - wpnt.y) < .1 && Math.Abs(wtpnt.z - wpnt.z) < .1)
                            {
                                bIsWellTop = true;
                                break;
                            }
                        }

                        if (!bIsWellTop)
                        {
                            XSectPointSoft wt = new XSectPointSoft(_section, surf, _well, wpnt);

                            _section.notifyNewPointXSect(wt);

                            _softTops.Add(wt);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// notifies well tops change
        /// </summary>
        private void notifyWellTopsChanged()
        {
            InvalidateTops();
        }

        private void InvalidateTops()
        {
            // Only the first invalidation after a rebuild fires, so a burst of changes gives one
            // notification until Tops is read again.
            if (_topsUpToDate)
            {
                _topsUpToDate = false;

                fireChangedEvent();
            }
        }

        private void fireChangedEvent()
        {
            if (NotifyWellTops != null)
            {
                NotifyWellTops(this, new XSectEventChangedArgs(_section, this));
            }
        }


        /// <summary>
        /// Update the datasource with all the <see cref="WellTop"/>s in the <see cref="Well"/>.
        /// </summary>
        private void updateWellTops()
        {
            if (_topsUpToDate || _well == null)
            {
                return;
            }

            IList<WellTop> wtops = _well.getWellTops();

            // Remove Tops that do not exist anymore
            foreach (XSectPointWelltop ixspTop in _tops.ToList())
            {
                // Removed points are not disposed here; the collection observer only detaches its
                // handler from them.
                if (!wtops.Contains(ixspTop.WellTop))
                {
                    _tops.Remove(ixspTop);
                }
            }

            // Add new Tops
            foreach (WellTop wTop in wtops)
            {
                bool found = false;

                // First check if it already exists
                foreach (XSectPointWelltop existingTop in _tops)
                {
                    if (existingTop.WellTop == wTop)
                    {
                        found = true;
                        break;
                    }
                }

                // Add to list if it isn't there
                if (!found)
                {
                    XSectPointWelltop top = new XSectPointWelltop(_section, wTop);
                    _tops.Add(top);
                    
                    _section.notifyNewPointXSect(top);
                }
             }

            _topsUpToDate = true;
        }

        /// <summary>
        ///     this well has changed, project onto the view
        /// </summary>
        internal void notifyTransformChanged()
        {
            foreach (XSectPointWelltop pnt in _tops)
            {
                pnt.notifyTransformChanged();
            }

            // Soft tops depend on the well's projected path, so they are dropped and recomputed on
            // the next request.
            clearSoftWelltops();
        }
    }
}

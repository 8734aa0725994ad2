/*
 * Links an annotation to one slice and caches the annotation's points converted into that slice's
 * section space. It listens to the annotation's own notifications and disposes itself when the
 * annotation is removed, loses all its points, or its first point leaves the slice in plan view.
 * Otherwise it drops its cache and forwards a change event to NotifySliceAnnotation subscribers.
 * Edits made in section space go back through setCoords, which reverse-transforms them into real
 * space before they are stored on the annotation. The transform engine marks state through the
 * IXSectTransformable calls, and getCoords triggers a model transform when none has completed.
 */
using System;
using System.Collections.Generic;

using cosmo;
using gsSS3DCommon;

namespace garmeVel
    {
    public class XSectSliceAnnotation : IXSectSliceAnnotation, IXSectTransformable
        {
        #region Fields

        private XSectEventHandler _notifySliceAnnotationHandler; // notify delegate

        private XSectSlice _slice;
        private XSectAnnotation _annotation;
        /// <summary>
        /// Points in section space after InitializeCoords. Null means they must be reloaded from
        /// the annotation.
        /// </summary>
        private IList<Point3MD> _transCoords;
        private bool _transformed;

        #endregion Fields

        #region Constructors

        internal XSectSliceAnnotation(XSectSlice slice, XSectAnnotation annotation)
            {
            _slice = slice;
            _annotation = annotation;
            // Dispose removes this handler with a new delegate for the same method and instance,
            // which delegate equality matches.
            _annotation.NotifyAnnotation += new XSectEventHandler(_annotation_Notify);
            }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Runs a model transform if this object has not been marked transformed. The returned
        /// array is a copy, and an empty array stands in for missing points, so callers never get
        /// null.
        /// </summary>
        public Point3MD[] getCoords()
            {
            if (!_transformed)
                _slice.getCrossSection().getTransformEngine().transformModel();

            if (_transCoords == null)
                InitializeCoords();

            if (_transCoords != null)
                {
                return _transCoords.CloneToArray();
                }
            else
                {
                return new Point3MD[] { };
                }
            }

        public void setCoords(IEnumerable<Point3MD> coords)
            {
            // The input is copied first, so the caller's points are not changed by the reverse
            // transform.
            var copyCoords = coords.Clone();
            for (int ci = 0; ci < copyCoords.Count; ci++)
                {
                Point3 pt = copyCoords[ci].ToPoint3();
                _slice.CrossSection.TransformEngine.revTransformPoint(_slice, ref pt);
                // Only x, y and z are overwritten, so each point keeps its measured depth.
                copyCoords[ci].x = pt.x;
                copyCoords[ci].y = pt.y;
                copyCoords[ci].z = pt.z;
                }
            setCoordsRealSpace(copyCoords);
            }

        public void setCoordsRealSpace(IEnumerable<Point3MD> coords)
            {
            _annotation.setBaseCoords(coords);
            }

        #region Notify

        public event XSectEventHandler NotifySliceAnnotation
            {
            add
                {
                lock (this)
                    {
                    _notifySliceAnnotationHandler += value;
                    }
                }
            remove
                {
                lock (this)
                    {
                    _notifySliceAnnotationHandler -= value;
                    }
                }
            }

        #endregion Notify

        #endregion Methods

        #region Methods, from IXSectSliceAnnotation

        public IXSection CrossSection
            {
            get
                {
                if (_slice != null)
                    return _slice.CrossSection;
                else
                    return null;
                }
            }


        public IXSectSlice Slice
            {
            get { return _slice; }
            }

        public IXSectAnnotation Annotation
            {
            get { return _annotation; }
            }

        public Well Well
            {
            get
                {
                if (_annotation != null)
                    return _annotation.Well;
                else
                    return null;
                }
            }

        #endregion Methods, from IXSectSliceAnnotation

        #region Methods, from IXSectTransformable

        /// <summary>
        /// Reloads the cache from the annotation, clears the transformed flag and always fires a
        /// change, even when nothing was cached before.
        /// </summary>
        public void notifyTransformBegin()
            {
            _transCoords = null;
            getTransCoords();

            _transformed = false;

            fireChangedSliceAnnotation();
            }

        public void notifyTransformComplete()
            {
            _transformed = true;
            }

        /// <summary>
        /// Does nothing until the engine has completed a transform for this object, so repeated
        /// calls notify only once.
        /// </summary>
        public void notifyTransformChanged()
            {
            if (_transformed)
                {
                _transformed = false;
                _transCoords = null;

                fireChangedSliceAnnotation();
                }
            }

        public bool hasBeenTransformed()
            {
            return _transformed;
            }

        /// <summary>
        /// Stores the list returned by the annotation's getPoints directly. InitializeCoords then
        /// rewrites the coordinates of its elements in place.
        /// </summary>
        internal IList<Point3MD> getTransCoords()
            {
            if (_transCoords == null)
                {
                _transCoords = _annotation.getPoints();
                }
            return _transCoords;
            }
        #endregion Methods, from IXSectTransformable

        #region Methods, from IDisposable

        /// <summary>
        /// The removal event goes out before the links are cut, so handlers can still read Slice
        /// and Annotation. All of this work is guarded by _slice, so a second Dispose only clears
        /// the cache.
        /// </summary>
        public void Dispose()
            {
            if (_slice != null)
                {
                if (_notifySliceAnnotationHandler != null)
                    {
                    _notifySliceAnnotationHandler(this, new XSectEventRemovedArgs(_slice.CrossSection, this));
                    }

                _annotation.NotifyAnnotation -= new XSectEventHandler(_annotation_Notify);
                _annotation = null;
                _slice.notifyAnnotationRemoved(this);
                _slice = null;
                }

            _transCoords = null;
            }

        #endregion //IDisposable

        #region IDbgViewable

        public int[] draw(mbViewer viewer)
            {
            return new int[0];
            }

        #endregion 

        #region Methods, internal

        internal bool hasMdData()
            {
            // False once Dispose has released the annotation.
            return (_annotation != null) && _annotation.hasMdData();
            }

        #endregion Methods, internal

        #region private

        // notify delegate
        private void fireChangedSliceAnnotation()
            {
            if (_notifySliceAnnotationHandler != null)
                {
                _notifySliceAnnotationHandler(this, new XSectEventChangedArgs(CrossSection, this));
                }
            }

        private void _annotation_Notify(object source, XSectEventArgs args)
            {
            // Events about any other target are ignored.
            if (args.Target != _annotation)
                return;

            XSectEventChangedArgs changedArgs = args as XSectEventChangedArgs;
            XSectEventRemovedArgs rmvArgs = args as XSectEventRemovedArgs;

            if (changedArgs != null)
                {
                bool remove = false;
                var coords = _annotation.getBaseCoords();
                // Only the first base point decides whether the annotation still lies on this
                // slice, and it is tested in plan view only. An annotation with no points is
                // treated as off the slice.
                if (coords.Length > 0)
                    {
                    if (!_slice.isPntOnSlice(coords[0].ToPoint2()))
                        {
                        remove = true;
                        }
                    }
                else
                    {
                    remove = true;
                    }

                if (remove)
                    {
                    Dispose();
                    return;
                    }

                // The cache is dropped and a change forwarded only if a transform had completed,
                // since otherwise nothing cached depends on the old points.
                if (_transformed)
                    {
                    _transformed = false;
                    _transCoords = null;
                    //notify sliceAnno of change
                    fireChangedSliceAnnotation();
                    }
                }
            else if (rmvArgs != null)
                {
                Dispose();
                }
            }

        /// <summary>
        /// Each cached point is moved into section space with the slice's transform, so getCoords
        /// returns section coordinates.
        /// </summary>
        private void InitializeCoords()
            {
            getTransCoords();
            if (_transCoords != null)
                {
                //tranform from RealSpace to Section
                Point3 pt;
                foreach (Point3MD coord in _transCoords)
                    {
                    pt = coord.ToPoint3();
                    _slice.getCrossSection().getTransformEngine().transformPoint(_slice, ref pt);
                    coord.x = pt.x;
                    coord.y = pt.y;
                    coord.z = pt.z;
                    }
                }
            }

        #endregion private
        }
    }

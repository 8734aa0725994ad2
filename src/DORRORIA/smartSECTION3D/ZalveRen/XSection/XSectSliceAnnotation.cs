/*
 * Shows an annotation on one slice: it subscribes to the annotation's Notify, caches the
 * annotation's points as transformed coordinates, and raises its own change and removed events.
 * getCoords triggers a model transform when none has completed and flattens the cached points into
 * x, y, z triples. setCoords reverse-transforms points through the slice and writes them to the
 * annotation as base coordinates. When a change moves the annotation's first point off the slice,
 * or the annotation is removed, this object disposes itself and tells the slice.
 */
using DORRORIA.smartSECTION3D.ZalveRen.Common;
using System;
using System.Runtime.CompilerServices;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    public class XSectSliceAnnotation : IXSectSliceAnnotation
    {
        private XSectEventHandler m_Notify;
        private XSectSlice _slice;
        private XSectAnnotation _annotation;
        /// <summary>
        /// Filled from `_annotation.getPoints()` by getTransCoords; null means not yet read.
        /// </summary>
        private SS3DPoint[] _transCoords = null;
        private bool _transformed = false;
        /// <summary>
        /// Starts true so the first notifyCommandDone with a listener reports the new annotation.
        /// </summary>
        private bool _changed = true;

        internal XSectSliceAnnotation(XSectSlice slice, XSectAnnotation annotation)
        {
            _slice = slice;
            _annotation = annotation;
            // Dispose removes this subscription with a new delegate for the same target and
            // method; delegate removal matches on that pair.
            _annotation.Notify += new XSectEventHandler(_annotation_Notify);
        }

        #region IXSectSliceAnnotation Members
        /// <summary>
        /// Example: two cached points give a six-element array x0, y0, z0, x1, y1, z1. With no
        /// cache the result is an empty array, never null.
        /// </summary>
        public double[] getCoords()
        {
            if (!_transformed)
            {
                _slice.getCrossSection().getTransformEngine().transformModel();
            }
            if (_transCoords != null)
            {
                double[] result = new double[_transCoords.Length * 3];
                for (int i = 0; i < _transCoords.Length; i++)
                {
                    result[i * 3] = _transCoords[i].X;
                    result[i * 3 + 1] = _transCoords[i].Y;
                    result[i * 3 + 2] = _transCoords[i].Z;
                }
                return result;
            }
            return new double[0];
        }

        /// <summary>
        /// Each point is reverse-transformed through this slice before being passed on, so the
        /// values the annotation receives have the slice transform undone.
        /// </summary>
        public void setCoords(SS3DPoint[] coords)
        {
            SS3DPoint[] tmpCoords = new SS3DPoint[coords.Length];
            for (int i = 0; i < coords.Length; i++)
            {
                tmpCoords[i] = new SS3DPoint(coords[i]);
            }

            for (int i = 0; i < tmpCoords.Length; i++)
            {
                _slice.CrossSection.TransformEngine.revTransformPoint(_slice, ref tmpCoords[i].X, ref tmpCoords[i].Y, ref tmpCoords[i].Z);
            }
            setCoordsRealSpace(tmpCoords);
        }

        /// <summary>
        /// Passes the points straight to the annotation as base coordinates, with no transform.
        /// </summary>
        public void setCoordsRealSpace(SS3DPoint[] coords)
        {
            _annotation.setBaseCoords(coords);
        }

        public event XSectEventHandler Notify
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { m_Notify += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { m_Notify -= value; }
        }

        public IXSection CrossSection
        {
            get
            {
                if (_slice != null)
                {
                    return _slice.CrossSection;
                }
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

        public mbWell Well
        {
            get
            {
                if (_annotation != null)
                {
                    return _annotation.Well;
                }
                return null;
            }
        }
        #endregion

        #region IXSectTransformable Members

        /// <summary>
        /// Unlike XSectPoint, this always reloads the cache, and it marks the annotation changed
        /// and not transformed until notifyTransformComplete.
        /// </summary>
        public void notifyTransformBegin()
        {
            _transCoords = null;
            getTransCoords();
            _changed = true;
            _transformed = false;
        }

        public void notifyTransformComplete()
        {
            _transformed = true;
            return;
        }

        /// <summary>
        /// Does nothing unless a transform has completed; otherwise it drops the cache and marks a
        /// pending change.
        /// </summary>
        public void notifyTransformChanged()
        {
            if (_transformed)
            {
                _changed = true;
                _transformed = false;
                _transCoords = null;
            }
            return;
        }

        public bool hasBeenTransformed()
        {
            return _transformed;
        }
        #endregion

        /// <summary>
        /// The flag is cleared only when a listener exists, so without listeners the change stays
        /// pending and is reported by a later call. The previous value is returned either way.
        /// </summary>
        internal bool notifyCommandDone()
        {
            bool changed = _changed;
            if (_changed && m_Notify != null)
            {
                _changed = false;
                m_Notify(this, new XSectEventChangedArgs(this.CrossSection, this));
            }
            return changed;
        }

        /// <summary>
        /// Returns the cached array itself, not a copy.
        /// </summary>
        internal SS3DPoint[] getTransCoords()
        {
            if (_transCoords == null)
            {
                _transCoords = _annotation.getPoints();
            }
            return _transCoords;
        }
        #region IDisposable Members

        /// <summary>
        /// All unsubscribe and notify work is guarded by `_slice`, so a second call only clears the
        /// cache. The removed event and notifyAnnotationRemoved run before `_slice` is nulled, so
        /// both still see the slice.
        /// </summary>
        public void Dispose()
        {
            if (_slice != null)
            {
                if (m_Notify != null)
                {
                    m_Notify(this, new XSectEventRemovedArgs(_slice.CrossSection, this));
                }
                _annotation.Notify -= new XSectEventHandler(_annotation_Notify);
                _annotation = null;
                _slice.notifyAnnotationRemoved(this);
                _slice = null;
            }
            _transCoords = null;
        }
        #endregion

        #region IDrawable Members

        /// <summary>
        /// Draws the model-space points as a point set. With more than one point it also draws a
        /// line whose single end index is the last point, for example 3 points, 9 values, end index
        /// 2. Returns the handles that were drawn.
        /// </summary>
        public int[] draw(mbCommonObjects.mbViewer viewer)
        {
            int idraw = -1;
            int iend = -1;
            if (viewer != null)
            {
                double[] coords = getCoords();
                if (coords.Length > 0)
                {
                    mbCommonObjects.mbDoubleVector ipnts = new mbCommonObjects.mbDoubleVector(coords);
                    _slice.CrossSection.Project.getCoordSystem().toModelSpace(ipnts, 3);

                    idraw = viewer.drawPointSet(ipnts);

                    if (coords.Length > 3)
                    {
                        mbCommonObjects.mbIntVector iends = new mbCommonObjects.mbIntVector();
                        iends.Add((ipnts.Count / 3) - 1);
                        iend = viewer.drawPntsAndEnds(ipnts, iends);
                    }
                }
            }


            if (idraw != -1 && iend != -1)
            {
                return new int[2] { idraw, iend };
            }
            if (idraw != -1)
            {
                return new int[1] { idraw };
            }
            return new int[0];
        }
        #endregion

        internal bool hasMdData()
        {
            return _annotation != null && _annotation.hasMdData();
        }

        #region PrivateMethods

        /// <summary>
        /// Events whose target is some other object are ignored.
        /// </summary>
        private void _annotation_Notify(object source, XSectEventArgs args)
        {
            if (args.Target == _annotation)
            {
                if (args is XSectEventChangedArgs)
                {
                    bool remove = false;
                    double[] pnts = _annotation.getBaseCoords();
                    // Needs at least one complete x, y, z point. Only the first point's x and y
                    // are converted to model space before the on-slice test; its z is left as it
                    // is.
                    if (pnts.Length > 2)
                    {
                        double x = pnts[0];
                        double y = pnts[1];
                        _slice.CrossSection.Project.getCoordSystem().toModelSpace2(ref x, ref y);
                        pnts[0] = x;
                        pnts[1] = y;
                        if (!_slice.isMSPntOnSlice(pnts))
                        {
                            remove = true;
                        }
                    }
                    else
                    {
                        // An annotation with no complete point cannot lie on the slice, so it is
                        // removed as well.
                        remove = true;
                    }
                    if (remove)
                    {
                        // Return at once: Dispose has nulled `_slice` and `_annotation`.
                        Dispose();
                        return;
                    }
                    // A change before any completed transform needs no invalidation, because the
                    // cache has not been used yet.
                    if (_transformed)
                    {
                        _changed = true;
                        _transformed = false;
                        _transCoords = null;
                    }
                }
                else if (args is XSectEventRemovedArgs)
                {
                    Dispose();
                    return;
                }
            }
        }
        #endregion
    }
}

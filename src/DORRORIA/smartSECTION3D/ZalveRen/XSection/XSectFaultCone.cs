/*
 * Wraps a fault cone for a cross-section and maps its apex between real space and the space of one
 * slice. The constructor subscribes to the cone's events and picks the first slice whose area
 * contains the apex's X and Y. Reads and writes of the apex go through the section's transform
 * engine using that slice. Cone events only set dirty flags. `notifyCommandDone` later turns those
 * flags into a single changed or object-changed notification and clears them. If the current slice
 * reports that it was removed, a new slice is searched for.
 */
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    using DORRORIA.smartSECTION3D.ZalveRen.Common;

    public class XSectFaultCone : IXSectFaultCone
    {
        /// <summary>
        /// Backing delegate for the `Notify` event; its synchronized add and remove accessors lock
        /// on this instance.
        /// </summary>
        private XSectEventHandler _notify;

        private XSection _section;
        private SS3DFaultCone _cone;
        private IXSectSlice _slice;
        /// <summary>
        /// Set when the cone raises an object-changed event; `notifyCommandDone` then sends an
        /// object-changed notification instead of a plain changed one.
        /// </summary>
        private bool _objChanged = false;
        /// <summary>
        /// Starts true, so the first `notifyCommandDone` after construction reports a change and
        /// returns true.
        /// </summary>
        private bool _changed = true;

        internal XSectFaultCone(XSection section, SS3DFaultCone cone)
        {
            _section = section;
            _cone = cone;
            // `Dispose` removes this subscription with an equal delegate built from the same
            // target and method.
            cone.Notify +=new SS3DEventHandler(cone_Notify);

            // This goes through the `Slice` setter, which may raise `Notify`; during construction
            // nothing has subscribed yet.
            _findSlice();
        }

        /// <returns>The apex of the cone, or an empty array if there is no such point</returns>
        public double[] getCoords()
        {
            // With transforms present but no slice, there is no space to map into, so an empty
            // array comes back. Without transforms, the base coordinates are returned unchanged
            // even when there is no slice.
            if (_slice != null || !CrossSection.TransformEngine.transformsPresent())
            {
                double[] base3Coords = _cone.getCoords();
                if (base3Coords != null && CrossSection.TransformEngine.transformsPresent())
                {
                    // Transforms the three elements of the returned array in place, from real
                    // space into the slice's space.
                    CrossSection.TransformEngine.transformPoint(_slice,
                        ref base3Coords[0], ref base3Coords[1], ref base3Coords[2]);
                }
                return base3Coords;
            }
            else
            {
                return new double[0];
            }
        }

        public void setCoords(double xCoord, double yCoord, double zCoord)
        {
            // Same guard as `getCoords`: with transforms present and no slice, the call does
            // nothing.
            if (_slice != null || !CrossSection.TransformEngine.transformsPresent())
            {
                double coordX = xCoord;
                double coordY = yCoord;
                double coordZ = zCoord;
                if (CrossSection.TransformEngine.transformsPresent())
                {
                    // Maps slice-space input back to real space before it is stored on the cone.
                    CrossSection.TransformEngine.revTransformPoint(_slice,
                        ref coordX, ref coordY, ref coordZ);
                }
                _cone.setCoords(coordX, coordY, coordZ);
            }
        }

        public void setCoordsRealSpace(double xCoord, double yCoord, double zCoord)
        {
            // Stores the coordinates as given, with no transform and no slice needed.
            _cone.setCoords(xCoord, yCoord, zCoord);
        }

        public double getDipAngle()
        {
            return _cone.getDipAngle();
        }

        public void setDipAngle(double angleDeg)
        {
            _cone.setDipAngle(angleDeg);
        }

        public int getNumTris()
        {
            return _cone.getNumTris();
        }

        public void setNumTris(int numTris)
        {
            _cone.setNumTris(numTris);
        }

        public void Dispose()
        {
            if (_notify != null)
            {
                // The removed notification goes out first, while the section and cone references
                // are still set for listeners.
                _notify.Invoke(this, new XSectEventRemovedArgs(_section, this));
            }
            if (_cone != null)
            {
                _cone.Notify -= new SS3DEventHandler(cone_Notify);
            }
            _cone = null;
            if (_slice != null)
            {
                _slice.Notify -= new XSectEventHandler(_slice_Notify);
            }
            _slice = null;
            if (_section != null)
            {
                // Detaches this wrapper from its owning section after all event links are dropped.
                _section.removeFaultCone(this);
            }
            _section = null;
        }

        public IXSection CrossSection
        {
            get
            {
                return _section;
            }
        }

        public SS3DFaultCone FaultCone
        {
            get
            {
                return _cone;
            }
        }

        public IXSectSlice Slice
        {
            get
            {
                return _slice;
            }
            set
            {
                // Handlers move from the old slice to the new one only on an actual change;
                // setting the same slice again is silent.
                if (_slice != value)
                {
                    if (_slice != null)
                    {
                        _slice.Notify -= new XSectEventHandler(_slice_Notify);
                    }
                    _slice = value;
                    _slice.Notify += new XSectEventHandler(_slice_Notify);
                    if (_notify != null)
                    {
                        _notify.Invoke(this, new XSectEventChangedArgs(CrossSection, this));
                    }
                }
            }
        }

        public event XSectEventHandler Notify
        {
            [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
            add
            {
                _notify += value;
            }
            [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
            remove
            {
                _notify -= value;
            }
        }

        public int[] draw(mbViewer viewer)
        {
            // Nothing is drawn, so no viewer handles are returned.
            return new int[0];
        }

        internal bool notifyCommandDone()
        {
            // Returns whether any cone change arrived since the last call. The flags are cleared
            // even when there is no subscriber, so changes are not carried over. For example, an
            // object-changed event followed by a plain one yields one object-changed notification
            // and a return of true.
            bool shouldUpdatePoints = _changed;
            if (_changed && _notify != null)
            {
                if (_objChanged)
                {
                    _notify.Invoke(this, new XSectEventObjectChangedArgs(_section, this));
                }
                else
                {
                    _notify.Invoke(this, new XSectEventChangedArgs(_section, this));
                }
            }

            _changed = false;
            _objChanged = false;
            return shouldUpdatePoints;
        }

        /// <summary>
        /// Initialize slice for this FaultCone
        /// </summary>
        private void _findSlice()
        {
            // At least three coordinates are required, but only X and Y are used for the search;
            // if no slice matches, `_slice` is left as it was.
            double[] coords = _cone.getCoords();
            if (coords != null && coords.Length > 2)
            {
                IXSectSlice[] slices = _section.findSlicesForPoint(coords[0], coords[1]);
                if (slices != null && slices.Length > 0)
                {
                    Slice = slices[0];
                }
            }
        }

        private void cone_Notify(object source, SS3DEventArgs args)
        {
            // Events from any object other than the wrapped cone are ignored.
            if (source == _cone)
            {
                _changed = true;
                if (args is SS3DEventObjectChangedArgs)
                {
                    _objChanged = true;
                }
            }
        }

        private void _slice_Notify(object source, XSectEventArgs args)
        {
            // Only removal of the current slice triggers a new search; other slice events are
            // ignored.
            if (_slice == source && args is XSectEventRemovedArgs)
            {
                _findSlice();
            }
        }
    }
}

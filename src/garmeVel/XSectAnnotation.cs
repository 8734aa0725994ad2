/*
 * Holds measured-depth coordinates attached to a cross-section and a well. Setting the coordinates
 * stores them, registers the annotation with each slice of the section that does not already hold
 * it, and raises NotifyAnnotation with a changed event. Changing the well raises the same event.
 * Dispose raises a removed event, tells the section, then drops its references.
 */
using System;
using System.Collections.Generic;
using cosmo;

namespace garmeVel
{
    using gsSS3DCommon;

    public class XSectAnnotation : IXSectAnnotation, IDisposable, IDbgViewable
    {
        public event XSectEventHandler NotifyAnnotation;
        
        /// <summary>
        /// Starts from an empty list, so slices are still told about the annotation, and hasMdData
        /// returns true.
        /// </summary>
        internal XSectAnnotation(XSection section, Well well)
        {
            _init(section, well, new List<Point3MD>());
        }
        
        internal XSectAnnotation(XSection section, Well well, IList<Point3MD> coords)
        {
            _init(section, well, coords);
        }

        /// <summary>
        /// Returns null once Dispose has cleared the coordinates; otherwise it returns an array
        /// built by CloneToArray.
        /// </summary>
        public Point3MD[] getBaseCoords()
        {
            if (_baseCoords != null)
            {
                return _baseCoords.CloneToArray();
            }
            return null;
        }

        public void setBaseCoords(IEnumerable<Point3MD> coords)
        {
            _baseCoords = coords.Clone();
            var slices = _section.findSlices();
            // The containment check means repeated calls register the annotation with a slice only
            // once. The coordinates themselves are replaced each time.
            foreach (IXSectSlice s in slices)
            {
                // The hard cast requires every slice from findSlices to be an XSectSlice, or it
                // throws InvalidCastException.
                XSectSlice slice = (XSectSlice)s;
                
                if (!slice.sliceContainsAnnotation(this))
                {
                    slice.notifyNewAnnotation(this);
                }
                    
            }
            // The event is raised only after every slice has been updated, so handlers see the new
            // registration.
            if (NotifyAnnotation != null)
            {
                NotifyAnnotation(this, new XSectEventChangedArgs(CrossSection, this));
            }
        }

        public Point3MD[] getPoints()
        {
            return _baseCoords.CloneToArray();
        }

       
        public string ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public IXSection CrossSection
        {
            get
            {
                return _section;
            }
        }

        public Well Well
        {
            get
            {
                return _well;
            }
            set
            {
                // The event fires only when a different well is assigned, so setting the same well
                // again stays silent.
                if (_well != value)
                {
                    _well = value;
                    if (NotifyAnnotation != null)
                    {
                        NotifyAnnotation(this, new XSectEventChangedArgs(CrossSection, this));
                    }
                }
            }
        }

        public void Dispose()
        {
            // The guard on _section makes the removed event and the section notification happen
            // once. A second Dispose only clears fields that are already null.
            if (_section != null)
            {
                if (NotifyAnnotation != null)
                {
                    NotifyAnnotation(this, new XSectEventRemovedArgs(_section, this));
                }

                _section.notifyAnnotationRemoved(this);
                _section = null;
            }

            _well = null;
            _baseCoords = null;
        }

        #region IDbgViewable Members

        public int[] draw(mbViewer viewer)
        {
            return new int[0];
        }

        #endregion

        /// <summary>
        /// Returns false when there are no coordinates or when any point still carries the not-set
        /// MD sentinel. For example, three points with the second unset give false, and an empty
        /// list gives true.
        /// </summary>
        internal bool hasMdData()
        {
            if (_baseCoords == null)
            {
                return false;
            }
            for (int i = 0; i < _baseCoords.Count; i++)
            {
                if (_baseCoords[i].md == CosmoExtensions.getWellTopMdNotSetValue())
                {
                    return false;
                }
            }
            return true;
        }

        private void _init(
            XSection section, Well well, IList<Point3MD> coords)
        {
            // The section and well are assigned before setBaseCoords, which needs _section for
            // findSlices and CrossSection for the event arguments.
            _section = section;
            _well = well;
            setBaseCoords(coords);
        }

        private XSection _section;
        private Well _well;
        private IList<Point3MD> _baseCoords;
        /// <summary>
        /// The ID starts as an empty string rather than null.
        /// </summary>
        private string _id = "";
    }
}

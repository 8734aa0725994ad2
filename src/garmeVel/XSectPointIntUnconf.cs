using System;
using System.Collections.Generic;
using cosmo;
using static cosmo.CrossSection;
using gsSS3DCommon;

namespace garmeVel
{
    /// <summary>
    /// Intersection on a cross section that can only be constrained.
    /// </summary>
    public class XSectPointIntUnconf : XSectPointInt, IXSectPointIntUnconf, IMbObserver
    {
        /// <summary>
        /// returns the boundary pair for this point
        /// </summary>
        public cosmo.UnconformityContact BndryPair
        {
            get
            {
                return _uPair;
            }
        }

        /// <summary>
        /// boundary pair for unconformity join between two surfaces. 
        /// </summary>
        cosmo.UnconformityContact _uPair;

        /// <summary>
        /// deletion observer
        /// </summary>
        SS3DMbObserver _observer;

        /// <summary>
        /// This will only ever have zero or one control point, as unconformity
        /// intersection constraining is implemented via soft lock.
        /// </summary>
        private IList<Boundary.ControlPoint> _cPnts = new List<Boundary.ControlPoint>();

        internal XSectPointIntUnconf(XSectSlice slice, IntersectionPoint slicePnt)
            : base(slice, slicePnt)
        {
            // No target yet; control points are observed one by one as they are created or
            // collected.
            _observer = new SS3DMbObserver(this);
        }


        public override void Dispose()
        {
            _uPair = null;

            if (_observer != null)
            {
                foreach (Boundary.ControlPoint cp in _cPnts)
                {
                    _observer.unobserve(cp);
                }

                _observer.Dispose();
                _observer = null;
            }

            _cPnts.Clear();

            base.Dispose();
        }

        public void setCoords(Point3 coord)
        {
            // set the intersection to be these coords
            Point3 pProj = coord.Clone();
            Slice.CrossSection.TransformEngine.revTransformPoint(ref pProj);

            // set the intersection to the new location after tranform change
            setCoordsRealSpace(pProj);
        }

        public void setCoordsRealSpace(Point3 coord)
        {
            Point3 pProj = coord.Clone();
            Slice.projectPntToSlice(ref pProj.x,ref pProj.y);

            if (_cPnts.Count == 0)
            {
                // The first constraint is created from the unconformity contact, so _uPair must
                // already be set by an earlier replace that did not match.
                Boundary.ControlPoint cpnt = _uPair.makeControlPoint(pProj);
                _observer.observe(cpnt);
                _cPnts.Add(cpnt);
            }
            else
            {
                // wipe out the existing ones
                while (_cPnts.Count > 1)
                {
                    _cPnts[1].deleteFromModel();
                }

                // set the first one
                _cPnts[0].setCoords(pProj);
            }
        }

        /// <summary>
        /// removes the constrain (if any exists)
        /// </summary>
        public void clearConstraint()
        {
            // Ends only because each delete event removes the point from _cPnts through
            // handleMbEvent.
            while (_cPnts.Count > 0)
            {
                _cPnts[0].deleteFromModel();
            }
        }

        /// <summary>
        /// checks for a boundary contraint.  returns true if there are any
        /// </summary>
        /// <returns></returns>
        public bool isConstrained()
        {
            return (_cPnts.Count != 0);
        }

        /// <summary>
        /// Returns the first constraint point, or null if there is none.
        /// </summary>
        /// <returns></returns>
        public Boundary.ControlPoint getConstraintPoint()
        {
            if (_cPnts.Count == 0)
            {
                return null;
            }
            else
            {
                return _cPnts[0];
            }
        }

        internal override bool replace(IntersectionPoint pnt)
        {
            // make sure we don't delete all the control points if we try to replace
            // with the same point.  Removing all the observers let's us pick it back up
            // in the next step if it is in fact the same point.
            foreach (Boundary.ControlPoint cp in _cPnts)
            {
                _observer.unobserve(cp);
            }

            _cPnts.Clear();


            if (base.replace(pnt) == false)
            {
                // did not match
                _uPair = pnt.getBoundary() as cosmo.UnconformityContact;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies boundary constraints to materials.
        /// </summary>
        internal override void attachBndryConstraints(Surface surface, XSectPoint oPnt)
        {

            // oPnt is useless here
            if (_uPair != null && _cPnts.Count == 0)
            {
                // this code makes all the materials on this one unconformity surface constrain towards this intersection, including materials at the 
                // other end of the unconformity.

                // remove existing ones
                foreach (Boundary.ControlPoint cp in _cPnts)
                {
                    _observer.unobserve(cp);
                }

                _cPnts.Clear();

                // one percent of the characteristic Z size
                double maxLen = surface.getProject().findCharacteristicZSizeUS() * .01;

                maxLen = Math.Max(maxLen, 1.0);  // minimum size of 1

                _cPnts = _uPair.getControlPoints(this.getBaseCoords(), maxLen);

                // watch these for deletion
                foreach (Boundary.ControlPoint cp in _cPnts)
                {
                    _observer.observe(cp);
                }
            }
        }

        /// <summary>
        /// Handles the events fired by the model
        /// </summary>
        /// <param name="evnt">event from the model</param>
        public void handleMbEvent(Event evnt, ModelObject target)
        {
            // if a control point is deleted, remove it from the  control point list
            if (evnt is DeletedEvent)
            {
                _observer.unobserve(target);
                Boundary.ControlPoint cp = target as Boundary.ControlPoint;
                if(cp != null)
                {
                    // The list is kept in step with the model, so _cPnts.Count reflects only
                    // control points that still exist.
                    _cPnts.RemoveCosmo(cp);
                }
            }
        }
    }
}

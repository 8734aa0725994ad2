namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
    using System;
    using System.Collections;
    using DORRORIA.smartSECTION3D.ZalveRen.Common;
    using gsSS3DUtils;

    /// <summary>
    /// Wrapper class around xSectBOPInscnPnt
    /// </summary>
    public class XSectPointIntBOP : XSectPointInt, IXSectPointIntBOP
    {
        private SS3DMbObserver _observer;
        /// <summary>
        /// A default-constructed pair acts as a null pair until replace sets it from a model
        /// intersection point.
        /// </summary>
        private mbHFBndryPair _hfPair = new mbHFBndryPair();    // For boundary pair intersections
        /// <summary>
        /// At most one constraint point is expected; setCoordsRealSpace removes any extra ones.
        /// </summary>
        private ArrayList _cPnts = new ArrayList();             // mbBndryPairConstraintPoint's

        internal XSectPointIntBOP(XSectSlice slice, xSectInscnPnt slicePnt)
            : base(slice, slicePnt)
        {
            // Starts with nothing observed; constraint points are observed as they are attached.
            _observer = new SS3DMbObserver(this, new mbObservable[0]);
        }

        public override void Dispose()
        {
            if (_observer != null)
            {
                // Remove any constraint points establish via boundary pairs
                foreach (mbBndryPairConstraintPoint pnt in _cPnts)
                {
                    // Each point is unobserved and its extender cleared, but the model points are
                    // left in place; only clearConstraint deletes them.
                    _observer.unobserve(pnt);
                    pnt.setExtender(null);
                }
                _cPnts.Clear();

                _observer.Dispose();
                _observer = null;
            }

            base.Dispose();
        }

        public mbHFBndryPair BndryPair
        {
            get
            {
                return _hfPair;
            }
        }

        /// <summary>
        /// Similar to IXSectionPoint.setCoords( x,y,z )
        /// </summary>
        public void setCoords(double xCoord, double yCoord, double zCoord)
        {
            double coordX = xCoord;
            double coordY = yCoord;
            double coordZ = zCoord;
            // Transformed coordinates are reversed to real space first, because setCoordsRealSpace
            // expects untransformed input.
            Slice.CrossSection.TransformEngine.revTransformPoint(ref coordX, ref coordY, ref coordZ);

            setCoordsRealSpace(coordX, coordY, coordZ);
        }

        /// <summary>
        /// Set intersection coordinates in real, untransformed space
        /// </summary>
        public void setCoordsRealSpace(double xCoord, double yCoord, double zCoord)
        {
            double coordX = xCoord;
            double coordY = yCoord;
            double coordZ = zCoord;
            // The point is snapped onto the slice before it is converted to model space.
            Slice.projectPntToSlice(ref coordX, ref coordY, false);
            Slice.CrossSection.Project.getCoordSystem().toModelSpace3(ref coordX, ref coordY, ref coordZ);

            // Get the orientation from another point on this intesecting curve, to be
            // used to orientate quick constraint pnts
            IXSectSlice[] slices = getSlices();
            ArrayList pnts = null;
            int index = -1;                         // Where in this curve the point is located
            foreach (XSectSlice slice in slices)
            {
                pnts = slice.findPoint(this, _hfPair.getHorizon(), ref index);
                if (pnts != null)                   // => found
                {
                    break;
                }
            }

            double[] cOrient = null;
            if (pnts != null && pnts.Count > 1)
            {
                // Select the next point in the direction that the curve is traveling
                XSectPoint nextPnt = ((index == 0) ? pnts[1] : pnts[index - 1]) as XSectPoint;
                if (nextPnt != null)
                {
                    cOrient = new double[3];
                    mbVecUtils.xVecSub(nextPnt.getBaseCoordsMS(), this.getBaseCoordsMS(), cOrient);
                    mbVecUtils.xVecNormalizeSelf(cOrient);
                }
            }

            // mbBndryPairConstraintPoint's are points which (along with two other constraint
            // points) help define a bilinear surface spanning the fault between horizon
            // and fault boundaries.
            // Now, if the intersection point is constrained, then the constraint
            // point is relocated to be coincident with the intersection.
            // If the intersection is unconstrained then a constraint point is added at
            // the specified location.
            mbBndryPairConstraintPoint cpnt = null;
            if (_cPnts.Count == 0)
            {
                // With no constraint yet, a new one is created, observed and owned; otherwise the
                // existing one is moved.
                cpnt = _hfPair.addConstraintPoint(coordX, coordY, coordZ);
                _observer.observe(cpnt);
                _cPnts.Add(cpnt);
            }
            else
            {
                cpnt = _cPnts[0] as mbBndryPairConstraintPoint;
                // Deleting the extra point from the model raises mbRemoved, and handleMbEvent then
                // removes it from _cPnts, which ends the loop.
                while (_cPnts.Count > 1)            // Should never happen!
                {
                    (_cPnts[1] as mbBndryPairConstraintPoint).deleteFromModel();
                }
            }

            // The extender is set again every time, because replace and Dispose clear it.
            cpnt.setExtender(getSlice().getCrossSection().getModel().getBOPExtender());
            cpnt.setCoords(coordX, coordY, coordZ);
            if (cOrient != null)
            {
                cpnt.setOrientation(cOrient[0], cOrient[1], cOrient[2]);
            }
        }

        /// <summary>
        /// Remove the constraints pushed by this xSectPointIntBOP
        /// </summary>
        public void clearConstraint()
        {
            foreach (mbBndryPairConstraintPoint cpnt in _cPnts)
            {
                cpnt.setExtender(null);
                _observer.unobserve(cpnt);
                cpnt.deleteFromModel();
            }
            _cPnts.Clear();
        }

        public bool isConstrained()
        {
            return (_cPnts.Count != 0);
        }

        /// <summary>
        /// Identify the attached constraint point, if any
        /// </summary>
        /// <returns>Null if the object has been deleted</returns>
        public mbBndryPairConstraintPoint getConstraintPoint()
        {
            if (_cPnts.Count != 0)
            {
                return _cPnts[0] as mbBndryPairConstraintPoint;
            }

            // Identify as being null
            return new mbBndryPairConstraintPoint();
        }

        /// <summary>
        /// Override replace method.
        /// </summary>
        /// <param name="pnt">The replacement point value</param>
        /// <returns>False if there was an internal error.</returns>
        internal override bool replace(xSectInscnPnt pnt)
        {
            // Remove any constraint points establish via boundary pairs
            foreach (mbBndryPairConstraintPoint cpnt in _cPnts)
            {
                cpnt.setExtender(null);
                _observer.unobserve(cpnt);
            }
            _cPnts.Clear();

            if (!base.replace(pnt))
            {
                // The pair is only refreshed when the base replace reports failure; on success the
                // old pair is kept.
                _hfPair = pnt.getHFBndryPair();
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Check if this point is on any boundary curves,
        /// and attach any boundary constraints if so.
        /// </summary>
        internal override void attachBndryConstraints(mbSurfaceFeature Surface, XSectPoint oPnt)
        {
            if (!_hfPair.isNull() && Surface == _hfPair.getHorizon())
            {
                string horizName = _hfPair.getHorizon().getName();
                string faultName = _hfPair.getFault().getName();
                double[] hPnt = this.getBaseCoordsMS();

                double[] cOrient = null;
                if (oPnt != null)
                {
                    cOrient = new double[3];
                    double[] oPntCoords = oPnt.getBaseCoordsMS();
                    mbVecUtils.xVecSub(oPntCoords, hPnt, cOrient);
                    mbVecUtils.xVecNormalizeSelf(cOrient);
                }

                foreach (mbBndryPairConstraintPoint cpnt in _cPnts)
                {
                    _observer.unobserve(cpnt);
                    cpnt.setExtender(null);
                }
                _cPnts.Clear();

                // The search tolerance is 5% of the project's characteristic size, but at least 1;
                // e.g. a size of 10 gives 0.5, so 1 is used.
                double searchTol = Surface.getProject().findCharacteristicSize() * 0.05;
                searchTol = Math.Max(searchTol, 1.0);
                if (cOrient != null)
                {
                    _hfPair.findConstraintPoints(hPnt[0], hPnt[1], hPnt[2],
                        searchTol, _cPnts, cOrient[0], cOrient[1], cOrient[2]);
                }
                else
                {
                    _hfPair.findConstraintPoints(hPnt[0], hPnt[1], hPnt[2],
                        searchTol, _cPnts);
                }
                foreach (mbBndryPairConstraintPoint cpnt in _cPnts)
                {
                    _observer.observe(cpnt);
                }
            }
        }

        #region IMbObserver Members

        public void handleMbEvent(mbEvent evnt, mbObservable target)
        {
            if (evnt is mbRemoved)
            {
                _observer.unobserve(target);
                // Wrapping the removed object shows whether it was a constraint point; other
                // observed objects give a null wrapper.
                mbBndryPairConstraintPoint bpCPnt = new mbBndryPairConstraintPoint(target as mbObject);
                if (!bpCPnt.isNull())
                {
                    bpCPnt.setExtender(null);
                    _cPnts.Remove(bpCPnt);
                }
            }
        }

        #endregion
    }
}

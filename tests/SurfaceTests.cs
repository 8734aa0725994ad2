/*
 * Checks how a cross-section meets horizons and faults. The tests cover each slice's intersection
 * curves, the fill patches between curves, the contact points where surfaces meet and the
 * constraints set by moving them, surface points taken from the model, and trimming by a depth
 * range or a clipping surface. The constructor makes two planar horizons, a vertical fault and a
 * three-point section: slice 0 runs along y = 0 and slice 1 along x = 1000. Every section event is
 * recorded. Helpers read a slice's curves for a surface and print points as "(x,z)".
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using cosmo;
using garmeVel;
using Xunit;

namespace garmeVel.Tests
{
    /// <summary>Depth range and clipping, surfaces, contact points and surface points.</summary>
    public class SurfaceTests
    {
        private readonly Project _project = new Project();
        private readonly Horizon _top, _unc;
        private readonly Fault _fault;
        private readonly XSection _section;
        private readonly List<XSectEventArgs> _events = new List<XSectEventArgs>();

        // Top dips gently, Unc steeply and crosses Top at x = 277.8; the vertical fault at x = 500
        // cuts slice 0 (along y = 0) but not slice 1 (along x = 1000).
        public SurfaceTests()
        {
            // Top is z = -100 - 0.02x and Unc is z = -50 - 0.2x. They are equal where 0.18x = 50,
            // so x ≈ 277.8 and z ≈ -105.6.
            _top = _project.makeHorizon("Top", new Point3(0, 0, -100), new Point3(1000, 0, -120), new Point3(0, 1000, -100));
            _unc = _project.makeHorizon("Unc", new Point3(0, 0, -50), new Point3(1000, 0, -250), new Point3(0, 1000, -50));
            _fault = _project.makeFault("Fault", new Point3(500, 0, 0), new Point3(500, 1000, 0), new Point3(500, 0, -500));
            _section = new XSection(_project, "Surfaces");
            _section.replacePath(new IXSectDefObj[] { new XSectDefObjPoint(new Point2(0, 0)), new XSectDefObjPoint(new Point2(1000, 0)), new XSectDefObjPoint(new Point2(1000, 1000)) });
            _section.NotifyXSect += (source, args) => _events.Add(args);
        }

        /// <summary>
        /// The slice is looked up again on every call, so after a rebuild such as setZRange a test
        /// sees the current slices.
        /// </summary>
        private IXSectSlice slice(int i) { return _section.findSlices()[i]; }

        private static List<List<XSectPoint>> curves(IXSectSlice slice, Surface surf)
        {
            var ret = new List<List<XSectPoint>>();
            // Curves are looked up by the surface's system id; each inner list that is filled in
            // holds one curve.
            slice.findIntersectionCrv(surf.getSystemId()).findIntersectionCurves(ret);
            return ret;
        }

        /// <summary>The first and last point of the surface's single curve on the slice, as "(x,z)".</summary>
        private static string ends(IXSectSlice slice, Surface surf)
        {
            // Assert.Single fails if the slice has no curve for the surface or has more than one.
            var crv = Assert.Single(curves(slice, surf));
            return string.Join(" ", new[] { crv.First(), crv.Last() }.Select(p => p.getCoords()).Select(p => $"({p.x:0.#},{p.z:0.#})"));
        }

        private static string xz(Point3 p) { return $"({p.x:0.#},{p.z:0.#})"; }

        [Fact]
        public void SurfacesGiveCurvesPatchesAndEvents()
        {
            _section.addAllHorizons();
            _section.addAllFaults();

            Assert.Equal(new Surface[] { _top, _unc, _fault }, _section.findSurfaces());
            // Surfaces come back, and are announced, in the order they were added: horizons first,
            // then faults.
            Assert.Equal(new Surface[] { _top, _unc, _fault }, _events.OfType<XSectEventSurfAddedArgs>().Select(e => e.Surface));
            // Patches are asked for first: the slice builds them on demand.
            var patch = Assert.Single(slice(0).findPatches());
            // The patch is the wedge east of the Top/Unc crossing. At x = 1000 Unc lies at -250
            // and Top at -120; Distinct drops repeated vertices.
            Assert.Equal(new Surface[] { _unc, _top }, patch.getBoundingSurfaces());
            Assert.Equal(new[] { "(277.8,-105.6)", "(1000,-250)", "(1000,-120)" }, patch.getFillPolygon().Select(xz).Distinct());
            Assert.Same(patch, Assert.Single(slice(0).findPatches(_top)));
            Assert.Empty(slice(0).findUnassignedPatches());

            Assert.Equal(3, slice(0).findIntersectionCrvs().Length);
            Assert.Equal("(0,-100) (1000,-120)", ends(slice(0), _top));
            // With no depth range set, the fault's curve runs from 100 down to -600 at x = 500.
            Assert.Equal("(500,100) (500,-600)", ends(slice(0), _fault));
            // Unc has no dip along y, so along slice 1 (x = 1000) it stays at -250 from start to
            // end.
            Assert.Equal("(1000,-250) (1000,-250)", ends(slice(1), _unc));
        }

        [Fact]
        public void AWellTopOffItsSurfaceNearTheCurveEndGoesBeforeTheEnd()
        {
            // The well's own slice runs along its bore from x 200 to 900, where Top has vertices at
            // Unc and the fault (500); the top, which Top is refitted to, still lies below it.
            var well = _project.makeWell("Deviated", new Point3(200, 0, 0), new Point3(900, 0, -140));
            var section = new XSection(_project, "Well");
            section.replacePath(new IXSectDefObj[] { new XSectDefObjWellbore(_project, well, true), new XSectDefObjPoint(new Point2(1000, 0)) });
            section.addAllSurfaces();
            // The top at (850,-130) lies below the unrefitted Top depth of -117 there, so Top is
            // refitted and the curve depths no longer follow -100 - 0.02x.
            var top = section.createWellPoint(well, _top, new Point3(850, 0, -130));

            var crv = Assert.Single(curves(section.findSlices()[0], _top));
            Assert.Equal(new[] { "(200,-106.2)", "(292.5,-108.5)", "(500,-113.7)", "(850,-130)", "(900,-123.8)" }, crv.Select(p => xz(p.getCoords())));
            // The top is the fourth curve point, placed before the end point at x = 900.
            Assert.Same(top, crv[3]);
        }

        [Fact]
        public void SurfaceRemovedLosesItsCurvesOnEverySlice()
        {
            _section.addAllHorizons();
            Assert.All(_section.findSlices(), s => Assert.NotEmpty(curves(s, _top)));

            // Removing Top leaves Unc on the section, gives no curve for Top on any slice, and
            // raises exactly one surface-removed event.
            _section.removeSurface(_top);

            Assert.Equal(new Surface[] { _unc }, _section.findSurfaces());
            Assert.All(_section.findSlices(), s => Assert.Null(s.findIntersectionCrv(_top.getSystemId())));
            Assert.Same(_top, _events.OfType<XSectEventSurfRemovedArgs>().Single().Surface);
        }

        [Fact]
        public void PatchThatCannotBeTriangulatedGivesAWellNoPatchInformation()
        {
            // Slice 0's patch narrows to the point where Top and Unc cross.
            var east = _project.makeWell("East", new Point3(1000, 0, 0), new Point3(1000, 0, -500));
            var section = new XSection(_project, "East");
            section.replacePath(new IXSectDefObj[] { new XSectDefObjPoint(new Point2(0, 0)), new XSectDefObjWellbore(_project, east, true) });
            section.addAllHorizons();

            // The well gets an empty result rather than an error when the patch cannot be
            // triangulated.
            Assert.Empty(section.findWellBorePatchInformation(east));
        }

        [Fact]
        public void SliceASurfaceDoesNotCutHasNoPolylineForIt()
        {
            _section.addSurface(_fault);

            Assert.Single(curves(slice(0), _fault));
            // Slice 1 lies along x = 1000 and never meets the fault plane x = 500, so it has no
            // curve for the fault at all.
            Assert.Empty(curves(slice(1), _fault));
        }

        [Fact]
        public void ContactPointsTakeConstraints()
        {
            _section.addAllSurfaces();

            var points = slice(0).findIntersectionPoints();
            var unconf = Assert.Single(points.OfType<IXSectPointIntUnconf>());
            Assert.Equal("(277.8,-105.6)", xz(unconf.getBaseCoords()));
            Assert.Equal(new Surface[] { _top, _unc }, unconf.findSurfaces());
            var faultings = points.OfType<IXSectPointIntBOP>().ToList();
            // The fault meets Top at z = -100 - 0.02·500 = -110 and Unc at z = -50 - 0.2·500 =
            // -150.
            Assert.Equal(new[] { "(500,-110)", "(500,-150)" }, faultings.Select(p => xz(p.getBaseCoords())));
            Assert.All(faultings, p => Assert.Same(_fault, p.BndryPair.getFault()));

            // Moving a contact point constrains it. The y of 50 is off slice 0, so the constraint
            // point is stored at y = 0.
            unconf.setCoords(new Point3(278, 50, -106));
            faultings[0].setCoords(new Point3(500, 0, -112));

            Assert.True(unconf.isConstrained());
            Assert.Equal("(278, 0, -106)", unconf.getConstraintPoint().getCoords().ToString());
            // The boundary pair is registered in the project under its system id.
            Assert.Same(unconf.BndryPair, _project.getObjectForSystemId(unconf.BndryPair.getSystemId()));
            Assert.True(faultings[0].isConstrained());
            Assert.Equal("(500,-112)", xz(faultings[0].getConstraintPoint().getCoords()));
            // The fault contact that was not moved stays unconstrained.
            Assert.False(faultings[1].isConstrained());
        }

        [Fact]
        public async Task ConstraintMovesStaysThroughARefreshAndClearsFromTheModel()
        {
            _section.addAllSurfaces();
            var bop = slice(0).findIntersectionPoints().OfType<IXSectPointIntBOP>().First();
            var other = new XSection(_project, "Other");
            other.replacePath(new IXSectDefObj[] { new XSectDefObjPoint(new Point2(0, 0)), new XSectDefObjPoint(new Point2(1000, 0)) });
            other.addAllSurfaces();
            var otherBop = other.findSlices()[0].findIntersectionPoints().OfType<IXSectPointIntBOP>().First();
            bop.setCoords(new Point3(500, 0, -112));
            var cp = bop.getConstraintPoint();

            bop.setCoords(new Point3(500, 0, -108));
            // A second move reuses the same constraint point and updates its position.
            Assert.Same(cp, bop.getConstraintPoint());
            Assert.Equal("(500,-108)", xz(cp.getCoords()));
            // A contact on another section at the same place gets its own constraint at -107.
            otherBop.setCoords(new Point3(500, 0, -107));

            // A new depth range rebuilds the slice; the contact takes up its constraint again, and
            // the other section's nearby one, which the next move deletes.
            _section.setZRange(-400, 0);
            // After the rebuild the slice returns the same contact object.
            Assert.Same(bop, slice(0).findIntersectionPoints().OfType<IXSectPointIntBOP>().First());
            // The move runs on a worker task with a 10 s limit, so a hang fails the test instead
            // of blocking it.
            var move = Task.Run(() => bop.setCoords(new Point3(500, 0, -108)));
            Assert.Same(move, await Task.WhenAny(move, Task.Delay(10000)));
            Assert.Same(cp, bop.getConstraintPoint());
            Assert.False(otherBop.isConstrained());

            bop.clearConstraint();
            Assert.False(bop.isConstrained());
            // Clearing the constraint also removes the constraint point from the project.
            Assert.Null(_project.getObjectForSystemId(cp.getSystemId()));
        }

        [Fact]
        public void SurfacePointsAreFoundCreatedMovedAndDeleted()
        {
            _section.addSurface(_top);
            // (1000, 0) ends slice 0 and starts slice 1; (0, 1000) lies off the section.
            Assert.Equal(new[] { "(0,-100)", "(1000,-120)", "(1000,-120)" }, _section.findSurfacePoints().Select(p => xz(p.getBaseCoords())));
            var end = slice(0).findSurfacePoints(_top).Single(p => p.getBaseCoords().x == 1000);

            // The returned position is snapped onto the slice: y 0.05 becomes 0. The curve end
            // follows the point to -150.
            Assert.Equal("(1000, 0, -150)", end.setCoords(new Point3(1000, 0.05, -150)).ToString());
            Assert.Equal("(0,-100) (1000,-150)", ends(slice(0), _top));
            // A position on no slice keeps the point on its own slice, projected onto it.
            var sliceEvents = new List<XSectEventArgs>();
            slice(0).NotifySlice += (source, args) => sliceEvents.Add(args);
            // (500,500) is projected onto slice 0 at (500,0), and no removed-point event is
            // raised.
            Assert.Equal("(500, 0, -110)", end.setCoordsRealSpace(new Point3(500, 500, -110)).ToString());
            Assert.DoesNotContain(sliceEvents, e => e is XSectEventRemovedPointArgs);

            // The given y of 30 is projected to 0, and Top gains a fourth model point.
            var created = slice(0).createSurfacePoint(_top, new Point3(400, 30, -108));
            Assert.Equal("(400, 0, -108)", created.getBaseCoords().ToString());
            Assert.Single(slice(0).findSurfacePoints(_top), p => p.getBaseCoords().x == 400);
            Assert.Equal(4, _top.getPoints().Count);
            // Moving the point in real space to (1000,400) puts it on slice 1.
            created.setCoordsRealSpace(new Point3(1000, 400, -140));
            Assert.Contains(slice(1).findSurfacePoints(_top), p => p.getBaseCoords().ToString() == "(1000, 400, -140)");

            created.deleteFromModel();
            // Deleting the point brings Top back to three model points.
            Assert.Equal(3, _top.getPoints().Count);
            Assert.DoesNotContain(_section.findSurfacePoints(), p => p.getBaseCoords().y == 400);

            // A surface the slices hold no points for, on the section or taken off it, has none.
            Assert.Empty(_section.findSurfacePoints(_unc));
            _section.removeSurface(_top);
            Assert.Empty(slice(0).findSurfacePoints(_top));
        }

        [Fact]
        public void SurfacePointsStayTheSameUntilTheyLeaveTheSlice()
        {
            _section.addSurface(_top);
            var removed = new List<object>();
            slice(0).NotifySlice += (source, args) => { if (args is XSectEventRemovedArgs) removed.Add(args.Target); };
            var pnts = slice(0).findSurfacePoints(_top); // at (0, 0) and (1000, 0)
            // Asking again gives the same points.
            Assert.Equal(pnts, slice(0).findSurfacePoints(_top));

            // The model point at (1000, 0) moves onto slice 1 only: slice 0 drops its point, keeps the other.
            _top.getPoints().Single(p => p.getCoords().x == 1000).setCoords(new Point3(1000, 400, -140));

            Assert.Equal(new[] { pnts[0] }, slice(0).findSurfacePoints(_top));
            Assert.Equal(new[] { pnts[1] }, removed);
            // The point dropped from slice 0 is reported as the removed target and no longer has a
            // surface.
            Assert.Null(pnts[1].Surface);
            Assert.Single(slice(1).findSurfacePoints(_top), p => p.getBaseCoords().y == 400);

            // A point moved onto slice 1 through the section goes with it.
            pnts[0].setCoordsRealSpace(new Point3(1000, 600, -130));
            Assert.Contains(pnts[0], slice(1).findSurfacePoints(_top));
            Assert.Empty(slice(0).findSurfacePoints(_top));
            // The point keeps the real-space position it was moved to.
            Assert.Equal("(1000, 600, -130)", pnts[0].getBaseCoords().ToString());
        }

        [Fact]
        public void DepthRangeAndClippingTrimTheSlices()
        {
            _section.addSurface(_fault);
            double minZ = 1, maxZ = 2;
            // With no depth range set, getZRange returns false and leaves the ref values as they
            // were.
            Assert.False(_section.getZRange(ref minZ, ref maxZ));
            Assert.Equal((1, 2), (minZ, maxZ));
            Assert.Null(slice(0).getUpperTrimCurve());
            Assert.Equal("(500,100) (500,-600)", ends(slice(0), _fault));

            _section.setZRange(-300, -80);
            Assert.True(_section.getZRange(ref minZ, ref maxZ));
            Assert.Equal((-300, -80), (minZ, maxZ));
            Assert.True(_section.zBoundarySet());
            // The depth range crops the fault curve to -80..-300, and the lower trim curve runs
            // along -300.
            Assert.Equal("(500,-80) (500,-300)", ends(slice(0), _fault));
            Assert.Equal("(0,-300) (1000,-300)", string.Join(" ", slice(0).getLowerTrimCurve().getTrimCurves()[0].Select(xz)));

            _section.clearZBoundary();
            _section.setUpperClippingSurface(_top, 10);
            Surface clip = null;
            double dz = 0;
            Assert.True(_section.getUpperClippingSurface(ref clip, ref dz));
            Assert.Equal((_top, 10.0), (clip, dz));
            Assert.True(_section.hasUpperClipping() && _section.hasClipping() && !_section.hasLowerClipping());
            // The clip is 10 above Top. At x = 500 Top lies at -110, so the fault curve now starts
            // at -100.
            Assert.Equal("(500,-100) (500,-600)", ends(slice(0), _fault));
            // The upper trim curve is Top raised by 10: -90 at x = 0 and -110 at x = 1000.
            Assert.Equal("(0,-90) (1000,-110)", string.Join(" ", slice(0).getUpperTrimCurve().getTrimCurves()[0].Select(xz)));
            Assert.Null(slice(0).getLowerTrimCurve());
            // Top lies at -102 at x = 100: only points at most 10 above it are included.
            Assert.Equal(new[] { 1, 2 }, _section.findIncludedPoints(new[] { new Point3(100, 0, -91), new Point3(100, 0, -93), new Point3(100, 0, -400) }));

            _section.Decimate = true;
            // With Decimate set, the model's decimate call returns true.
            Assert.True(_section.Model.decimate());
        }
    }
}

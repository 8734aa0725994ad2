/*
 * Checks the strat datum transform, which shifts each slice vertically so that a chosen horizon
 * sits at a fixed display depth, and the virtual datums that hold those offsets at path objects.
 * Each test builds a fresh project with two planar horizons and three wells, adds transforms to a
 * section, and reads back composite offsets, transformed curve points, well curves and soft well
 * points. The expected numbers follow from the linear helper offset: once Top is pinned at -1000,
 * a base point at x moves by -900 + 0.02 x. Removing or disposing the transforms is checked to
 * bring every offset back to zero.
 */
using System.Collections.Generic;
using System.Linq;
using cosmo;
using garmeVel;
using Xunit;

namespace garmeVel.Tests
{
    /// <summary>A section flattened on a horizon by a strat datum, and its virtual datums.</summary>
    public class DatumTransformTests
    {
        private readonly Project _project = new Project();
        private readonly Horizon _top, _bottom;
        private readonly Well _west, _middle, _east;

        public DatumTransformTests()
        {
            // Top: z = -100 - 0.02 x; Bottom: z = -300 - 0.04 x.
            _top = _project.makeHorizon("Top", new Point3(0, 0, -100), new Point3(1000, 0, -120), new Point3(0, 1000, -100));
            // Neither horizon varies with y, so along any slice the offset depends on x alone.
            _bottom = _project.makeHorizon("Bottom", new Point3(0, 0, -300), new Point3(1000, 0, -340), new Point3(0, 1000, -300));
            _west = _project.makeWell("West", new Point3(0, 0, 0), new Point3(0, 0, -500));
            // Middle drops straight to -200, then runs 200 east while falling to -500, so its plan
            // runs from (400,300) to (600,300).
            _middle = _project.makeWell("Middle", new Point3(400, 300, 0), new Point3(400, 300, -200), new Point3(600, 300, -500));
            _east = _project.makeWell("East", new Point3(1000, 0, 0), new Point3(1000, 0, -500));
        }

        /// <summary>The offset that puts Top at -1000.</summary>
        private static double offset(double x) { return -900 + 0.02 * x; }

        /// <summary>
        /// With no arguments the path is West, Middle, East, giving slices (0,0)-(400,300),
        /// (400,300)-(600,300) and (600,300)-(1000,0); addAllHorizons brings Top and Bottom in so
        /// the transforms have curves to work from.
        /// </summary>
        private XSection section(params IXSectDefObj[] path)
        {
            var section = new XSection(_project, "Datum");
            section.replacePath(path.Length > 0 ? path : new IXSectDefObj[]
            {
                new XSectDefObjWellbore(_project, _west, true),
                new XSectDefObjWellbore(_project, _middle, true),
                new XSectDefObjWellbore(_project, _east, true),
            });
            section.addAllHorizons();
            return section;
        }

        private static List<XSectPoint> curve(IXSectSlice slice, Surface surf)
        {
            var crvs = new List<List<XSectPoint>>();
            // The null-conditional leaves the list empty when the slice has no curve for the
            // surface, so a slice outside the horizon yields no points instead of failing.
            slice.findIntersectionCrv(surf.getSystemId())?.findIntersectionCurves(crvs);
            return crvs.SelectMany(c => c).ToList();
        }

        private static double[] offsets(XSection section)
        {
            // Rounding to six places lets whole double arrays be compared exactly.
            return section.TransformEngine.getCompositeOffsetData().Select(p => System.Math.Round(p.z, 6)).ToArray();
        }

        /// <summary>The offsets at each slice's start and end.</summary>
        private static double[] endOffsets(XSection section)
        {
            // Each slice gives two values, so a three-slice section yields six, in path order.
            return section.findSlices().Select(s => section.TransformEngine.getCompositeOffsetData(s))
                .SelectMany(d => new[] { d.First().z, d.Last().z }).Select(z => System.Math.Round(z, 6)).ToArray();
        }

        [Fact]
        public void SectionIsFlattenedOnTheHorizon()
        {
            var section = this.section();
            var eastTop = (XSectPoint)section.createWellPoint(_east, _top, new Point3(1000, 0, -120));
            // Only the constructor is called, and the offsets asserted next come from it:
            // offset(0) = -900, offset(400) = -892, offset(600) = -888, offset(1000) = -880.
            new XSectTranStratDatum(section, _top, -1000);

            // Offsets at the ends of the slices (0,0) (400,300) | (400,300) (600,300) | (600,300) (1000,0).
            Assert.Equal(new double[] { -900, -892, -892, -888, -888, -880 }, offsets(section));
            foreach (var slice in section.findSlices())
            {
                Assert.All(curve(slice, _top), p => Assert.Equal(-1000, p.getTransCoords().z, 6));
                // Base coordinates stay on the untransformed plane; only the display z changes.
                Assert.All(curve(slice, _top), p => Assert.Equal(-100 - 0.02 * p.getBaseCoords().x, p.getBaseCoords().z, 6));
                // Bottom moves by the same offset as Top at the same x; at x 500, Bottom's -320
                // goes to -1210.
                Assert.All(curve(slice, _bottom), p => Assert.Equal(p.getBaseCoords().z + offset(p.getBaseCoords().x), p.getTransCoords().z, 6));
                // With the offset taken back off, each fill polygon vertex lies on Top's or
                // Bottom's base plane, so the patches move with the curves.
                foreach (var patch in slice.findPatches())
                    Assert.All(patch.getFillPolygon(), p => Assert.Contains(System.Math.Round(p.z - offset(p.x), 6), new[] { System.Math.Round(-100 - 0.02 * p.x, 6), System.Math.Round(-300 - 0.04 * p.x, 6) }));
            }
            var well = section.findSlices()[1].findWellCurves().Single().getIntersectionCurves().Single();
            // Middle's bore points at x 400, 400 and 600 take offsets -892, -892 and -888: 0 goes
            // to -892, -200 to -1092 and -500 to -1388.
            Assert.Equal(new double[] { -892, -1092, -1388 }, well.Select(p => System.Math.Round(p.z, 6)));
            // -120 + offset(1000) = -120 - 880 = -1000, while the base keeps -120.
            Assert.Equal(-1000, eastTop.getTransCoords().z, 6);
            Assert.Equal(-120, eastTop.getBaseCoords().z, 6);
        }

        [Fact]
        public void TransformPointAndRevTransformPointRoundTrip()
        {
            var section = this.section();
            new XSectTranStratDatum(section, _top, -1000);
            var engine = section.TransformEngine;
            foreach (var slice in section.findSlices())
            {
                // The slice midpoint at depth -250; on slice 0 it is (200,150,-250), where
                // offset(200) = -896 gives -1146.
                var mid = new Point3((slice.findStartPoint().x + slice.findEndPoint().x) / 2, (slice.findStartPoint().y + slice.findEndPoint().y) / 2, -250);
                var onSlice = mid.Clone();
                engine.transformPoint(slice, ref onSlice);
                Assert.Equal(-250 + offset(mid.x), onSlice.z, 6);
                var inFrame = mid.Clone();
                // The overload without a slice is expected to give the same z, working from the
                // point's position alone.
                engine.transformPoint(ref inFrame);
                Assert.Equal(onSlice.z, inFrame.z, 6);

                // Reversing both brings back the base depth, so the two directions are inverses on
                // every slice.
                engine.revTransformPoint(slice, ref onSlice);
                engine.revTransformPoint(ref inFrame);
                Assert.Equal(-250, onSlice.z, 6);
                Assert.Equal(-250, inFrame.z, 6);
            }
        }

        [Fact]
        public void SlicesWithoutTheHorizonJoinTheirNeighbours()
        {
            // The middle slice runs outside the project's box, where Top has no curve: it takes
            // the offsets of its neighbours' ends.
            var outside = this.section(new XSectDefObjPoint(new Point2(500, 0)), new XSectDefObjPoint(new Point2(-500, 0)),
                new XSectDefObjPoint(new Point2(-500, 500)), new XSectDefObjPoint(new Point2(500, 500)));
            // The slices run (500,0)-(-500,0), (-500,0)-(-500,500) and (-500,500)-(500,500);
            // offset(500) = -890 and offset(0) = -900, so the two outer ends get -890 and every
            // end at x -500 gets -900.
            new XSectTranStratDatum(outside, _top, -1000);
            Assert.Empty(curve(outside.findSlices()[1], _top));
            Assert.Equal(new double[] { -890, -900, -900, -900, -900, -890 }, endOffsets(outside));

            // A section without Top hangs each slice end on Top's boundary nearest to it.
            var bare = this.section();
            // Top's curves leave the section, but the datum below still names Top.
            bare.removeSurface(_top);
            new XSectTranStratDatum(bare, _top, -1000);
            Assert.Equal(new double[] { -900, -892, -892, -888, -888, -880 }, endOffsets(bare));

            // Once Top leaves the section, each path object holds its offset as a virtual datum,
            // blended along the slices so that they still join.
            var section = this.section(new XSectDefObjWellbore(_project, _west, true), new XSectDefObjPoint(new Point2(500, 0)), new XSectDefObjPoint(new Point2(1000, 0)));
            new XSectTranStratDatum(section, _top, -1000);
            // Removing Top after the datum exists turns every transform into a virtual datum.
            section.removeSurface(_top);
            Assert.All(section.TransformEngine.getTransforms(), t => Assert.IsType<XSectTranVirtualDatum>(t));
            Assert.Equal(new double[] { -900, -890, -890, -880 }, endOffsets(section));
            // The ends are offset(0), offset(500), offset(500) and offset(1000); because the
            // offset is linear in x along y 0, blending between path objects gives Bottom the same
            // shift as the original datum.
            Assert.All(section.findSlices().SelectMany(s => curve(s, _bottom)), p => Assert.Equal(p.getBaseCoords().z + offset(p.getBaseCoords().x), p.getTransCoords().z, 6));
        }

        [Fact]
        public void RemovedOrDisposedTransformLeavesNoOffsetAndAMovedHorizonRecomputes()
        {
            var section = this.section();
            var datum = new XSectTranStratDatum(section, _top, -1000);
            var engine = section.TransformEngine;
            // Top at (0,0) is -100, so -900 brings it to -1000.
            Assert.Equal(-900, offsets(section)[0]);

            // After removal the engine reports no transforms, and display coordinates equal base
            // ones.
            engine.removeTransform(datum);
            Assert.False(engine.transformsPresent());
            Assert.All(offsets(section), z => Assert.Equal(0, z));
            Assert.All(curve(section.findSlices()[0], _top), p => Assert.Equal(p.getBaseCoords().z, p.getTransCoords().z));

            engine.addTransform(datum);
            Assert.Same(datum, Assert.Single(engine.getTransforms()));
            // Moving Top's first point to -150 changes Top at x 0, and the offset is recomputed
            // without any further call: -1000 - (-150) = -850.
            _top.getPoints()[0].setCoords(new Point3(0, 0, -150));
            Assert.Equal(-850, offsets(section)[0]);
            Assert.All(curve(section.findSlices()[0], _top), p => Assert.Equal(-1000, p.getTransCoords().z, 6));

            // Disposing alone takes the datum out of the engine and clears its offsets, with no
            // call to removeTransform.
            datum.Dispose();
            Assert.Empty(engine.getTransforms());
            Assert.All(offsets(section), z => Assert.Equal(0, z));
            Assert.All(curve(section.findSlices()[0], _bottom), p => Assert.Equal(p.getBaseCoords().z, p.getTransCoords().z));
        }

        [Fact]
        public void ProjectedTopsFollowEveryTransformPassAndReturnOnceTheTransformsAreGone()
        {
            var section = this.section();
            var offsetWell = _project.makeWell("Offset", new Point3(500, 500, 0), new Point3(500, 500, -500));
            // Projected due south onto slice 1 at (500,300); Top is at -110 there, Bottom at -320.
            var projWell = section.projectWellToSection(offsetWell, 180);
            var wellTop = projWell.createWellPointRealSpace(_top, new Point3(500, 500, -110));
            var top = (XSectPoint)wellTop;
            // The restored top for Bottom is found on the projected bore at Bottom's base depth.
            var restored = (XSectPoint)Assert.Single(projWell.createMissingTop(wellTop.WellTop, _bottom, 0.5).findRestoredTops());
            Assert.Equal(-320, restored.getBaseCoords().z, 6);

            // offset(500) = -890, so Top's -110 goes to -1000 and the restored top's -320 to
            // -1210: projected tops follow the transform pass.
            var datum = new XSectTranStratDatum(section, _top, -1000);
            Assert.Equal(-1000, top.getCoords().z, 6);
            Assert.Equal(-1210, restored.getCoords().z, 6);

            // Middle's own slice is raised by 50 more.
            var virtualDatum = new XSectTranVirtualDatum(section, section.findPath()[1], 50);
            // Both ends of slice 1 are Middle, so the whole slice rises by 50: -1000 + 50 = -950.
            Assert.Equal(-950, top.getCoords().z, 6);

            // With both transforms disposed, no offset is left and the coordinates return to base.
            virtualDatum.Dispose();
            datum.Dispose();
            Assert.Equal(-110, top.getCoords().z, 6);
            Assert.Equal(-320, restored.getCoords().z, 6);
        }

        [Fact]
        public void AVirtualDatumAtBothEndsOfASliceShiftsAllOfIt()
        {
            // The path runs down Middle's bore, back to its head and down again: the slice back
            // has Middle at both ends.
            var middle = new XSectDefObjWellbore(_project, _middle, true);
            // Giving the same path object twice makes the second slice run back from Middle's end
            // to its head.
            var section = this.section(middle, middle);
            new XSectTranVirtualDatum(section, middle, 50);
            // Every end of every slice takes the 50.
            Assert.All(endOffsets(section), z => Assert.Equal(50, z));
        }

        [Fact]
        public void AWellEndingAboveTheHorizonIsHungAtASoftPointBelowItsEnd()
        {
            var shortWell = _project.makeWell("Short", new Point3(0, 0, 0), new Point3(0, 0, -50));
            var section = this.section(new XSectDefObjWellbore(_project, shortWell, true), new XSectDefObjPoint(new Point2(1000, 0)));
            new XSectTranStratDatum(section, _top, -1000);
            // The well's last point, -50 plus offset(0) = -900, is -950, still above Top's -1000.
            Assert.Equal(-950, section.findSlices()[0].findWellCurves().Single().getIntersectionCurves().Single().Last().z, 6);

            // The well is carried straight down to Top at -100: MD 50 + 50.
            var soft = Assert.Single(section.findSoftWellPoints(shortWell, _top, false));
            Assert.Equal(100, soft.MeasuredDepth, 6);
            // Base -100 is Top at x 0, and the transform maps it to -1000 like every other point
            // on Top.
            Assert.Equal(-100, soft.getBaseCoords().z, 6);
            Assert.Equal(-1000, ((XSectPoint)soft).getTransCoords().z, 6);
        }
    }
}

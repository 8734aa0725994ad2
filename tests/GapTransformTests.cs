/*
 * Checks the gap transform, which opens a vertical gap beneath a horizon, sized by a property map,
 * and pushes everything below that horizon down by the gap at that x. The tests use flat horizons
 * at -100 and -300 with a gap of 20 + x / 100, so the expected display depths are base depths
 * minus that gap. Curves and gap polygons are read as compact (x,z) strings. The tests cover map
 * edits, removal and disposal, wells cut at the horizon, distances through the gap, and a strat
 * datum combined with a gap.
 */
using System.Collections.Generic;
using System.Linq;
using cosmo;
using garmeVel;
using gsSS3DCommon;
using Xunit;

namespace garmeVel.Tests
{
    /// <summary>The gap transform, opening a gap beneath a horizon.</summary>
    public class GapTransformTests
    {
        private readonly Project _project = new Project();
        private readonly Horizon _top, _bottom;
        private readonly Well _west, _east, _deviated;

        public GapTransformTests()
        {
            _top = _project.makeHorizon("Top", new Point3(0, 0, -100), new Point3(1000, 0, -100), new Point3(0, 1000, -100));
            _bottom = _project.makeHorizon("Bottom", new Point3(0, 0, -300), new Point3(1000, 0, -300), new Point3(0, 1000, -300));
            // West stops at -50, above Top; the last test depends on that.
            _west = _project.makeWell("West", new Point3(0, 0, 0), new Point3(0, 0, -50));
            _east = _project.makeWell("East", new Point3(1000, 0, 0), new Point3(1000, 0, -500));
            // Deviated crosses Top on its second leg, from (400,-50) down to (600,-400).
            _deviated = _project.makeWell("Deviated", new Point3(400, 0, 0), new Point3(400, 0, -50), new Point3(600, 0, -400));
        }

        private XSection section(params IXSectDefObj[] path)
        {
            var section = new XSection(_project, "Gap");
            section.replacePath(path);
            section.addAllHorizons();
            return section;
        }

        /// <summary>The gap grows from 20 at x 0 to 30 at x 1000.</summary>
        private XSectTranGap gapOnTop(XSection section, out PropertyMap map)
        {
            var gap = new XSectTranGap(section);
            // The gap is 20 at x 0, 25 at x 500 and 30 at x 1000; y and z are not used.
            map = new PropertyMap(_top, (x, y, z) => 20 + x / 100);
            gap.addPropertyMap(map);
            return gap;
        }

        /// <summary>
        /// Drops y and keeps at most two decimals so curves can be compared as text.
        /// </summary>
        private static string xz(Point3 p) => $"({p.x:0.##},{p.z:0.##})";

        private static string curve(IXSectSlice slice, Surface surf)
        {
            var curves = new List<List<XSectPoint>>();
            slice.findIntersectionCrv(surf.getSystemId()).findIntersectionCurves(curves);
            // Points of one curve piece are joined by spaces, and separate pieces by a bar.
            return string.Join(" | ", curves.Select(c => string.Join(" ", c.Select(p => xz(p.getCoords())))));
        }

        /// <summary>
        /// Null slices are skipped; a two-object path is expected to leave exactly one real slice.
        /// </summary>
        private static IXSectSlice onlySlice(XSection section) => section.findSlices().Single(s => !s.IsNull);

        [Fact]
        public void GapOpensBeneathTheHorizonAndPushesTheLowerOneDown()
        {
            var section = this.section(new XSectDefObjWellbore(_project, _west, true), new XSectDefObjWellbore(_project, _east, true));
            var gap = gapOnTop(section, out _);
            var slice = onlySlice(section);

            // Top itself stays at -100; the gap opens below it.
            Assert.Equal("(0,-100) (1000,-100)", curve(slice, _top));
            // -300 - 20 at x 0 and -300 - 30 at x 1000.
            Assert.Equal("(0,-320) (1000,-330)", curve(slice, _bottom));
            var poly = Assert.Single(slice.findIntersectionCrv(_top.getSystemId()).getGapPolygons());
            // The polygon runs along Top, then back along its lower edge at -100 minus the gap:
            // -130 at x 1000 and -120 at x 0.
            Assert.Equal("U(0,-100) U(1000,-100) L(1000,-130) L(0,-120)",
                string.Join(" ", poly.Select(p => (p.IsUpperPoint ? "U" : "L") + xz(p.getCoords()))));
            // Each upper point is paired with a lower one, the pairing holds both ways, and both
            // wrap the same curve point.
            foreach (var upper in poly.Where(p => p.IsUpperPoint))
            {
                Assert.False(upper.PairedPoint.IsUpperPoint);
                Assert.Same(upper, upper.PairedPoint.PairedPoint);
                Assert.Same(upper.WrappedPoint, upper.PairedPoint.WrappedPoint);
            }
            // Bottom has no map of its own, so it has no gap polygon.
            Assert.Empty(slice.findIntersectionCrv(_bottom.getSystemId()).getGapPolygons());
            // The layer between the horizons moves down with them.
            Assert.Equal(-120, slice.findPatches().Single().getFillPolygon().Max(p => p.z), 2);

            var xslice = (XSectSlice)slice;
            // At x 500 the gap spans -100 to -125 in display; an interval covering it counts all
            // 25 whichever end comes first, and intervals wholly below or above it count 0.
            Assert.Equal(25, gap.findDistInGaps(xslice, 500, 0, -50, -200), 9);
            Assert.Equal(25, gap.findDistInGaps(xslice, 500, 0, -200, -50), 9);
            Assert.Equal(0, gap.findDistInGaps(xslice, 500, 0, -150, -200), 9);
            Assert.Equal(0, gap.findDistInGaps(xslice, 500, 0, -20, -50), 9);
        }

        [Fact]
        public void ChangedMapMovesTheCurvesAndRemovalOrDisposePutsThemBack()
        {
            var section = this.section(new XSectDefObjWellbore(_project, _west, true), new XSectDefObjWellbore(_project, _east, true));
            var gap = gapOnTop(section, out var map);
            var slice = onlySlice(section);
            Assert.Equal("(0,-320) (1000,-330)", curve(slice, _bottom));

            // Changing only the map's values moves Bottom to -350, with no call on the gap.
            map.setValues((x, y, z) => 50);
            Assert.Equal("(0,-350) (1000,-350)", curve(slice, _bottom));

            // Deleting the map from the model takes it out of the gap.
            map.deleteFromModel();
            Assert.Equal("(0,-300) (1000,-300)", curve(slice, _bottom));
            Assert.Empty(slice.findIntersectionCrv(_top.getSystemId()).getGapPolygons());

            // A deleted map can still be added again.
            gap.addPropertyMap(map);
            Assert.Equal("(0,-350) (1000,-350)", curve(slice, _bottom));
            gap.removePropertyMap(map);
            Assert.Equal("(0,-300) (1000,-300)", curve(slice, _bottom));

            gap.addPropertyMap(map);
            // Dispose clears the mapped shift and drops the gap from the engine in one step.
            gap.Dispose();
            Assert.Equal("(0,-300) (1000,-300)", curve(slice, _bottom));
            Assert.Empty(slice.findIntersectionCrv(_top.getSystemId()).getGapPolygons());
            Assert.Empty(section.getTransformEngine().getTransforms());
        }

        [Fact]
        public void EveryPieceOfAMappedHorizonGetsAGapPolygon()
        {
            // Tilted crosses Top at x 500. A first gap beneath Tilted splits Top's curve there,
            // so the second gap, beneath Top, sees Top in two pieces.
            var tilted = _project.makeHorizon("Tilted", new Point3(0, 0, -200), new Point3(1000, 0, 0), new Point3(0, 1000, -200));
            var section = this.section(new XSectDefObjWellbore(_project, _west, true), new XSectDefObjWellbore(_project, _east, true));
            // Tilted is z = -200 + 0.2 x, meeting Top's -100 at x 500; its gap is 10 everywhere.
            new XSectTranGap(section).addPropertyMap(new PropertyMap(tilted, (x, y, z) => 10));
            new XSectTranGap(section).addPropertyMap(new PropertyMap(_top, (x, y, z) => 20));

            // Past x 500 Top lies beneath Tilted's gap, so its piece there is 10 lower.
            var polys = onlySlice(section).findIntersectionCrv(_top.getSystemId()).getGapPolygons();
            // The second piece sits at -100 - 10 = -110, with its lower edge at -110 - 20 = -130,
            // since Top's own gap stays 20.
            Assert.Equal(new[] { "U(0,-100) U(500,-100) L(500,-120) L(0,-120)", "U(500,-110) U(1000,-110) L(1000,-130) L(500,-130)" },
                polys.Select(poly => string.Join(" ", poly.Select(p => (p.IsUpperPoint ? "U" : "L") + xz(p.getCoords())))));
        }

        [Fact]
        public void WellCrossingTheHorizonIsCutAndItsLowerPartMoved()
        {
            var section = this.section(new XSectDefObjWellbore(_project, _deviated, true), new XSectDefObjPoint(new Point2(1000, 0)));
            gapOnTop(section, out _);

            // The well's own slice runs along its bore.
            var wellCurve = section.findSlices()[0].findWellCurves().Single();
            var parts = wellCurve.getIntersectionCurves();
            // The crossing is at t = 50/350 along the leg, x = 400 + 200/7 = 428.57; the gap there
            // is 24.29, so the lower part starts at -124.29, and the end at x 600 drops by 26 to
            // -426.
            Assert.Equal("(400,0) (400,-50) (428.57,-100) | (428.57,-124.29) (600,-426)",
                string.Join(" | ", parts.Select(c => string.Join(" ", c.Select(xz)))));
            // Both sides of the cut keep the MD of the crossing.
            Assert.Equal(parts[0].Last().md, parts[1].First().md, 9);
        }

        [Fact]
        public void StratDatumHangsAWellEndingAboveTheGapAtItsTrueDepth()
        {
            var section = this.section(new XSectDefObjWellbore(_project, _west, true), new XSectDefObjPoint(new Point2(1000, 0)));
            gapOnTop(section, out _);
            // Pinning Bottom at -300 raises everything by the gap at x, 20 at x 0 and 30 at x
            // 1000, which puts Top at -80 and -70.
            new XSectTranStratDatum(section, _bottom, -300);

            Assert.Equal("(0,-80) (1000,-70)", curve(onlySlice(section), _top));
            // West ends at z -50 (MD 50); Bottom lies 250 below it, and the 20 of gap between
            // them in the display is not well length.
            var hang = Assert.Single(section.findSoftWellPoints(_bottom));
            Assert.Equal("(0,-300)", xz(((XSectPoint)hang).getCoords()));
            // MD 300 is the 50 of bore plus the 250 below its end; the gap adds nothing.
            Assert.Equal(300, hang.MeasuredDepth, 9);
        }
    }
}

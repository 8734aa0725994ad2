/*
 * Checks missing tops, which link a surface and a gap percentage to an existing well top; the
 * restored tops found where a well's bore meets that surface; and the stretches of a bore on the
 * slice patches between horizons. Each test uses Top at -100 - 0.02 x and Bottom at -300 - 0.04 x,
 * with vertical wells at x 0 and x 1000, so restored MDs and stretch ends follow directly from the
 * planes. Queries are checked by surface, by well and by both, together with relinking, deletion,
 * clamping and the section's depth range.
 */
using System.Linq;
using cosmo;
using garmeVel;
using Xunit;

namespace garmeVel.Tests
{
    /// <summary>Missing and restored tops, and the stretches of a well bore on the slice patches.</summary>
    public class MissingTopTests
    {
        private readonly Project _project = new Project();
        private readonly Horizon _top, _bottom;
        private readonly Well _west, _east;

        public MissingTopTests()
        {
            // Top: z = -100 - 0.02 x; Bottom: z = -300 - 0.04 x.
            _top = _project.makeHorizon("Top", new Point3(0, 0, -100), new Point3(1000, 0, -120), new Point3(0, 1000, -100));
            _bottom = _project.makeHorizon("Bottom", new Point3(0, 0, -300), new Point3(1000, 0, -340), new Point3(0, 1000, -300));
            _west = _project.makeWell("West", new Point3(0, 0, 0), new Point3(0, 0, -500));
            _east = _project.makeWell("East", new Point3(1000, 0, 0), new Point3(1000, 0, -500));
        }

        private XSection section(params IXSectDefObj[] path)
        {
            var section = new XSection(_project, "Missing");
            section.replacePath(path.Length > 0 ? path : new IXSectDefObj[] { new XSectDefObjWellbore(_project, _west, true), new XSectDefObjWellbore(_project, _east, true) });
            // All surfaces are added so that missing and restored tops have curves to sit on.
            section.addAllSurfaces();
            return section;
        }

        [Fact]
        public void MissingTopsAreMadeFoundChangedAndDeleted()
        {
            var section = this.section();
            var westTop = section.createWellPoint(_west, _top, new Point3(0, 0, -100));
            // The 0.4 share of the gap is kept as given.
            var missing = section.createMissingTop(westTop.WellTop, _bottom, 0.4);

            Assert.Equal(0.4, missing.PercentGap);
            Assert.Same(westTop.WellTop, missing.LinkedTop);
            Assert.Same(missing, Assert.Single(section.findMissingTops()));
            Assert.Same(missing, Assert.Single(section.findMissingTops(_bottom)));
            Assert.Same(missing, Assert.Single(section.findMissingTops(_west)));
            // The East filter leaves it out, because the missing top hangs on West's top.
            Assert.Empty(section.findMissingTops(_bottom, _east));

            // The restored top is where West's bore meets Bottom, on slice 0's Bottom curve.
            var restored = Assert.Single(section.findRestoredTops(false));
            Assert.Same(restored, Assert.Single(missing.findRestoredTops()));
            Assert.Same(_west, restored.Well);
            // West is vertical from 0, so reaching Bottom's -300 at x 0 takes MD 300.
            Assert.Equal(300, restored.MeasuredDepth, 6);
            // The boolean also admits trimmed tops; this one lies inside the section either way.
            Assert.Same(restored, Assert.Single(section.findRestoredTops(_bottom, true)));
            Assert.Same(restored, Assert.Single(section.findRestoredTops(_west, false)));
            Assert.Same(restored, Assert.Single(section.findRestoredTops(_bottom, _west, true)));

            var eastTop = section.createWellPoint(_east, _top, new Point3(1000, 0, -120));
            var second = eastTop.newMissingTop(_bottom, 0.2);
            // Setting the gap after creation replaces it; 0.7 lies inside 0 to 1 and is kept.
            second.PercentGap = 0.7;
            Assert.Equal(0.7, second.PercentGap);
            bool removed = false;
            // The handler records whether any notification was a removal.
            missing.NotifyPoint += (source, args) => removed |= args is XSectEventRemovedArgs;
            // Relinking moves the missing top from West's top to East's.
            missing.LinkedTop = eastTop.WellTop;
            Assert.Empty(section.findMissingTops(_west));
            // West's point for it is disposed; East wraps the missing top anew.
            Assert.True(removed);
            Assert.Equal(2, section.findMissingTops(_east).Length);
            // Both restored tops now sit on East, where Bottom is at -340, so each has MD 340.
            Assert.All(section.findRestoredTops(true), r => Assert.Equal(340, r.MeasuredDepth, 6));

            // Deleting each missing top also removes its restored top.
            foreach (var m in section.findMissingTops())
                m.deleteFromModel();
            Assert.Empty(section.findMissingTops());
            Assert.Empty(section.findRestoredTops(true));
        }

        [Fact]
        public void PercentGapOutsideZeroToOneIsClamped()
        {
            var section = this.section();
            var missing = section.createMissingTop(section.createWellPoint(_west, _top, new Point3(0, 0, -100)).WellTop, _bottom, 0.5);

            // Values above 1 become 1 and values below 0 become 0.
            missing.PercentGap = 1.3;
            Assert.Equal(1, missing.PercentGap);
            missing.PercentGap = -0.2;
            Assert.Equal(0, missing.PercentGap);
        }

        [Fact]
        public void RestoredTopsTrimmedByTheDepthRangeAreLeftOutUnlessAsked()
        {
            var section = this.section();
            // The lower bound -250 lies above the restored top at Bottom's -300.
            section.setMinZBound(-250);
            section.createMissingTop(section.createWellPoint(_west, _top, new Point3(0, 0, -100)).WellTop, _bottom, 0.5);

            // False leaves trimmed restored tops out; true returns them with their base depth.
            Assert.Empty(section.findRestoredTops(false));
            Assert.Equal(-300, Assert.Single(section.findRestoredTops(true)).getBaseCoords().z, 6);
        }

        [Fact]
        public void WellBorePatchInformationMergesTheStretchesOfADeviatedWell()
        {
            // Two plan segments give two slices of the well's own; the bore leaves the first at (500,300,-250).
            // The connecting slice 0 carries the bore too, projected onto it: beyond its end at (400,300).
            var well = _project.makeWell("Deviated", new Point3(400, 300, 0), new Point3(400, 300, -150), new Point3(500, 300, -250), new Point3(600, 400, -400));
            var section = this.section(new XSectDefObjWellbore(_project, _west, true), new XSectDefObjWellbore(_project, well, true));

            // Each entry pairs a patch with the points where the bore enters and leaves it.
            var info = section.findWellBorePatchInformation(well);
            // Sorted by start z, a stretch joins the one kept before it where that one ends: slice 1's
            // first stretch takes in slice 0's second.
            Assert.Equal(new[] { "0 (400, 300, -108) (400, 300, -150)", "1 (400, 300, -108) (400, 300, -250)", "1 (400, 300, -150) (500, 300, -250)", "0 (400, 300, -250) (400, 300, -316)" },
                info.Take(4).Select(i => $"{i.patch.Slice.getSliceIdx()} {i.startPoint} {i.endPoint}"));
            // Where (500,300,-250)..(600,400,-400) meets Bottom: 146 t = 70.
            double t = 70.0 / 146;
            // Bottom at x 500 + 100 t is -320 - 4 t, and the leg there is at -250 - 150 t; setting
            // them equal gives t = 70/146.
            Assert.Equal(new[] { 500 + 100 * t, 300 + 100 * t, -250 - 150 * t }.Select(v => System.Math.Round(v, 6)), new[] { info[4].endPoint.x, info[4].endPoint.y, info[4].endPoint.z }.Select(v => System.Math.Round(v, 6)));
            // This crossing lies on the well's second own slice, index 2.
            Assert.Equal(2, info[4].patch.Slice.getSliceIdx());
        }

        [Fact]
        public void ASectionOfWellsOnlyGivesEachSliceItsEndsCurvesAndEachWellOneStretch()
        {
            var middle = _project.makeWell("Middle", new Point3(500, 0, 0), new Point3(500, 0, -500));
            var section = this.section(new XSectDefObjWellbore(_project, _west, true), new XSectDefObjWellbore(_project, middle, true), new XSectDefObjWellbore(_project, _east, true));

            // Each slice lists the wells at its two ends, in path order.
            Assert.Equal(new[] { "West Middle", "Middle East" }, section.findSlices().Select(s => string.Join(" ", s.findWellCurves().Select(c => c.WellPath.getName()))));
            foreach (var (well, x) in new[] { (_west, 0.0), (middle, 500.0), (_east, 1000.0) })
            {
                var info = Assert.Single(section.findWellBorePatchInformation(well));
                // Top at -100 - 0.02 x and Bottom at -300 - 0.04 x, taken at each well's x.
                Assert.Equal(-100 - 0.02 * x, info.startPoint.z, 6);
                Assert.Equal(-300 - 0.04 * x, info.endPoint.z, 6);
            }
        }

        [Fact]
        public void AVerticalWellBetweenTwoSlicesIsCountedOnce()
        {
            var well = _project.makeWell("Between", new Point3(500, 500, 0), new Point3(500, 500, -500));
            // The well sits at the join of slices (100,500)-(500,500) and (500,500)-(900,500).
            var section = this.section(new XSectDefObjPoint(new Point2(100, 500)), new XSectDefObjWellbore(_project, well, true), new XSectDefObjPoint(new Point2(900, 500)));

            // Both slices touch the bore, yet a single stretch is reported, from Top's -110 to
            // Bottom's -320 at x 500.
            var info = Assert.Single(section.findWellBorePatchInformation(well));
            Assert.Equal(-110, info.startPoint.z, 6);
            Assert.Equal(-320, info.endPoint.z, 6);
        }
    }
}

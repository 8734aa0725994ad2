/*
 * Tests well tops made through a cross-section: creating them by position or by measured depth,
 * moving and reordering them, constraints, deletion, and what happens to them when the path
 * changes. Also covers soft well points, which the section reports where a surface meets a well
 * that has no top for that surface. The constructor makes two planar horizons, a vertical fault
 * and three wells. The section helper builds a section through them, or along a given path, with
 * every surface added, so MDs can be checked against simple geometry.
 */
using System;
using System.Linq;
using cosmo;
using garmeVel;
using Xunit;

namespace garmeVel.Tests
{
    /// <summary>Well tops, well curves and soft well points on a section through three wells.</summary>
    public class WellTopTests
    {
        private readonly Project _project = new Project();
        private readonly Horizon _top, _bottom;
        private readonly Fault _fault;
        private readonly Well _west, _middle, _east;

        public WellTopTests()
        {
            // Top: z = -100 - 0.02 x; Bottom: z = -300 - 0.04 x; the fault is the plane x = 500.
            _top = _project.makeHorizon("Top", new Point3(0, 0, -100), new Point3(1000, 0, -120), new Point3(0, 1000, -100));
            _bottom = _project.makeHorizon("Bottom", new Point3(0, 0, -300), new Point3(1000, 0, -340), new Point3(0, 1000, -300));
            _fault = _project.makeFault("Fault", new Point3(500, 0, 0), new Point3(500, 1000, 0), new Point3(500, 0, -500));
            _west = _project.makeWell("West", new Point3(0, 0, 0), new Point3(0, 0, -500));
            _middle = _project.makeWell("Middle", new Point3(400, 300, 0), new Point3(400, 300, -200), new Point3(600, 300, -500));
            _east = _project.makeWell("East", new Point3(1000, 0, 0), new Point3(1000, 0, -500));
        }

        private XSection section(params IXSectDefObj[] path)
        {
            var section = new XSection(_project, "Wells");
            // An empty path argument selects the default West–Middle–East path.
            section.replacePath(path.Length > 0 ? path : new IXSectDefObj[]
            {
                new XSectDefObjWellbore(_project, _west, true),
                new XSectDefObjWellbore(_project, _middle, true),
                new XSectDefObjWellbore(_project, _east, true),
            });
            section.addAllSurfaces();
            return section;
        }

        /// <summary>The MD where Middle's second segment (400,300,-200)..(600,300,-500) meets Bottom.</summary>
        private static readonly double MiddleBottomMD = 200 + 116.0 / 292 * Math.Sqrt(200 * 200 + 300 * 300);

        [Fact]
        public void WellTopsAreFoundMadeMovedAndDeleted()
        {
            var section = this.section();
            var westTop = section.createWellPoint(_west, _top, new Point3(0, 0, -100));
            var faultTop = section.createWellPoint(_middle, _fault, new Point3(500, 300, -350));
            // East is vertical from z = 0, so an MD of 340 puts the top at z = -340.
            var eastBottom = section.createWellPointRealSpace(_east, _bottom, new Point3(1000, 0, 0), 340, true);

            Assert.Equal(3, section.findWellPoints().Length);
            Assert.Same(westTop, Assert.Single(section.findWellPoints(_top)));
            Assert.Same(eastBottom, Assert.Single(section.findWellPoints(_east)));
            Assert.Same(faultTop, Assert.Single(section.findWellPoints(_fault, _middle)));
            // West is vertical from z = 0, so MD equals depth: -100 gives 100.
            Assert.Equal(100, westTop.MeasuredDepth, 6);
            Assert.Equal(-340, eastBottom.getBaseCoords().z, 6);

            westTop.setCoords(new Point3(0, 0, -150));
            Assert.Equal(150, westTop.MeasuredDepth, 6);
            westTop.MeasuredDepth = 120;
            // Setting the MD moves the point along the well, here to z = -120.
            Assert.Equal(-120, westTop.getCoordsRealSpace().z, 6);

            faultTop.addOrRemoveConstraint(25);
            westTop.addOrRemoveConstraint(10);
            // On a fault top the value is the vertical separation; on a horizon top it is the
            // missing section. NaN removes it.
            Assert.Equal(25, faultTop.WellTop.getVerticalSeparation());
            Assert.Equal(10, westTop.WellTop.getMissingSection());
            westTop.addOrRemoveConstraint(double.NaN);
            Assert.True(double.IsNaN(westTop.WellTop.getMissingSection()));

            westTop.deleteFromModel();
            Assert.Empty(section.findWellPoints(_west));
            // Deleting the top also removes it from the well.
            Assert.Empty(_west.getWellTops());

            // Middle's own slice shows its bore with the MDs.
            var curve = Assert.Single(section.findSlices()[1].findWellCurves());
            Assert.Same(_middle, curve.WellPath);
            // Middle's MDs are 0, 200 and 200 + 360.56 at its three path points.
            Assert.Equal(new[] { 0, 200, 200 + Math.Sqrt(200 * 200 + 300 * 300) }, Assert.Single(curve.getMeasuredDepths()));
            Assert.Equal(new[] { 0.0, -200, -500 }, Assert.Single(curve.getIntersectionCurves()).Select(p => p.z));
        }

        [Fact]
        public void ATopMovedPastTheNextIsReorderedByMD()
        {
            var section = this.section();
            var top = section.createWellPoint(_west, _top, new Point3(0, 0, -100));
            section.createWellPoint(_west, _bottom, new Point3(0, 0, -300));

            top.setCoords(new Point3(0, 0, -400));

            // Moving Top to 400, below Bottom at 300, reorders the well's tops by MD.
            Assert.Equal(new[] { "Bottom", "Top" }, _west.getWellTops().Select(t => t.getSurface().getName()));
            Assert.Equal(400, top.MeasuredDepth, 6);
        }

        [Fact]
        public void ANegativeMDIsRefusedAndTheNotSetValueClearsIt()
        {
            var section = this.section();
            var top = section.createWellPoint(_west, _top, new Point3(0, 0, -100));

            Assert.Throws<ArgumentOutOfRangeException>(() => top.setCoords(new Point3(0, 0, -200), -5));
            // The throw leaves the MD unchanged.
            Assert.Equal(100, top.MeasuredDepth, 6);

            // -1 is the not-set value: it clears the MD and reads back as -1.
            top.MeasuredDepth = -1;
            Assert.False(top.WellTop.hasMeasuredDepth());
            Assert.Equal(-1, top.MeasuredDepth);
        }

        [Fact]
        public void RemovingAWellboreKeepsItsTopsWhileAnotherEntryUsesTheWell()
        {
            var west = new XSectDefObjWellbore(_project, _west, true);
            var westAgain = new XSectDefObjWellbore(_project, _west, false);
            var section = this.section(west, new XSectDefObjWellbore(_project, _middle, true), westAgain);
            section.createWellPoint(_west, _top, new Point3(0, 0, -100));

            // West is still used by westAgain, so its top stays until that entry is removed too.
            section.removeFromPath(west);
            Assert.Single(section.findWellPoints(_west));
            section.removeFromPath(westAgain);
            Assert.Empty(section.findWellPoints(_west));
        }

        [Fact]
        public void SoftWellPointsMarkWhereACurveMeetsAWellWithoutATop()
        {
            var section = this.section();
            section.AddSoftWellPoints = true;
            section.createWellPoint(_middle, _top, new Point3(400, 300, -108));

            // Middle has a top on Top, so it only gets soft points for Bottom, and for the fault
            // at x = 500, where its leg is at z = -350.
            Assert.Equal(new[] { "Bottom", "Fault" }, section.findSoftWellPoints(_middle).Select(s => s.Surface.getName()).OrderBy(n => n));
            var soft = Assert.Single(section.findSoftWellPoints(_bottom));
            Assert.Same(_middle, soft.Well);
            Assert.Equal(MiddleBottomMD, soft.MeasuredDepth, 6);
            // The soft point lies on slice 1, which is Middle's own slice.
            Assert.Equal(1, soft.Slice.getSliceIdx());
            Assert.Equal(2, section.findSoftWellPoints().Length);

            section.AddSoftWellPoints = false;
            Assert.Empty(section.findSoftWellPoints());
        }

        [Fact]
        public void SoftPointsOfAWellBetweenTwoSlicesAreFilteredToOne()
        {
            var well = _project.makeWell("Between", new Point3(300, 500, 0), new Point3(300, 500, -250), new Point3(300, 500, -500));
            var section = this.section(new XSectDefObjPoint(new Point2(100, 500)), new XSectDefObjWellbore(_project, well, true), new XSectDefObjPoint(new Point2(900, 500)));
            section.AddSoftWellPoints = true;

            // The well is shared by the slices on both sides of it, which gives two soft points
            // unless filtering is asked for.
            Assert.Equal(2, section.findSoftWellPoints(well, _top, false).Length);
            var soft = Assert.Single(section.findSoftWellPoints(well, _top, true));
            // At x = 300, Top lies at -100 - 0.02·300 = -106.
            Assert.Equal(-106, soft.getBaseCoords().z, 6);
        }

        [Fact]
        public void ATopMadeOnAWellOffThePathIsKeptInTheModelButNotInTheSection()
        {
            var other = _project.makeWell("Other", new Point3(200, 800, 0), new Point3(200, 800, -500));
            var section = this.section();

            // The creation returns null because the well is off the path, but the top is still
            // stored on the well.
            Assert.Null(section.createWellPointRealSpace(other, _top, new Point3(200, 800, -104)));
            Assert.Single(other.getWellTops());
            Assert.Empty(section.findWellPoints(other));
        }

        [Fact]
        public void AWellOffThePathGetsSoftPointsWhereItMeetsTheSurfaces()
        {
            var other = _project.makeWell("Other", new Point3(200, 800, 0), new Point3(200, 800, -500));
            other.makeWellTop(new Point3(200, 800, -104), _top);
            var section = this.section();

            var soft = Assert.Single(section.findSoftWellPoints(other));
            Assert.Same(_bottom, soft.Surface);
            // Bottom lies at -300 - 0.04·200 = -308 at x = 200, and the well is vertical from 0,
            // so the MD is 308.
            Assert.Equal(308, soft.MeasuredDepth, 6);
        }
    }
}

/*
 * Checks queries on a section's path and the wells and annotations placed on it. The shared
 * section runs through West, Middle and East. Path lookups, projections along lines of sight,
 * projected wells with their MD ranges, depth shift and azimuth, and annotations are checked
 * against numbers worked out from the slice lines. The projected well is Offset, from (500,500,0)
 * to (700,500,-500), 538.5 long.
 */
using System.Linq;
using cosmo;
using garmeVel;
using Xunit;

namespace garmeVel.Tests
{
    /// <summary>Path queries, projected wells and annotations.</summary>
    public class ProjectionTests
    {
        private readonly Project _project = new Project();
        private readonly Horizon _top;
        private readonly Well _west, _middle, _east, _offset;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own project and
        /// section.
        /// </summary>
        private readonly XSection _section;

        // Slices: 0 (0,0)-(400,300), 1 (400,300)-(600,300) along Middle's bore, 2 (600,300)-(1000,0).
        public ProjectionTests()
        {
            _top = _project.makeHorizon("Top", new Point3(0, 0, -100), new Point3(1000, 0, -120), new Point3(0, 1000, -100));
            _west = _project.makeWell("West", new Point3(0, 0, 0), new Point3(0, 0, -500));
            _middle = _project.makeWell("Middle", new Point3(400, 300, 0), new Point3(400, 300, -200), new Point3(600, 300, -500));
            _east = _project.makeWell("East", new Point3(1000, 0, 0), new Point3(1000, 0, -500));
            _offset = _project.makeWell("Offset", new Point3(500, 500, 0), new Point3(700, 500, -500));
            _section = new XSection(_project, "Projections");
            // No surfaces are added here; the projected-well test adds Top itself.
            _section.replacePath(new IXSectDefObj[]
            {
                new XSectDefObjWellbore(_project, _west, true),
                new XSectDefObjWellbore(_project, _middle, true),
                new XSectDefObjWellbore(_project, _east, true),
            });
        }

        private static string curves(IXSectProjectedWell projWell)
        {
            // Each slice's curve is written as its index followed by (x,y,z;md) points to one
            // decimal.
            return string.Join(" | ", projWell.getSliceWellCurves().Select(c => c.Slice.getSliceIdx() + ": " +
                string.Join(" ", c.getIntersectionCurves().SelectMany(l => l).Select(p => $"({p.x:0.#},{p.y:0.#},{p.z:0.#};{p.md:0.#})"))));
        }

        [Fact]
        public void PathQueriesFindSlicesAndProjectPoints()
        {
            // (400.2,300.1) lies near the shared end of slices 0 and 1, so both are returned,
            // slice 1 first.
            Assert.Equal(new[] { 1, 0 }, _section.findSlicesForPoint(new Point2(400.2, 300.1)).Select(s => s.getSliceIdx()));
            // (300,400) lies off every slice.
            Assert.Empty(_section.findSlicesForPoint(new Point2(300, 400)));

            var los = new Point2();
            // The closest square-on point is the foot on slice 1, at (500,300).
            Assert.True(_section.findBestOrthProjection(new Point2(500, 400), los));
            // On slice 0, y = 0.75 x: (200,150.9) lies 0.9 / 1.25 = 0.72 off the line, inside 1,
            // and (200,152) lies 1.6 off, outside.
            Assert.Equal("(500, 300)", los.ToString());
            // The tolerance is twice the wellbores' 0.5.
            Assert.Equal(new[] { true, false }, _section.arePntsOnPath(new[] { new Point2(200, 150.9), new Point2(200, 152) }));

            // Slice 2 is y = 300 - 0.75 (x - 600); looking south from (800,500), the line of sight
            // meets it at y 150 in segment 2.
            Assert.True(_section.projectPntToLOS(new Point2(800, 500), new Point2(0, -1), out Point2 hit, out int seg));
            Assert.Equal("(800, 150)", hit.ToString());
            Assert.Equal(2, seg);

            var pnt = new Point2(800, 400);
            // The point is changed in place to its foot on slice 2: from (600,300) along
            // (0.8,-0.6), the dot product with (200,100) is 100, giving (680,240).
            _section.findSlices()[2].projectPntToSlice(pnt);
            Assert.Equal("(680, 240)", pnt.ToString());
        }

        [Fact]
        public void DirectionParallelToTheSliceMissesIt()
        {
            var section = new XSection(_project);
            section.replacePath(new IXSectDefObj[] { new XSectDefObjPoint(new Point2(0, 0)), new XSectDefObjPoint(new Point2(1000, 0)) });

            // A direction along the slice never meets it, and seg is then -1.
            Assert.False(section.projectPntToLOS(new Point2(500, 500), new Point2(1, 0), out Point2 hit, out int seg));
            Assert.Equal(-1, seg);
            // Azimuth 90 looks east, along the slice, so there is no curve; azimuth 0 looks north
            // and reaches y 0.
            Assert.Empty(section.projectWellToSection(_offset, 90).getSliceWellCurves());
            Assert.NotEmpty(section.projectWellToSection(_offset, 0).getSliceWellCurves());
        }

        [Fact]
        public void ProjectedWellGivesCurvesAndTopsOnTheSection()
        {
            _section.addSurface(_top);
            var projWell = _section.projectWellToSection(_offset, 180);
            Assert.Same(projWell, Assert.Single(_section.findProjectedWells()));

            // Projected due south, the bore bends with the section at (600,300).
            Assert.Equal("1: (500,300,0;0) (600,300,-250;269.3) | 2: (600,300,-250;269.3) (700,225,-500;538.5)", curves(projWell));
            // The projected bore also appears among slice 2's well curves.
            Assert.Contains(_section.findSlices()[2].findWellCurves(), c => c.WellPath == _offset);
            var soft = Assert.Single(projWell.getProjectedPoints(_top));
            // Top at (500,300) is -110, which is reached on slice 1, before the bend at -250.
            Assert.Equal(new[] { 1 }, soft.getSlices().Select(s => s.getSliceIdx()));

            // The point at (544,500) is projected south, so its base y becomes 300, and it takes
            // the place of the soft point for Top.
            var top = projWell.createWellPointRealSpace(_top, new Point3(544, 500, -111));
            Assert.Same(_top, top.WellTop.getSurface());
            Assert.Same(top, Assert.Single(projWell.getProjectedPoints(_top)));
            Assert.Equal(300, top.getBaseCoords().y, 6);
            Assert.StartsWith("1: (500,300,0;0)", curves(projWell));
            // Adding a missing top lists it among the projected points and leaves the curves
            // unchanged.
            var missing = projWell.createMissingTop(top.WellTop, _top, 0.5);
            Assert.Contains(missing, projWell.getProjectedPoints());
            Assert.StartsWith("1: (500,300,0;0)", curves(projWell));

            // DeltaZ raises every curve point by 10.
            projWell.DeltaZ = 10;
            Assert.StartsWith("1: (500,300,10;0)", curves(projWell));
            // At azimuth 160 the head moves 200 south and 200 tan 20 = 72.8 east, meeting slice 1
            // at x 572.8; the bend at x 600 comes at MD 73.3.
            projWell.ProjectionAzimuth = 160;
            Assert.StartsWith("1: (572.8,300,10;0) (600,300,-58;73.3)", curves(projWell));

            // Disposing removes the well from the section and from every slice's well curves.
            projWell.Dispose();
            Assert.Empty(_section.findProjectedWells());
            Assert.DoesNotContain(_section.findSlices().SelectMany(s => s.findWellCurves()), c => c.WellPath == _offset);
        }

        [Fact]
        public void MDRangeClipsTheProjectedCurve()
        {
            // MD 100 is 100/538.5 of the way down, at x 537.1 and z -92.8; MD 300 lands on slice 2
            // at x 611.4, y 291.4.
            var projWell = _section.projectWellToSection(_offset, 180, 100, 300, true);
            Assert.Equal("1: (537.1,300,-92.8;100) (600,300,-250;269.3) | 2: (600,300,-250;269.3) (611.4,291.4,-278.5;300)", curves(projWell));

            // MD 300 to 400 lies past the bend at 269.3, so only slice 2 keeps a curve.
            projWell.setMDRange(300, 400, true);
            double begin = 0, end = 0;
            projWell.getMDRange(ref begin, ref end, true);
            Assert.Equal((300.0, 400.0), (begin, end));
            Assert.Equal(new[] { 2 }, projWell.getSliceWellCurves().Select(c => c.Slice.getSliceIdx()));

            // Clearing the range makes both ends read -1 and brings back the full MDs 0, 269.258
            // and 538.516.
            projWell.clearMDRange();
            projWell.getMDRange(ref begin, ref end, true);
            Assert.Equal((-1.0, -1.0), (begin, end));
            Assert.Equal(new[] { 0.0, 269.258, 538.516 }, projWell.getSliceWellCurves().SelectMany(c => c.getMeasuredDepths().SelectMany(m => m)).Distinct().Select(m => System.Math.Round(m, 3)));
        }

        [Fact]
        public void PathChangeMovesTheProjectedCurves()
        {
            var projWell = _section.projectWellToSection(_offset, 180);
            Assert.Equal(new[] { 1, 2 }, projWell.getSliceWellCurves().Select(c => c.Slice.getSliceIdx()));

            // Replacing the path recomputes the projection onto the single slice along y 100.
            _section.replacePath(new IXSectDefObj[] { new XSectDefObjPoint(new Point2(0, 100)), new XSectDefObjPoint(new Point2(1000, 100)) });

            Assert.Equal("0: (500,100,0;0) (700,100,-500;538.5)", curves(projWell));
        }

        [Fact]
        public void AnnotationsLieOnTheSlicesOfTheirFirstPoint()
        {
            // The first point, (500,300), lies on slice 1.
            var ann = _section.createAnnotation(_middle, new[] { new Point3MD(500, 300, -100, 150), new Point3MD(520, 300, -130, 190) });
            ann.ID = "casing";
            // An annotation with no points lies on no slice.
            var empty = _section.createAnnotation(_west);
            // Annotations are returned in creation order.
            Assert.Equal(new[] { ann, empty }, _section.getAnnotations());
            Assert.Empty(empty.getBaseCoords());

            var slices = _section.findSlices();
            Assert.Equal(new[] { false, true, false }, slices.Select(s => s.sliceContainsAnnotation(ann)));
            Assert.Equal("casing", Assert.Single(slices[1].getAnnotations()).Annotation.ID);
            Assert.DoesNotContain(slices, s => s.sliceContainsAnnotation(empty));

            // (800,150) lies on slice 2, since 300 - 0.75 × 200 = 150; the slices fetched earlier
            // reflect the move without being fetched again.
            ann.setBaseCoords(new[] { new Point3MD(800, 150, -100, 150) });
            Assert.Equal(new[] { false, false, true }, slices.Select(s => s.sliceContainsAnnotation(ann)));
            Assert.Equal(800, ann.getBaseCoords()[0].x);
        }

        [Fact]
        public void AnnotationOffEverySliceAppearsOnNone()
        {
            var ann = _section.createAnnotation(_middle, new[] { new Point3MD(500, 300, -100, 150) });

            // (300,400) lies off every slice, so no slice lists the annotation, yet the section
            // still keeps it.
            ann.setBaseCoords(new[] { new Point3MD(300, 400, -100, 150) });

            Assert.Empty(_section.findSlices().SelectMany(s => s.getAnnotations()));
            Assert.Same(ann, Assert.Single(_section.getAnnotations()));
        }
    }
}

/*
 * Checks how a cross-section's path of wellbores, well points and map points is built, edited and
 * turned into numbered slices. Each test makes its own XSection over a project that holds three
 * wells. The helper prints the path's map positions as one "(x,y)" string, so a whole path can be
 * compared at once. Events are collected to confirm that slices are reported as created and
 * removed, and that disposing the section reports its own removal.
 */
using System.Collections.Generic;
using System.Linq;
using cosmo;
using garmeVel;
using Xunit;

namespace garmeVel.Tests
{
    /// <summary>The section path and its slices.</summary>
    public class SectionPathTests
    {
        private readonly Project _project = new Project();
        /// <summary>
        /// West and East are vertical at x = 0 and x = 1000. Deviated drops straight down to -200
        /// and then slants 200 east over 300 down, so its map trace runs from (400,300) to
        /// (600,300).
        /// </summary>
        private readonly Well _west, _deviated, _east;

        /// <summary>
        /// xUnit builds a new instance for each test, so no test sees wells or sections from
        /// another.
        /// </summary>
        public SectionPathTests()
        {
            _west = _project.makeWell("West", new Point3(0, 0, 0), new Point3(0, 0, -500));
            _deviated = _project.makeWell("Deviated", new Point3(400, 300, 0), new Point3(400, 300, -200), new Point3(600, 300, -500));
            _east = _project.makeWell("East", new Point3(1000, 0, 0), new Point3(1000, 0, -500));
        }

        private static string coords(XSection section)
        {
            // The "0.#" format drops a trailing ".0", so (400.0,300.0) prints as (400,300).
            return string.Join(" ", section.findPathCoords().Select(p => $"({p.x:0.#},{p.y:0.#})"));
        }

        [Fact]
        public void PathOfWellsAndPointsGivesSlicesBetweenThem()
        {
            var section = new XSection(_project, "Path");
            var events = new List<XSectEventArgs>();
            section.NotifyXSect += (source, args) => events.Add(args);

            var west = new XSectDefObjWellbore(_project, _west, true);
            var deviated = new XSectDefObjWellbore(_project, _deviated, true);
            var point = new XSectDefObjPoint(new Point2(800, 600));
            // replacePath sets the whole path and addToPath appends to it. insertIntoPath then
            // places east directly after deviated, which gives the order west, deviated, east,
            // point.
            section.replacePath(new IXSectDefObj[] { west, deviated });
            section.addToPath(point);
            var east = new XSectDefObjWellPoint(_project, _east, 250, true);
            Assert.True(section.insertIntoPath(east, deviated));

            Assert.Equal(new IXSectDefObj[] { west, deviated, east, point }, section.findPath());
            // Deviated adds two map positions, its top (400,300) and its bottom (600,300), so four
            // objects yield five coordinates.
            Assert.Equal("(0,0) (400,300) (600,300) (1000,0) (800,600)", coords(section));

            var slices = section.findSlices();
            // The four slices are west to deviated, deviated's own bore, deviated to east, and
            // east to point.
            Assert.Equal(4, slices.Length);
            Assert.Equal(new[] { 0, 1, 2, 3 }, slices.Select(s => s.getSliceIdx()));
            // The deviated well's own slice runs along its bore, with its MDs.
            Assert.Same(deviated, slices[1].getBeginDefObject());
            Assert.Null(slices[1].getEndDefObject());
            Assert.Equal(0, slices[1].findStartMD(), 6);
            // 200 for the vertical leg plus sqrt(200² + 300²) ≈ 360.56 for the slanted leg gives
            // an end MD of about 560.56.
            Assert.Equal(200 + System.Math.Sqrt(200 * 200 + 300 * 300), slices[1].findEndMD(), 6);
            Assert.Same(west, slices[0].getBeginDefObject());
            Assert.Same(deviated, slices[0].getEndDefObject());
            Assert.Same(east, slices[3].getBeginDefObject());
            Assert.Same(point, slices[3].getEndDefObject());
            // The slice ends at a plain map point, which has no well, so its end MD is NaN.
            Assert.True(double.IsNaN(slices[3].findEndMD()));

            // The edits above must have both created and removed slices.
            Assert.Contains(events, e => e is XSectEventNewArgs && e.Target is IXSectSlice);
            Assert.Contains(events, e => e is XSectEventRemovedArgs && e.Target is IXSectSlice);

            section.removeFromPath(deviated);
            // Removing deviated drops both of its map positions, and west now joins east directly.
            Assert.Equal("(0,0) (1000,0) (800,600)", coords(section));

            section.Dispose();
            Assert.Contains(events, e => e is XSectEventRemovedArgs && e.Target == section);
            Assert.Empty(section.findSlices());
        }

        [Fact]
        public void RemovedMiddleObjectIsBridgedByOneSlice()
        {
            var section = new XSection(_project);
            var a = new XSectDefObjPoint(new Point2(0, 0));
            var b = new XSectDefObjPoint(new Point2(100, 0));
            var c = new XSectDefObjPoint(new Point2(100, 100));
            section.replacePath(new IXSectDefObj[] { a, b, c });

            section.removeFromPath(b);

            // With b gone, a single slice from a to c with index 0 takes the place of the two
            // slices.
            var slice = Assert.Single(section.findSlices());
            Assert.Same(a, slice.getBeginDefObject());
            Assert.Same(c, slice.getEndDefObject());
            Assert.Equal(0, slice.getSliceIdx());

            // A polyline in the middle takes its own segments with it.
            var polyline = new PolylineDefObj(new Point2(50, 0), new Point2(100, 0), new Point2(100, 50));
            // The path positions are (0,0), (50,0), (100,0), (100,50) and (100,100), which gives
            // four slices.
            section.replacePath(new IXSectDefObj[] { a, polyline, c });
            Assert.Equal(4, section.findSlices().Length);

            section.removeFromPath(polyline);

            Assert.Same(c, Assert.Single(section.findSlices()).getEndDefObject());
            // All three of the polyline's positions go, leaving one slice from a to c.
            Assert.Equal("(0,0) (100,100)", coords(section));
        }

        /// <summary>
        /// A path object that supplies only map positions. It reports no well path, and its event
        /// and Dispose do nothing.
        /// </summary>
        private class PolylineDefObj : IXSectDefObj
        {
            private readonly Point2[] _path;
            public PolylineDefObj(params Point2[] path) { _path = path; }
            public Point2[] getPath() { return _path; }
            public WellPoint2[] getWellPath() { return null; }
            public event XSectEventHandler NotifyDefObj { add { } remove { } }
            public void Dispose() { }
        }

        [Fact]
        public void WellPointOnASurfaceOfAWellWithNoPathHasNoPoint()
        {
            var top = _project.makeHorizon("Top", new Point3(0, 0, -100), new Point3(1000, 0, -120), new Point3(0, 1000, -100));
            // The well "Planned" is made without path points, so the point has no location; its
            // path is one null entry, not an empty array.
            var point = new XSectDefObjWellPoint(_project, _project.makeWell("Planned"), top);

            Assert.Equal(new Point2[] { null }, point.getPath());
        }

        [Fact]
        public void InsertAfterAnObjectNotInThePathIsRefused()
        {
            var section = new XSection(_project);
            var a = new XSectDefObjPoint(new Point2(0, 0));
            var b = new XSectDefObjPoint(new Point2(100, 0));
            section.replacePath(new IXSectDefObj[] { a, b });

            // The anchor is a new object that is not in the path, even though a point exists at
            // that position, so the insert returns false and the path is unchanged.
            Assert.False(section.insertIntoPath(new XSectDefObjPoint(new Point2(50, 50)), new XSectDefObjPoint(new Point2(1, 1))));
            Assert.Equal(new IXSectDefObj[] { a, b }, section.findPath());
        }
    }
}

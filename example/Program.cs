using System;
using cosmo;
using garmeVel;

// A small model on the cosmo stand-in: three wells, two horizons and a fault.
var project = new Project();
var top = project.makeHorizon("Top", new Point3(0, 0, -100), new Point3(1000, 0, -120), new Point3(0, 1000, -100));
var bottom = project.makeHorizon("Bottom", new Point3(0, 0, -300), new Point3(1000, 0, -340), new Point3(0, 1000, -300));
var fault = project.makeFault("Fault", new Point3(500, 0, 0), new Point3(500, 1000, 0), new Point3(500, 0, -500));
var west = project.makeWell("West", new Point3(0, 0, 0), new Point3(0, 0, -500));
var middle = project.makeWell("Middle", new Point3(400, 300, 0), new Point3(400, 300, -200), new Point3(600, 300, -500));
var east = project.makeWell("East", new Point3(1000, 0, 0), new Point3(1000, 0, -500));

// A section through the wells.
var section = new XSection(project, "Example");
section.replacePath(new IXSectDefObj[]
{
    new XSectDefObjWellbore(project, west, true),
    new XSectDefObjWellbore(project, middle, true),
    new XSectDefObjWellbore(project, east, true),
});

Console.WriteLine("Path:");
foreach (var p in section.findPathCoords())
    Console.WriteLine($"  ({p.x:0.##}, {p.y:0.##})");
Console.WriteLine("Slices:");
foreach (var slice in section.findSlices())
    Console.WriteLine($"  {slice.getSliceIdx()}: ({slice.findStartPoint().x:0.##}, {slice.findStartPoint().y:0.##}) to ({slice.findEndPoint().x:0.##}, {slice.findEndPoint().y:0.##}), MD {slice.findStartMD():0.##} to {slice.findEndMD():0.##}");

// Well tops where each well crosses a surface, and the section's tops (well, surface, MD).
foreach (var well in new[] { west, middle, east })
    foreach (var surf in new Surface[] { top, bottom, fault })
        foreach (var crossing in well.intersectSurface(surf))
            section.createWellPoint(well, surf, crossing.getCoords());
Console.WriteLine("Well tops:");
foreach (var wellTop in section.findWellPoints())
    Console.WriteLine($"  {wellTop.WellTop.getWell().getName()} {wellTop.Surface.getName()} MD {wellTop.MeasuredDepth:0.##}");

section.Dispose();

using System;
using System.Collections.Generic;
using System.Linq;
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

// Surfaces on the section: per slice, each surface's curve end points and the contact points.
section.addSurface(top);
section.addSurface(bottom);
section.addSurface(fault);
Console.WriteLine("Surfaces:");
foreach (var slice in section.findSlices())
{
    foreach (var crv in slice.findIntersectionCrvs())
    {
        var curves = new List<List<XSectPoint>>();
        crv.findIntersectionCurves(curves);
        foreach (var c in curves)
            Console.WriteLine($"  {slice.getSliceIdx()}: {crv.Surface.getName()} from {fmt(c[0].getCoords())} to {fmt(c[c.Count - 1].getCoords())}");
    }
    foreach (var p in slice.findIntersectionPoints())
        Console.WriteLine($"  {slice.getSliceIdx()}: {(p is IXSectPointIntBOP ? "fault contact" : "unconformity")} {string.Join("/", p.findSurfaces().Select(s => s.getName()))} at {fmt(p.getBaseCoords())}");
}

// Well tops where each well crosses a surface, and the section's tops (well, surface, MD).
foreach (var well in new[] { west, middle, east })
    foreach (var surf in new Surface[] { top, bottom, fault })
        foreach (var crossing in well.intersectSurface(surf))
            section.createWellPoint(well, surf, crossing.getCoords());
Console.WriteLine("Well tops:");
foreach (var wellTop in section.findWellPoints())
    Console.WriteLine($"  {wellTop.WellTop.getWell().getName()} {wellTop.Surface.getName()} MD {wellTop.MeasuredDepth:0.##}");

// A well off the path, projected due south (azimuth 180) onto the section.
var offset = project.makeWell("Offset", new Point3(500, 500, 0), new Point3(700, 500, -500));
var projected = section.projectWellToSection(offset, 180);
Console.WriteLine("Offset projected onto the section:");
foreach (var crv in projected.getSliceWellCurves())
{
    var mds = crv.getMeasuredDepths()[0];
    Console.WriteLine($"  slice {crv.Slice.getSliceIdx()}: MD {mds[0]:0.##} to {mds[mds.Count - 1]:0.##}");
}

// A gap of 25 opened beneath Top: what lies below moves down, and Top's curves get gap polygons.
var gap = new XSectTranGap(section);
gap.addPropertyMap(new gsSS3DCommon.PropertyMap(top, (x, y, z) => 25));
Console.WriteLine("Gap beneath Top (upper edge, then lower):");
foreach (var slice in section.findSlices())
    foreach (var poly in slice.findIntersectionCrv(top.getSystemId())?.getGapPolygons() ?? new())
        Console.WriteLine($"  {slice.getSliceIdx()}: {string.Join(" ", poly.Select(p => fmt(p.getCoords())))}");
gap.Dispose();

// The section flattened on Top at z = -1000: Bottom's transformed curve on each slice.
var datum = new XSectTranStratDatum(section, top, -1000);
Console.WriteLine("Bottom with the section flattened on Top at -1000:");
foreach (var slice in section.findSlices())
{
    var curves = new List<List<XSectPoint>>();
    slice.findIntersectionCrv(bottom.getSystemId())?.findIntersectionCurves(curves);
    foreach (var c in curves)
        Console.WriteLine($"  {slice.getSliceIdx()}: {string.Join(" ", c.Select(p => fmt(p.getTransCoords())))}");
}
datum.Dispose();

section.Dispose();

static string fmt(Point3 p) => $"({p.x:0.#}, {p.y:0.#}, {p.z:0.#})";

// Stand-in for the maker's viewer library (not the real one): the debug-view types, and the
// kernel helpers it passes on from gsSS3DCommon.
using System.Collections.Generic;
using ClassLib;
using cosmo;
using gsSS3DCommon;

namespace melvaVioCommon
{
    public class mbViewer
    {
    }

    public interface IDbgViewable
    {
        int[] draw(mbViewer viewer);
    }

    public static class ViewerExtensions
    {
        public static bool EqualsCosmo(this ModelObject a, ModelObject b) { return CosmoExtensions.EqualsCosmo(a, b); }
        public static string ToStringExt(this Point2 p) { return CosmoExtensions.ToStringExt(p); }
        public static IList<int> getIncludedPointsExt(this CrossSection section, IList<Point3> pnts) { return CosmoExtensions.getIncludedPointsExt(section, pnts); }
        public static LineSegment CreateLineSegment(this Point2 a, Point2 b) { return CosmoExtensions.CreateLineSegment(a, b); }
    }
}

/*
 * Read-only wellbore span: start and end coordinates and its slice patch.
 */
namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
	public interface IWellBorePatchInfo
	{
		double[] startPoint { get ; }
		double[] endPoint   { get ; }
		IXSectSlicePatch patch { get ; }
	}
}

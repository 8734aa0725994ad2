/*
 * Contract for a disposable cross-section annotation with settable base points, an ID, its owning
 * section, a well and change events.
 */
using System;
using DORRORIA.smartSECTION3D.ZalveRen.Common;

namespace DORRORIA.smartSECTION3D.ZalveRen.XSection
{
	public interface IXSectAnnotation : IDisposable
	{
		double[] getBaseCoords() ;
		void setBaseCoords( SS3DPoint[] coords ) ;
		string ID { get ; set ; }
		IXSection CrossSection { get ; }
		mbCommonObjects.mbWell Well { get ; set ; }
		event XSectEventHandler Notify ;
	}
}

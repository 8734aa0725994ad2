using System.Collections.Generic;
using System.Linq;
using cosmo;
using gsSS3DCommon;

namespace garmeVel
{
    /// <summary>
    /// The per-section registry of transforms, reached through IXSection.TransformEngine.
    /// getTransforms returns a snapshot, so editing that array does not change the engine, and the
    /// caller must notify the engine of any change made by hand. transformsPresent can be true even
    /// when no transform method was ever called, because custom layers may set offsets directly.
    /// ThrowOnInvalidTransform decides whether a failed transform throws or is ignored.
    /// </summary>
    public interface IXSectTransformEngine
    {
        /// <summary>
        /// add a new "transform" to the object
        /// 
        /// DEPRECATION: this method will be deprecated and should not be used by sub components
        /// </summary>
        /// <param name="transform"></param>
        void addTransform(IXSectTransform transform);

        /// <summary>
        /// remove a "transform" from the object
        /// 	
        /// DEPRECATION: this method will be deprecated and should not be used by sub components
        /// </summary>
        /// <param name="transform"></param>
        void removeTransform(IXSectTransform transform);

        /// <summary>
        /// get all the transforms added to the object. The return value is a snapshot
        /// of the transforms, hence if you transform a copy of the array, the results
        /// will not be reflected in the observable object [although the code may change
        /// to handle this. It is your responsiblity to notify the object if you
        /// manually transform via the transform array.
        /// 
        /// DEPRECATION: this method will be deprecated and should not be used by sub components
        /// </summary>
        /// <returns></returns>
        IXSectTransform[] getTransforms();

        /// <summary>
        /// return true when transforms have been applied to the object. Note that this
        /// does not neccessarily mean the relevant methods are being called to apply 
        /// the transform. In the case of custom layers, the client can set the layer offset
        /// without caclling notifyTransformBegin etc and can return hasBeenTransformed()
        /// -> true
        /// 
        /// DEPRECATION: this method will be deprecated and should not be used by sub components
        /// </summary>
        /// <returns></returns>
        bool transformsPresent();

        /// <summary>
        /// the cross section the transform engine belongs to
        /// </summary>
        IXSection CrossSection { get; }

        /// <summary>
        /// set property to true to throw when a transform fails
        /// </summary>
        bool ThrowOnInvalidTransform { get; set; }

        /// <summary>
        /// transforms a point in the x-y coordinate frame of the section
        /// </summary>
        /// <param name="point"></param>
        void transformPoint(IXSectPoint point);

        /// <summary>
        /// transforms a point in real space into the x-y coordinate frame of the section
        /// </summary>
        /// <param name="coord"></param>
        void transformPoint(ref Point3 coord);

        /// <summary>
        /// transform a point in real space into the display space of the cross section
        /// </summary>
        /// <param name="slice"></param>
        /// <param name="coord"></param>
        void transformPoint(IXSectSlice slice, ref Point3 coord);

        /// <summary>
        /// transform a point in the cross section frame of reference into the 
        /// original space of the well. Since the current approach uses
        /// XSectLayer methods that call TransformPoint methods but DONOT
        /// call ReverseTransformPoint, when we amend projected wells to 
        /// take an offset, the misalignment with the original projected wells
        /// will appear. Hence the need for such a method. So don't pay too 
        /// much attention to the scientific terms [transform and reverseTransform]
        /// because im not using them in a scientific sense anymore.
        /// </summary>
        /// <param name="coord"></param>
        void revTransformPoint(ref Point3 coord);
        /// <summary>
        /// This overload is the slice-specific form of revTransformPoint. Layers call
        /// transformPoint but not the reverse, so projected wells that take an offset need this to
        /// stay aligned with the original projection.
        /// </summary>
        void revTransformPoint(IXSectSlice slice, ref Point3 coord);

        /// <summary>
        /// returns a list with a set of zero or more centroid offsets - all in xsection space. When
        /// an item of the returned list has more than one tag, it means the client a range of offset values 
        /// for that point. If the point is interior to a section, there will be only one value for each
        /// watchpoint in the returned array [but in case the same points are split into different segments
        /// this may change]. But when the watchpoint is on the boundary of the section, there will be at least
        /// two tags for the same point value; one for the other slice a boundary point is a member of. And
        /// when the boundary is at a dogleg. there will be three dogleg segments - ie. a begin, interior and
        /// second boundary location. Hence you need to actually look at the value to see which location is 
        /// appropriate.
        /// </summary>
        /// <returns></returns>
        List<Point3> getCompositeOffsetData();

        /// <summary>
        /// same as above but gives just the values for the given slice
        /// </summary>
        /// <param name="slice"></param>
        /// <returns></returns>
        List<Point3> getCompositeOffsetData(IXSectSlice slice);
    }
}

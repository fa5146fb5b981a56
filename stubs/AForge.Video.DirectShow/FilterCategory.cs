// Stand-in for the AForge.NET camera library (not the real one): the DirectShow device category
// identifiers, of which only the video input category is needed.
namespace AForge.Video.DirectShow;

public static class FilterCategory
{
    /// <summary>CLSID_VideoInputDeviceCategory, the DirectShow category of cameras.</summary>
    public static readonly Guid VideoInputDevice = new("860BB310-5D01-11d0-BD3B-00A0C911CE86");
}

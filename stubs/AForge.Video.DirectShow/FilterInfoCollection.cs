// Stand-in for the AForge.NET camera library (not the real one): instead of enumerating DirectShow
// devices it lists one generated camera for the video input category and nothing for any other.
using System.Collections;

namespace AForge.Video.DirectShow;

public sealed class FilterInfoCollection : IEnumerable<FilterInfo>
{
    private readonly List<FilterInfo> _filters = [];

    public FilterInfoCollection(Guid category)
    {
        if (category == FilterCategory.VideoInputDevice)
        {
            _filters.Add(new FilterInfo("Stand-in Camera", "@device:stand-in:camera0"));
        }
    }

    public IEnumerator<FilterInfo> GetEnumerator() => _filters.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

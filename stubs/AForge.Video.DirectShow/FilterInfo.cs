// Stand-in for the AForge.NET camera library (not the real one): the name and moniker string of
// one device, as listed by FilterInfoCollection.
namespace AForge.Video.DirectShow;

public sealed class FilterInfo
{
    internal FilterInfo(string name, string monikerString)
    {
        Name = name;
        MonikerString = monikerString;
    }

    public string Name { get; }

    /// <summary>The string VideoCaptureDevice is opened with.</summary>
    public string MonikerString { get; }
}

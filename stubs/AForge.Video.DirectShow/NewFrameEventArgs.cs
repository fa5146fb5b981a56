// Stand-in for the AForge.NET camera library (not the real one): the frame event raised by
// VideoCaptureDevice, laid out as in the real library's AForge.Video namespace.
using System.Drawing;
using System.Runtime.Versioning;

namespace AForge.Video;

/// <summary>
/// The frame is owned by the device and disposed once the handlers return; a handler that needs it
/// later must copy it.
/// </summary>
public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

[SupportedOSPlatform("windows")]
public sealed class NewFrameEventArgs : EventArgs
{
    public NewFrameEventArgs(Bitmap frame)
    {
        Frame = frame;
    }

    public Bitmap Frame { get; }
}

// Stand-in for the AForge.NET camera library (not the real one): no camera is opened; Start
// generates a plain moving test picture on a background thread and raises NewFrame with it.
using System.Diagnostics;
using System.Drawing;
using System.Runtime.Versioning;
using AForge.Video;

namespace AForge.Video.DirectShow;

[SupportedOSPlatform("windows")]
public sealed class VideoCaptureDevice
{
    private const int FrameWidth = 320;
    private const int FrameHeight = 240;
    private static readonly TimeSpan FrameInterval = TimeSpan.FromSeconds(1.0 / 15);

    private CancellationTokenSource? _stop;

    /// <summary>
    /// Every moniker gives the same generated picture; the string is accepted only so callers open
    /// devices as with the real library.
    /// </summary>
    public VideoCaptureDevice(string monikerString)
    {
        ArgumentNullException.ThrowIfNull(monikerString);
    }

    public event NewFrameEventHandler? NewFrame;

    /// <summary>
    /// Does nothing while running. After SignalToStop a new Start runs a new thread even if the old
    /// one has not finished its last frame yet.
    /// </summary>
    public void Start()
    {
        if (_stop is { IsCancellationRequested: false }) return;

        var stop = new CancellationTokenSource();
        _stop = stop;
        new Thread(() => Run(stop.Token)) { IsBackground = true, Name = "Stand-in camera" }.Start();
    }

    /// <summary>Asks the frame thread to end without waiting for it; no frame starts after this.</summary>
    public void SignalToStop()
    {
        _stop?.Cancel();
    }

    private void Run(CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        for (long frame = 0; !token.IsCancellationRequested; frame++)
        {
            using (var bitmap = DrawFrame(frame))
            {
                NewFrame?.Invoke(this, new NewFrameEventArgs(bitmap));
            }

            // Waiting for the next frame's due time rather than a fixed delay keeps the rate steady
            // however long drawing and the handlers took.
            var wait = FrameInterval * (frame + 1) - clock.Elapsed;
            if (wait > TimeSpan.Zero) token.WaitHandle.WaitOne(wait);
        }
    }

    /// <summary>A dark grey picture with a light bar sweeping from left to right every two seconds.</summary>
    private static Bitmap DrawFrame(long frame)
    {
        var bitmap = new Bitmap(FrameWidth, FrameHeight);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.FromArgb(40, 40, 48));
        const int barWidth = 24;
        var x = (int)(frame % 30 * (FrameWidth + barWidth) / 30) - barWidth;
        using var brush = new SolidBrush(Color.FromArgb(90, 160, 230));
        graphics.FillRectangle(brush, x, 0, barWidth, FrameHeight);
        return bitmap;
    }
}

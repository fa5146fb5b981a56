using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using ScreenRecorder.Application;
using ScreenRecorder.Domain;

namespace ScreenRecorder.Infrastructure;

/// <summary>
/// Grabs the screen with GDI and writes raw BGRA frames into the named pipe that FFmpeg reads as
/// its first input (\\.\pipe\ScreenRecorderVideo in FfmpegCommandBuilder).
/// </summary>
public sealed class VideoCaptureService : IVideoCaptureService
{
    public const string PipeName = "ScreenRecorderVideo";

    private NamedPipeServerStream? _pipe;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private volatile bool _paused;
    private readonly Stopwatch _unpaused = new();

    /// <summary>
    /// Returns once the pipe exists; FFmpeg, started next by the encoder, connects to it, and the
    /// frames are written on a background task from then on. Audio-only recordings have no video.
    /// </summary>
    public Task StartAsync(RecordingOptions options, CancellationToken cancellationToken)
    {
        if (options.Mode == RecordingMode.AudioOnly) return Task.CompletedTask;
        _paused = false;
        _unpaused.Reset();
        _pipe = new NamedPipeServerStream(PipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => WriteFramesAsync(options, _pipe, _cts.Token));
        return Task.CompletedTask;
    }

    /// <summary>Frames stop at the pipe; FFmpeg simply receives none until Resume.</summary>
    public Task PauseAsync(CancellationToken cancellationToken)
    {
        _paused = true;
        _unpaused.Stop();
        return Task.CompletedTask;
    }

    public Task ResumeAsync(CancellationToken cancellationToken)
    {
        _paused = false;
        _unpaused.Start();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ends the frame loop and closes the pipe, so FFmpeg sees the end of its input and finishes the
    /// file. Safe when Start never ran or failed.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _cts?.Cancel();
        if (_loop is not null) await _loop;
        _pipe?.Dispose();
        _cts?.Dispose();
        (_pipe, _cts, _loop) = (null, null, null);
    }

    private async Task WriteFramesAsync(RecordingOptions options, NamedPipeServerStream pipe, CancellationToken token)
    {
        try
        {
            await pipe.WaitForConnectionAsync(token);
            if (!_paused) _unpaused.Restart();
            using var grabber = new ScreenGrabber(options.RegionWidth, options.RegionHeight);
            var fps = Math.Max(1, options.FramesPerSecond);
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / fps));
            long written = 0;
            while (await timer.WaitForNextTickAsync(token))
            {
                // FFmpeg stamps raw frames by their count, so the count follows the unpaused clock:
                // late ticks and slow grabs are made up by writing the latest grab again.
                var due = (long)(_unpaused.Elapsed.TotalSeconds * fps);
                if (_paused || due <= written) continue;
                var (x, y) = Origin(options);
                var frame = grabber.Grab(x, y, options.ShowCursor);
                for (; written < due; written++) await pipe.WriteAsync(frame, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
            // FFmpeg closed its end of the pipe; the encoder's Stop reports how it ended.
        }
    }

    /// <summary>
    /// Region and Window grab at RegionX/RegionY, FullScreen at the primary screen's top-left, and
    /// AroundMouse centres the area on the cursor, kept inside the virtual screen.
    /// </summary>
    private static (int X, int Y) Origin(RecordingOptions options)
    {
        switch (options.Mode)
        {
            case RecordingMode.FullScreen:
                return (0, 0);
            case RecordingMode.AroundMouse:
                Native.GetCursorPos(out var cursor);
                int left = Native.GetSystemMetrics(Native.SM_XVIRTUALSCREEN);
                int top = Native.GetSystemMetrics(Native.SM_YVIRTUALSCREEN);
                int right = left + Native.GetSystemMetrics(Native.SM_CXVIRTUALSCREEN) - options.RegionWidth;
                int bottom = top + Native.GetSystemMetrics(Native.SM_CYVIRTUALSCREEN) - options.RegionHeight;
                return (Math.Max(left, Math.Min(cursor.X - options.RegionWidth / 2, right)),
                        Math.Max(top, Math.Min(cursor.Y - options.RegionHeight / 2, bottom)));
            default:
                return (options.RegionX, options.RegionY);
        }
    }

    /// <summary>
    /// A top-down 32-bit DIB section of the frame size: BitBlt copies the screen into it and its
    /// bytes are already the BGRA rows, top row first, that FFmpeg's -pix_fmt bgra expects.
    /// </summary>
    private sealed class ScreenGrabber : IDisposable
    {
        private readonly int _width;
        private readonly int _height;
        private readonly IntPtr _screenDc;
        private readonly IntPtr _memoryDc;
        private readonly IntPtr _bitmap;
        private readonly IntPtr _oldBitmap;
        private readonly IntPtr _bits;
        private readonly byte[] _frame;

        public ScreenGrabber(int width, int height)
        {
            (_width, _height) = (width, height);
            _frame = new byte[width * height * 4];
            _screenDc = Native.GetDC(IntPtr.Zero);
            _memoryDc = Native.CreateCompatibleDC(_screenDc);
            var header = new Native.BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height,
                biPlanes = 1,
                biBitCount = 32
            };
            _bitmap = Native.CreateDIBSection(_screenDc, ref header, 0, out _bits, IntPtr.Zero, 0);
            _oldBitmap = Native.SelectObject(_memoryDc, _bitmap);
        }

        public byte[] Grab(int x, int y, bool showCursor)
        {
            // CAPTUREBLT includes layered windows, so the app's own topmost overlays are recorded.
            Native.BitBlt(_memoryDc, 0, 0, _width, _height, _screenDc, x, y, Native.SRCCOPY | Native.CAPTUREBLT);
            if (showCursor) DrawCursor(x, y);
            Native.GdiFlush();
            Marshal.Copy(_bits, _frame, 0, _frame.Length);
            return _frame;
        }

        private void DrawCursor(int x, int y)
        {
            var info = new Native.CURSORINFO { cbSize = Marshal.SizeOf<Native.CURSORINFO>() };
            if (!Native.GetCursorInfo(ref info) || info.flags != Native.CURSOR_SHOWING) return;
            if (!Native.GetIconInfo(info.hCursor, out var icon)) return;
            Native.DrawIconEx(_memoryDc, info.ptScreenPos.X - icon.xHotspot - x, info.ptScreenPos.Y - icon.yHotspot - y,
                info.hCursor, 0, 0, 0, IntPtr.Zero, Native.DI_NORMAL);
            // GetIconInfo hands over copies of the cursor's bitmaps, which the caller must delete.
            if (icon.hbmMask != IntPtr.Zero) Native.DeleteObject(icon.hbmMask);
            if (icon.hbmColor != IntPtr.Zero) Native.DeleteObject(icon.hbmColor);
        }

        public void Dispose()
        {
            Native.SelectObject(_memoryDc, _oldBitmap);
            Native.DeleteObject(_bitmap);
            Native.DeleteDC(_memoryDc);
            Native.ReleaseDC(IntPtr.Zero, _screenDc);
        }
    }

    private static class Native
    {
        public const int SRCCOPY = 0x00CC0020;
        public const int CAPTUREBLT = 0x40000000;
        public const int CURSOR_SHOWING = 0x00000001;
        public const int DI_NORMAL = 0x0003;
        public const int SM_XVIRTUALSCREEN = 76;
        public const int SM_YVIRTUALSCREEN = 77;
        public const int SM_CXVIRTUALSCREEN = 78;
        public const int SM_CYVIRTUALSCREEN = 79;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X; public int Y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO { public int cbSize; public int flags; public IntPtr hCursor; public POINT ptScreenPos; }

        [StructLayout(LayoutKind.Sequential)]
        public struct ICONINFO { public bool fIcon; public int xHotspot; public int yHotspot; public IntPtr hbmMask; public IntPtr hbmColor; }

        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public int biSize; public int biWidth; public int biHeight; public short biPlanes; public short biBitCount;
            public int biCompression; public int biSizeImage; public int biXPelsPerMeter; public int biYPelsPerMeter;
            public int biClrUsed; public int biClrImportant;
        }

        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);
        [DllImport("user32.dll")] public static extern bool GetCursorInfo(ref CURSORINFO info);
        [DllImport("user32.dll")] public static extern bool GetIconInfo(IntPtr icon, out ICONINFO info);
        [DllImport("user32.dll")] public static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr icon, int width, int height, int step, IntPtr brush, int flags);
        [DllImport("user32.dll")] public static extern int GetSystemMetrics(int index);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER header, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr src, int srcX, int srcY, int rop);
        [DllImport("gdi32.dll")] public static extern bool GdiFlush();
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hdc);
    }
}

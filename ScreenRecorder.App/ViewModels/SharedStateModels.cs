namespace ScreenRecorder.App.ViewModels;

/// <summary>音频设备项。</summary>
public sealed record AudioDeviceItem(string Id, string Name);

/// <summary>视频文件项。</summary>
public sealed record VideoFileItem(string Path, string Name, string SizeDesc);

/// <summary>The main window's panels: recording controls first, then the library and about pages.</summary>
public enum AppTab { Home, Library, About }

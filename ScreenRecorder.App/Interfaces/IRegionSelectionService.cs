using System;
using System.Windows;

namespace ScreenRecorder.Application.Interfaces;

/// <summary>
/// Region selection as MainViewModel drives it: a floating frame over the chosen area whose
/// buttons call back into the view model.
/// </summary>
public interface IRegionSelectionService
{
    void OpenFloatingRegion(Action<Rect> onRecordClicked, Action onStopClicked, Action onDrawClicked, Action onScreenshotClicked, Action onCloseClicked);
    void IndicateRecordingState(bool isRecording);
    Rect? GetCurrentRegion();
    void CloseFloatingRegion();
}

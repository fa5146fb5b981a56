/*
 * Enumerations of capture modes, recorder lifecycle states and quality presets shared across the
 * domain.
 */
namespace ScreenRecorder.Domain;

public enum RecordingMode { FullScreen, Window, Region, AroundMouse, AudioOnly }
public enum RecorderState { Idle, Preparing, Recording, Paused, Finalizing, Completed, Recovering, Failed }
public enum QualityPreset { Low, Medium, High, Custom }

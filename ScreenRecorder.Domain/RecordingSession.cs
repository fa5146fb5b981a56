/*
 * Tracks one session: a fresh Guid and a UTC start time are assigned at creation, while the end
 * time, state and elapsed time stay mutable.
 */
namespace ScreenRecorder.Domain;

using System;

/// <summary>Runtime session metadata maintained by the recorder service.</summary>
public sealed class RecordingSession
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? EndedAt { get; set; }
    public RecorderState State { get; set; } = RecorderState.Idle;
    public TimeSpan Elapsed { get; set; } = TimeSpan.Zero;
    public RecordingOptions Options { get; init; } = new();
}

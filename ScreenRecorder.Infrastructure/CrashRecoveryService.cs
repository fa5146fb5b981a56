/*
 * Saves each recording session as indented JSON, one file per session id, in a per-user local
 * application data folder, and reads back sessions not marked completed. Heartbeats and completion
 * write the same file, so the latest save wins.
 */
using System.Text.Json;
using ScreenRecorder.Application;
using ScreenRecorder.Domain;

namespace ScreenRecorder.Infrastructure;

public sealed class CrashRecoveryService : ICrashRecoveryService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _sessionDirectory;

    public CrashRecoveryService()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _sessionDirectory = Path.Combine(appData, "ScreenRecorder", "Sessions");
        Directory.CreateDirectory(_sessionDirectory);
    }

    public async Task SaveHeartbeatAsync(RecordingSession session, CancellationToken cancellationToken)
    {
        var path = Path.Combine(_sessionDirectory, $"{session.Id}.json");
        // Writing a temporary file and then moving it over the target means a crash mid-write
        // leaves the previous complete file intact.
        var temp = path + ".tmp";
        var json = JsonSerializer.Serialize(session, JsonOptions);
        await File.WriteAllTextAsync(temp, json, cancellationToken);
        File.Move(temp, path, overwrite: true);
    }

    public async Task MarkCompletedAsync(RecordingSession session, CancellationToken cancellationToken)
    {
        // Recovery skips this session only if the caller has already set its State to Completed.
        await SaveHeartbeatAsync(session, cancellationToken);
    }

    public async Task<IReadOnlyList<RecordingSession>> RecoverPendingSessionsAsync(CancellationToken cancellationToken)
    {
        var sessions = new List<RecordingSession>();
        // Leftover .tmp files from an interrupted save do not match this pattern.
        foreach (var file in Directory.EnumerateFiles(_sessionDirectory, "*.json"))
        {
            var json = await File.ReadAllTextAsync(file, cancellationToken);
            var session = JsonSerializer.Deserialize<RecordingSession>(json);
            if (session is not null && session.State != RecorderState.Completed)
            {
                sessions.Add(session);
            }
        }

        return sessions;
    }
}

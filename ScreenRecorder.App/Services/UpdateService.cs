using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Threading.Tasks;

namespace ScreenRecorder.App.Services;

/// <summary>What the update feed offers: the latest version and where its installer is.</summary>
public sealed record UpdateInfo(string LatestVersion, string DownloadUrl);

/// <summary>
/// Reads the update feed, a JSON UpdateInfo at a settable address, and downloads and starts the
/// installer it names.
/// </summary>
public sealed class UpdateService
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly string _feedUrl;

    public UpdateService(string feedUrl)
    {
        _feedUrl = feedUrl;
    }

    public string CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The feed's offer when its version is newer, else null. Any failure also gives null: the view
    /// model calls this from an async void at start-up, where a throw would end the app.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        try
        {
            var feed = await _http.GetFromJsonAsync<UpdateInfo>(_feedUrl);
            return feed is not null && Version.Parse(feed.LatestVersion) > Version.Parse(CurrentVersion) ? feed : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the installer to a temporary file, reporting 0 to 100, starts it and shuts the app
    /// down so the installer can replace it.
    /// </summary>
    public async Task ApplyUpdateAsync(string url, IProgress<double> progress)
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
        using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            progress.Report(0);
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                if (total > 0) progress.Report(received * 100.0 / total.Value);
            }
        }

        progress.Report(100);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        System.Windows.Application.Current.Shutdown();
    }
}

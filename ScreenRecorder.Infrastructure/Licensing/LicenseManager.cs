using System.Text;
using System.Text.Json;

namespace ScreenRecorder.Shared.Licensing;

/// <summary>
/// Activates licences with the licence server and keeps the activated licence and the trial's
/// start date in license.json under LocalApplicationData\ScreenRecorder, beside the recovery
/// journal's Sessions folder.
/// </summary>
public sealed class LicenseManager : ILicenseManager
{
    private static readonly TimeSpan TrialLength = TimeSpan.FromDays(7);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly HttpClient _http;
    private readonly string _statePath;

    /// <summary>serverUrl is the licence server's base address; activation posts to api/activate.</summary>
    public LicenseManager(string serverUrl)
    {
        _http = new HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(15) };
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(appData, "ScreenRecorder");
        Directory.CreateDirectory(dir);
        _statePath = Path.Combine(dir, "license.json");
    }

    public bool IsTrial => !TryGetCurrentLicense(out _);

    /// <summary>The stored licence, while it has not expired; no expiry means lifetime.</summary>
    public bool TryGetCurrentLicense(out LicenseData? data)
    {
        data = LoadState().License;
        if (data is not null && (data.ExpiresAtUtc is null || data.ExpiresAtUtc > DateTime.UtcNow)) return true;
        data = null;
        return false;
    }

    /// <summary>
    /// Posts the e-mail and key to the server. The licence it returns on acceptance is stored; a
    /// refusal gives the server's reason in msg.
    /// </summary>
    public bool TryActivate(string licenseKey, string email, out string msg)
    {
        try
        {
            // The synchronous Send keeps the UI thread's caller from deadlocking on an await.
            using var response = _http.Send(new HttpRequestMessage(HttpMethod.Post, "api/activate")
            {
                Content = new StringContent(JsonSerializer.Serialize(new { email, licenseKey }, JsonOptions), Encoding.UTF8, "application/json")
            });
            using var body = response.Content.ReadAsStream();
            if (!response.IsSuccessStatusCode)
            {
                msg = JsonSerializer.Deserialize<Refusal>(body, JsonOptions)?.Reason ?? $"Activation refused ({(int)response.StatusCode}).";
                return false;
            }

            var license = JsonSerializer.Deserialize<LicenseData>(body, JsonOptions)
                ?? throw new JsonException("The licence server returned no licence.");
            SaveState(LoadState() with { License = license });
            msg = "Licence activated.";
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            msg = "The licence server could not be reached: " + ex.Message;
            return false;
        }
        catch (JsonException ex)
        {
            msg = "The licence server gave an unreadable answer: " + ex.Message;
            return false;
        }
    }

    /// <summary>The first call starts the 7-day trial; later calls tell how much of it is left.</summary>
    public async Task<(bool Success, string Message)> ActivateTrialAsync()
    {
        var state = LoadState();
        if (state.TrialStartedUtc is null)
        {
            state = state with { TrialStartedUtc = DateTime.UtcNow };
            await Task.Run(() => SaveState(state));
        }

        var left = state.TrialStartedUtc.Value + TrialLength - DateTime.UtcNow;
        return left > TimeSpan.Zero
            ? (true, $"Trial active: {Math.Ceiling(left.TotalDays)} days left.")
            : (false, "The 7-day trial has ended. Please activate a licence.");
    }

    private State LoadState() =>
        File.Exists(_statePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath), JsonOptions) ?? new State() : new State();

    private void SaveState(State state) => File.WriteAllText(_statePath, JsonSerializer.Serialize(state, JsonOptions));

    private sealed record State(LicenseData? License = null, DateTime? TrialStartedUtc = null);

    private sealed record Refusal(string? Reason);
}

namespace ScreenRecorder.Shared.Licensing;

/// <summary>
/// The licence state the app shows and records under: an activated licence, the 7-day trial, or
/// neither. Every recording made without a current licence carries the trial watermark.
/// </summary>
public interface ILicenseManager
{
    /// <summary>True whenever there is no current licence.</summary>
    bool IsTrial { get; }
    bool TryGetCurrentLicense(out LicenseData? data);
    /// <summary>Asks the licence server to activate the key for the e-mail; msg says why not.</summary>
    bool TryActivate(string licenseKey, string email, out string msg);
    Task<(bool Success, string Message)> ActivateTrialAsync();
}

/// <summary>An activated licence as the licence server returns it; no expiry means lifetime.</summary>
public sealed class LicenseData
{
    public string? LicenseId { get; init; }
    public string? CustomerName { get; init; }
    public string? CustomerEmail { get; init; }
    public DateTime? ExpiresAtUtc { get; init; }
}

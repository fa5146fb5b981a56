/*
 * Defines the persisted settings and reads and writes them as one JSON file in a ScreenRecorderPro
 * folder under the user's roaming application-data directory. LoadSettings returns a fresh
 * AppSettings with its initializer defaults when the file is absent, unreadable or not valid JSON.
 * SaveSettings overwrites the whole file with indented JSON. Neither method lets an exception
 * escape.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ScreenRecorder.App.Services
{
    /// <summary>
    /// Deserialising starts from a new instance, so any key missing from the JSON keeps the
    /// initializer default shown here.
    /// </summary>
    public class AppSettings
    {
        public string? SelectedMicrophoneId { get; set; }
        public string? SelectedSpeakerId { get; set; }
        public bool StartMinimized { get; set; } = false;
        public bool RunOnStartup { get; set; } = false;

        public int Fps { get; set; } = 30;
        public string SelectedQuality { get; set; } = "Medium";
        public int BitrateKbps { get; set; } = 6000;
        public bool UseMic { get; set; } = true;
        public bool UseSystemAudio { get; set; } = true;
        public string SelectedCaptureMode { get; set; } = "FullScreen";
        public bool UseWebcamOverlay { get; set; } = false;
        public string WebcamPosition { get; set; } = "BottomRight";
        public string? SelectedWebcamId { get; set; }
        public bool AddLogoToVideo { get; set; } = false;
        public string LogoPosition { get; set; } = "TopRight";
        public string? LogoFilePath { get; set; }
        /// <summary>
        /// This is a whole-number percentage, the form StaticOverlayService.UpdateLogo takes and
        /// divides by 100.
        /// </summary>
        public int LogoOpacity { get; set; } = 100;
        public bool AddTextToVideo { get; set; } = false;
        public string TextPosition { get; set; } = "TopCenter";
        public string? OverlayText { get; set; }
        public bool ShowCursor { get; set; } = true;
        public bool HighlightClicks { get; set; } = false;
        public bool CursorCircleEnabled { get; set; } = true;
        public string CursorCircleColorHex { get; set; } = "#FF7800";
        public string ClickEffectColorHex { get; set; } = "#FF0000";
        public string RightClickEffectColorHex { get; set; } = "#0000FF";
        public int HighlightOpacity { get; set; } = 55;
        public bool RecordKeystrokes { get; set; } = false;
        public string KeystrokePosition { get; set; } = "BottomCenter";
        public string? OutputPath { get; set; }
        public string OutputFormat { get; set; } = "mp4";
        public string VideoCodec { get; set; } = "H264 (CPU)";
        public string AudioCodec { get; set; } = "AAC";
        public int AudioBitrateKbps { get; set; } = 192;
        public string AudioChannels { get; set; } = "Stereo";
        public int AudioFrequencyHz { get; set; } = 48000;

        /// <summary>
        /// The display text is stored apart from the numeric modifier and key. Nothing in this file
        /// derives one from the other, so all three must be saved together.
        /// </summary>
        public string RecordHotkeyText { get; set; } = "Ctrl + F11";
        public uint RecordModifier { get; set; } = 0x0002;
        public uint RecordKey { get; set; } = 122;
        public bool UseRecordHotkey { get; set; } = true;

        public string PauseHotkeyText { get; set; } = "Ctrl + F9";
        public uint PauseModifier { get; set; } = 0x0002;
        public uint PauseKey { get; set; } = 120;
        public bool UsePauseHotkey { get; set; } = true;
    }

    public class SettingsService
    {
        private readonly string _settingsFilePath;

        public SettingsService()
        {
            // ApplicationData is the per-user roaming folder. The subfolder is created here so
            // that SaveSettings can write without checking for it.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var dir = Path.Combine(appData, "ScreenRecorderPro");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            _settingsFilePath = Path.Combine(dir, "settings.json");
        }

        public AppSettings LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsFilePath))
                {
                    var json = File.ReadAllText(_settingsFilePath);
                    // Deserialize returns null for a file holding the JSON literal null, and the
                    // check below turns that into defaults. Property names match case-sensitively,
                    // which is how SaveSettings writes them.
                    var settings = JsonSerializer.Deserialize<AppSettings>(json);
                    if (settings != null)
                    {
                        return settings;
                    }
                }
            }
            catch (Exception)
            {
            }
            // Read and parse failures also end here, so a corrupt file yields defaults until the
            // next save overwrites it.
            return new AppSettings();
        }

        public void SaveSettings(AppSettings settings)
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(settings, options);
                // Any failure here, such as a locked file, is swallowed, so the caller cannot tell
                // that the save did not happen.
                File.WriteAllText(_settingsFilePath, json);
            }
            catch (Exception)
            {
            }
        }
    }
}

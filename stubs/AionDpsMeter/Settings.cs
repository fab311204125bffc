// Stands in for the missing AionDpsMeter library's settings (kept in settings.json) and its timed-event trackers.
using System.Text.Json;

namespace AionDpsMeter.Services.Services.Settings
{
    public interface IAppSettingsService
    {
        bool IsPacketLoggingEnabled { get; set; }
        bool BossOnlyCapture { get; set; }
    }

    /// <summary>Reads the file once, if it exists, and writes it again on every change.</summary>
    public sealed class AppSettingsService : IAppSettingsService
    {
        private sealed record Values(bool IsPacketLoggingEnabled, bool BossOnlyCapture);
        private readonly string path;
        private Values values = new(false, false);

        public AppSettingsService(string jsonPath)
        {
            path = jsonPath;
            if (File.Exists(path)) values = JsonSerializer.Deserialize<Values>(File.ReadAllText(path)) ?? values;
        }

        public bool IsPacketLoggingEnabled { get => values.IsPacketLoggingEnabled; set => Write(values with { IsPacketLoggingEnabled = value }); }
        public bool BossOnlyCapture { get => values.BossOnlyCapture; set => Write(values with { BossOnlyCapture = value }); }

        private void Write(Values next)
        {
            values = next;
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }
    }
}

namespace AionDpsMeter.Services.Services.Timed
{
    /// <summary>Registered by the program, never asked for anything.</summary>
    public interface ITimedEventTracker;
    public sealed class BuffTimedEventTracker : ITimedEventTracker;
    public sealed class SkillCdTimedEventTracker : ITimedEventTracker;
}

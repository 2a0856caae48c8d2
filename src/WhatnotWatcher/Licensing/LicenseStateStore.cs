/*
 * Keeps the licence state (device ID, trial start, account sign-in and signed lease) as plain,
 * hand-editable JSON in license.json beside the other state files. Every load reads the file; the
 * first load makes the device ID and starts the trial. A file that cannot be read starts over with
 * a new device ID and a trial already over, so damaging the file never grants a new trial.
 */
using System.Text.Json;

namespace WhatnotWatcher.Licensing;

public sealed class LicenseStateStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly object _sync = new();
    private readonly string _stateFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "StreamTag", "license.json");

    public StoredLicenseState Load()
    {
        lock (_sync)
        {
            var trialStartedAt = DateTimeOffset.UtcNow;
            if (File.Exists(_stateFile))
            {
                try
                {
                    var stored = JsonSerializer.Deserialize<StoredLicenseState>(File.ReadAllText(_stateFile), Json);
                    if (!string.IsNullOrWhiteSpace(stored?.DeviceId))
                    {
                        return stored;
                    }
                }
                catch (JsonException)
                {
                }
                trialStartedAt = DateTimeOffset.MinValue;
            }

            var state = new StoredLicenseState
            {
                DeviceId = Guid.NewGuid().ToString(),
                TrialStartedAt = trialStartedAt
            };
            Save(state);
            return state;
        }
    }

    public void Save(StoredLicenseState state)
    {
        lock (_sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
            var temporary = _stateFile + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(state, Json));
            File.Move(temporary, _stateFile, overwrite: true);
        }
    }
}

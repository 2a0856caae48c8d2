/*
 * Pause state is simply whether a flag file exists, so it survives restarts and every read checks
 * the disk. One lock orders reads and writes within this instance.
 */
namespace WhatnotWatcher.Services;

/// <summary>
/// A pause flag kept as a file in the user's local application data.
/// </summary>
public sealed class DesktopPauseService
{
    private readonly object _sync = new();
    private readonly string _pauseFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "StreamTag", "paused.flag");

    public bool IsPaused
    {
        get
        {
            lock (_sync) return File.Exists(_pauseFile);
        }
    }

    /// <summary>Sets the flag and returns the new state.</summary>
    public bool SetPaused(bool paused)
    {
        lock (_sync)
        {
            if (paused)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_pauseFile)!);
                // The file holds the UTC time of pausing in round-trip format, but only its
                // existence is ever checked.
                File.WriteAllText(_pauseFile, DateTimeOffset.UtcNow.ToString("O"));
            }
            else if (File.Exists(_pauseFile))
            {
                File.Delete(_pauseFile);
            }
            // Returns the requested value rather than reading the file back.
            return paused;
        }
    }

    public bool Toggle() => SetPaused(!IsPaused);
}

/*
 * Gives each buyer in a show a number, starting at 1 in order of first appearance, and persists
 * every show to a JSON file in local application data. Each show has its own state object with its
 * own lock. Usernames compare ignoring case, while show IDs compare exactly. Any call that adds or
 * changes a number then calls Save, which snapshots all shows under a file lock and replaces the
 * file through a temporary file. The constructor loads that file once, so numbers survive
 * restarts.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace WhatnotWatcher.Services;

public readonly record struct BuyerNumberAssignment(int Number, bool IsNew);

public sealed class BuyerNumberService
{
    private readonly ConcurrentDictionary<string, ShowBuyerState> _shows =
        new(StringComparer.Ordinal);
    private readonly object _fileLock = new();
    private readonly string _stateFile;

    public BuyerNumberService()
    {
        var dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StreamTag");
        Directory.CreateDirectory(dataDirectory);
        _stateFile = Path.Combine(dataDirectory, "buyer-numbers.json");
        Load();
    }

    public BuyerNumberAssignment GetOrAssignNumber(string showId, string username)
    {
        if (string.IsNullOrWhiteSpace(showId))
            throw new ArgumentException("Show ID is required.", nameof(showId));
        if (string.IsNullOrWhiteSpace(username))
            throw new ArgumentException("Username is required.", nameof(username));

        // Only a newly assigned number causes a write, so looking up a known buyer again never
        // touches the disk.
        var assignment = _shows
            .GetOrAdd(showId, _ => new ShowBuyerState())
            .GetOrAssign(username);
        if (assignment.IsNew) Save();
        return assignment;
    }

    public bool TryGetNumber(string showId, string username, out int number)
    {
        // The out value stays 0 whenever any check fails or the buyer is unknown.
        number = 0;
        return !string.IsNullOrWhiteSpace(showId)
            && !string.IsNullOrWhiteSpace(username)
            && _shows.TryGetValue(showId, out var state)
            && state.TryGet(username, out number);
    }

    public void RecordAssignment(string showId, string username, int number)
    {
        // Zero or negative numbers and blank IDs are ignored without error.
        if (string.IsNullOrWhiteSpace(showId)
            || string.IsNullOrWhiteSpace(username)
            || number <= 0)
            return;

        // Record returns false when the buyer already has this exact number, which skips the
        // write.
        if (_shows.GetOrAdd(showId, _ => new ShowBuyerState()).Record(username, number))
            Save();
    }

    public void ResetShow(string showId)
    {
        // An unknown show ID removes nothing and writes nothing.
        if (_shows.TryRemove(showId, out _)) Save();
    }

    private void Load()
    {
        lock (_fileLock)
        {
            if (!File.Exists(_stateFile)) return;
            try
            {
                var shows = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(
                    File.ReadAllText(_stateFile));
                // A file holding the JSON literal null leaves the service with no shows.
                if (shows is null) return;
                foreach (var (showId, buyerNumbers) in shows)
                    _shows[showId] = new ShowBuyerState(buyerNumbers);
            }
            catch (JsonException)
            {
                // A corrupt state file is ignored and numbering starts fresh.
            }
        }
    }

    private void Save()
    {
        lock (_fileLock)
        {
            // Each show is copied under its own lock, so the snapshot never sees a dictionary
            // while it is being changed.
            var snapshot = _shows.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Snapshot(),
                StringComparer.Ordinal);
            var tempFile = _stateFile + ".tmp";
            File.WriteAllText(
                tempFile,
                JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
            // Writing the temporary file first means a failed write leaves the previous state file
            // intact.
            File.Move(tempFile, _stateFile, overwrite: true);
        }
    }

    private sealed class ShowBuyerState
    {
        private readonly object _lock = new();
        private readonly Dictionary<string, int> _buyerNumbers =
            new(StringComparer.OrdinalIgnoreCase);
        private int _nextNumber = 1;

        public ShowBuyerState()
        {
        }

        public ShowBuyerState(Dictionary<string, int> buyerNumbers)
        {
            foreach (var (username, number) in buyerNumbers)
                _buyerNumbers[username] = number;
            // Gaps are not refilled. For example, loading {"a":1,"b":5} makes the next buyer
            // number 6. Usernames that differ only in case collapse to the last one read.
            _nextNumber = buyerNumbers.Count == 0 ? 1 : buyerNumbers.Values.Max() + 1;
        }

        public BuyerNumberAssignment GetOrAssign(string username)
        {
            lock (_lock)
            {
                if (_buyerNumbers.TryGetValue(username, out var number))
                    return new BuyerNumberAssignment(number, IsNew: false);

                number = _nextNumber++;
                _buyerNumbers[username] = number;
                return new BuyerNumberAssignment(number, IsNew: true);
            }
        }

        public bool TryGet(string username, out int number)
        {
            lock (_lock) return _buyerNumbers.TryGetValue(username, out number);
        }

        public bool Record(string username, int number)
        {
            lock (_lock)
            {
                if (_buyerNumbers.TryGetValue(username, out var existing) && existing == number)
                    return false;
                _buyerNumbers[username] = number;
                // The next number never moves backwards. Recording 7 when the next number is 3
                // moves it to 8, and recording 2 when it is 10 leaves it at 10.
                _nextNumber = Math.Max(_nextNumber, number + 1);
                return true;
            }
        }

        public Dictionary<string, int> Snapshot()
        {
            lock (_lock)
                return new Dictionary<string, int>(_buyerNumbers, StringComparer.OrdinalIgnoreCase);
        }
    }
}

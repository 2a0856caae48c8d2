/*
 * Starts the built program as a child process through dotnet and gives each test a handle on it.
 * The handle has an HTTP client aimed at its loopback port, a record of every output and error
 * line, and typed standard-input lines that click tray items. StartAsync picks a free port and a
 * fresh instance name, launches, starts collecting output and returns only once a tray line
 * appears. PairAsync then reads a six-digit code from the tray, posts it, and puts the returned
 * token on the client's default headers for every later call. DisposeAsync kills the whole process
 * tree if it is still running.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using WhatnotWatcher.Services;

namespace WhatnotWatcher.Tests;

/// <summary>
/// Runs the built program as its own process, as the README starts it: a fresh data folder, a free
/// port, its own instance name, the tray stand-in on standard input and output.
/// </summary>
public sealed class CompanionProcess : IAsyncDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Has its own lock because the output and error events fire on other threads.
    /// </summary>
    private readonly List<string> _output = [];

    private CompanionProcess(Process process, string dataFolder, int port, string instanceName)
    {
        _process = process;
        DataFolder = dataFolder;
        InstanceName = instanceName;
        // Launch passes the same address to the program as CompanionUrl.
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    public string DataFolder { get; }

    public string InstanceName { get; }

    public HttpClient Client { get; }

    public static string RepositoryRoot
    {
        get
        {
            // Walks up from the test binaries to the first folder that contains "stubs". With no
            // such ancestor, Parent becomes null and the loop throws.
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent!;
            return folder.FullName;
        }
    }

    /// <summary>
    /// On Linux, .NET resolves the local application data folder from XDG_DATA_HOME, which Launch
    /// sets to DataFolder, so the program's own folder sits here.
    /// </summary>
    public string StateFolder => Path.Combine(DataFolder, "StreamTag");

    /// <summary>Starts the program; <paramref name="settings"/> are extra command-line settings.</summary>
    public static async Task<CompanionProcess> StartAsync(string? dataFolder = null, params string[] settings)
    {
        // Passing a folder reuses an earlier run's state; EndedTrialStopsSalesAndTestPrints relies
        // on this.
        dataFolder ??= Directory.CreateTempSubdirectory("companion-test").FullName;
        var port = FreePort();
        // Gives each run a name no other run shares, of the form Local\StreamTag.Test. followed by
        // 32 hex digits.
        var instanceName = "Local\\StreamTag.Test." + Guid.NewGuid().ToString("N");
        var companion = new CompanionProcess(Launch(dataFolder, instanceName, port, settings), dataFolder, port, instanceName);
        // Collection must begin before the wait below, because only collected lines can match.
        companion.ReadOutput();
        // The tray prints its menu when its loop starts, so a "[tray]" line means the program is
        // ready for typed clicks.
        await companion.WaitForOutputAsync(line => line.Contains("[tray]"));
        return companion;
    }

    public static Process Launch(string dataFolder, string instanceName, int port, params string[] settings)
    {
        // The program is the assembly that holds BridgeAuthService. It is run as `dotnet <dll>`
        // from its own folder.
        var program = typeof(BridgeAuthService).Assembly.Location;
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Path.GetDirectoryName(program)!,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(program);
        start.ArgumentList.Add($"--CompanionUrl=http://127.0.0.1:{port}");
        foreach (var setting in settings) start.ArgumentList.Add(setting);
        start.Environment["XDG_DATA_HOME"] = dataFolder;
        start.Environment["HOME"] = dataFolder;
        start.Environment["STREAMTAG_INSTANCE_NAME"] = instanceName;
        return Process.Start(start)!;
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system choose a port; disposing the listener releases it for
        // the program.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private void ReadOutput()
    {
        // Lines from both streams go into one list in arrival order. The null that marks the end
        // of a stream is skipped.
        void Add(string? line)
        {
            if (line is null) return;
            lock (_output) _output.Add(line);
        }
        _process.OutputDataReceived += (_, e) => Add(e.Data);
        _process.ErrorDataReceived += (_, e) => Add(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output
    {
        get
        {
            lock (_output) return string.Join('\n', _output);
        }
    }

    /// <summary>Waits for a line of output, from <paramref name="after"/> lines on.</summary>
    public async Task<string> WaitForOutputAsync(Func<string, bool> match, int after = 0)
    {
        // Polls every 50 ms up to 600 times, about 30 s. It stops early once the process has
        // exited, but only after at least one more look, so lines printed just before exit still
        // count.
        for (var wait = 0; wait < 600; wait++)
        {
            lock (_output)
            {
                var line = _output.Skip(after).FirstOrDefault(match);
                if (line is not null) return line;
            }
            if (_process.HasExited && wait > 0) break;
            await Task.Delay(50);
        }
        throw new TimeoutException("The program did not print the expected line. Output:\n" + Output);
    }

    public int LineCount
    {
        get
        {
            lock (_output) return _output.Count;
        }
    }

    /// <summary>Types a line on the tray stand-in's input: a menu item's text clicks it.</summary>
    public void Type(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>Takes a code from the tray's pairing item and exchanges it for the token.</summary>
    public async Task<string> ShowPairingCodeAsync()
    {
        // Counting lines first keeps a pairing code printed before this click from matching.
        var after = LineCount;
        Type("Show pairing code");
        var line = await WaitForOutputAsync(l => l.Contains("Pairing code:"), after);
        // Takes the first run of six digits in the line.
        return Regex.Match(line, @"\d{6}").Value;
    }

    public async Task PairAsync()
    {
        var response = await Client.PostAsJsonAsync("/bridge/pair", new { code = await ShowPairingCodeAsync() });
        response.EnsureSuccessStatusCode();
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        // Every later request on Client carries the token under BridgeAuthService.HeaderName.
        Client.DefaultRequestHeaders.Add(BridgeAuthService.HeaderName, token);
    }

    public async Task<int> WaitForExitAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // After 30 s the timeout cancels the wait, which throws OperationCanceledException.
        await _process.WaitForExitAsync(timeout.Token);
        return _process.ExitCode;
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        if (!_process.HasExited)
        {
            // Kills child processes too, then waits so the exit has finished before Dispose.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
    }
}

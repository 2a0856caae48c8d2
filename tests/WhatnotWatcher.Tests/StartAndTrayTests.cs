/*
 * Drives the companion program as a separate process through CompanionProcess, checking it over
 * HTTP and through the tray items it prints and accepts by typed label. The three tests cover
 * starting a single instance and exiting it, authorization by pairing code, and the pause state
 * shared between the tray and the /control endpoint. Each test holds its process with await using,
 * so the process is disposed when the test ends.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace WhatnotWatcher.Tests;

public class StartAndTrayTests
{
    [Fact]
    public async Task StartsOnceAnswersAndExitsFromTheTray()
    {
        await using var companion = await CompanionProcess.StartAsync();
        // The root path answers with a plain status string before any pairing, and the printed
        // tray menu must already list the Exit item.
        Assert.Equal("StreamTag Running!", await companion.Client.GetStringAsync("/"));
        Assert.Contains("[tray]   Exit", companion.Output);

        // A second launch reuses the first one's data folder and instance name but takes a fresh
        // port, so only the instance check can stop it. It must report this on standard output and
        // then exit on its own.
        using var second = CompanionProcess.Launch(
            companion.DataFolder, companion.InstanceName, CompanionProcess.FreePort());
        Assert.Contains("already running", await second.StandardOutput.ReadToEndAsync());
        await second.WaitForExitAsync();

        // Typing the Exit label ends the first process, and it must exit with code 0.
        companion.Type("Exit");
        Assert.Equal(0, await companion.WaitForExitAsync());
    }

    [Fact]
    public async Task PairingCodeWorksOnceAndGuardsEveryOtherPath()
    {
        await using var companion = await CompanionProcess.StartAsync();
        // Before pairing, /control refuses with 401 while /health stays open and reports that
        // pairing is required.
        Assert.Equal(HttpStatusCode.Unauthorized, (await companion.Client.GetAsync("/control")).StatusCode);
        var health = await companion.Client.GetFromJsonAsync<JsonElement>("/health");
        Assert.True(health.GetProperty("pairingRequired").GetBoolean());

        var code = await companion.ShowPairingCodeAsync();
        Assert.Equal(6, code.Length);
        // Picks a six-digit guess that differs from whichever code was shown, so this attempt is a
        // wrong code.
        var wrong = code == "123456" ? "654321" : "123456";
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await companion.Client.PostAsJsonAsync("/bridge/pair", new { code = wrong })).StatusCode);
        var paired = await companion.Client.PostAsJsonAsync("/bridge/pair", new { code });
        Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
        // The same correct code is refused a second time, so a code pairs only once.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await companion.Client.PostAsJsonAsync("/bridge/pair", new { code })).StatusCode);

        var token = (await paired.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        // The token from the pairing answer goes in the header named by
        // BridgeAuthService.HeaderName on every later request, and that header opens /control.
        companion.Client.DefaultRequestHeaders.Add(WhatnotWatcher.Services.BridgeAuthService.HeaderName, token);
        Assert.Equal(HttpStatusCode.OK, (await companion.Client.GetAsync("/control")).StatusCode);

        code = await companion.ShowPairingCodeAsync();
        // After five wrong attempts, a newly shown valid code is refused as well.
        for (var i = 0; i < 5; i++)
            await companion.Client.PostAsJsonAsync("/bridge/pair", new { code = "000000" });
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await companion.Client.PostAsJsonAsync("/bridge/pair", new { code })).StatusCode);
    }

    [Fact]
    public async Task PauseItemTogglesThePauseThatControlShows()
    {
        await using var companion = await CompanionProcess.StartAsync();
        await companion.PairAsync();

        // The line count from before typing is passed to WaitForOutputAsync, so an older line
        // showing a checked item cannot satisfy the wait.
        var after = companion.LineCount;
        companion.Type("Pause printing");
        await companion.WaitForOutputAsync(line => line.Contains("[x] Pause printing"), after);
        var control = await companion.Client.GetFromJsonAsync<JsonElement>("/control");
        Assert.True(control.GetProperty("paused").GetBoolean());

        // Resuming through POST /control/pause and then clicking the item twice shows that the
        // tray follows the server's state. The first click pauses again, and the second clears the
        // check mark, leaving /control unpaused.
        var resumed = await companion.Client.PostAsJsonAsync("/control/pause", new { paused = false });
        Assert.False((await resumed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("paused").GetBoolean());
        after = companion.LineCount;
        companion.Type("Pause printing");
        await companion.WaitForOutputAsync(line => line.Contains("[x] Pause printing"), after);
        companion.Type("Pause printing");
        // An unchecked item prints spaces where [x] would be, so the line ends in two spaces and
        // the label.
        await companion.WaitForOutputAsync(line => line.EndsWith("  Pause printing"), companion.LineCount);
        Assert.False((await companion.Client.GetFromJsonAsync<JsonElement>("/control")).GetProperty("paused").GetBoolean());
    }
}

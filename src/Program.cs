/*
 * Runs a local HTTP companion service and a system tray UI in one process. Main takes a named
 * mutex so that only one copy runs per mutex name. It then registers singleton services and two
 * background workers, and maps the endpoints a paired browser extension calls: health, pairing,
 * pause control, screenshots, license actions and /auction. The /auction endpoint turns
 * sold-auction or giveaway WebSocket frames into buyer numbers, authorized print instructions,
 * printed labels and show logs. A middleware requires bridge authorization on every path except
 * three. Once the web host has started, a dedicated thread runs the Windows Forms tray loop, and
 * when that loop ends Main stops the host.
 */
using System.Text.Json;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.Features;
using WhatnotWatcher.Helpers;
using WhatnotWatcher.Licensing;
using WhatnotWatcher.Models;
using WhatnotWatcher.Services;

internal class Program
{
    /// <summary>
    /// Entry point. It wires the whole app, starts the host without blocking, and then waits on the
    /// tray thread instead of on the web host, so closing the tray is what shuts the process down.
    /// </summary>
    private static async Task Main(string[] args)
    {
        // The mutex name can be overridden through an environment variable, which lets separate
        // instances run side by side. The default uses the Windows "Local\" namespace, so it is
        // scoped to the current logon session.
        var instanceName = Environment.GetEnvironmentVariable("STREAMTAG_INSTANCE_NAME")
            ?? "Local\\StreamTag.Companion";

        // The mutex is declared with using at method scope, so it stays held until Main returns.
        // The second instance's check depends on it living that long.
        using var singleInstanceMutex = new Mutex(
            initiallyOwned: true,
            name: instanceName,
            out bool created);

        // If created is false, another process already owns a mutex with this name. This process
        // exits before binding the port, so it never competes for the same URL.
        if (!created)
        {
            Console.WriteLine("StreamTag is already running.");
            return;
        }

        var builder = WebApplication.CreateBuilder(args);
        // When CompanionUrl is not configured, the service listens on the loopback address only,
        // so only processes on the same machine can reach it.
        builder.WebHost.UseUrls(builder.Configuration["CompanionUrl"] ?? "http://127.0.0.1:5055");
        builder.Services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
            {
                policy
                    .SetIsOriginAllowed(origin => origin.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase))
                    .AllowAnyHeader()
                    .AllowAnyMethod();
            });
        });
        builder.Services.AddSingleton<BuyerNumberService>();
        builder.Services.AddSingleton<LabelPrinterService>();
        builder.Services.AddSingleton<LabelRenderer>();
        builder.Services.AddSingleton<ShowStorageService>();
        builder.Services.AddSingleton<DesktopPauseService>();
        builder.Services.AddSingleton<BridgeAuthService>();
        // The "Licensing" configuration section feeds LicenseOptions. The named client below reads
        // ApiBaseUrl from it each time a client is created.
        builder.Services.Configure<LicenseOptions>(builder.Configuration.GetSection("Licensing"));
        builder.Services.AddHttpClient("StreamTagLicensing", (services, client) =>
        {
            var options = services.GetRequiredService<Microsoft.Extensions.Options.IOptions<LicenseOptions>>().Value;
            // BaseAddress is set only when a URL is configured. With no URL, the client has no
            // base address and relative requests through it cannot resolve.
            if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
            {
                client.BaseAddress = new Uri(options.ApiBaseUrl);
            }
            client.Timeout = TimeSpan.FromSeconds(15);
        });
        // Enums in endpoint JSON responses are written as their names rather than as numbers.
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            options.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
        });
        builder.Services.AddSingleton<LicenseStateStore>();
        builder.Services.AddSingleton<LicenseVerifier>();
        builder.Services.AddSingleton<LicenseService>();
        // Hosted services start with the host in app.StartAsync and stop in app.StopAsync, so
        // license refresh and update checks run in the background for as long as the tray stays
        // open.
        builder.Services.AddHostedService<LicenseRefreshWorker>();
        builder.Services.Configure<UpdateOptions>(builder.Configuration.GetSection("Updates"));
        builder.Services.AddHttpClient("StreamTagUpdates", client =>
        {
            // The update client gets a five-minute timeout, compared with fifteen seconds for the
            // licensing client.
            client.Timeout = TimeSpan.FromMinutes(5);
        });
        builder.Services.AddSingleton<UpdateService>();
        builder.Services.AddHostedService<UpdateWorker>();
        var app = builder.Build();
        // UseCors is registered before the authorization middleware. The CORS middleware answers
        // preflight requests itself, so an OPTIONS probe from the extension is not rejected with
        // 401 for lacking a pairing token.
        app.UseCors();

        app.Use(async (context, next) =>
        {
            // "/", "/health" and "/bridge/pair" stay reachable without authorization. An unpaired
            // extension needs them to find the service, learn that pairing is required, and
            // exchange a code for a token.
            var isExemptPath = context.Request.Path == "/"
                || context.Request.Path == "/health"
                || context.Request.Path == "/bridge/pair";

            if (isExemptPath || context.RequestServices
                .GetRequiredService<BridgeAuthService>()
                .IsAuthorized(context.Request))
            {
                await next();
                return;
            }

            // Rejected requests get 401 with pairingRequired = true, and next() is never called,
            // so no endpoint handler runs.
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new
            {
                error = "extension_pairing_required",
                pairingRequired = true
            });
        });

        // Captured by the /auction and /preview handlers. It holds the most recent event that
        // passed authorization, and it stays null until the first one arrives, which /preview
        // checks for.
        AuctionEndedEvent? latestAuction = null;

        app.MapGet("/", () =>
        {
            return "StreamTag Running!";
        });

        // /health skips the middleware's check but repeats it here. That way an unpaired caller
        // still gets a 200 that names the app and version and sets pairingRequired, without
        // exposing license, update or printer details.
        app.MapGet("/health", (
            LabelPrinterService printer,
            LicenseService licenses,
            DesktopPauseService pause,
            UpdateService updates,
            BridgeAuthService bridge,
            HttpRequest request) =>
        {
            if (!bridge.IsAuthorized(request))
            {
                return Results.Ok(new
                {
                    app = "StreamTag",
                    backendVersion = typeof(Program).Assembly.GetName().Version?.ToString(),
                    ok = false,
                    pairingRequired = true
                });
            }

            var license = licenses.GetSnapshot();
            var updateStatus = updates.GetStatus();
            // A required update takes precedence over the printer check: ok is false and the
            // printer is not queried at all.
            if (updateStatus.UpdateRequired)
            {
                return Results.Ok(new
                {
                    app = "StreamTag",
                    backendVersion = typeof(Program).Assembly.GetName().Version?.ToString(),
                    ok = false,
                    paused = pause.IsPaused,
                    updateRequired = true,
                    updateMessage = updateStatus.Message,
                    update = updateStatus,
                    license
                });
            }

            // Any exception from reading the default printer still produces a 200 response, with
            // ok = false and the exception message, so callers tell printer trouble apart from an
            // unreachable service.
            try
            {
                var info = printer.GetDefaultPrinterInfo();

                return Results.Ok(new
                {
                    app = "StreamTag",
                    backendVersion = typeof(Program).Assembly.GetName().Version?.ToString(),
                    ok = true,
                    paused = pause.IsPaused,
                    updateRequired = false,
                    update = updateStatus,
                    printer = info.Name,
                    printerProfile = info,
                    license
                });
            }
            catch (Exception ex)
            {
                return Results.Ok(new
                {
                    app = "StreamTag",
                    backendVersion = typeof(Program).Assembly.GetName().Version?.ToString(),
                    ok = false,
                    paused = pause.IsPaused,
                    updateRequired = false,
                    update = updateStatus,
                    printer = (string?)null,
                    error = ex.Message,
                    license
                });
            }
        });

        // Exchange returns null for a code it does not accept, which becomes 401. Otherwise the
        // token is returned for the extension to send on later requests.
        app.MapPost("/bridge/pair", (BridgePairRequest pair, BridgeAuthService bridge) =>
        {
            var token = bridge.Exchange(pair.Code);
            if (token is null)
                return Results.Json(
                    new { ok = false, error = "The pairing code is invalid or expired." },
                    statusCode: StatusCodes.Status401Unauthorized);

            return Results.Ok(new { ok = true, token });
        });

        app.MapGet("/update-status", (UpdateService updates) => Results.Ok(updates.GetStatus()));

        app.MapGet("/control", (DesktopPauseService pause) =>
            Results.Ok(new { paused = pause.IsPaused }));

        // The response echoes the value returned by SetPaused rather than the requested value.
        app.MapPost("/control/pause", (PauseRequest request, DesktopPauseService pause) =>
            Results.Ok(new { paused = pause.SetPaused(request.Paused) }));

        // Update and pause gates run before any file is written. A required update yields 426 and
        // a pause yields 423 Locked. Exceptions from SaveScreenshot become 400 with the message,
        // and only the file name of the saved path is returned.
        app.MapPost("/screenshot", (
            ScreenshotRequest screenshot,
            ShowStorageService showStorage,
            DesktopPauseService pause,
            UpdateService updates) =>
        {
            try
            {
                if (updates.IsUpdateRequired)
                {
                    return RequiredUpdateResult(updates);
                }

                if (pause.IsPaused)
                {
                    return Results.Json(new
                    {
                        ok = false,
                        paused = true,
                        error = "StreamTag Desktop is paused."
                    }, statusCode: StatusCodes.Status423Locked);
                }

                var path = showStorage.SaveScreenshot(
                    screenshot.ShowId,
                    screenshot.Username,
                    screenshot.LotNumber,
                    screenshot.ImageDataUrl,
                    screenshot.SellerUsername,
                    screenshot.ShowName);

                return Results.Ok(new
                {
                    ok = true,
                    file = Path.GetFileName(path)
                });
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new
                {
                    ok = false,
                    error = ex.Message
                });
            }
        });

        // Handles one forwarded WebSocket frame. The gate order is update, pause, license, then
        // frame shape and event type, then buyer and show extraction. After that come server
        // authorization with an offline fallback, local buyer-number bookkeeping, show folders,
        // label printing and logging. Each early exit returns before anything is printed or
        // stored.
        app.MapPost("/auction", async (
            JsonElement frame,
            BuyerNumberService buyerNumberService,
            LabelRenderer renderer,
            LabelPrinterService printer,
            ShowStorageService showStorage,
            LicenseService licenses,
            DesktopPauseService pause,
            UpdateService updates,
            HttpRequest request,
            CancellationToken cancellationToken) =>
        {
            try
            {
                if (updates.IsUpdateRequired)
                {
                    return RequiredUpdateResult(updates);
                }

                // A paused desktop returns 200 with paused = true rather than an error status, and
                // ignored = false tells the caller the frame was not judged irrelevant.
                if (pause.IsPaused)
                {
                    return Results.Ok(new
                    {
                        ok = false,
                        ignored = false,
                        paused = true,
                        reason = "desktop-paused"
                    });
                }

                // When the cached license snapshot does not allow printing, the handler refreshes
                // it once and reads it again before refusing, so a license renewed since the last
                // background refresh is picked up.
                var license = licenses.GetSnapshot();
                if (!license.CanPrint)
                {
                    await licenses.RefreshAsync(cancellationToken);
                    license = licenses.GetSnapshot();
                }

                if (!license.CanPrint)
                {
                    return Results.Json(new
                    {
                        ok = false,
                        licenseRequired = true,
                        error = license.Message,
                        license
                    }, statusCode: 402);
                }

                // The frame must be a JSON array of at least five elements. The handler reads
                // index 2 as the channel, index 3 as the event name and index 4 as the payload. An
                // example is ["x", "y", "commerce:abc", "auction_ended", { "product": {...} }].
                if (frame.ValueKind != JsonValueKind.Array || frame.GetArrayLength() < 5)
                {
                    return Results.BadRequest(new { ok = false, error = "Expected a Whatnot WebSocket array." });
                }

                // GetString throws if element 3 is not a string or null, and the outer catch turns
                // that into a 400.
                var eventName = frame[3].GetString();
                var isGiveaway = string.Equals(eventName, "giveaway_won", StringComparison.OrdinalIgnoreCase);
                // Only "auction_ended" and "giveaway_won" are processed, case-insensitively. Any
                // other event returns 200 with ignored = true so the extension can forward frames
                // without filtering them first.
                if (!string.Equals(eventName, "auction_ended", StringComparison.OrdinalIgnoreCase)
                    && !isGiveaway)
                {
                    return Results.Ok(new { ok = false, ignored = true, eventName });
                }

                var payload = frame[4];
                if (!payload.TryGetProperty("product", out var product)
                    || product.ValueKind != JsonValueKind.Object)
                {
                    return Results.BadRequest(new { ok = false, error = "The message does not contain a product object." });
                }

                var productStatus = ReadString(product, "status");
                // A missing status reads as null and is reported as "unknown". Anything other than
                // SOLD, in any letter case, is ignored rather than treated as an error.
                if (!string.Equals(productStatus, "SOLD", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.Ok(new
                    {
                        ok = false,
                        ignored = true,
                        reason = $"Product status was {productStatus ?? "unknown"}."
                    });
                }

                var buyer = ReadBuyer(product);
                if (string.IsNullOrWhiteSpace(buyer))
                {
                    return Results.BadRequest(new { ok = false, error = "Could not determine the buyer username." });
                }

                // For example, with no livestreamId and channel "commerce:12345", the show id is
                // "12345".
                var showId = ReadShowId(frame, product);
                if (string.IsNullOrWhiteSpace(showId))
                {
                    return Results.BadRequest(new { ok = false, error = "Could not determine the show ID." });
                }
                // bidCents stays null when there is no usable highest bid. Further down, null
                // becomes a price of 0, and 1250 becomes 12.50m.
                var bidCents = ReadHighestBidCents(product);
                var currency = ReadHighestBidCurrency(product);
                var rawItemName = ReadString(product, "name") ?? "Unnamed Item";
                // Item names are split into a cleaned name and a lot number. Both, plus the raw
                // name, are sent for authorization.
                var (cleanedItemName, parsedLotNumber) = ItemNameHelper.Parse(rawItemName);
                // ReadString yields null for a non-string id, so a numeric product id becomes an
                // empty event id.
                var eventId = ReadString(product, "id") ?? "";
                var listingId = ReadString(product, "listingId") ?? "";
                // Giveaways take their end time from product.giveaway.giveawayEndTime and auctions
                // from product.auctionEndTime. Either becomes DateTime.MinValue when missing.
                var endedAt = isGiveaway
                    ? ReadNestedTimeMs(product, "giveaway", "giveawayEndTime")
                    : ReadTimeMs(product, "auctionEndTime");
                // Auctions may assign a new local buyer number. A giveaway only looks up an
                // existing number for this buyer in this show, and otherwise uses 0. A giveaway's
                // local assignment is never marked new, so it never creates a buyer.
                var localAssignment = isGiveaway
                    ? (buyerNumberService.TryGetNumber(showId, buyer, out var existingGiveawayNumber)
                        ? new BuyerNumberAssignment(existingGiveawayNumber, false)
                        : new BuyerNumberAssignment(0, false))
                    : buyerNumberService.GetOrAssignNumber(showId, buyer);
                var authorizationRequest = new PrintEventAuthorizationRequest(
                    showId,
                    eventId,
                    isGiveaway ? "giveaway" : "auction",
                    buyer,
                    cleanedItemName,
                    rawItemName,
                    parsedLotNumber,
                    (bidCents ?? 0) / 100m,
                    ReadInt(product, "bidCount") ?? 0,
                    listingId,
                    endedAt,
                    localAssignment.Number);
                // The server's answer has two uses. Its Instruction is preferred, and
                // OfflineEligible decides whether the offline path may be used when no instruction
                // came back.
                var authorization = await licenses.AuthorizePrintAsync(authorizationRequest, cancellationToken);
                var authorizedInstruction = authorization.Instruction;
                var usedOfflineCache = false;
                // The offline path builds an instruction from the same request and the local
                // assignment. usedOfflineCache is set only if that call actually produced one.
                if (authorizedInstruction is null && authorization.OfflineEligible)
                {
                    authorizedInstruction = licenses.CreateOfflineInstruction(
                        authorizationRequest,
                        localAssignment.Number,
                        localAssignment.IsNew);
                    usedOfflineCache = authorizedInstruction is not null;
                }
                // The instruction must match the show, event id and event type that were
                // requested, whichever path produced it. A mismatched instruction is refused just
                // like a missing one. The refusal status is 503 when offline use was allowed but
                // still produced nothing, and 402 otherwise.
                if (authorizedInstruction is null
                    || authorizedInstruction.ShowId != showId
                    || authorizedInstruction.EventId != eventId
                    || authorizedInstruction.EventType != (isGiveaway ? "giveaway" : "auction"))
                {
                    return Results.Json(new
                    {
                        ok = false,
                        completed = false,
                        licenseRequired = true,
                        error = authorization.Error ?? "The sale could not be authorized by StreamTag."
                    }, statusCode: authorization.OfflineEligible
                        ? StatusCodes.Status503ServiceUnavailable
                        : StatusCodes.Status402PaymentRequired);
                }

                // Buyer numbers that came from the server are written into the local store so
                // later lookups and offline instructions agree with them. Offline results and a
                // number of 0 are not recorded.
                if (!usedOfflineCache && authorizedInstruction.BuyerNumber > 0)
                {
                    buyerNumberService.RecordAssignment(
                        showId,
                        authorizedInstruction.Buyer,
                        authorizedInstruction.BuyerNumber);
                }

                // The final number always comes from the instruction. The buyer counts as new if
                // either the local assignment or the server says so, but never for a giveaway.
                var assignment = new BuyerNumberAssignment(
                    authorizedInstruction.BuyerNumber,
                    !isGiveaway && (localAssignment.IsNew || authorizedInstruction.NewBuyer));
                // Seller and show-name headers are optional. They are URL-decoded and blank values
                // become null before they are used for folder names and logs.
                var sellerUsername = NormalizeHeaderValue(request.Headers["X-Whatnot-Seller"].FirstOrDefault());
                var showName = NormalizeHeaderValue(request.Headers["X-Whatnot-Show-Name"].FirstOrDefault());
                var showFolders = showStorage.EnsureShowFolders(showId, sellerUsername, showName);

                // Only a buyer new to this show is added to the show's buyer record, so repeat
                // wins by the same buyer do not add duplicate rows.
                if (!isGiveaway && assignment.IsNew)
                {
                    showStorage.RecordBuyer(showId, assignment.Number, buyer, sellerUsername, showName);
                }

                // The event is built from the authorized instruction rather than from the raw
                // frame, so labels and logs show the values that were approved.
                var auction = new AuctionEndedEvent
                {
                    IsGiveaway = isGiveaway,
                    ShowId = authorizedInstruction.ShowId,
                    Buyer = authorizedInstruction.Buyer,
                    BuyerNumber = authorizedInstruction.BuyerNumber,
                    Item = authorizedInstruction.Item,
                    FullItemName = authorizedInstruction.FullItemName,
                    LotNumber = authorizedInstruction.LotNumber,
                    Price = authorizedInstruction.Price,
                    BidCount = authorizedInstruction.BidCount,
                    AuctionId = authorizedInstruction.EventId,
                    ListingId = authorizedInstruction.ListingId,
                    AuctionEnd = authorizedInstruction.EndedAt.LocalDateTime
                };

                // Stored before printing, so /preview shows this event even if the printer then
                // fails.
                latestAuction = auction;

                var basketLabelPrinted = false;
                var itemLabelPrinted = false;
                string? printError = null;

                // Print failures are caught here and not by the outer handler, so the sale is
                // still logged and the response still reports completed = true with the error
                // message.
                try
                {
                    if (!isGiveaway && assignment.IsNew)
                    {
                        // A basket label is printed only for a new buyer in an auction. Its key
                        // combines the show id and buyer number, for example "basket:12345:7".
                        basketLabelPrinted = printer.PrintBasketLabelOnce(
                            $"basket:{auction.ShowId}:{auction.BuyerNumber}",
                            auction,
                            renderer);
                    }

                    // The item label key combines the record type, show id and event id, so a
                    // repeated frame for the same sale produces the same key, for example
                    // "auction:12345:abc".
                    itemLabelPrinted = printer.PrintOnce(
                        $"{(isGiveaway ? "giveaway" : "auction")}:{auction.ShowId}:{auction.AuctionId}",
                        auction,
                        renderer);
                }
                catch (Exception ex)
                {
                    printError = ex.Message;
                    Console.Error.WriteLine($"Print failed: {ex}");
                }

                // Logging runs whether printing succeeded or not, and it records both print flags
                // and any error.
                showStorage.LogAuction(
                    auction,
                    assignment.IsNew,
                    basketLabelPrinted,
                    itemLabelPrinted,
                    sellerUsername,
                    showName,
                    printError);

                // ok reflects only whether printing threw. licenseWarning carries the
                // authorization error only when the offline instruction was used. A buyer number
                // of 7 is shown as "USER 7", and 0 becomes null.
                return Results.Ok(new
                {
                    ok = printError is null,
                    completed = true,
                    recordType = isGiveaway ? "giveaway" : "auction",
                    licenseUsed = usedOfflineCache,
                    licenseWarning = usedOfflineCache ? authorization.Error : null,
                    printed = itemLabelPrinted,
                    printError,
                    newBuyer = assignment.IsNew,
                    basketLabelPrinted,
                    buyerNumber = auction.BuyerNumber > 0 ? $"USER {auction.BuyerNumber}" : null,
                    buyer = auction.Buyer,
                    item = auction.Item,
                    price = auction.Price,
                    currency,
                    lotNumber = auction.LotNumber,
                    bidCount = auction.BidCount,
                    auctionId = auction.AuctionId,
                    listingId = auction.ListingId,
                    showId = auction.ShowId,
                    sellerFolder = showFolders.SellerFolderName,
                    showFolder = showFolders.ShowFolderName,
                    endedAt = auction.AuctionEnd
                });
            }
            catch (Exception ex)
            {
                // Any failure outside the print block, such as an unexpected value type inside the
                // frame, is written to the console and returned as 400 with the exception message.
                Console.WriteLine(ex);

                return Results.BadRequest(new
                {
                    ok = false,
                    error = ex.Message
                });
            }
        });

        app.MapGet("/preview", () =>
        {
            if (latestAuction == null)
            {
                return Results.Content(
                    "<h2>No auction received yet.</h2>",
                    "text/html");
            }

            // The preview is a verbatim interpolated string, so literal CSS braces are doubled.
            // The buyer, item and lot values are HTML-encoded. The number slot shows the buyer
            // number, or "GIVVY" for a giveaway without one, or stays empty.
            var html = $@"<!DOCTYPE html>
<html>
<head>
    <meta charset=""utf-8"" />
    <title>Label Preview</title>

    <style>
        body {{
            margin: 0;
            padding: 30px;
            background: #dddddd;
            font-family: Arial, Helvetica, sans-serif;
        }}

        .label {{
    width: 360px;
    height: 240px;
    box-sizing: border-box;
    background: white;
    border: 2px solid black;
    padding: 12px 14px;
    display: grid;
    grid-template-rows: 90px 1fr;
}}

.header {{
    display: grid;
    grid-template-rows: 1fr auto;
    align-items: center;
    border-bottom: 2px solid black;
    padding-bottom: 6px;
}}

.basket-number {{
    font-size: 60px;
    font-weight: 900;
    line-height: 1;
    text-align: center;
}}

.username {{
    font-size: 18px;
    font-weight: 700;
    text-align: center;
    overflow: hidden;
    white-space: nowrap;
    text-overflow: ellipsis;
}}

.item-area {{
    display: grid;
    grid-template-rows: 1fr auto;
    align-items: center;
    padding: 10px 2px 6px;
    min-width: 0;
}}

.item-name {{
    font-size: 24px;
    font-weight: 700;
    line-height: 1.08;
    text-align: center;
    overflow: hidden;
    display: -webkit-box;
    -webkit-line-clamp: 3;
    -webkit-box-orient: vertical;
}}

.lot-number {{
    font-size: 28px;
    font-weight: 900;
    text-align: center;
    white-space: nowrap;
    line-height: 1;
}}

    </style>
</head>

<body>
    <div class=""label"">
        <div class=""header"">
            <div class=""basket-number"">{(latestAuction.BuyerNumber > 0 ? latestAuction.BuyerNumber.ToString() : latestAuction.IsGiveaway ? "GIVVY" : "")}</div>
            <div class=""username"">{WebUtility.HtmlEncode(latestAuction.Buyer)}</div>
        </div>

        <div class=""item-area"">
            <div class=""item-name"">{WebUtility.HtmlEncode(latestAuction.Item)}</div>
            <div class=""lot-number"">{WebUtility.HtmlEncode(latestAuction.LotNumber)}</div>
        </div>

    </div>
</body>
</html>";

            return Results.Content(html, "text/html");
        });

        // Prints a fixed sample label after the update and license checks. This path does not
        // check the pause state.
        app.MapPost("/print-test", (
            LabelRenderer renderer,
            LabelPrinterService printer,
            LicenseService licenses,
            UpdateService updates) =>
        {
            if (updates.IsUpdateRequired)
            {
                return RequiredUpdateResult(updates);
            }

            var license = licenses.GetSnapshot();
            if (!license.CanPrint)
            {
                return Results.Json(new
                {
                    ok = false,
                    licenseRequired = true,
                    error = license.Message,
                    license
                }, statusCode: 402);
            }

            var auction = new AuctionEndedEvent
            {
                BuyerNumber = 1,
                Buyer = "TestBuyer",
                Item = "Pokemon Pack",
                LotNumber = "#42"
            };

            // A fresh GUID goes into every test key, so no two test prints share a key.
            var eventKey = $"test:{Guid.NewGuid():N}";
            var success = printer.PrintOnce(eventKey, auction, renderer);

            var info = printer.GetDefaultPrinterInfo();

            // ok is always true here. Whether the label actually printed is reported separately in
            // printed.
            return Results.Ok(new
            {
                ok = true,
                printed = success,
                buyerNumber = 1,
                templateSize = $"{info.WidthMm:0.#} x {info.HeightMm:0.#} mm",
                printer = info.Name,
                printerProfile = info
            });
        });

        app.MapGet("/license/status", (LicenseService licenses) =>
            Results.Ok(licenses.GetSnapshot()));

        // The response reports whether the refresh call succeeded together with the snapshot read
        // right after it, so the caller sees the resulting state either way.
        app.MapPost("/license/refresh", async (LicenseService licenses, CancellationToken cancellationToken) =>
            Results.Ok(new
            {
                refreshed = await licenses.RefreshAsync(cancellationToken),
                license = licenses.GetSnapshot()
            }));

        app.MapPost("/license/signout", (LicenseService licenses) =>
        {
            licenses.SignOut();
            return Results.Ok(licenses.GetSnapshot());
        });

        // A null activation response is reported as 503: services unconfigured or unavailable.
        app.MapPost("/license/activate", async (LicenseService licenses, CancellationToken cancellationToken) =>
        {
            var response = await licenses.BeginActivationAsync(cancellationToken);
            return response is null
                ? Results.Json(new
                {
                    ok = false,
                    error = "StreamTag account services are not configured or unavailable."
                }, statusCode: 503)
                : Results.Ok(new
                {
                    ok = true,
                    response
                });
        });

        // A null checkout URL becomes 400 with a sign-in message.
        app.MapPost("/license/checkout", async (LicenseService licenses, CancellationToken cancellationToken) =>
        {
            var url = await licenses.BeginCheckoutAsync(cancellationToken);
            return url is null
                ? Results.Json(new
                {
                    ok = false,
                    error = "Sign in before starting a subscription."
                }, statusCode: 400)
                : Results.Ok(new
                {
                    ok = true,
                    url
                });
        });

        // The redeem result decides the status. Success returns the expiry and a fresh snapshot,
        // and failure returns 400 with the service's error text.
        app.MapPost("/license/redeem", async (
            RedeemAccessCodeRequest request,
            LicenseService licenses,
            CancellationToken cancellationToken) =>
        {
            var response = await licenses.RedeemAccessCodeAsync(request.Code, cancellationToken);
            return response.Success
                ? Results.Ok(new
                {
                    ok = true,
                    response.ExpiresAt,
                    license = licenses.GetSnapshot()
                })
                : Results.Json(new
                {
                    ok = false,
                    error = response.Error
                }, statusCode: 400);
        });

        // A null portal URL becomes 400, reported as needing a paid subscription.
        app.MapPost("/license/portal", async (LicenseService licenses, CancellationToken cancellationToken) =>
        {
            var url = await licenses.BeginPortalAsync(cancellationToken);
            return url is null
                ? Results.Json(new
                {
                    ok = false,
                    error = "A paid subscription is required before opening billing management."
                }, statusCode: 400)
                : Results.Ok(new
                {
                    ok = true,
                    url
                });
        });

        // A null referral status becomes 401, reported as needing sign-in.
        app.MapPost("/license/referrals", async (LicenseService licenses, CancellationToken cancellationToken) =>
        {
            var status = await licenses.GetReferralStatusAsync(cancellationToken);
            return status is null
                ? Results.Json(new
                {
                    ok = false,
                    error = "Sign in to use referrals."
                }, statusCode: 401)
                : Results.Ok(new
                {
                    ok = true,
                    referral = status
                });
        });

        // StartAsync returns once the server is listening, so Main can go on to start the tray
        // instead of blocking the way Run would.
        await app.StartAsync();

        // RunContinuationsAsynchronously stops the code after "await trayClosed.Task", including
        // StopAsync, from running inline on the tray thread when the thread completes the task.
        var trayClosed = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Windows Forms needs its own thread with a message loop. Application.Run blocks on this
        // thread until the tray context exits the loop.
        var trayThread = new Thread(() =>
        {
            try
            {
                System.Windows.Forms.Application.SetHighDpiMode(
                    System.Windows.Forms.HighDpiMode.SystemAware);
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

                // The tray receives the host lifetime and the shared singleton services, so its
                // actions work on the same pause, pairing, printer and update state that the
                // endpoints use.
                using var trayContext = new StreamTagTrayApplicationContext(
                    app.Lifetime,
                    app.Services.GetRequiredService<LabelPrinterService>(),
                    app.Services.GetRequiredService<DesktopPauseService>(),
                    app.Services.GetRequiredService<BridgeAuthService>(),
                    app.Services.GetRequiredService<UpdateService>());
                System.Windows.Forms.Application.Run(trayContext);
            }
            finally
            {
                // The task is completed in finally, so the host is stopped even if the tray setup
                // or message loop throws.
                trayClosed.TrySetResult();
            }
        })
        {
            // A foreground thread keeps the process alive while the tray runs, independent of
            // Main's await.
            IsBackground = false,
            Name = "StreamTag System Tray"
        };
        if (OperatingSystem.IsWindows())
        {
            // Windows Forms needs a single-threaded apartment. The apartment state can only be set
            // before the thread starts, which is why this precedes Start.
            trayThread.SetApartmentState(ApartmentState.STA);
        }
        trayThread.Start();

        await trayClosed.Task;
        await app.StopAsync();
    }

    /// <summary>
    /// Builds the 426 response shared by the screenshot, auction and print-test endpoints. It falls
    /// back to a generic reason and message when the update status leaves them null.
    /// </summary>
    private static IResult RequiredUpdateResult(UpdateService updates)
    {
        var status = updates.GetStatus();
        return Results.Json(new
        {
            ok = false,
            licenseRequired = false,
            paused = false,
            updateRequired = true,
            reason = status.Reason ?? "update-required",
            error = status.Message ?? "StreamTag must be updated before continuing.",
            update = status
        }, statusCode: StatusCodes.Status426UpgradeRequired);
    }

    /// <summary>
    /// The purchaser's username wins when present and not blank. Otherwise the highest bidder's
    /// username is used, and that can itself be null if the field is missing or not a string.
    /// </summary>
    private static string? ReadBuyer(JsonElement product)
    {
        if (product.TryGetProperty("purchaserUser", out var purchaser)
            && purchaser.ValueKind == JsonValueKind.Object)
        {
            var username = ReadString(purchaser, "username");
            if (!string.IsNullOrWhiteSpace(username))
            {
                return username;
            }
        }

        if (product.TryGetProperty("highestBid", out var highestBid)
            && highestBid.ValueKind == JsonValueKind.Object
            && highestBid.TryGetProperty("user", out var bidder)
            && bidder.ValueKind == JsonValueKind.Object)
        {
            return ReadString(bidder, "username");
        }

        return null;
    }

    /// <summary>
    /// The product's livestreamId is tried first. If it is missing or blank, the show id is
    /// whatever follows a case-insensitive "commerce:" prefix on the frame's channel string, and it
    /// is null otherwise.
    /// </summary>
    private static string? ReadShowId(JsonElement frame, JsonElement product)
    {
        var livestreamId = ReadString(product, "livestreamId");
        if (!string.IsNullOrWhiteSpace(livestreamId))
        {
            return livestreamId;
        }

        var channel = frame[2].ValueKind == JsonValueKind.String
            ? frame[2].GetString()
            : null;
        const string commercePrefix = "commerce:";
        return channel is not null
            && channel.StartsWith(commercePrefix, StringComparison.OrdinalIgnoreCase)
                ? channel[commercePrefix.Length..]
                : null;
    }

    /// <summary>
    /// The cents come from highestBid.priceCents when it is a whole number, otherwise from
    /// highestBid.price.amount. If neither is present, or there is no highest bid object, the
    /// result is null.
    /// </summary>
    private static int? ReadHighestBidCents(JsonElement product)
    {
        if (!product.TryGetProperty("highestBid", out var highestBid)
            || highestBid.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var cents = ReadInt(highestBid, "priceCents");
        if (cents.HasValue)
        {
            return cents;
        }

        return highestBid.TryGetProperty("price", out var price)
            && price.ValueKind == JsonValueKind.Object
                ? ReadInt(price, "amount")
                : null;
    }

    /// <summary>
    /// The currency falls back to "USD" whenever the highest bid, its price object or the currency
    /// string is missing.
    /// </summary>
    private static string ReadHighestBidCurrency(JsonElement product)
    {
        return product.TryGetProperty("highestBid", out var highestBid)
            && highestBid.ValueKind == JsonValueKind.Object
            && highestBid.TryGetProperty("price", out var price)
            && price.ValueKind == JsonValueKind.Object
                ? ReadString(price, "currency") ?? "USD"
                : "USD";
    }

    /// <summary>
    /// A missing property or a non-string value both yield null, so numbers and objects are never
    /// converted to text.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// Only JSON numbers that fit in an int are returned. Values such as 12.5 or 3000000000 make
    /// TryGetInt32 fail and give null.
    /// </summary>
    private static int? ReadInt(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var result))
        {
            return null;
        }

        return result;
    }

    /// <summary>
    /// The value is read as Unix milliseconds and converted to machine-local time. If it is
    /// missing, not a number, or not an integer, the result is DateTime.MinValue.
    /// </summary>
    private static DateTime ReadTimeMs(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var milliseconds)
                ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).LocalDateTime
                : DateTime.MinValue;
    }

    /// <summary>
    /// Null, empty or whitespace headers become null. Percent-escapes are decoded, so "My%20Show"
    /// becomes "My Show", and if decoding throws, the raw header value is kept.
    /// </summary>
    private static string? NormalizeHeaderValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            return Uri.UnescapeDataString(value);
        }
        catch
        {
            return value;
        }
    }

    /// <summary>
    /// Returns DateTime.MinValue when the named child object is missing or not an object. Otherwise
    /// it reads the millisecond timestamp from that object.
    /// </summary>
    private static DateTime ReadNestedTimeMs(
        JsonElement element,
        string objectPropertyName,
        string timePropertyName)
    {
        if (!element.TryGetProperty(objectPropertyName, out var nested)
            || nested.ValueKind != JsonValueKind.Object)
        {
            return DateTime.MinValue;
        }

        return ReadTimeMs(nested, timePropertyName);
    }
}

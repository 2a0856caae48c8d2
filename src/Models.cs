/// <summary>
/// Request bodies for a buyer screenshot with show and lot details, and for setting the pause flag.
/// </summary>
public sealed record ScreenshotRequest(
    string ShowId,
    string SellerUsername,
    string ShowName,
    string Username,
    string LotNumber,
    string ImageDataUrl);

public sealed record PauseRequest(bool Paused);

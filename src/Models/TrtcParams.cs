namespace Trtc.Models;

/// <summary>
/// The start parameters that the host passes as the program's first argument, as JSON.
/// </summary>
public class TrtcParams
{
    public uint SdkAppId { get; set; }

    public string UserId { get; set; } = "";

    public string UserSig { get; set; } = "";

    public string RoomId { get; set; } = "";

    public string StreamId { get; set; } = "";

    public CaptureRect CaptureRect { get; set; } = new();
}

public record CaptureRect
{
    public int Left { get; set; }

    public int Top { get; set; }

    public int Right { get; set; }

    public int Bottom { get; set; }
}

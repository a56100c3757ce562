/*
 * Holds video encoding settings, with defaults of 0 minimum bitrate, 20 fps and 1500 bitrate.
 */
namespace TRTCScreenLive;

public class VideoEncodeParam
{
    public uint MinVideoBitrate { get; set; }

    public uint VideoFps { get; set; } = 20;

    public uint VideoBitrate { get; set; } = 1500;
}

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Trtc.Models;

// The bodies of the host's IPC commands.

[JsonConverter(typeof(StringEnumConverter))]
public enum AudioDeviceType
{
    Microphone,
    Speaker
}

public record AudioDeviceInfo
{
    public AudioDeviceType DeviceType { get; set; }

    public string Pid { get; set; } = "";
}

/// <summary>
/// FilePath is the audio file that the speaker test plays.
/// </summary>
public record AudioDeviceTestArgs(AudioDeviceType DeviceType, string FilePath);

/// <summary>
/// A local track is heard here only and is not published.
/// </summary>
public record PlayMusicArgs(string Path, bool IsLocal);

public enum ShareWindowChangeType
{
    Add,
    Remove,
    RemoveAll
}

public class ShareWindowChangedEventArgs
{
    public ShareWindowChangeType ChangeType { get; set; }

    public List<long> Windows { get; set; } = [];
}

public record UpdateScreenCaptureRectInfo(CaptureRect? CaptureRect);

public record MuteLocalAudioInfo(bool Mute);

public record MuteScreenCaptureInfo(bool Mute);

using Sytazo.IO;
using Trtc.Models;

namespace TRTCScreenLive;

/// <summary>
/// Set by the start; callers go on without what is not set.
/// </summary>
public static class Collections
{
    public static TrtcScreenLiveMonitor? Monitor { get; set; }
}

/// <summary>
/// Records and logs the last capture rect, encode parameters and audio device of the session.
/// </summary>
public class TrtcScreenLiveMonitor
{
    public CaptureRect? CaptureRect { get; private set; }

    public string? Resolution { get; private set; }

    public VideoEncodeParam? VideoEncodeParam { get; private set; }

    public AudioDeviceInfo? AudioDeviceInfo { get; private set; }

    public void UpdateCaptureRect(CaptureRect captureRect)
    {
        CaptureRect = captureRect;
        Log.Info($"[Monitor] 推屏区域 : {captureRect}");
    }

    public void UpdateCaptureVideoEncodeParam(string resolution, VideoEncodeParam videoEncodeParam)
    {
        Resolution = resolution;
        VideoEncodeParam = videoEncodeParam;
        Log.Info($"[Monitor] 编码参数 : 分辨率 {resolution}，帧率 {videoEncodeParam.VideoFps}，码率 {videoEncodeParam.VideoBitrate}，最低码率 {videoEncodeParam.MinVideoBitrate}");
    }

    public void UpdateAudioDeviceInfo(AudioDeviceInfo audioDeviceInfo)
    {
        AudioDeviceInfo = audioDeviceInfo;
        Log.Info($"[Monitor] 音频设备 : {audioDeviceInfo}");
    }
}

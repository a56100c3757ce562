using ManageLiteAV;
using Sytazo.IO;
using Trtc.Models;

namespace TRTCScreenLive;

public record AudioDevicePeekChangedArgs(AudioDeviceType DeviceType, uint Peek);

/// <summary>
/// The SDK callback that the provider registers: it logs entering and leaving the room and raises each
/// test volume that the SDK reports during a microphone or speaker test.
/// </summary>
public class TrtcCloudCallback : ITRTCCloudCallback
{
    /// <summary>
    /// The callbacks handled here do not call back into the cloud.
    /// </summary>
    public TrtcCloudCallback(ITRTCCloud trtcCloud)
    {
    }

    public event EventHandler<AudioDevicePeekChangedArgs>? AudioDeviceTestPeekChanged;

    public void onEnterRoom(int result) => Log.Info($"[TRTC] 进入房间 : 结果 {result}");

    public void onExitRoom(int reason) => Log.Info($"[TRTC] 离开房间 : 原因 {reason}");

    public void onTestMicVolume(uint volume) =>
        AudioDeviceTestPeekChanged?.Invoke(this, new AudioDevicePeekChangedArgs(AudioDeviceType.Microphone, volume));

    public void onTestSpeakerVolume(uint volume) =>
        AudioDeviceTestPeekChanged?.Invoke(this, new AudioDevicePeekChangedArgs(AudioDeviceType.Speaker, volume));
}

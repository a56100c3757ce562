/*
 * Drives the shared TRTC cloud instance for a screen-sharing live stream. StartScreenPublish
 * enters a room in the live scene, selects the main screen with a capture rectangle, and starts
 * capturing and publishing at 1280x720. StopScreenPublish stops capture and publishing, then
 * leaves the room. The same instance also serves muting, excluded windows, device selection,
 * background music and microphone and speaker tests; the last of these run on thread-pool tasks,
 * with a device manager disposed after each call. Applied settings are also reported to
 * Collections.Monitor when it is set, and Dispose ends with destroying the shared instance.
 */
using ManageLiteAV;
using Trtc.Models;

namespace TRTCScreenLive;

public class TrtcScreenLiveProvider : IDisposable
{
    private readonly ITRTCCloud _trtcCloud;
    private readonly TrtcCloudCallback _cloudCallback;
    /// <summary>
    /// The main-screen source is looked up on the first capture-rectangle change and then reused;
    /// when no main screen is found it stays null and is looked up again on the next change.
    /// </summary>
    private TRTCScreenCaptureSourceInfo? _sourceInfo;
    /// <summary>
    /// Kept as a field because the SDK takes the rectangle by reference.
    /// </summary>
    private RECT _rect;
    /// <summary>
    /// Thumbnail and icon sizes of 192x108, requested when listing capture sources; these are
    /// fields so they can be passed by reference.
    /// </summary>
    private SIZE _iconSize = new() { cx = 192, cy = 108 };
    private SIZE _thumbSize = new() { cx = 192, cy = 108 };

    public TrtcScreenLiveProvider()
    {
        _trtcCloud = ITRTCCloud.getTRTCShareInstance();
        _cloudCallback = new TrtcCloudCallback(_trtcCloud);
        _trtcCloud.addCallback(_cloudCallback);
        Sytazo.IO.Log.Info("[TRTC] SDK version : " + _trtcCloud.getSDKVersion());
    }

    /// <summary>
    /// Subscriptions go straight to the callback object, so device-test peak levels reach
    /// subscribers without this class storing them.
    /// </summary>
    public event EventHandler<AudioDevicePeekChangedArgs>? AudioDeviceTestPeekChanged
    {
        add => _cloudCallback.AudioDeviceTestPeekChanged += value;
        remove => _cloudCallback.AudioDeviceTestPeekChanged -= value;
    }

    public void StartScreenPublish(TrtcParams startArgument)
    {
        var enterRoomParams = TrtcParamsFactory.GetEnterRoomParams(startArgument, false);
        Sytazo.IO.Log.Info($"[TRTC] 获取准备进房参数 : 应用 ID {enterRoomParams.sdkAppId}，用户 ID {enterRoomParams.userId}，房间号 {enterRoomParams.strRoomId}，角色 {enterRoomParams.role}");
        // Order matters: the room is entered, after the default audio and encoder setup, before
        // the capture target is chosen and publishing starts. A default VideoEncodeParam gives a
        // minimum bitrate of 0, a bitrate of 1500 and 20 fps.
        EnterRoom(ref enterRoomParams);
        SetScreenCaptureParams(startArgument.CaptureRect);
        StartPublishingScreenCapture(startArgument.StreamId, new VideoEncodeParam());
    }

    public void StopScreenPublish()
    {
        // Capture and publishing stop before the room is left.
        StopPublishingScreenCapture();
        ExitRoom();
    }

    public void MuteLocalAudio(bool mute)
    {
        // Muting sets the capture volume to 0 instead of stopping the microphone; unmuting always
        // restores 100, not any earlier volume.
        _trtcCloud.setAudioCaptureVolume(mute ? 0 : 100);
    }

    public void MuteScreenCapture(bool mute)
    {
        if (mute) _trtcCloud.pauseScreenCapture();
        else _trtcCloud.resumeScreenCapture();
    }

    public void UpdateScreenCaptureRect(CaptureRect rect)
    {
        SetScreenCaptureParams(rect);
    }

    public void AddExcludedShareWindows(List<long> windows)
    {
        // Each 64-bit value is converted to an IntPtr window handle; an empty list makes no SDK
        // calls.
        windows.ForEach(hWnd => _trtcCloud.addExcludedShareWindow(new IntPtr(hWnd)));
    }

    public void RemoveExcludedShareWindows(List<long> windows)
    {
        windows.ForEach(hWnd => _trtcCloud.removeExcludedShareWindow(new IntPtr(hWnd)));
    }

    public void RemoveAllExcludedShareWindows()
    {
        _trtcCloud.removeAllExcludedShareWindow();
    }

    private void EnterRoom(ref TRTCParams @params)
    {
        // The default audio and encoder setup runs before enterRoom, and the scene is always live.
        SetDefaultMode();
        var appScene = TRTCAppScene.TRTCAppSceneLIVE;
        _trtcCloud.enterRoom(ref @params, appScene);
        Sytazo.IO.Log.Info($"[TRTC] 进房 : 应用场景 {appScene}");
    }

    private void ExitRoom()
    {
        _trtcCloud.exitRoom();
    }

    private void SetScreenCaptureParams(CaptureRect captureRect)
    {
        // The monitor receives the requested rectangle before the SDK call is made.
        Collections.Monitor?.UpdateCaptureRect(captureRect);
        _sourceInfo ??= GetScreenCaptureSourceInfo();
        // The edges are copied one-to-one, so Left 0, Top 0, Right 1920, Bottom 1080 becomes a
        // RECT with those same values.
        _rect = new RECT()
        {
            left = captureRect.Left,
            top = captureRect.Top,
            right = captureRect.Right,
            bottom = captureRect.Bottom
        };
        // The SDK's highlight border around the captured area is turned off.
        var property = new TRTCScreenCaptureProperty()
        {
            enableHighLight = false
        };
        _trtcCloud.selectScreenCaptureTarget(ref _sourceInfo, ref _rect, ref property);
    }

    private TRTCScreenCaptureSourceInfo? GetScreenCaptureSourceInfo()
    {
        // May return null, in which case no source is chosen.
        var sourceList = _trtcCloud.getScreenCaptureSources(ref _thumbSize, ref _iconSize);
        if (sourceList == null)
        {
            return null;
        }

        var count = sourceList.getCount();
        try
        {
            // Returns the first entry that is both a whole screen and the main screen; windows and
            // secondary screens are skipped.
            for (uint i = 0; i < count; i++)
            {
                var source = sourceList.getSourceInfo(i);
                if (source.type == TRTCScreenCaptureSourceType.TRTCScreenCaptureSourceTypeScreen &&
                    source.isMainScreen) return source;
            }

            return null;
        }
        finally
        {
            // The list is released on every path, including the early return from inside the loop.
            sourceList.release();
        }
    }

    private void StartPublishingScreenCapture(string streamId, VideoEncodeParam videoEncodeParam,
        TRTCVideoStreamType streamType = TRTCVideoStreamType.TRTCVideoStreamTypeBig)
    {
        // The monitor is given "1280x720", matching the fixed resolution below; only the bitrates
        // and fps come from the argument.
        Collections.Monitor?.UpdateCaptureVideoEncodeParam("1280x720", videoEncodeParam);
        var encParam = new TRTCVideoEncParam
        {
            videoResolution = TRTCVideoResolution.TRTCVideoResolution_1280_720,
            minVideoBitrate = videoEncodeParam.MinVideoBitrate,
            videoBitrate = videoEncodeParam.VideoBitrate,
            videoFps = videoEncodeParam.VideoFps,
        };
        // Capture starts on the given stream type first, and then that same stream type is
        // published under streamId.
        _trtcCloud.startScreenCapture(IntPtr.Zero, streamType, encParam);
        _trtcCloud.startPublishing(streamId, streamType);
    }

    private void StopPublishingScreenCapture()
    {
        _trtcCloud.stopScreenCapture();
        _trtcCloud.stopPublishing();
    }

    private void SetDefaultMode()
    {
        // Turns off the camera preview, starts the microphone at speech quality and system audio
        // loopback with a null argument, and disables automatic receiving of remote audio and
        // video.
        _trtcCloud.stopLocalPreview();
        _trtcCloud.startLocalAudio(TRTCAudioQuality.TRTCAudioQualitySpeech);
        _trtcCloud.startSystemAudioLoopback(null);
        _trtcCloud.setDefaultStreamRecvMode(false, false);
        // The experimental call sets encoder values that mirror the publish settings: 1280x720, 20
        // fps, a bitrate of 1500 and a minimum bitrate of 0.
        const string jsonStr =
            """
            {
                "api":"setVideoEncodeParamEx",
                "params":{
                    "codecType":1,                         
                    "softwareCodecParams":{       
                        "profile":1,                     
                        "enableRealTime":0        
                    },
                    "videoWidth":1280,         
                    "videoHeight":720,        
                    "videoFps":20,
                    "videoBitrate":1500,       
                    "minVideoBitrate":0,     
                    "streamType":0,             
                    "rcMethod":2          
                }
            }
            """;
        _trtcCloud.callExperimentalAPI(jsonStr);
    }

    public Task<bool> SetLiveAudioDeviceAsync(AudioDeviceInfo info)
    {
        // The monitor is updated on the caller's thread before the device is set, so it records
        // the request even when setting the device fails.
        Collections.Monitor?.UpdateAudioDeviceInfo(info);
        return Task.Run(() =>
        {
            var deviceType = TrtcParamsFactory.GetTXMediaDeviceType(info.DeviceType);
            using var dm = _trtcCloud.getDeviceManager();
            // The SDK returns 0 on success; any other code becomes false.
            var result = dm.setCurrentDevice(deviceType, info.Pid) == 0;
            Sytazo.IO.Log.Info($"设置直播使用的设备，设备类型：{info.DeviceType} 设备Id：{info.Pid}. 设置结果：{result}.");
            return result;
        });
    }

    public void PlayMusic(string path, bool isLocal)
    {
        // Runs as a task the caller cannot await, so no result or error comes back.
        Task.Run(() =>
        {
            var mgr = _trtcCloud.getAudioEffectManager();
            // Music id 0 is stopped and then reused, so a new track replaces the previous one
            // instead of playing over it.
            mgr.stopPlayMusic(0);
            var musicParam = new AudioMusicParam(0, path)
            {
                publish = !isLocal,
                loopCount = 0
            };
            mgr.startPlayMusic(musicParam);
        });
    }

    /// <summary>
    /// 开始麦克风测试
    /// </summary>
    public Task<bool> StartMicrophoneDeviceTestAsync()
    {
        return Task.Run(() =>
        {
            using var dm = _trtcCloud.getDeviceManager();
            // 200 is passed as the test's interval argument; a return code of 0 means success.
            return dm.startMicDeviceTest(200) == 0;
        });
    }

    /// <summary>
    /// 停止麦克风测试
    /// </summary>
    public Task<bool> StopMicrophoneDeviceTestAsync()
    {
        return Task.Run(() =>
        {
            using var dm = _trtcCloud.getDeviceManager();
            return dm.stopMicDeviceTest() == 0;
        });
    }

    /// <summary>
    /// 开始扬声器测试，播放指定路径音频。
    /// </summary>
    public Task<bool> StartSpeakerDeviceTestAsync(string filePath)
    {
        return Task.Run(() =>
        {
            using var dm = _trtcCloud.getDeviceManager();
            var result = dm.startSpeakerDeviceTest(filePath) == 0;
            Sytazo.IO.Log.Info($"开始扬声器测试，调用结果：{result}.");
            return result;
        });
    }

    /// <summary>
    /// 结束扬声器测试
    /// </summary>
    public Task<bool> StopSpeakerDeviceTestAsync()
    {
        return Task.Run(() =>
        {
            using var dm = _trtcCloud.getDeviceManager();
            var result = dm.stopSpeakerDeviceTest() == 0;
            Sytazo.IO.Log.Info($"停止扬声器测试，调用结果：{result}.");
            return result;
        });
    }

    public void Dispose()
    {
        // Publishing stops and the room is left before the callback is removed and the shared
        // instance is destroyed; no member may be used after this call.
        StopScreenPublish();
        _trtcCloud.removeCallback(_cloudCallback);
        ITRTCCloud.destroyTRTCShareInstance();
    }
}

// A plain stand-in for the TRTC SDK's .NET wrapper (ManageLiteAV), which is not to be had here: no cloud
// service, screen or audio device stands behind it. It holds only the types and members that the program
// calls, in the SDK's names, prints one line "[TRTC] <call> <arguments>" for each call, keeps the excluded
// windows and the running device tests, and raises the callbacks that the SDK would. It has one screen
// source, the main screen.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace ManageLiteAV;

public enum TRTCAppScene { TRTCAppSceneLIVE }

public enum TRTCRoleType { TRTCRoleAnchor, TRTCRoleAudience }

public enum TRTCAudioQuality { TRTCAudioQualitySpeech }

public enum TRTCVideoStreamType { TRTCVideoStreamTypeBig }

public enum TRTCVideoResolution { TRTCVideoResolution_1280_720 }

public enum TRTCScreenCaptureSourceType { TRTCScreenCaptureSourceTypeScreen }

public enum TXMediaDeviceType { TXMediaDeviceTypeMic, TXMediaDeviceTypeSpeaker }

public record struct TRTCParams
{
    public uint sdkAppId;
    public string? userId, userSig, strRoomId;
    public TRTCRoleType role;
}

public record struct RECT
{
    public int left, top, right, bottom;
}

public record struct SIZE
{
    public int cx, cy;
}

public record struct TRTCScreenCaptureProperty
{
    public bool enableHighLight;
}

public record struct TRTCVideoEncParam
{
    public TRTCVideoResolution videoResolution;
    public uint minVideoBitrate, videoBitrate, videoFps;
}

public record TRTCScreenCaptureSourceInfo(TRTCScreenCaptureSourceType type, bool isMainScreen);

public record AudioMusicParam(int id, string path)
{
    public bool publish;
    public int loopCount;
}

public interface ITRTCCloudCallback
{
    void onEnterRoom(int result);
    void onExitRoom(int reason);
    void onTestMicVolume(uint volume);
    void onTestSpeakerVolume(uint volume);
}

public class ITRTCScreenCaptureSourceList
{
    public uint getCount() => 1;

    public TRTCScreenCaptureSourceInfo getSourceInfo(uint index) =>
        new(TRTCScreenCaptureSourceType.TRTCScreenCaptureSourceTypeScreen, true);

    public void release() => ITRTCCloud.Print([]);
}

public class ITRTCCloud
{
    private static ITRTCCloud? _shareInstance;
    private readonly List<ITRTCCloudCallback> _callbacks = [];
    private readonly HashSet<IntPtr> _excludedWindows = [];
    private readonly ITXDeviceManager _deviceManager;

    private ITRTCCloud()
    {
        _deviceManager = new ITXDeviceManager(this);
    }

    internal static void Print(object?[] arguments, [CallerMemberName] string call = "") =>
        Console.WriteLine($"[TRTC] {call} {string.Join(" ", arguments)}");

    /// <summary>
    /// Callbacks come from the SDK's own threads too.
    /// </summary>
    internal void Raise(Action<ITRTCCloudCallback> callback)
    {
        lock (_callbacks) _callbacks.ForEach(callback);
    }

    public static ITRTCCloud getTRTCShareInstance() => _shareInstance ??= new ITRTCCloud();

    public static void destroyTRTCShareInstance()
    {
        Print([]);
        _shareInstance = null;
    }

    /// <summary>
    /// The real SDK returns its version string; this stub always returns the same fixed text.
    /// </summary>
    public string getSDKVersion() => "stand-in";

    public void addCallback(ITRTCCloudCallback callback)
    {
        Print([]);
        lock (_callbacks) _callbacks.Add(callback);
    }

    public void removeCallback(ITRTCCloudCallback callback)
    {
        Print([]);
        lock (_callbacks) _callbacks.Remove(callback);
    }

    public void enterRoom(ref TRTCParams @params, TRTCAppScene scene)
    {
        Print([@params, scene]);
        // In the real SDK onEnterRoom comes later from the SDK's own thread, with a positive
        // elapsed time in milliseconds on success or a negative error code on failure; this stub
        // raises it at once, on the calling thread, with 0.
        Raise(callback => callback.onEnterRoom(0));
    }

    public void exitRoom()
    {
        Print([]);
        // The real SDK raises onExitRoom later, once the room has been left; this stub raises it
        // at once, on the calling thread.
        Raise(callback => callback.onExitRoom(0));
    }

    public void stopLocalPreview() => Print([]);

    public void startLocalAudio(TRTCAudioQuality quality) => Print([quality]);

    public void startSystemAudioLoopback(string? deviceName) => Print([deviceName]);

    public void setDefaultStreamRecvMode(bool autoRecvAudio, bool autoRecvVideo) =>
        Print([autoRecvAudio, autoRecvVideo]);

    public void callExperimentalAPI(string jsonStr) => Print([JsonNode.Parse(jsonStr)?.ToJsonString()]);

    public void setAudioCaptureVolume(int volume) => Print([volume]);

    /// <summary>
    /// This stub lists one source, the main screen, and ignores both sizes; the real SDK enumerates
    /// the screens and windows that can be shared, with their thumbnails and icons.
    /// </summary>
    public ITRTCScreenCaptureSourceList getScreenCaptureSources(ref SIZE thumbSize, ref SIZE iconSize)
    {
        Print([thumbSize, iconSize]);
        return new ITRTCScreenCaptureSourceList();
    }

    public void selectScreenCaptureTarget(ref TRTCScreenCaptureSourceInfo? source, ref RECT rect,
        ref TRTCScreenCaptureProperty property) =>
        Print([source, rect, property]);

    public void startScreenCapture(IntPtr rendHwnd, TRTCVideoStreamType streamType, TRTCVideoEncParam encParam) =>
        Print([rendHwnd, streamType, encParam]);

    public void pauseScreenCapture() => Print([]);

    public void resumeScreenCapture() => Print([]);

    public void stopScreenCapture() => Print([]);

    public void startPublishing(string streamId, TRTCVideoStreamType streamType) =>
        Print([streamId, streamType]);

    public void stopPublishing() => Print([]);

    public void addExcludedShareWindow(IntPtr window)
    {
        _excludedWindows.Add(window);
        Print([window, ExcludedShareWindows]);
    }

    public void removeExcludedShareWindow(IntPtr window)
    {
        _excludedWindows.Remove(window);
        Print([window, ExcludedShareWindows]);
    }

    public void removeAllExcludedShareWindow()
    {
        _excludedWindows.Clear();
        Print([ExcludedShareWindows]);
    }

    private string ExcludedShareWindows => "excluded: " + string.Join(",", _excludedWindows);

    public ITXDeviceManager getDeviceManager() => _deviceManager;

    public ITXAudioEffectManager getAudioEffectManager() => new();
}

/// <summary>
/// One instance lives with the cloud, so a test outlives each use; with no real device each volume is 0.
/// </summary>
public class ITXDeviceManager(ITRTCCloud cloud) : IDisposable
{
    private const int Error = -1;
    private readonly Dictionary<TXMediaDeviceType, Timer> _tests = [];

    public int setCurrentDevice(TXMediaDeviceType type, string deviceId)
    {
        ITRTCCloud.Print([type, deviceId]);
        return deviceId.Length == 0 ? Error : 0;
    }

    public int startMicDeviceTest(uint interval)
    {
        ITRTCCloud.Print([interval]);
        return StartTest(TXMediaDeviceType.TXMediaDeviceTypeMic, interval, callback => callback.onTestMicVolume(0));
    }

    public int stopMicDeviceTest()
    {
        ITRTCCloud.Print([]);
        return StopTest(TXMediaDeviceType.TXMediaDeviceTypeMic);
    }

    public int startSpeakerDeviceTest(string filePath)
    {
        ITRTCCloud.Print([filePath]);
        return File.Exists(filePath)
            ? StartTest(TXMediaDeviceType.TXMediaDeviceTypeSpeaker, 200, callback => callback.onTestSpeakerVolume(0))
            : Error;
    }

    public int stopSpeakerDeviceTest()
    {
        ITRTCCloud.Print([]);
        return StopTest(TXMediaDeviceType.TXMediaDeviceTypeSpeaker);
    }

    private int StartTest(TXMediaDeviceType type, uint interval, Action<ITRTCCloudCallback> report)
    {
        StopTest(type);
        lock (_tests) _tests[type] = new Timer(_ => cloud.Raise(report), null, interval, interval);
        return 0;
    }

    private int StopTest(TXMediaDeviceType type)
    {
        lock (_tests)
            if (_tests.Remove(type, out var test)) test.Dispose();
        return 0;
    }

    public void Dispose()
    {
    }
}

public class ITXAudioEffectManager
{
    public void startPlayMusic(AudioMusicParam musicParam) => ITRTCCloud.Print([musicParam]);

    public void stopPlayMusic(int id) => ITRTCCloud.Print([id]);
}

/*
 * Drives a running helper through LiveSession with host commands and checks what it prints, in
 * order. The theory covers one command, or a short sequence, per case; the facts cover device-test
 * volumes, stopping, a request from the host and RequestAsync from the helper to the host.
 */
using System.Text;
using dotnetCampus.Ipc.Messages;
using Newtonsoft.Json.Linq;
using TRTCScreenLive.IPCClient;
using Trtc.Models;

namespace TRTCScreenLive.Tests;

public class JobTests
{
    /// <summary>
    /// Each case is a job: the host's commands, a line each, and what the program prints, in order.
    /// </summary>
    [Theory]
    [InlineData("", "[TRTC] addCallback", "startLocalAudio TRTCAudioQualitySpeech", "setVideoEncodeParamEx",
        "strRoomId = room-1, role = TRTCRoleAnchor } TRTCAppSceneLIVE",
        "isMainScreen = True } RECT { left = 0, top = 0, right = 1280, bottom = 720 }",
        "TRTCVideoResolution_1280_720, minVideoBitrate = 0, videoBitrate = 1500, videoFps = 20",
        "[TRTC] startPublishing stream-1")]
    [InlineData("""UpdateScreenCaptureRect {"CaptureRect":{"Left":10,"Top":20,"Right":810,"Bottom":620}}""",
        "[TRTC] selectScreenCaptureTarget", "RECT { left = 10, top = 20, right = 810, bottom = 620 }")]
    [InlineData("""ChangeAudioDevice {"DeviceType":"Speaker","Pid":"speaker-2"}""",
        "[TRTC] setCurrentDevice TXMediaDeviceTypeSpeaker speaker-2", "设置结果：True.")]
    [InlineData("""PlayMusic {"Path":"/music/a.mp3","IsLocal":false}""",
        "[TRTC] stopPlayMusic 0", "startPlayMusic AudioMusicParam { id = 0, path = /music/a.mp3, publish = True")]
    [InlineData("MuteLocalAudio {\"Mute\":true}\nMuteLocalAudio {\"Mute\":false}",
        "[TRTC] setAudioCaptureVolume 0", "[TRTC] setAudioCaptureVolume 100")]
    [InlineData("MuteScreenCapture {\"Mute\":true}\nMuteScreenCapture {\"Mute\":false}",
        "[TRTC] pauseScreenCapture", "[TRTC] resumeScreenCapture")]
    [InlineData("""
        ChangeExcludedShareWindows {"ChangeType":"Add","Windows":[101,202]}
        ChangeExcludedShareWindows {"ChangeType":"Remove","Windows":[101]}
        ChangeExcludedShareWindows {"ChangeType":"RemoveAll","Windows":[]}
        """, "addExcludedShareWindow 202 excluded: 101,202", "removeExcludedShareWindow 101 excluded: 202",
        "removeAllExcludedShareWindow excluded: \n")]
    [InlineData("""ChangeAudioDevice {"DeviceType":"Microphone","Pid":"mic-1"}""",
        "[Monitor] 推屏区域 : CaptureRect { Left = 0, Top = 0, Right = 1280, Bottom = 720 }",
        "[Monitor] 编码参数 : 分辨率 1280x720，帧率 20，码率 1500，最低码率 0",
        "[Monitor] 音频设备 : AudioDeviceInfo { DeviceType = Microphone, Pid = mic-1 }")]
    public async Task CommandIsCarriedOut(string commands, params string[] printed)
    {
        using var live = await LiveSession.StartAsync();

        // In the share-window case, Add 101,202 leaves the set as 101,202, Remove 101 leaves 202,
        // and RemoveAll empties it, so the last expected line has nothing after "excluded: " but
        // the newline.
        await live.SendAsync(commands);

        // The first case sends no command and checks start-up alone: anchor in room-1, rect
        // 0,0,1280,720, 1280x720 at 20 fps and 1500 bitrate, then publishing stream-1.
        live.WaitFor(printed);
    }

    [Fact]
    public async Task DeviceTestPeeksReachTheHostUntilTheTestStops()
    {
        using var live = await LiveSession.StartAsync();

        await live.SendAsync("""StartAudioDeviceTest {"DeviceType":"Microphone"}""");
        // Waiting for a microphone volume before stopping proves that volumes arrive while the
        // test runs.
        live.WaitForPeek("Microphone");
        // Path.GetTempFileName creates the file, so the stub's File.Exists check passes and the
        // speaker test starts.
        await live.SendAsync($$"""
            StopAudioDeviceTest {"DeviceType":"Microphone"}
            StartAudioDeviceTest {"DeviceType":"Speaker","FilePath":"{{Path.GetTempFileName()}}"}
            """);
        live.WaitForPeek("Speaker");
        await live.SendAsync("""StopAudioDeviceTest {"DeviceType":"Speaker"}""");
        live.WaitFor("startMicDeviceTest 200", "stopMicDeviceTest", "调用结果：True.", "停止扬声器测试，调用结果：True.");
    }

    [Fact]
    public async Task StopScreenPublishLeavesTheRoomAndExits()
    {
        using var live = await LiveSession.StartAsync();

        await live.SendAsync("StopScreenPublish");

        // Exit code 0 comes once the stop task completes; the teardown lines come from disposing
        // the provider afterwards.
        Assert.True(live.Program.WaitForExit(15000));
        Assert.Equal(0, live.Program.ExitCode);
        live.WaitFor("[TRTC] stopScreenCapture", "[TRTC] stopPublishing", "[TRTC] exitRoom", "离开房间",
            "[TRTC] removeCallback", "[TRTC] destroyTRTCShareInstance");
    }

    [Fact]
    public async Task RequestFromTheHostGetsAnEmptyReply()
    {
        using var live = await LiveSession.StartAsync();

        var reply = await live.Peer.GetResponseAsync(new TrtcIpcModel("StopScreenPublish", null).ToIpcMessage("StopScreenPublish"));

        Assert.Equal("", reply.Tag);
        Assert.Equal("""{"MessageId":"","MessageBody":null}""", Encoding.UTF8.GetString(reply.Body));
    }

    [Fact]
    public async Task RequestAsyncReachesTheHostAndReturnsItsReply()
    {
        var provider = new TrtcScreenLiveIpcProvider();
        IpcMessage? reply;
        // Retries while RequestAsync returns null, with at most 300 waits of 50 ms, about 15
        // seconds in all.
        for (var tries = 0; (reply = await provider.RequestAsync("GetShareState", new { Room = "room-1" })) == null && tries < 300; tries++)
            await Task.Delay(50);

        var model = LiveSession.Model(reply!);
        Assert.Equal("GetShareState", model.MessageId);
        // MessageBody is typed object, so Json.NET reads it back as a JObject and Room is read
        // from it by key.
        Assert.Equal("room-1", ((JObject)model.MessageBody!)["Room"]);
    }
}

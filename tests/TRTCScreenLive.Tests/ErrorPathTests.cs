/*
 * Checks how the helper handles bad input: a command body lacking its fields is logged as an error
 * and makes no SDK call, a body that is not a model's JSON is refused, an unreadable start
 * argument exits with code 1 and the usage text, and a speaker test of a missing file reports a
 * failed call.
 */
using System.Text;
using dotnetCampus.Ipc.Messages;
using Trtc.Models;

namespace TRTCScreenLive.Tests;

public class ErrorPathTests
{
    [Fact]
    public async Task BodyWithoutItsFieldsIsLoggedAndChangesNothing()
    {
        using var live = await LiveSession.StartAsync();
        // Only output after this point is searched, so the selectScreenCaptureTarget call made at
        // start-up does not count.
        var started = live.Output.Length;

        await live.SendAsync("UpdateScreenCaptureRect {}");

        live.WaitFor("[Error] [UpdateScreenCaptureRect] 消息体解析失败");
        Assert.DoesNotContain("selectScreenCaptureTarget", live.Output[started..]);
    }

    [Fact]
    public void BodyThatIsNotTheModelsJsonIsRefused()
    {
        // "[1]" cannot bind to the model and throws, while "{}" binds with a null MessageId, so
        // each case returns false.
        foreach (var body in new[] { "not json", "[1]", "{}" })
            Assert.False(TrtcIpcModel.TryDeserialize(new IpcMessage("x", Encoding.UTF8.GetBytes(body)), out _), body);
    }

    [Fact]
    public void MissingOrUnreadableStartArgumentGivesTheUsageAndExitCode1()
    {
        foreach (var arguments in new[] { Array.Empty<string>(), ["{not json"] })
        {
            using var live = new LiveSession(arguments);
            Assert.True(live.Program.WaitForExit(15000));
            Assert.Equal(1, live.Program.ExitCode);
            live.WaitFor("用法: TRTCScreenLive <TrtcParams 的 JSON>");
        }
    }

    [Fact]
    public async Task SpeakerTestOfAMissingFileReportsFailure()
    {
        using var live = await LiveSession.StartAsync();

        await live.SendAsync("""StartAudioDeviceTest {"DeviceType":"Speaker","FilePath":"/no/such/file.wav"}""");

        live.WaitFor("[TRTC] startSpeakerDeviceTest /no/such/file.wav", "开始扬声器测试，调用结果：False.");
    }
}

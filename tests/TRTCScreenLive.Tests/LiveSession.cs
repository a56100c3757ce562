/*
 * Runs the built program as a child process and acts as the IPC host it connects to, so tests can
 * drive it and check what it does. The static constructor starts one server per test process. That
 * server echoes each request back as its deserialized model and queues each notification a
 * connected peer sends. Each session replaces the shared connection signal and queue before it
 * launches the program, so only one session can run at a time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using dotnetCampus.Ipc.Context;
using dotnetCampus.Ipc.Messages;
using dotnetCampus.Ipc.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Trtc.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TRTCScreenLive.Tests;

/// <summary>
/// Starts the built program as the host does and plays the host "trtclive"; it answers each request with
/// the request itself.
/// </summary>
public sealed class LiveSession : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Each constructor replaces this, and the next peer to connect completes whichever instance is
    /// current then.
    /// </summary>
    private static TaskCompletionSource<PeerProxy> _peerConnected = new();
    /// <summary>
    /// Per-session queue of notifications from the program, read by WaitForPeek.
    /// </summary>
    private static BlockingCollection<TrtcIpcModel> _notifications = new();
    private readonly StringBuilder _output = new();

    static LiveSession()
    {
        var host = new IpcProvider("trtclive", new IpcConfiguration
        {
            DefaultIpcRequestHandler = new DelegateIpcRequestHandler(context =>
                Task.FromResult<IIpcResponseMessage>(Model(context.IpcBufferMessage)))
        });
        host.PeerConnected += (_, peer) =>
        {
            // Captures the queue current at connection time, so messages from an earlier session's
            // peer keep going to that session's queue.
            var notifications = _notifications;
            peer.MessageReceived += (_, e) => notifications.Add(Model(e.Message));
            _peerConnected.TrySetResult(peer);
        };
        host.StartServer();
    }

    public LiveSession(params string[] arguments)
    {
        // Reset before the process starts, so its connection cannot complete the previous
        // session's signal.
        _peerConnected = new TaskCompletionSource<PeerProxy>();
        _notifications = new BlockingCollection<TrtcIpcModel>();
        var startInfo = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "TRTCScreenLive.dll"), ..arguments])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        Program = new Process { StartInfo = startInfo };
        // Both streams call this on pool threads, so it takes the same lock as Output.
        DataReceivedEventHandler append = (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Program.OutputDataReceived += append;
        Program.ErrorDataReceived += append;
        Program.Start();
        Program.BeginOutputReadLine();
        Program.BeginErrorReadLine();
    }

    public Process Program { get; }

    public PeerProxy Peer { get; private set; } = null!;

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>
    /// Throws InvalidDataException carrying the message tag when the payload does not deserialize.
    /// </summary>
    public static TrtcIpcModel Model(IpcMessage message) =>
        TrtcIpcModel.TryDeserialize(message, out var model) ? model : throw new InvalidDataException(message.Tag);

    /// <summary>
    /// Starts the program as the README does; returns once it publishes and is connected.
    /// </summary>
    public static async Task<LiveSession> StartAsync()
    {
        var session = new LiveSession("""{"SdkAppId":1400000000,"UserId":"teacher","UserSig":"sig","RoomId":"room-1","StreamId":"stream-1","CaptureRect":{"Left":0,"Top":0,"Right":1280,"Bottom":720}}""");
        // WaitAsync throws TimeoutException if the program does not connect within 15 seconds.
        session.Peer = await _peerConnected.Task.WaitAsync(Timeout);
        session.WaitFor("[TRTC] startPublishing");
        return session;
    }

    /// <summary>
    /// Sends each line "&lt;MessageId&gt; &lt;json body&gt;" as the host stand-in does.
    /// </summary>
    public async Task SendAsync(string commands)
    {
        // Each line splits at its first space only, so "Start {\"A\":1}" sends id "Start" with
        // body {"A":1}, and a line with no space sends a null body.
        foreach (var parts in commands.Split('\n').Select(line => line.Split(' ', 2)))
            await Peer.NotifyAsync(new TrtcIpcModel(parts[0], parts.Length > 1 ? JsonConvert.DeserializeObject(parts[1]) : null).ToIpcMessage(parts[0]));
    }

    /// <summary>
    /// Waits until the output holds each text, in this order.
    /// </summary>
    public void WaitFor(params string[] texts)
    {
        // Polls every 50 ms, and each search starts where the previous match ended. For output "ab
        // cd" and texts "ab", "cd", the index goes 0→2, then 3→5, and the method returns.
        // Assert.Fail throws, which ends the loop.
        for (var deadline = DateTime.Now + Timeout; ; Thread.Sleep(50))
        {
            var output = Output;
            var index = 0;
            foreach (var text in texts)
            {
                index = output.IndexOf(text, index, StringComparison.Ordinal);
                if (index < 0) break;
                index += text.Length;
            }

            if (index >= 0) return;
            if (DateTime.Now > deadline) Assert.Fail($"\"{string.Join("\", \"", texts)}\" not seen in order:\n{output}");
        }
    }

    public void WaitForPeek(string deviceType)
    {
        // The 15-second limit applies to each take, so every non-matching notification is
        // discarded and the wait starts again.
        while (_notifications.TryTake(out var model, Timeout))
            if (model.MessageId == "AudioDeviceTestPeekChanged" && (string?)((JObject)model.MessageBody!)["DeviceType"] == deviceType) return;
        Assert.Fail($"no {deviceType} peek");
    }

    public void Dispose()
    {
        // Kills the program only if it is still running, then waits so it has fully exited before
        // the next session starts.
        if (!Program.HasExited) Program.Kill();
        Program.WaitForExit();
    }
}

/*
 * Parses the start parameters, wires each host command that the IPC provider raises to the
 * matching call on the screen-live provider, starts publishing and then waits for the host's stop
 * command. Device-test volumes flow the other way, from the provider back to the host as
 * notifications. An unreadable or null start argument ends the program with exit code 1 before the
 * monitor or either provider is created, and a normal stop returns 0.
 */
using Newtonsoft.Json;
using Trtc.Models;
using TRTCScreenLive;
using TRTCScreenLive.IPCClient;

// The host starts the program with the start parameters as JSON in the first argument.
TrtcParams? startArgument;
try
{
    startArgument = JsonConvert.DeserializeObject<TrtcParams>(args.FirstOrDefault() ?? "");
}
catch (JsonException)
{
    startArgument = null;
}

// Both a body that fails to parse and JSON that parses to null, such as the literal null, end
// here.
if (startArgument == null)
{
    Console.Error.WriteLine("用法: TRTCScreenLive <TrtcParams 的 JSON>");
    return 1;
}

Collections.Monitor = new TrtcScreenLiveMonitor();
var ipcProvider = new TrtcScreenLiveIpcProvider();
using var provider = new TrtcScreenLiveProvider();
// Only the host's StopScreenPublish command completes this, and TrySetResult makes a repeated stop
// harmless; awaiting it keeps the process alive while IPC and SDK work goes on elsewhere.
var stopped = new TaskCompletionSource();

ipcProvider.OnUpdateScreenCaptureRect += (_, rect) => provider.UpdateScreenCaptureRect(rect);
ipcProvider.OnChangeAudioDevice += (_, info) => provider.SetLiveAudioDeviceAsync(info);
ipcProvider.OnPlayMusic += (_, music) => provider.PlayMusic(music.Path, music.IsLocal);
// The returned task is discarded, so the handler returns at once and the test runs on unawaited.
ipcProvider.OnStartAudioDeviceTest += (_, test) => _ = test.DeviceType == AudioDeviceType.Microphone
    ? provider.StartMicrophoneDeviceTestAsync()
    : provider.StartSpeakerDeviceTestAsync(test.FilePath);
ipcProvider.OnStopAudioDeviceTest += (_, test) => _ = test.DeviceType == AudioDeviceType.Microphone
    ? provider.StopMicrophoneDeviceTestAsync()
    : provider.StopSpeakerDeviceTestAsync();
ipcProvider.OnMuteLocalAudio += (_, mute) => provider.MuteLocalAudio(mute);
ipcProvider.OnMuteScreenCapture += (_, mute) => provider.MuteScreenCapture(mute);
ipcProvider.OnExcludedShareWindowChanged += (_, change) =>
{
    if (change.ChangeType == ShareWindowChangeType.Add) provider.AddExcludedShareWindows(change.Windows);
    else if (change.ChangeType == ShareWindowChangeType.Remove) provider.RemoveExcludedShareWindows(change.Windows);
    else provider.RemoveAllExcludedShareWindows();
};
ipcProvider.OnStopScreenPublish += (_, _) => stopped.TrySetResult();
provider.AudioDeviceTestPeekChanged += (_, peek) => ipcProvider.Notify("AudioDeviceTestPeekChanged", peek);

provider.StartScreenPublish(startArgument);
await stopped.Task;
// Leaving the scope disposes the provider: publishing stops, the room is left and the SDK instance is destroyed.
return 0;

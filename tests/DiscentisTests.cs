using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bosch.Dcnm.Interfaces.Api;
using BoschCom;
using Xunit;

// MainWindowsApi is static, so the tests run one at a time and leave it closed.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DiscentisTests : IDisposable
{
    readonly Discentis discentis = new Discentis();
    readonly List<string> log = new List<string>();

    public DiscentisTests()
    {
        // Subscribed as a COM host receives IDiscentisEvent.
        discentis.ErrorEvent += (phase, msg) => Add($"Error {phase} {msg}");
        discentis.SuccessEvent += phase => Add($"Success {phase}");
        discentis.MicrophoneEvent += msg => Add($"Microphone {msg}");
        discentis.InfoEvent += msg => Add($"Info {msg}");
        ((BaseApi)MainWindowsApi.Base).AddAccount("user", "pwd");
        ((DeviceApi)MainWindowsApi.Device).CanConnectAsDevice = true;
    }

    public void Dispose() => MainWindowsApi.Base.CloseAsync(null).Wait();

    void Add(string e) { lock (log) { log.Add(e); Monitor.PulseAll(log); } }

    /// <summary>
    /// Monitor.Wait returns false after 5 seconds without a pulse, which fails the test with "no "
    /// plus the entry. Each pulse restarts that clock.
    /// </summary>
    void WaitFor(string e) { lock (log) while (!log.Contains(e)) Assert.True(Monitor.Wait(log, 5000), "no " + e); }

    /// <summary>
    /// Filters and copies the log under the lock, so an assertion sees a snapshot that later
    /// handlers cannot change.
    /// </summary>
    string[] Events(string prefix) { lock (log) return log.Where(e => e.StartsWith(prefix)).ToArray(); }

    void Login()
    {
        discentis.Start("user", "pwd");
        // Start returns before the API has answered, so a login counts as done only once the phase
        // 3 success is logged.
        WaitFor("Success 3");
    }

    [Fact]
    public void StartReachesPhase4()
    {
        Login();
        Assert.Equal(new[] { "Success 1", "Success 2", "Success 3" }, Events("Success"));
        Assert.Empty(Events("Error"));
    }

    [Fact]
    public async Task SpeakersChangeGivesEachNameFollowedByComma()
    {
        Login();
        await MainWindowsApi.ControlSpeaker.SetSpeakers("A", "B");
        // For "A" and "B" the microphone message is "A,B,": every name is followed by a comma, the
        // last one too.
        Assert.Equal(new[] { "Info Getspeakers list :", "Info A", "Info B", "Microphone A,B," }, log.Skip(log.Count - 4));
    }

    [Fact]
    public async Task StopEndsSpeakerReports()
    {
        Login();
        discentis.Stop();
        // These entries are checked without waiting, so Stop has to raise both before it returns.
        Assert.Equal(new[] { "Info Stopped", "Success 0" }, log.Skip(log.Count - 2));
        await MainWindowsApi.ControlSpeaker.SetSpeakers("A");
        Assert.Empty(Events("Microphone"));
        // The API stays open and the device connected, so a new Start goes straight to login.
        lock (log) log.Clear();
        Login();
        Assert.Equal(new[] { "Info Already API OPEN...", "Info Open API - OK", "Success 1", "Info Already connected" }, log.Take(4));
    }

    [Fact]
    public async Task CloseApiClosesTheApi()
    {
        Login();
        discentis.CloseApi();
        Assert.Equal(new[] { "Info Closed Api", "Success 0" }, log.Skip(log.Count - 2));
        // The stand-in answers in the order it was called, so the close is done once this list is.
        await MainWindowsApi.ControlSpeaker.SetSpeakers();
        Assert.False(MainWindowsApi.Base.IsOpen);
    }

    [Fact]
    public void SecondStartIsRefused()
    {
        discentis.Start("user", "pwd");
        discentis.Start("user", "pwd");
        // Only the second call is refused, with phase 0. The first one still goes on to phase 3.
        Assert.Contains("Error 0 Already running", Events("Error"));
        WaitFor("Success 3");
    }

    [Fact]
    public async Task RefusedLoginIgnoresSpeakersAndAllowsNewStart()
    {
        discentis.Start("user", "wrong");
        // With the wrong password AuthenticateUserAsync yields false, and this is reported as a
        // phase 3 error.
        WaitFor("Error 3 ERROR Login");
        await MainWindowsApi.ControlSpeaker.SetSpeakers("X");
        Assert.False(MainWindowsApi.Base.IsOpen);
        // A login that faults (the stand-in's account lookup throws on a null user) fails the same way.
        lock (log) log.Clear();
        // ContinueWith passes the faulted task to the callback, so the throw reaches Discentis
        // instead of being lost.
        discentis.Start(null, "pwd");
        WaitFor("Error 3 ERROR Login");
        await MainWindowsApi.ControlSpeaker.SetSpeakers();
        Login();
        await MainWindowsApi.ControlSpeaker.SetSpeakers("A");
        // The log was cleared before the null login, and the empty list sent while logged out
        // raised nothing. Only the list sent after the new login shows up.
        Assert.Equal(new[] { "Microphone A," }, Events("Microphone"));
    }

    [Fact]
    public async Task DeviceThatCannotConnectStopsAtPhase2()
    {
        ((DeviceApi)MainWindowsApi.Device).CanConnectAsDevice = false;
        discentis.Start("user", "pwd");
        // ConnectAsDeviceAsync reports false here, so the failure comes in phase 2, after the open
        // succeeded.
        WaitFor("Error 2 Cannot connect to device");
        await MainWindowsApi.ControlSpeaker.SetSpeakers();
        Assert.False(MainWindowsApi.Base.IsOpen);
        Assert.Equal(new[] { "Success 1" }, Events("Success"));
    }
}

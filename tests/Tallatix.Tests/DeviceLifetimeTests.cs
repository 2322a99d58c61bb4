using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[Collection("services")]
public class DeviceLifetimeTests
{
    static readonly string Root = Launcher.ResolveEnrollmentRoot(BuildInfo.UnifiedCandidate, BuildInfo.EnrollmentStateName);
    static string LifetimeLog { get { return Path.Combine(Root, "client-lifetime-events.jsonl"); } }

    readonly List<string> kinds = new List<string>();
    readonly List<Process> agents = new List<Process>();
    long logStart;

    // Main's device start: device.json from the snapshot, then the agent with its token.
    Func<string, Process> StartPath(string path, NativeSessionCoordinator coordinator)
    {
        return kind => {
            var saved = coordinator.Snapshot();
            string endpoint = (string)saved["endpoint"], tenant = (string)saved["tenant_id"], device = (string)saved["device_id"];
            Native.Call(typeof(Launcher), "WriteConfig", "device.json", new { app_server = endpoint.TrimEnd('/'), tenant_id = tenant, device_id = device });
            var process = (Process)Native.Call(typeof(Launcher), "StartSavedDeviceFromSnapshot", path, saved, false, endpoint, tenant, device, kind);
            lock (kinds) { kinds.Add(kind); agents.Add(process); }
            return process;
        };
    }

    // The lifetime with the recorder and failure-reason reader Main gives it.
    DeviceLifetime Lifetime()
    {
        Directory.CreateDirectory(Root);
        logStart = File.Exists(LifetimeLog) ? new FileInfo(LifetimeLog).Length : 0;
        return new DeviceLifetime(e => Native.Call(typeof(Launcher), "RecordLifetime", e), null,
            pid => (string)Native.Call(typeof(Launcher), "ReadDeviceFailureReason", pid));
    }

    List<string> Logged()
    {
        using (var stream = new FileStream(LifetimeLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
            stream.Position = logStart;
            return new StreamReader(stream).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }

    void WaitFor(string operation, int count = 1)
    {
        Assert.True(SpinWait.SpinUntil(() => File.Exists(LifetimeLog) && Logged().Count(l => l.Contains("\"operation\":\"" + operation + "\"")) >= count, 20000), operation);
    }

    [Fact]
    public void Agent_starts_with_its_token_in_the_environment_connects_and_stops_through_stdin()
    {
        var profile = Native.Profile;
        using (new StandIns()) {
            string path;
            var coordinator = Native.Enrolled(profile, out path);
            var saved = coordinator.Snapshot();
            // A stop_hotkey line from an earlier run stands before the offset recorded at start.
            string errors = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tallatix2", (string)saved["device_id"]);
            Directory.CreateDirectory(errors);
            File.WriteAllText(Path.Combine(errors, "client-device-errors.jsonl"), "{\"code\":\"stop_hotkey\"}\n");
            using (var lifetime = Lifetime()) {
                lifetime.StartDevice(StartPath(path, coordinator), "user");
                WaitFor("device_connected");
                Assert.Equal("running", lifetime.DeviceStatus()["device"]);
                var info = agents[0].StartInfo;
                Assert.Equal((string)saved["device_token"], info.EnvironmentVariables["AIOS_DEVICE_TOKEN"]);
                Assert.EndsWith("--start user", info.Arguments);
                Assert.DoesNotContain((string)saved["device_token"], info.Arguments);
                Assert.True(lifetime.StopDeviceDetailed().Normal);
                WaitFor("device_exited");
                Assert.Null(lifetime.DeviceStatus()["reason"]);
            }
            var lines = Logged();
            foreach (string operation in new[] { "device_started", "device_connected", "device_stop_settled" })
                Assert.Contains(lines, l => l.Contains("\"operation\":\"" + operation + "\""));
            Assert.DoesNotContain(lines, l => l.Contains((string)saved["device_id"]) || l.Contains((string)saved["user_id"]) || l.Contains((string)saved["tenant_id"]));
        }
    }

    [Fact]
    public void Only_an_agent_that_had_connected_is_started_again()
    {
        var profile = Native.Profile;
        string path;
        NativeSessionCoordinator coordinator;
        using (var lifetime = Lifetime()) {
            using (new StandIns()) {
                coordinator = Native.Enrolled(profile, out path);
                lifetime.StartDevice(StartPath(path, coordinator), "user");
                WaitFor("device_connected");
                agents[0].Kill();
                WaitFor("device_restarted_after_connection");
                WaitFor("device_connected", 2);
                Assert.Equal(new[] { "user", "automatic" }, kinds);
                Assert.True(lifetime.StopDeviceDetailed().Normal);
            }
            // With the service gone the agent fails before it connects, and is left stopped.
            lifetime.StartDevice(StartPath(path, coordinator), "user");
            WaitFor("device_failed_before_connection");
            Thread.Sleep(500);
            Assert.Equal(3, kinds.Count);
            var status = lifetime.DeviceStatus();
            Assert.Equal("stopped", status["device"]);
            Assert.Contains((string)status["reason"], new[] { "connect_failed", "device_agent_failed_before_connection" });
        }
    }

    [Fact]
    public void Refused_link_ends_with_the_reason_from_the_agent_log_and_no_restart()
    {
        var profile = Native.Profile;
        using (new StandIns("--link-refused same_device_active"))
        using (var lifetime = Lifetime()) {
            string path;
            var coordinator = Native.Enrolled(profile, out path);
            lifetime.StartDevice(StartPath(path, coordinator), "user");
            WaitFor("device_restart_refused");
            Assert.Equal("same_device_active", lifetime.DeviceStatus()["reason"]);
            Assert.Equal(23, lifetime.LastDeviceExit.ExitCode);
            Assert.Single(kinds);
        }
    }

    [Fact]
    public void Client_update_required_marks_the_session()
    {
        var profile = Native.Profile;
        using (new StandIns("--client-update-required"))
        using (var lifetime = Lifetime()) {
            string path;
            var coordinator = Native.Enrolled(profile, out path);
            lifetime.StartDevice(StartPath(path, coordinator), "user");
            Assert.True(SpinWait.SpinUntil(() => Launcher.DeviceUpdateRequired, 20000));
            Assert.Equal(true, coordinator.Session(false, -1)["device_update_required"]);
        }
    }

    [Fact]
    public void Panic_record_is_accepted_only_in_its_bounded_five_field_form()
    {
        string folder = Programs.TemporaryFolder(), file = Path.Combine(folder, "last-panic.json");
        Func<string, bool> accepted = text => { File.WriteAllText(file, text); return Launcher.HasPanicRecord(folder, 42); };
        Assert.True(accepted("{\"schema\":\"tallatix.panic.v1\",\"code\":\"rust_panic\",\"category\":\"panic_abort\",\"location\":\"main.rs:7\",\"pid\":42}"));
        Assert.False(accepted("{\"schema\":\"tallatix.panic.v1\",\"code\":\"rust_panic\",\"category\":\"panic_abort\",\"location\":\"main.rs:7\",\"pid\":43}"));
        Assert.False(accepted("{\"schema\":\"tallatix.panic.v1\",\"code\":\"rust_panic\",\"category\":\"panic_abort\",\"location\":\"main.rs:7\",\"pid\":42,\"token\":\"x\"}"));
        Assert.False(accepted("{\"schema\":\"tallatix.panic.v1\",\"code\":\"rust_panic\",\"category\":\"panic_abort\",\"location\":\"../main.rs:7\",\"pid\":42}"));
        Assert.False(accepted("{\"schema\":\"tallatix.panic.v1\",\"code\":\"rust_panic\",\"category\":\"panic_abort\",\"location\":\"main.rs:7\",\"pid\":42,\"pad\":\"" + new string('x', 1024) + "\"}"));
    }
}

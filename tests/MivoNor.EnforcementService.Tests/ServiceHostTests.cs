using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace MivoNor.EnforcementService.Tests;

/// <summary>
/// ServiceHost's own members, reached as the pipe and the lease timer call them, and the service
/// started through Main under the service control manager's stand-in.
/// </summary>
public sealed class ServiceHostTests : IDisposable
{
    /// <summary>
    /// Includes Public as well, so the lookups find a member whichever way it is declared.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// ServiceHost is nested and non-public, so it is found by its qualified name. If it is
    /// renamed, the type initializer throws and every test in the class fails.
    /// </summary>
    private static readonly Type HostType = Type.GetType("MivoNor.EnforcementService.Program+ServiceHost, MivoNor.EnforcementService")!;
    private static readonly string StateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MivoNor", "Server");
    private static readonly string StatePath = Path.Combine(StateDirectory, "hotspot-enforcement.json");
    private static readonly string LogPath = Path.Combine(StateDirectory, "hotspot-enforcement.log");
    /// <summary>
    /// First throws when no interface is up with an IPv4 index, so these tests need a live adapter.
    /// Interfaces without IPv4 properties compare as false and are skipped.
    /// </summary>
    private static readonly NetworkInterface Live = NetworkInterface.GetAllNetworkInterfaces()
        .First(item => item.OperationalStatus == OperationalStatus.Up && item.GetIPProperties().GetIPv4Properties()?.Index > 0);
    private static readonly int LiveIndex = Live.GetIPProperties().GetIPv4Properties()!.Index;
    private readonly object _host;

    public ServiceHostTests()
    {
        // The state file is removed before the host is created, so no test starts with a gate left
        // by another.
        Directory.CreateDirectory(StateDirectory);
        File.Delete(StatePath);
        _host = Activator.CreateInstance(HostType, nonPublic: true)!;
    }

    /// <summary>
    /// Calls HandleCommand with raw request text, as the pipe does. The result is serialized so
    /// assertions read the same properties a client would.
    /// </summary>
    private JsonElement Send(string json) => JsonSerializer.SerializeToElement(HostType.GetMethod("HandleCommand", Private)!.Invoke(_host, [json]));

    private JsonElement Send(object request) => Send(JsonSerializer.Serialize(request));

    /// <summary>
    /// Matches a substring, so a refusal may carry more text around the fixed part.
    /// </summary>
    private static void Refused(JsonElement response, string message)
    {
        Assert.False(response.GetProperty("Success").GetBoolean());
        Assert.Contains(message, response.GetProperty("Message").GetString());
    }

    private JsonElement Start() => Send(new { Command = "START", InterfaceIndex = LiveIndex, InterfaceId = Live.Id });

    private JsonElement Allow(string ip, string user, DateTime expires) => Send(new { Command = "ALLOW", IpAddress = ip, Username = user, ExpiresUtcTicks = expires.Ticks });

    private bool TryStop() => (bool)HostType.GetMethod("TryStop", Private)!.Invoke(_host, null)!;

    [Fact]
    public void Ping_reports_ready_and_inactive()
    {
        var response = Send("{\"Command\":\"ping\"}");
        Assert.True(response.GetProperty("Success").GetBoolean());
        Assert.Equal(("Ready", false), (response.GetProperty("Message").GetString(), response.GetProperty("Active").GetBoolean()));
    }

    [Fact]
    public void Start_needs_a_live_interface_and_only_once()
    {
        Refused(Send(new { Command = "START" }), "A live hotspot interface is required.");
        // The live Id with a different index must be refused, not matched by Id alone.
        Refused(Send(new { Command = "START", InterfaceIndex = LiveIndex + 1000, InterfaceId = Live.Id }), "not active or its index changed");
        var started = Start();
        Assert.True(started.GetProperty("Active").GetBoolean());
        Assert.Equal(LiveIndex, started.GetProperty("InterfaceIndex").GetInt32());
        // The gate is persisted with the interface Id; RestoreFailClosedGate reads that file back.
        Assert.Contains(Live.Id, File.ReadAllText(StatePath));
        Refused(Start(), "already active");
    }

    [Fact]
    public void Allow_gives_a_lease_and_refuses_what_it_cannot_lease()
    {
        var expires = DateTime.UtcNow.AddHours(1);
        Refused(Allow("192.168.137.20", "guest", expires), "Enforcement is inactive");
        Start();
        Refused(Allow("not an address", "guest", expires), "guest IPv4 address is invalid");
        Refused(Allow("fe80::1", "guest", expires), "guest IPv4 address is invalid");
        Refused(Allow("192.168.137.20", " ", expires), "A ticket username and valid expiry are required.");
        Refused(Allow("192.168.137.20", "guest", DateTime.UtcNow.AddMinutes(-1)), "valid expiry");
        // The username comes back trimmed and the expiry exactly as sent, in ticks.
        var lease = Assert.Single(Allow("192.168.137.20", " guest ", expires).GetProperty("Leases").EnumerateArray());
        Assert.Equal(("192.168.137.20", "guest", expires.Ticks), (lease.GetProperty("IpAddress").GetString(), lease.GetProperty("Username").GetString(), lease.GetProperty("ExpiresUtcTicks").GetInt64()));
    }

    [Fact]
    public void Block_removes_the_lease_and_stop_ends_the_gate()
    {
        Start();
        Allow("192.168.137.21", "guest", DateTime.UtcNow.AddHours(1));
        Assert.Empty(Send(new { Command = "BLOCK", IpAddress = "192.168.137.21" }).GetProperty("Leases").EnumerateArray());
        // BLOCK of an unparsable address still reports success.
        Assert.True(Send(new { Command = "BLOCK", IpAddress = "garbage" }).GetProperty("Success").GetBoolean());
        // TryStop answers false while a gate is active. After STOP deletes the state file it
        // answers true.
        Assert.False(TryStop());
        var stopped = Send(new { Command = "STOP" });
        Assert.False(stopped.GetProperty("Active").GetBoolean());
        Assert.False(File.Exists(StatePath));
        Assert.True(TryStop());
    }

    [Fact]
    public void Unknown_null_and_malformed_requests_fail()
    {
        Refused(Send(new { Command = "DANCE" }), "Unknown command.");
        Refused(Send("null"), "Invalid request.");
        Assert.False(Send("{not json").GetProperty("Success").GetBoolean());
    }

    [Fact]
    public void An_expired_lease_is_blocked()
    {
        Start();
        // The lease lasts 300 ms and the sleep is 400 ms. ExpireLeases is then called directly
        // instead of waiting for the lease timer.
        Allow("192.168.137.22", "guest", DateTime.UtcNow.AddMilliseconds(300));
        Thread.Sleep(400);
        HostType.GetMethod("ExpireLeases", Private)!.Invoke(_host, null);
        Assert.Empty(Send(new { Command = "PING" }).GetProperty("Leases").EnumerateArray());
        Assert.Contains("Guest forwarding permit expired for 192.168.137.22.", File.ReadAllText(LogPath));
    }

    [Fact]
    public void The_gate_is_restored_from_the_state_file()
    {
        // A state file holding only the interface Id and index is enough to restore the gate.
        File.WriteAllText(StatePath, JsonSerializer.Serialize(new { InterfaceId = Live.Id, InterfaceIndex = LiveIndex }));
        HostType.GetMethod("RestoreFailClosedGate", Private)!.Invoke(_host, null);
        var ping = Send(new { Command = "PING" });
        Assert.Equal((true, LiveIndex, Live.Id), (ping.GetProperty("Active").GetBoolean(), ping.GetProperty("InterfaceIndex").GetInt32(), ping.GetProperty("InterfaceId").GetString()));
        Assert.False(TryStop());
    }

    [Fact]
    public void Service_runs_refuses_stop_while_the_restored_gate_is_active_and_shuts_down()
    {
        File.WriteAllText(StatePath, JsonSerializer.Serialize(new { InterfaceId = Live.Id, InterfaceIndex = LiveIndex }));
        using var service = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "MivoNor.EnforcementService.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;
        // The status lines are read in order, so any extra line on standard output breaks the
        // test.
        Assert.Equal("service status: start pending (accepts 0, exit code 0)", service.StandardOutput.ReadLine());
        Assert.Equal("service status: running (accepts 5, exit code 0)", service.StandardOutput.ReadLine());
        // Run restores the gate after it reports running.
        Thread.Sleep(1000);
        service.StandardInput.WriteLine("stop");
        // The stop control is expected to be refused while the restored gate is active; only
        // shutdown ends the process.
        Assert.Equal("control 1 refused with error 1061", service.StandardOutput.ReadLine());
        service.StandardInput.WriteLine("shutdown");
        Assert.StartsWith("service status: stopped", service.StandardOutput.ReadLine());
        Assert.True(service.WaitForExit(10000));
        Assert.Contains("Enforcement service started.", File.ReadAllText(LogPath));
    }

    /// <summary>
    /// The log is deleted too, so the log assertions in the next test see only their own lines.
    /// </summary>
    public void Dispose()
    {
        File.Delete(StatePath);
        File.Delete(LogPath);
    }
}

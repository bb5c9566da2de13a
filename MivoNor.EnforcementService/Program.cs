/*
 * Runs a Windows service that hosts the hotspot forwarding gate and takes commands from elevated
 * local clients over a named pipe. Main hands a service table to the service control manager,
 * which calls ServiceMain; ServiceMain creates a ServiceHost and blocks in Run until a stop or
 * shutdown control arrives through ControlHandler. Run restores any gate saved in a JSON state
 * file, starts the pipe loop, and removes expired guest leases once a second. Every pipe command,
 * the expiry sweep and TryStop take the same lock, so gate changes, the lease table and the state
 * file are updated one request at a time.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using MivoNor.Server.Hotspot;

namespace MivoNor.EnforcementService;

/// <summary>
/// Holds the native service plumbing. _host is set only once ServiceMain has created the host, so
/// control requests that arrive earlier find it null and are acknowledged without doing anything.
/// </summary>
internal static class Program
{
    private const string ServiceName = "MivoNorHotspotEnforcement";
    private static ServiceHost? _host;

    /// <summary>
    /// StartServiceCtrlDispatcher blocks on the calling thread until every service in the table has
    /// stopped, so Main returns only after ServiceMain has finished.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartServiceCtrlDispatcher([In] ServiceTableEntry[] serviceTable);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr RegisterServiceCtrlHandlerEx(string serviceName, HandlerExDelegate handler, IntPtr context);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceStatus(IntPtr statusHandle, ref ServiceStatus status);
    /// <summary>
    /// The delegates handed to native code are kept in static fields so the garbage collector
    /// cannot reclaim them while the service control manager can still call them.
    /// </summary>
    private static readonly ServiceMainDelegate ServiceMainCallback = ServiceMain;
    private static readonly HandlerExDelegate ControlCallback = ControlHandler;

    private static int Main(string[] args)
    {
        // The dispatcher requires the table to end with an entry whose fields are all null, which
        // is why an empty entry follows the real one.
        var table = new[] { new ServiceTableEntry { ServiceName = ServiceName, ServiceProc = ServiceMainCallback }, new ServiceTableEntry() };
        // On failure the last Win32 error becomes the process exit code, for example when the
        // program is started from a console rather than by the service control manager.
        return StartServiceCtrlDispatcher(table) ? 0 : Marshal.GetLastWin32Error();
    }

    private static void ServiceMain(uint argc, IntPtr argv)
    {
        var handle = RegisterServiceCtrlHandlerEx(ServiceName, ControlCallback, IntPtr.Zero);
        // If registration fails there is no status handle, so no state can be reported at all.
        if (handle == IntPtr.Zero) return;
        // State 2 is start pending; SetStatus pairs it with a 3000 ms wait hint and accepts no
        // controls yet.
        SetStatus(handle, 2, 0, 0);
        // State 4 is running, and ControlsAccepted 5 (1 | 4) lets stop and shutdown requests
        // arrive. Run blocks until a stop is requested, and only then is state 1 (stopped) reported.
        try { _host = new ServiceHost(); SetStatus(handle, 4, 5, 0); _host.Run(); SetStatus(handle, 1, 0, 0); }
        catch (Exception ex) { ServiceHost.LogServiceError("ServiceMain", ex); SetStatus(handle, 1, 0, 1); }
    }

    /// <summary>
    /// Control 1 is stop and control 5 is shutdown; other control codes fall through and are
    /// answered with 0.
    /// </summary>
    private static uint ControlHandler(uint control, uint eventType, IntPtr eventData, IntPtr context)
    {
        if (control == 1)
        {
            if (_host is not null && !_host.TryStop())
                return 1061; // cannot stop while enforcement is active
        }
        else if (control == 5)
        {
            _host?.RequestStop();
        }
        return 0;
    }

    private static void SetStatus(IntPtr handle, uint state, uint accepted, uint exitCode)
    {
        // ServiceType 16 is a service in its own process; CheckPoint stays 0 because progress is
        // never reported between states.
        var status = new ServiceStatus
        {
            ServiceType = 16,
            CurrentState = state,
            ControlsAccepted = accepted,
            Win32ExitCode = exitCode,
            WaitHint = state == 2 ? 3000u : 0u
        };
        SetServiceStatus(handle, ref status);
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void ServiceMainDelegate(uint argc, IntPtr argv);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint HandlerExDelegate(uint control, uint eventType, IntPtr eventData, IntPtr context);
    /// <summary>
    /// CharSet.Unicode and LPWStr match the wide-character entry point picked by the DllImport
    /// above, so the service name is passed as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceTableEntry
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? ServiceName;
        public ServiceMainDelegate? ServiceProc;
    }
    /// <summary>
    /// The seven fields must stay in this order and type, because they are passed by reference as
    /// the native status structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint;
    }

    private sealed class ServiceHost
    {
        private const string PipeName = "MivoNor.Hotspot.Enforcement.v1";
        private static readonly string StateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MivoNor", "Server");
        private static readonly string StatePath = Path.Combine(StateDirectory, "hotspot-enforcement.json");
        private static readonly string LogPath = Path.Combine(StateDirectory, "hotspot-enforcement.log");
        /// <summary>
        /// _sync guards _gate, _leases and _interfaceId across the pipe handler task, the
        /// one-second expiry loop and TryStop.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// _stop ends both the expiry loop in Run and the pipe loop; _shutdown cancels their
        /// pending waits so neither has to wait for a timeout.
        /// </summary>
        private readonly ManualResetEventSlim _stop = new(false);
        private readonly CancellationTokenSource _shutdown = new();
        private readonly WfpHotspotForwardingGate _gate = new();
        /// <summary>
        /// Keys are the strings produced by IPAddress.ToString, so each guest address holds at most
        /// one lease.
        /// </summary>
        private readonly Dictionary<string, ActiveLease> _leases = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An empty _interfaceId means no gate interface is recorded.
        /// </summary>
        private string _interfaceId = "";
        private Task? _pipeTask;

        /// <summary>
        /// Order matters: the saved gate is restored before the pipe starts taking commands, and
        /// the gate is disposed only after the pipe loop has ended, so no command can reach a
        /// disposed gate.
        /// </summary>
        public void Run()
        {
            Directory.CreateDirectory(StateDirectory);
            LogServiceMessage("Service", "Enforcement service started.");
            RestoreFailClosedGate();
            _pipeTask = Task.Run(PipeLoop);
            while (!_stop.Wait(TimeSpan.FromSeconds(1))) ExpireLeases();
            // Cancelling again here also covers a stop that only set the event, for example
            // TryStop racing with Run.
            _shutdown.Cancel();
            _pipeTask?.GetAwaiter().GetResult();
            _gate.Dispose();
        }

        /// <summary>
        /// Both signals are idempotent, so repeated stop or shutdown requests do no harm.
        /// </summary>
        public void RequestStop()
        {
            _stop.Set();
            _shutdown.Cancel();
        }

        public bool TryStop()
        {
            lock (_sync)
            {
                // Cannot stop the service while the forwarding gate is active.
                if (_gate.IsActive) return false;
                RequestStop();
                return true;
            }
        }

        // Restore the fail-closed forwarding gate after a service restart.
        private void RestoreFailClosedGate()
        {
            try
            {
                // Leases are not saved, so after a restart the gate may come back but the lease
                // table always starts empty.
                if (!File.Exists(StatePath)) return;
                var state = JsonSerializer.Deserialize<GateState>(File.ReadAllText(StatePath));
                if (state is null || state.InterfaceIndex == 0 || string.IsNullOrWhiteSpace(state.InterfaceId)) return;
                var adapter = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(item => item.Id.Equals(state.InterfaceId, StringComparison.OrdinalIgnoreCase) &&
                        item.OperationalStatus == OperationalStatus.Up);
                // An adapter that is down or reports no IPv4 index yields 0, and the restore is
                // skipped.
                var currentIndex = adapter?.GetIPProperties().GetIPv4Properties()?.Index ?? 0;
                if (adapter is null || currentIndex <= 0) return;
                // For example, a saved index of 12 and a current index of 15 call Start(15, 12),
                // and the file is then rewritten with 15 so the next restart matches.
                _gate.Start((uint)currentIndex, state.InterfaceIndex);
                _interfaceId = state.InterfaceId;
                if (currentIndex != state.InterfaceIndex) File.WriteAllText(StatePath, JsonSerializer.Serialize(new GateState(_interfaceId, (uint)currentIndex)));
            }
            catch (Exception ex)
            {
                // Best effort, but logged.
                LogServiceError("Restore gate", ex);
            }
        }

        /// <summary>
        /// Serves one client at a time: each pass creates a pipe instance, reads a single JSON
        /// line, writes a single JSON line and disposes the instance.
        /// </summary>
        private async Task PipeLoop()
        {
            var security = new PipeSecurity();
            // Inherited rules are removed, so only LocalSystem and the Administrators group in the
            // rules below can open the pipe.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance, AccessControlType.Allow));
            while (!_stop.IsSet)
            {
                using var pipe = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 8, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous, 4096, 4096, security);
                try
                {
                    // Cancellation of _shutdown throws OperationCanceledException, which the outer
                    // catch turns into a loop exit once _stop is set.
                    await pipe.WaitForConnectionAsync(_shutdown.Token).ConfigureAwait(false);
                    using var reader = new StreamReader(pipe, leaveOpen: true);
                    using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                    try
                    {
                        // WaitAsync throws TimeoutException after 45 seconds without a full line;
                        // the catch below logs it and tries to send an error response.
                        var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(45), _shutdown.Token).ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(line)) throw new IOException("The connected client closed the request without sending a command.");
                        // HandleCommand runs on the thread pool so its lock and file I/O don't
                        // block the pipe thread; only the wait is limited to 45 seconds, and the
                        // handler itself keeps running to completion.
                        var response = await Task.Run(() => HandleCommand(line), _shutdown.Token).WaitAsync(TimeSpan.FromSeconds(45), _shutdown.Token).ConfigureAwait(false);
                        await writer.WriteLineAsync(JsonSerializer.Serialize(response)).ConfigureAwait(false);
                        await writer.FlushAsync().ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (_stop.IsSet)
                    {
                        // Cancellation during a stop is rethrown so the outer catch can leave the
                        // loop instead of answering the client.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        LogServiceError("Pipe request", ex);
                        try
                        {
                            PipeResponse error;
                            // The failure response is built under the lock so its gate state,
                            // leases and interface id form one consistent snapshot.
                            lock (_sync) error = new PipeResponse(false, $"Enforcement service IPC failure ({ex.GetType().Name}): {ex.Message}", _gate.IsActive, _gate.SourceInterfaceIndex, ActiveLeases(), _interfaceId);
                            await writer.WriteLineAsync(JsonSerializer.Serialize(error)).ConfigureAwait(false);
                            await writer.FlushAsync().ConfigureAwait(false);
                        }
                        catch (Exception responseEx)
                        {
                            LogServiceError("Pipe error response", responseEx);
                        }
                    }
                }
                catch (OperationCanceledException) when (_stop.IsSet) { break; }
                catch (TimeoutException ex)
                {
                    LogServiceError("Pipe connection timeout", ex);
                }
                catch (IOException ex)
                {
                    LogServiceError("Pipe connection", ex);
                }
                catch (Exception ex)
                {
                    LogServiceError("Pipe loop", ex);
                }
            }
        }

        /// <summary>
        /// Writes the full exception type name, message and stack trace as a single log entry.
        /// </summary>
        internal static void LogServiceError(string operation, Exception exception)
        {
            LogServiceMessage(operation, $"{exception.GetType().FullName}: {exception.Message}{Environment.NewLine}{exception.StackTrace}");
        }

        private static void LogServiceMessage(string operation, string message)
        {
            try
            {
                Directory.CreateDirectory(StateDirectory);
                // Each entry starts with a round-trip UTC timestamp and the operation in brackets.
                // The directory is created again so logging still works if the folder was removed
                // while the service was running.
                File.AppendAllText(LogPath, $"{DateTimeOffset.UtcNow:O} [{operation}] {message}{Environment.NewLine}");
            }
            catch
            {
                // Logging must never affect firewall enforcement.
            }
        }

        /// <summary>
        /// Any exception, including malformed JSON or a request whose Command is missing and so
        /// null, is turned into a failure response carrying the exception's message.
        /// </summary>
        private object HandleCommand(string json)
        {
            try
            {
                // System.Text.Json matches property names case-sensitively by default, so clients
                // must send Command, InterfaceIndex and the other names exactly as the record
                // declares them.
                var request = JsonSerializer.Deserialize<PipeRequest>(json);
                if (request is null) return new PipeResponse(false, "Invalid request.", false, 0, null, "");
                lock (_sync)
                {
                // Command names are compared after upper-casing, so "start" and "START" behave the
                // same.
                switch (request.Command.ToUpperInvariant())
                {
                    case "PING":
                        return new PipeResponse(true, "Ready", _gate.IsActive, _gate.SourceInterfaceIndex, ActiveLeases(), _interfaceId);
                    case "START":
                        if (_gate.IsActive)
                            return new PipeResponse(false, "An enforcement gate is already active. Stop or recover that protected hotspot before starting another.", true, _gate.SourceInterfaceIndex, ActiveLeases(), _interfaceId);
                        if (request.InterfaceIndex == 0 || string.IsNullOrWhiteSpace(request.InterfaceId))
                            return new PipeResponse(false, "A live hotspot interface is required.", false, 0, null, "");
                        // The adapter must be up and its IPv4 index must equal the requested one,
                        // so a stale index taken from an earlier adapter list is refused.
                        if (NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item =>
                            item.Id.Equals(request.InterfaceId, StringComparison.OrdinalIgnoreCase) &&
                            item.OperationalStatus == OperationalStatus.Up &&
                            item.GetIPProperties().GetIPv4Properties()?.Index == request.InterfaceIndex) is null)
                            return new PipeResponse(false, "The selected interface is not active or its index changed.", false, 0, null, "");
                        // The index held before this start is passed on to Start as the second
                        // argument, in the same way the restore path passes the saved index.
                        var existingSource = _gate.SourceInterfaceIndex;
                        _interfaceId = request.InterfaceId;
                        // The state file is written before the gate starts, so a crash after Start
                        // still leaves a record that RestoreFailClosedGate can use.
                        File.WriteAllText(StatePath, JsonSerializer.Serialize(new GateState(_interfaceId, request.InterfaceIndex)));
                        try
                        {
                            _gate.Start(request.InterfaceIndex, existingSource);
                        }
                        catch
                        {
                            // A fresh first-run interface index can disappear while the
                            // elevated service is parsing the request. There is no gate to
                            // recover in that case, so do not leave a misleading state file.
                            if (_gate.SourceInterfaceIndex == 0)
                            {
                                // The exception is rethrown afterwards, and the outer catch
                                // returns it as a failure response.
                                _interfaceId = "";
                                if (File.Exists(StatePath)) File.Delete(StatePath);
                            }
                            throw;
                        }
                        LogServiceMessage("START", $"Guest forwarding gate active on interface {request.InterfaceIndex} ({request.InterfaceId}).");
                        return new PipeResponse(true, "Guest internet is blocked until a ticket is authorized.", true, request.InterfaceIndex, ActiveLeases(), _interfaceId);
                    case "ALLOW":
                        // Only IPv4 guests are accepted, and only while the gate is active.
                        if (!_gate.IsActive || !IPAddress.TryParse(request.IpAddress, out var allowed) || allowed.AddressFamily != AddressFamily.InterNetwork)
                            return new PipeResponse(false, "Enforcement is inactive or the guest IPv4 address is invalid.", false, 0, null, "");
                        // Expiry is in UTC ticks, 10,000,000 per second, so a one-hour ticket
                        // sends the current UtcNow.Ticks plus 36,000,000,000; any value at or
                        // before now is rejected.
                        if (string.IsNullOrWhiteSpace(request.Username) || request.ExpiresUtcTicks <= DateTime.UtcNow.Ticks)
                            return new PipeResponse(false, "A ticket username and valid expiry are required.", false, 0, null, "");
                        // The gate permit is added before the lease is recorded, so a failed
                        // permit leaves no lease behind. A second ALLOW for the same address
                        // replaces its earlier lease.
                        try { _gate.AllowClient(allowed); }
                        catch (Exception ex) { LogServiceError("ALLOW", ex); throw; }
                        _leases[allowed.ToString()] = new ActiveLease(request.Username.Trim(), new DateTimeOffset(request.ExpiresUtcTicks, TimeSpan.Zero));
                        LogServiceMessage("ALLOW", $"Guest forwarding permit added for {allowed} until {new DateTimeOffset(request.ExpiresUtcTicks, TimeSpan.Zero):O}.");
                        return new PipeResponse(true, "Guest access enabled until ticket expiry.", true, _gate.SourceInterfaceIndex, ActiveLeases(), "");
                    case "BLOCK":
                        // Any parseable address, IPv6 included, is passed to BlockClient even
                        // without a lease; an unparseable address changes nothing but still
                        // returns success.
                        if (IPAddress.TryParse(request.IpAddress, out var blocked))
                        {
                            _gate.BlockClient(blocked);
                            _leases.Remove(blocked.ToString());
                            LogServiceMessage("BLOCK", $"Guest forwarding permit removed for {blocked}.");
                        }
                        return new PipeResponse(true, "Guest access blocked.", _gate.IsActive, _gate.SourceInterfaceIndex, ActiveLeases(), "");
                    case "STOP":
                        // Leases are cleared first; if _gate.Stop throws, _interfaceId and the
                        // state file remain, so a restart would restore the gate.
                        _leases.Clear();
                        _gate.Stop();
                        _interfaceId = "";
                        if (File.Exists(StatePath)) File.Delete(StatePath);
                        return new PipeResponse(true, "Enforcement stopped.", false, 0, [], "");
                    default:
                        return new PipeResponse(false, "Unknown command.", false, 0, null, "");
                }
                }
            }
            catch (Exception ex) { return new PipeResponse(false, ex.Message, false, 0, null, ""); }
        }

        /// <summary>
        /// Runs once a second from Run and holds the lock, so an expiry never interleaves with a
        /// pipe command.
        /// </summary>
        private void ExpireLeases()
        {
            lock (_sync)
            {
                var now = DateTimeOffset.UtcNow;
                // The matches are copied with ToArray before any removal, because changing a
                // Dictionary while enumerating it throws. A lease whose expiry equals now counts
                // as expired.
                foreach (var expired in _leases.Where(item => item.Value.ExpiresUtc <= now).ToArray())
                {
                    // Keys always come from IPAddress.ToString, so the parse succeeds for every
                    // lease stored by ALLOW.
                    if (IPAddress.TryParse(expired.Key, out var ip)) _gate.BlockClient(ip);
                    _leases.Remove(expired.Key);
                    LogServiceMessage("EXPIRE", "Guest forwarding permit expired for " + expired.Key + ".");
                }
            }
        }
        /// <summary>
        /// Takes no lock of its own; every caller already holds _sync. Expiry is returned in the
        /// same UTC tick form that ALLOW received.
        /// </summary>
        private LeaseInfo[] ActiveLeases() => _leases.Select(item => new LeaseInfo(item.Key, item.Value.Username, item.Value.ExpiresUtc.UtcDateTime.Ticks)).ToArray();
    }

    /// <summary>
    /// The JSON shape of the state file that START writes and RestoreFailClosedGate reads back.
    /// </summary>
    private sealed record GateState(string InterfaceId, uint InterfaceIndex);
    private sealed record ActiveLease(string Username, DateTimeOffset ExpiresUtc);
    /// <summary>
    /// Fields that a command doesn't use fall back to their defaults, so a PING needs only Command.
    /// </summary>
    private sealed record PipeRequest(string Command, uint InterfaceIndex = 0, string InterfaceId = "", string IpAddress = "", string Username = "", long ExpiresUtcTicks = 0);
    private sealed record LeaseInfo(string IpAddress, string Username, long ExpiresUtcTicks);
    /// <summary>
    /// Leases stay null on most failure responses and become an empty array after STOP.
    /// </summary>
    private sealed record PipeResponse(bool Success, string Message, bool Active = false, uint InterfaceIndex = 0, LeaseInfo[]? Leases = null, string InterfaceId = "");
}

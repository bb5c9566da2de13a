// Stand-in for the Windows Filtering Platform forwarding gate of the hotspot Enforcement Service.
// WFP is an OS facility absent here; this keeps the gate's state (active, source interface,
// permitted guest addresses) and filters nothing.
using System.Net;

namespace MivoNor.Server.Hotspot;

internal sealed class WfpHotspotForwardingGate : IDisposable
{
    private readonly HashSet<IPAddress> _permitted = [];

    public bool IsActive { get; private set; }
    public uint SourceInterfaceIndex { get; private set; }

    /// <summary>
    /// Blocks forwarding from the source interface; what was created for the previous index is
    /// replaced, so no guest stays permitted.
    /// </summary>
    public void Start(uint sourceIndex, uint previousSourceIndex)
    {
        if (sourceIndex == 0) throw new ArgumentOutOfRangeException(nameof(sourceIndex));
        _permitted.Clear();
        SourceInterfaceIndex = sourceIndex;
        IsActive = true;
    }

    public void AllowClient(IPAddress address)
    {
        if (!IsActive) throw new InvalidOperationException("The forwarding gate is not active.");
        _permitted.Add(address);
    }

    public void BlockClient(IPAddress address) => _permitted.Remove(address);

    public void Stop()
    {
        _permitted.Clear();
        SourceInterfaceIndex = 0;
        IsActive = false;
    }

    public void Dispose() => Stop();
}

using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace RalsaVex.Desktop.Services;

/// <summary>
/// Probe: is the machine on a metered network? Detection only; this layer never
/// starts, pauses, or cancels a transfer.
/// </summary>
internal static class NetworkCostProbe
{
    // Cost flags treated as metered: fixed, variable, data-limit and roaming bits.
    private const uint CostUnknown = 0x00000000;
    private const uint CostFixed = 0x00000002;
    private const uint CostVariable = 0x00000004;
    private const uint CostApproachingDataLimit = 0x00080000;
    private const uint CostOverDataLimit = 0x00010000;
    private const uint CostRoaming = 0x00040000;
    private const uint AnyMeteredFlag =
        CostFixed | CostVariable | CostApproachingDataLimit
        | CostOverDataLimit | CostRoaming;

    /// <summary>
    /// Network List Manager coclass; it also implements INetworkCostManager, reached by the cast
    /// below.
    /// </summary>
    private static readonly Guid ClsidNetworkListManager =
        new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    internal static string LastState { get; private set; } = "unknown";

    [ComImport]
    [Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager
    {
        /// <summary>
        /// Method order must match the native vtable; reordering these declarations calls the wrong
        /// slot.
        /// </summary>
        void GetCost(out uint cost, IntPtr destIPAddr);
        void GetDataPlanStatus(out IntPtr status, IntPtr destIPAddr);
        void SetDestinationAddresses(uint length, IntPtr destIPAddrList, bool append);
    }

    /// <summary>
    /// True when Windows reports any metered cost. Unknown/unavailable →
    /// false (never block on a probe failure); state recorded for the UI.
    /// </summary>
    internal static bool IsMetered()
    {
        object? raw = null;
        try
        {
            var type = Type.GetTypeFromCLSID(ClsidNetworkListManager);
            if (type is null) { LastState = "unknown"; return false; }
            raw = Activator.CreateInstance(type);
            if (raw is not INetworkCostManager mgr) { LastState = "unknown"; return false; }
            // A zero address asks for the machine-wide cost rather than one destination.
            mgr.GetCost(out uint cost, IntPtr.Zero);
            // Unknown cost is reported as unmetered so downloads are not blocked, with LastState
            // saying "unknown".
            if (cost == CostUnknown) { LastState = "unknown"; return false; }
            bool metered = (cost & AnyMeteredFlag) != 0;
            LastState = metered ? "metered" : "unmetered";
            return metered;
        }
        catch (Exception)
        {
            LastState = "unknown";
            return false;
        }
        finally
        {
            // Releasing at once frees the COM object without waiting for the finalizer; a release
            // failure is ignored.
            if (raw is not null && Marshal.IsComObject(raw))
            {
                try { Marshal.ReleaseComObject(raw); } catch { /* best effort */ }
            }
        }
    }
}

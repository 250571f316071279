/*
 * Tracks the machine's network and radio state and reports it as plain dictionaries and anonymous
 * objects built fresh on each call. The constructor subscribes to connectivity events and starts
 * RefreshDevices. That refresh loads the radio list, hooks each radio's state event and opens a
 * WLAN notification handle. Every event funnels into the single changed callback. Snapshot and
 * Bluetooth only read the cached radios and current profiles. SetBluetooth and Wifi first await
 * Ready so the radio list is loaded, then switch radios or drive scans and connections through
 * short-lived WLAN handles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Radios;
using Windows.Networking.Connectivity;
namespace Eltero.Desktop {
public sealed class SystemNetwork : IDisposable {
    private readonly Action changed;
    /// <summary>
    /// Holds the delegate passed to WlanRegisterNotification so it stays reachable for the object's
    /// lifetime; native code keeps only a function pointer, so a collected delegate would leave it
    /// calling freed memory.
    /// </summary>
    private readonly WlanCallback wlanCallback;
    private string radioError;
    private string notificationError;
    /// <summary>
    /// WLAN client handle that owns the notification registration; zero when not watching, disposed
    /// or registration failed, which also makes Wifi skip widening the notification sources.
    /// </summary>
    private IntPtr notifications;
    private bool disposed, watching;
    /// <summary>
    /// Incremented by every RefreshDevices call so a slower, older call can tell after its await
    /// that a newer one has started and drop its result.
    /// </summary>
    private int deviceRevision;
    /// <summary>
    /// Written by the native notification callback and reset by Wifi before a connect or scan, so
    /// the reason Wifi reports comes from events after that request.
    /// </summary>
    private uint lastReason;
    /// <summary>
    /// The first RefreshDevices task; SetBluetooth and Wifi await it so they never act on the empty
    /// initial radio list.
    /// </summary>
    public Task Ready { get; private set; }
    public SystemNetwork(Action changed, bool watch = true) {
        this.changed = changed;
        this.wlanCallback = this.WirelessChanged;
        this.watching = watch;
        if (this.watching) NetworkInformation.NetworkStatusChanged += this.NetworkChanged;
        this.Ready = this.RefreshDevices();
    }
    private IReadOnlyList<Radio> radios = new Radio[0];
    /// <summary>
    /// Notification sources used whenever RefreshDevices reopens the handle; Wifi widens it after a
    /// scan request so later refreshes keep the wider registration.
    /// </summary>
    private uint notificationSources = 8;
    /// <summary>
    /// Adapts a WinRT async operation to a Task: GetResults rethrows the operation's failure, which
    /// lands as the task's exception, and the operation is closed in every case.
    /// </summary>
    private static Task<T> Read<T>(Windows.Foundation.IAsyncOperation<T> operation) {
        var result = new TaskCompletionSource<T>();
        operation.Completed = (value, status) => {
            try {
                result.SetResult(value.GetResults());
            } catch (Exception error) {
                result.SetException(error);
            } finally {
                value.Close();
            }
        };
        return result.Task;
    }
    /// <summary>
    /// Reloads the radio list and rebuilds the notification handle; a failure anywhere is kept as
    /// radioError instead of thrown, and the changed callback still runs afterwards.
    /// </summary>
    public async Task RefreshDevices() {
        int revision = ++this.deviceRevision;
        try {
            IReadOnlyList<Radio> next = await Read(Radio.GetRadiosAsync());
            // With overlapping calls, revision 1 returns here if call 2 has already bumped the
            // counter, so the stale list never replaces the newer one and no change is reported
            // for it.
            if (this.disposed || revision != this.deviceRevision) return;
            // Handlers are moved off the old radio objects before the list is swapped, so a radio
            // that is no longer listed cannot keep raising changes.
            if (this.watching) foreach (Radio old in this.radios) old.StateChanged -= this.RadioChanged;
            this.radios = next;
            this.radioError = null;
            if (this.watching) foreach (Radio value in this.radios) value.StateChanged += this.RadioChanged;
            // The old handle is closed before a new one opens, so only one notification
            // registration exists per instance.
            if (this.notifications != IntPtr.Zero) {
                WlanCloseHandle(this.notifications, IntPtr.Zero);
                this.notifications = IntPtr.Zero;
            }
            uint code = 0;
            if (this.watching) {
                code = WlanOpenHandle(2, IntPtr.Zero, out uint ignored, out IntPtr nextClient);
                if (code == 0) {
                    // On registration failure the fresh handle is closed right away, leaving
                    // notifications at zero rather than holding an unregistered handle.
                    code = WlanRegisterNotification(nextClient, this.notificationSources, true, this.wlanCallback, IntPtr.Zero, IntPtr.Zero, out uint previous);
                    if (code == 0) this.notifications = nextClient;
                    else WlanCloseHandle(nextClient, IntPtr.Zero);
                }
            }
            // When not watching, code stays 0, so notificationError is cleared rather than
            // reporting a failure.
            this.notificationError = code == 0 ? null : new Win32Exception((int)code).Message;
        } catch (Exception error) { this.radioError = error.Message; }
        if (!this.disposed && this.watching) this.changed();
    }
    private void NetworkChanged(object sender) { this.changed(); }
    private void RadioChanged(Radio sender, object args) { this.changed(); }
    /// <summary>
    /// Runs as the native WLAN callback; it copies the notification header, updates lastReason only
    /// for the source and codes checked below, and reports every notification as a change.
    /// </summary>
    private void WirelessChanged(IntPtr data, IntPtr context) {
        var message = (Notification)Marshal.PtrToStructure(data, typeof(Notification));
        // The size check guarantees the payload reaches offset 560 plus four bytes before reading
        // the 32-bit value stored there.
        if (message.source == 8 && (message.code == 10 || message.code == 11) && message.size >= 560 + 4) this.lastReason = (uint)Marshal.ReadInt32(message.data, 560);
        if (message.source == 8 && message.code == 8 && message.size >= 4) this.lastReason = (uint)Marshal.ReadInt32(message.data);
        if (message.source == 8 && message.code == 7) this.lastReason = 0;
        this.changed();
    }
    /// <summary>
    /// Bluetooth counts as present if any Bluetooth radio is listed and enabled if any of them is
    /// on; each state is lowercased, so RadioState.On becomes "on".
    /// </summary>
    public IDictionary<string, object> Bluetooth() {
        Radio[] devices = this.radios.Where(r => r.Kind == RadioKind.Bluetooth).ToArray();
        return new Dictionary<string, object> {
            { "present", devices.Length > 0 },
            { "enabled", devices.Any(r => r.State == RadioState.On) },
            { "radios", devices.Select(r => new { name = r.Name, state = r.State.ToString().ToLowerInvariant() }).ToArray() },
            { "error", this.radioError }
        };
    }
    /// <summary>
    /// Connections whose connectivity level is None are skipped; the primary flag marks the adapter
    /// that also backs the internet connection profile.
    /// </summary>
    public IDictionary<string, object> Snapshot() {
        ConnectionProfile active = NetworkInformation.GetInternetConnectionProfile();
        Guid? primary = active == null ? (Guid?)null : active.NetworkAdapter.NetworkAdapterId;
        var connections = new List<Dictionary<string, object>>();
        foreach (ConnectionProfile profile in NetworkInformation.GetConnectionProfiles()) {
            NetworkConnectivityLevel level = profile.GetNetworkConnectivityLevel();
            if (level == NetworkConnectivityLevel.None) continue;
            Guid adapter = profile.NetworkAdapter.NetworkAdapterId;
            uint type = profile.NetworkAdapter.IanaInterfaceType;
            // Short-circuiting means HardwareInterface only runs for type 6 adapters, and a native
            // failure inside it escapes Snapshot as a Win32Exception.
            string kind = ConnectionKind(profile.IsWlanConnectionProfile, type, type != 6 || HardwareInterface(adapter), primary.HasValue && adapter == primary.Value);
            if (kind == null) continue;
            connections.Add(new Dictionary<string, object> {
                { "id", adapter.ToString() }, { "name", profile.ProfileName }, { "type", kind },
                { "internet", level == NetworkConnectivityLevel.InternetAccess }, { "captive", level == NetworkConnectivityLevel.ConstrainedInternetAccess },
                { "bars", profile.GetSignalBars() }, { "primary", primary.HasValue && adapter == primary.Value }, { "path", @"::{7007ACC7-3202-11D1-AAD2-00805FC1270E}\" + adapter.ToString("B") }
            });
        }
        // The summary follows the primary connection, else the first one; with Wi‑Fi and a primary
        // Ethernet link, type is "ethernet", and with no connections type is "none", name is empty
        // and bars is null.
        Dictionary<string, object> summary = connections.FirstOrDefault(c => (bool)c["primary"]) ?? connections.FirstOrDefault();
        return new Dictionary<string, object> {
            { "connected", connections.Count > 0 }, { "internet", connections.Any(c => (bool)c["internet"]) },
            { "type", summary == null ? "none" : summary["type"] }, { "name", summary == null ? "" : summary["name"] },
            { "bars", summary == null ? null : summary["bars"] }, { "connections", connections },
            { "wifi_available", this.radios.Any(r => r.Kind == RadioKind.WiFi) }, { "error", this.radioError }, { "events_error", this.notificationError }
        };
    }
    /// <summary>
    /// The order of checks matters: a WLAN profile is always "wifi" whatever its type, and only
    /// type 6 reaches the hardware test.
    /// </summary>
    private static string ConnectionKind(bool wlan, uint type, bool hardware, bool primary) {
        if (wlan) return "wifi";
        if (type != 6) return "network";
        if (hardware) return "ethernet";
        // A non-hardware type 6 adapter is kept as "virtual" only when it is primary; otherwise
        // null makes Snapshot drop it.
        return primary ? "virtual" : null;
    }
    [DllImport("iphlpapi.dll")] private static extern uint GetIfEntry2(ref InterfaceRow row);
    [DllImport("iphlpapi.dll")] private static extern uint ConvertInterfaceGuidToLuid(ref Guid guid, out ulong luid);
    /// <summary>
    /// Fixed 1352-byte buffer handed to GetIfEntry2; only the LUID at offset 0 is filled in and
    /// only the byte at offset 1152 is read back.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 1352)] private struct InterfaceRow {
        [FieldOffset(0)] internal ulong luid;
        [FieldOffset(1152)] internal byte flags;
    }
    /// <summary>
    /// Turns the adapter GUID into a LUID, has GetIfEntry2 fill the row for it and tests the lowest
    /// bit of the flags byte; either native failure throws through Check.
    /// </summary>
    internal static bool HardwareInterface(Guid adapter) {
        ulong luid; Check(ConvertInterfaceGuidToLuid(ref adapter, out luid));
        var row = new InterfaceRow { luid = luid };
        Check(GetIfEntry2(ref row));
        return (row.flags & 1) != 0;
    }
    /// <summary>
    /// Access is requested once, then radios of the kind are switched one at a time; the first
    /// refusal throws, leaving earlier radios switched and later ones untouched, and with no
    /// matching radios nothing is changed.
    /// </summary>
    private async Task SetRadio(RadioKind kind, bool enabled) {
        RadioAccessStatus access = await Read(Radio.RequestAccessAsync());
        if (access != RadioAccessStatus.Allowed) throw new UnauthorizedAccessException(access.ToString());
        foreach (Radio radio in this.radios.Where(r => r.Kind == kind)) {
            RadioAccessStatus result = await Read(radio.SetStateAsync(enabled ? RadioState.On : RadioState.Off));
            if (result != RadioAccessStatus.Allowed) throw new UnauthorizedAccessException(result.ToString());
        }
    }
    /// <summary>
    /// Requires an "enabled" entry that Convert.ToBoolean accepts, such as true or "false"; it
    /// returns the Bluetooth report read after switching.
    /// </summary>
    public async Task<object> SetBluetooth(IDictionary<string, object> request) {
        await this.Ready;
        await this.SetRadio(RadioKind.Bluetooth, Convert.ToBoolean(request["enabled"])); return this.Bluetooth();
    }
    /// <summary>
    /// Optionally switches Wi‑Fi, widens notifications for a scan, connects or disconnects, then
    /// lists the available networks of every interface; native failures come back as error and
    /// error_code instead of being thrown.
    /// </summary>
    public async Task<object> Wifi(IDictionary<string, object> request) {
        await this.Ready;
        if (request.ContainsKey("enabled")) await this.SetRadio(RadioKind.WiFi, Convert.ToBoolean(request["enabled"]));
        var radios = this.radios.Where(r => r.Kind == RadioKind.WiFi).Select(r => new { name = r.Name, state = r.State.ToString().ToLowerInvariant() }).ToArray();
        var networks = new List<object>();
        string error = null; uint errorCode = 0;
        IntPtr client = IntPtr.Zero, list = IntPtr.Zero;
        try {
            // Widening reuses the shared notification handle and remembers the sources so a later
            // RefreshDevices registers the same set.
            if (radios.Length > 0 && this.notifications != IntPtr.Zero && request.ContainsKey("scan") && Convert.ToBoolean(request["scan"])) {
                Check(WlanRegisterNotification(this.notifications, 8 | 16, true, this.wlanCallback, IntPtr.Zero, IntPtr.Zero, out uint ignored));
                this.notificationSources = 8 | 16;
            }
            // A separate short-lived client handle is opened only when some Wi‑Fi radio reports
            // "on", so an all-off radio returns an empty network list without error.
            if (radios.Any(r => r.state == "on")) {
                Check(WlanOpenHandle(2, IntPtr.Zero, out uint negotiated, out client));
                // A present "profile" key needs an "id" interface GUID; a null profile disconnects
                // that interface, and any other value connects by that profile name.
                if (request.ContainsKey("profile")) {
                    this.lastReason = 0;
                    var id = new Guid(Convert.ToString(request["id"]));
                    if (request["profile"] == null) Check(WlanDisconnect(client, ref id, IntPtr.Zero));
                    else {
                        var connection = new Connection { mode = 0, profile = Convert.ToString(request["profile"]), bss = 3 };
                        Check(WlanConnect(client, ref id, ref connection, IntPtr.Zero));
                    }
                }
                Check(WlanEnumInterfaces(client, IntPtr.Zero, out list));
                // The list's first four bytes hold the count, and entries start eight bytes in,
                // each the marshalled size of Interface.
                for (int index = 0; index < Marshal.ReadInt32(list); index++) {
                    var item = (Interface)Marshal.PtrToStructure(IntPtr.Add(list, 8 + index * Marshal.SizeOf(typeof(Interface))), typeof(Interface));
                    // Interfaces whose state is 0 are skipped for both scanning and listing.
                    if (item.state == 0) continue;
                    if (request.ContainsKey("scan") && Convert.ToBoolean(request["scan"])) {
                        this.lastReason = 0;
                        Check(WlanScan(client, ref item.id, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
                    }
                    Check(WlanGetAvailableNetworkList(client, ref item.id, 3, IntPtr.Zero, out IntPtr available));
                    // Each interface's list is freed right after its rows are copied, even when
                    // conversion throws.
                    try { networks.AddRange(AvailableRows(item.id, available)); }
                    finally { WlanFreeMemory(available); }
                }
            }
        } catch (Win32Exception failure) { error = failure.Message; errorCode = (uint)failure.NativeErrorCode; }
        finally {
            // The list and client handle are released on both success and failure; the shared
            // notification handle is never closed here.
            if (list != IntPtr.Zero) WlanFreeMemory(list);
            if (client != IntPtr.Zero) WlanCloseHandle(client, IntPtr.Zero);
        }
        string reason = null;
        // A nonzero reason from the callback is turned into text through a 1024-character buffer.
        if (this.lastReason != 0) {
            var text = new StringBuilder(1024);
            Check(WlanReasonCodeToString(this.lastReason, (uint)text.Capacity, text, IntPtr.Zero));
            reason = text.ToString();
        }
        return new { radios, networks, error, error_code = errorCode, last_error = reason };
    }
    /// <summary>
    /// Header of a WLAN notification; size is the payload's byte count, checked before
    /// WirelessChanged reads past the pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Notification { internal uint source, code; internal Guid id; internal uint size; internal IntPtr data; }
    private delegate void WlanCallback(IntPtr notification, IntPtr context);
    [DllImport("wlanapi.dll")] private static extern uint WlanOpenHandle(uint version, IntPtr reserved, out uint negotiated, out IntPtr client);
    [DllImport("wlanapi.dll")] private static extern uint WlanCloseHandle(IntPtr client, IntPtr reserved);
    [DllImport("wlanapi.dll")] private static extern uint WlanEnumInterfaces(IntPtr client, IntPtr reserved, out IntPtr list);
    [DllImport("wlanapi.dll")] private static extern uint WlanGetAvailableNetworkList(IntPtr client, ref Guid id, uint flags, IntPtr reserved, out IntPtr list);
    [DllImport("wlanapi.dll")] private static extern uint WlanScan(IntPtr client, ref Guid id, IntPtr ssid, IntPtr ies, IntPtr reserved);
    [DllImport("wlanapi.dll")] private static extern uint WlanConnect(IntPtr client, ref Guid id, ref Connection request, IntPtr reserved);
    [DllImport("wlanapi.dll")] private static extern uint WlanDisconnect(IntPtr client, ref Guid id, IntPtr reserved);
    [DllImport("wlanapi.dll")] private static extern void WlanFreeMemory(IntPtr memory);
    [DllImport("wlanapi.dll")] private static extern uint WlanRegisterNotification(IntPtr client, uint source, [MarshalAs(UnmanagedType.Bool)] bool duplicates, WlanCallback callback, IntPtr context, IntPtr reserved, out uint previous);
    [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)] private static extern uint WlanReasonCodeToString(uint reason, uint size, StringBuilder text, IntPtr reserved);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Interface { internal Guid id; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] internal string description; internal int state; }
    [StructLayout(LayoutKind.Sequential)] private struct Ssid { internal uint length; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] internal byte[] data; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Available {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] internal string profile;
        internal Ssid ssid; internal int bss; internal uint count;
        [MarshalAs(UnmanagedType.Bool)] internal bool connectable; internal uint reason, phyCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] internal uint[] phy;
        [MarshalAs(UnmanagedType.Bool)] internal bool more;
        internal uint quality;
        [MarshalAs(UnmanagedType.Bool)] internal bool secured;
        internal uint auth, cipher, flags, reserved;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Connection {
        internal int mode;
        [MarshalAs(UnmanagedType.LPWStr)] internal string profile;
        internal IntPtr ssid, bssList;
        internal int bss;
        internal uint flags;
    }
    /// <summary>
    /// Reads the count at the start of the buffer and copies each entry, which starts eight bytes
    /// in at the marshalled size of Available; every row is tagged with the interface id.
    /// </summary>
    private static object[] AvailableRows(Guid id, IntPtr available) {
        var rows = new List<object>();
        for (int index = 0; index < Marshal.ReadInt32(available); index++) {
            var item = (Available)Marshal.PtrToStructure(IntPtr.Add(available, 8 + index * Marshal.SizeOf(typeof(Available))), typeof(Available));
            // Only the first length bytes of the 32-byte SSID are decoded as UTF-8, so a length of
            // 4 yields a four-byte name; connected is the lowest bit of flags.
            rows.Add(new { id = id.ToString(), name = Encoding.UTF8.GetString(item.ssid.data, 0, (int)item.ssid.length), profile = item.profile, strength = item.quality, secured = item.secured, connected = (item.flags & 1) != 0, connectable = item.connectable });
        }
        return rows.ToArray();
    }
    /// <summary>
    /// Any nonzero native result becomes a Win32Exception, which Wifi's catch turns into its error
    /// fields.
    /// </summary>
    private static void Check(uint code) { if (code != 0) throw new Win32Exception((int)code); }
    public void Dispose() {
        // Setting disposed first makes an in-flight RefreshDevices return after its await without
        // re-subscribing, swapping radios or calling changed.
        this.disposed = true;
        if (this.watching) NetworkInformation.NetworkStatusChanged -= this.NetworkChanged;
        if (this.watching) foreach (Radio radio in this.radios) radio.StateChanged -= this.RadioChanged;
        if (this.notifications != IntPtr.Zero) { WlanCloseHandle(this.notifications, IntPtr.Zero); this.notifications = IntPtr.Zero; }
    }
}
}

/*
 * Keeps HID receiver sessions alive across repeated polls along two paths. PollDevices first runs
 * SyncReceiversAsync, which groups USB HID interfaces that pass the vendor check by a resolved
 * physical key. For each key it picks an output/input pair from the report descriptors and binds
 * one ReceiverSession in _receivers, reusing the session while its pair signature and readers
 * still hold. It then walks a native hidapi enumeration, and for each remaining interface
 * AttachDeviceAsync gives a session in _sessions, keyed by a cached container ID, a short, long or
 * very-long link handle. Start initialises hidapi once, and Dispose tears down both session maps
 * and exits hidapi only after Start has run.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

using Core;

using Localization;

using EasyBluetooth.Services;

using DeviceProtocol3;

using HidSharp;
using HidSharp.Reports;

using UsbCapture;

namespace DeviceProtocol3
{
    /// <summary>维护 HID 接收器的短/长/超长链路、接收者重绑定与会话生命周期。</summary>
    public class DeviceSessionManager : IDisposable
    {
        /// <summary>重试间隔。</summary>
        private readonly int _retryTime;

        /// <summary>轮询周期。</summary>
        private readonly int _pollPeriod;

        /// <summary>配置中禁用的设备。</summary>
        private readonly string[] _disabledDevices;

        /// <summary>设备路径到稳定标识的缓存。</summary>
        private readonly Dictionary<string, Guid> _containerIds = [];

        /// <summary>会话集合，索引键为会话标识。</summary>
        private readonly Dictionary<Guid, ReceiverSession> _sessions = [];

        /// <summary>是否已启动。</summary>
        private bool _started;

        /// <summary>GPW5 物理接收者集合。</summary>
        private Dictionary<string, KeyBinding> _receivers = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>物理接收者快照。</summary>
        internal IReadOnlyCollection<KeyBinding> Gpw5Receivers => _receivers.Values.ToArray();

        /// <summary>
        /// Only stores the settings; no native state is touched until Start.
        /// </summary>
        public DeviceSessionManager(int retryTime, int pollPeriod, string[] disabledDevices)
        {
            _retryTime = retryTime;
            _pollPeriod = pollPeriod;
            _disabledDevices = disabledDevices;
        }

        /// <summary>执行一次性初始化。</summary>
        public void Start()
        {
            // Repeat calls return here, so hidapi is initialised at most once per start/dispose
            // cycle.
            if (_started)
            {
                return;
            }
            HidApi.Init();
            // A failed native library load only logs a warning; the manager is still marked
            // started and polling goes on.
            if (!NativeLoader.LoadLibrary())
            {
                global::EasyBluetooth.Services.Logger.Warn(StringTable.axA(), StringTable.MY(), StringTable.axa());
            }
            _started = true;
            global::EasyBluetooth.Services.Logger.Info(StringTable.axB(), StringTable.MY(), StringTable.axa());
        }

        /// <summary>执行一次设备轮询。</summary>
        /// <param name="ct">取消令牌。</param>
        public void StartWithCancellation(CancellationToken ct)
        {
            global::EasyBluetooth.Services.Logger.Info(StringTable.axb(), StringTable.vu(), StringTable.axa());
            PollDevices(ct);
            global::EasyBluetooth.Services.Logger.Info(StringTable.axC(), StringTable.vu(), StringTable.axa());
        }

        /// <summary>同步物理接收者会话，然后枚举设备链路并创建或绑定会话。</summary>
        /// <param name="ct">取消令牌。</param>
        public unsafe void PollDevices(CancellationToken ct = default)
        {
            try
            {
                // Receiver sync runs before enumeration; its failures are logged and the per-link
                // pass still runs, while cancellation is rethrown and ends the poll.
                SyncReceiversAsync(ct).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                global::EasyBluetooth.Services.Logger.Warn(StringTable.axc() + ex.Message, StringTable.axD(), StringTable.axa());
            }
            // A product ID of 0 acts as a wildcard in hidapi, so this lists every interface with
            // the vendor ID, and the result is a native linked list that must be freed.
            var enumeration = HidApi.Enumerate(LogitechDevices.LogitechVendorId, 0);
            if (enumeration == null)
            {
                global::EasyBluetooth.Services.Logger.Warn(StringTable.axd(), StringTable.axD(), StringTable.axa());
                return;
            }
            try
            {
                var current = enumeration;
                while (current != null)
                {
                    ct.ThrowIfCancellationRequested();
                    // Interfaces that pass the vendor check are only logged and skipped here,
                    // because SyncReceiversAsync already groups and binds exactly that set.
                    if (LogitechDevices.IsLogitechDevice(current->vendorId, current->productId))
                    {
                        global::EasyBluetooth.Services.Logger.Info(StringTable.axE() + HidDeviceExtensions.GetPath(*current) + StringTable.axe() + current->interfaceNumber + StringTable.axF() + current->usagePage.ToString(StringTable.hW()) + StringTable.axf() + current->usage.ToString(StringTable.hW()) + StringTable.axG(), StringTable.axD(), StringTable.axa());
                        current = current->next;
                        continue;
                    }
                    // Products that ReportProtocol recognises are also left out of the per-link
                    // path.
                    if (ReportProtocol.FindDevice(current->vendorId, current->productId) != null)
                    {
                        current = current->next;
                        continue;
                    }
                    try
                    {
                        // Each attach is awaited synchronously, so links are handled one at a time
                        // in enumeration order; dereferencing the pointer passes a copy of the
                        // native entry.
                        AttachDeviceAsync(*current).GetAwaiter().GetResult();
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A failed attach is logged and the walk goes on to the next entry;
                        // cancellation is not caught and passes through the finally that frees the
                        // list.
                        global::EasyBluetooth.Services.Logger.Info(StringTable.axg() + ex.Message, (Exception)null, StringTable.axD(), StringTable.axa());
                    }
                    current = current->next;
                }
            }
            finally
            {
                // The list is freed even when cancellation or another exception leaves the loop
                // early.
                HidApi.FreeEnumeration(enumeration);
            }
        }

        /// <summary>枚举接收器产品的设备路径及其用途页与用途。</summary>
        private static Dictionary<string, (int, int)> EnumerateUsages()
        {
            // Keys are device paths compared case-insensitively, matching the comparer the
            // receiver map uses.
            var dictionary = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
            unsafe
            {
                var enumeration = HidApi.Enumerate(LogitechDevices.LogitechVendorId, LogitechDevices.LogitechProductId);
                try
                {
                    for (var entry = enumeration; entry != null; entry = entry->next)
                    {
                        // If hidapi lists one path twice, the later entry overwrites the earlier
                        // one.
                        dictionary[HidDeviceExtensions.GetPath(*entry)] = ((int)entry->usagePage, (int)entry->usage);
                    }
                }
                finally
                {
                    // Enumeration can return null when nothing matches, so FreeEnumeration is
                    // called only on a real list.
                    if (enumeration != null)
                    {
                        HidApi.FreeEnumeration(enumeration);
                    }
                }
            }
            return dictionary;
        }

        /// <summary>按物理接收者分组设备接口，并为每个接收者建立或复用会话。</summary>
        private async Task SyncReceiversAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            // Keeps only interfaces that pass both the vendor check and the USB check; these
            // interfaces are the ones PollDevices later skips.
            HidDevice[] hidDevices = DeviceList.Local.GetHidDevices().Where((HidDevice p0) => LogitechDevices.IsLogitechDevice(p0.VendorID, p0.ProductID)).Where((HidDevice p0) => DeviceScanner.IsUsbDevice(p0)).ToArray();
            // The GUID scan is skipped when no interface matched, so an empty poll does no
            // scanning work.
            var guidByPath = hidDevices.Length == 0 ? new Dictionary<string, Guid>() : await DeviceScanner.ScanGuidsAsync(ct);
            ct.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            // ResolveDeviceKey maps each interface to its physical receiver key, so several
            // interfaces of one receiver fall into one group; groups are materialised because they
            // are walked twice.
            var groups = hidDevices.GroupBy((HidDevice p0) => DeviceScanner.ResolveDeviceKey(p0, guidByPath), System.StringComparer.OrdinalIgnoreCase).ToArray();
            var receivers = new Dictionary<string, KeyBinding>(StringComparer.OrdinalIgnoreCase);
            foreach (var grouping in groups)
            {
                // An existing KeyBinding is carried over unchanged, so its session and signature
                // survive the map swap and can be checked for reuse below.
                receivers[grouping.Key] = (!_receivers.TryGetValue(grouping.Key, out var existingReceiver) ? new KeyBinding(grouping.Key, null, null) : existingReceiver);
            }

            // Receivers missing from this poll have their sessions disposed before the map is
            // replaced; afterwards nothing refers to them.
            foreach (var staleReceiver in from session in _receivers.Values
                                          where !receivers.ContainsKey(session.PhysicalKey)
                                          select session)
            {
                staleReceiver.Session?.Dispose();
            }

            _receivers = receivers;
            // Usages are read only when there are devices; they are consulted solely when a report
            // descriptor cannot be read.
            var usagesByPath = hidDevices.Length != 0 ? EnumerateUsages() : new Dictionary<string, (int, int)>();

            foreach (var group in groups)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                var endpoints = new List<HidDeviceEndpoint>();
                var usages = new List<HidUsage>();
                foreach (var device in group)
                {
                    ct.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    try
                    {
                        var reportDescriptor = device.GetReportDescriptor();
                        ct.ThrowIfCancellationRequested();
                        PauseGate.ThrowIfDisallowed();
                        // An interface counts as an output candidate if any output report passes
                        // the supported-report check; the input flags need numbered reports, where
                        // ID 16 with length 7 is short input and ID 17 with length 20 is long
                        // input.
                        bool hasOutput = reportDescriptor.OutputReports.Any((Report p0) => LogitechDevices.IsSupportedReport(reportDescriptor.ReportsUseID, p0.ReportID, p0.Length, true));
                        bool hasShortInput = reportDescriptor.InputReports.Any((Report p0) => reportDescriptor.ReportsUseID && p0.ReportID == 16 && p0.Length == 7);
                        bool hasLongInput = reportDescriptor.InputReports.Any((Report p0) => reportDescriptor.ReportsUseID && p0.ReportID == 17 && p0.Length == 20);
                        endpoints.Add(new HidDeviceEndpoint(device.DevicePath, hasOutput, hasShortInput, hasLongInput));
                        global::EasyBluetooth.Services.Logger.Info(StringTable.Cas() + group.Key + StringTable.Wt() + device.DevicePath + StringTable.are() + string.Join(',', reportDescriptor.InputReports.Select((Report p0) => p0.ReportID.ToString(StringTable.aBN()) + StringTable.hv() + p0.Length)) + StringTable.arF() + string.Join(',', reportDescriptor.OutputReports.Select((Report p0) => p0.ReportID.ToString(StringTable.aBN()) + StringTable.hv() + p0.Length)) + StringTable.aWT() + reportDescriptor.ReportsUseID + StringTable.CaT() + hasOutput + StringTable.Cat() + hasShortInput + StringTable.CaU() + hasLongInput, StringTable.Cau(), StringTable.axa());
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // When the descriptor read fails, the interface adds no endpoint but adds
                        // a usage from the hidapi enumeration, or a null usage when the path was
                        // not listed there.
                        var hidUsage = (usagesByPath.TryGetValue(device.DevicePath, out var value)
                            ? new HidUsage(value.Item1, value.Item2)
                            : new HidUsage(null, null));
                        usages.Add(hidUsage);
                        global::EasyBluetooth.Services.Logger.Warn(StringTable.CaV() + group.Key + StringTable.Wt() + device.DevicePath + StringTable.Cav() + (hidUsage.UsagePage?.ToString(StringTable.hW()) ?? StringTable.Pr()) + StringTable.CaW() + (hidUsage.Usage?.ToString(StringTable.hW()) ?? StringTable.Pr()) + StringTable.Caw() + (hidUsage.UsagePage == 12 && hidUsage.Usage == 1) + StringTable.mC() + ex.Message, StringTable.Cau(), StringTable.axa());
                    }
                }

                // The pair comes from the endpoints and the fallback usages together; a null
                // result means no usable pair exists for this receiver.
                var pair = LogitechDevices.SelectDevicePair(endpoints, usages);
                var gpw5Receiver = _receivers[group.Key];
                if (pair == null)
                {
                    gpw5Receiver.Session?.Dispose();
                    // With no pair the old session is disposed and the binding reset to empty, so
                    // the next poll starts from scratch for this key.
                    _receivers[group.Key] = new KeyBinding(group.Key, null, null);
                    global::EasyBluetooth.Services.Logger.Warn($"{StringTable.CaX()}{group.Key}", StringTable.Cau(), StringTable.axa());
                    continue;
                }

                var gpw5Session = gpw5Receiver.Session;
                // Reuse needs all four conditions: a session exists, it is not disposed, its
                // readers are alive, and its stored signature equals the new pair's signature,
                // compared case-insensitively.
                if (gpw5Session != null && !gpw5Session.Disposed && gpw5Session.Gpw5ReadersAlive && string.Equals(gpw5Receiver.BindingSignature, pair.Signature, StringComparison.OrdinalIgnoreCase))
                {
                    // The reused session takes this poll's token, so a later cancellation reaches
                    // its readers.
                    gpw5Session.Gpw5Cancellation = ct;
                    try
                    {
                        await gpw5Session.BindAsync();
                        continue;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Only the DeviceDisconnectedException disposes the session; with other errors it is
                        // kept and retried on the next poll.
                        if (ex is ReceiverSession.DeviceDisconnectedException)
                        {
                            gpw5Session.Dispose();
                        }
                        global::EasyBluetooth.Services.Logger.Warn(StringTable.Cax() + group.Key + StringTable.mC() + ex.Message, StringTable.Cau(), StringTable.axa());
                        continue;
                    }
                }

                // From here on a new session replaces any old one, which is disposed first so it
                // releases its handles before the paths are reopened.
                gpw5Receiver.Session?.Dispose();
                var outputHandle = (HidDeviceHandle)IntPtr.Zero;
                var inputHandle = (HidDeviceHandle)IntPtr.Zero;
                var handedOver = false;
                try
                {
                    ct.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    outputHandle = (HidDeviceHandle)HidApi.OpenPath(pair.Output.Path);
                    ct.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    // When output and input share one path, a single handle serves both, and the
                    // finally block closes it once.
                    var openedInput = (string.Equals(pair.Output.Path, pair.Input.Path, StringComparison.OrdinalIgnoreCase) ? outputHandle : (HidDeviceHandle)HidApi.OpenPath(pair.Input.Path));
                    inputHandle = openedInput;
                    ct.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    // If either open failed, no session is made and the binding is reset;
                    // handedOver stays false, so the finally closes whichever handle did open.
                    if ((nint)outputHandle == IntPtr.Zero || (nint)inputHandle == IntPtr.Zero)
                    {
                        _receivers[group.Key] = new KeyBinding(group.Key, null, null);
                        global::EasyBluetooth.Services.Logger.Warn(StringTable.CaY() + group.Key + StringTable.arF() + pair.Output.Path + StringTable.are() + pair.Input.Path, StringTable.Cau(), StringTable.axa());
                    }
                    else
                    {
                        var session = new ReceiverSession(_retryTime, _pollPeriod, _disabledDevices);
                        // The container ID is looked up by the output path; GetValueOrDefault
                        // gives an empty GUID when the scan did not report that path.
                        session.SetContainer(guidByPath.GetValueOrDefault(pair.Output.Path), pair.Output.Path);
                        session.SetPhysicalKey(group.Key);
                        session.SetProductId(LogitechDevices.LogitechProductId);
                        session.Gpw5Cancellation = ct;
                        // The binding is stored before binding starts, so a failure below still
                        // leaves the session findable by the next poll.
                        _receivers[group.Key] = new KeyBinding(group.Key, session, pair.Signature);
                        // The flag is set before the handles are passed, so a throw from the bind
                        // or from BindAsync() leaves handle cleanup to the session's Dispose in the catch
                        // below instead of closing them twice.
                        handedOver = true;
                        // Only the short-input flags of each endpoint are passed along with the
                        // two handles.
                        session.BindReceiver((nint)outputHandle, (nint)inputHandle, pair.Output.InputShort, pair.Input.InputShort);
                        await session.BindAsync();
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Only the DeviceDisconnectedException disposes the new session; other failures keep it
                    // stored in the receiver map, so the next poll can find it and reuse or
                    // replace it.
                    if (ex is ReceiverSession.DeviceDisconnectedException)
                    {
                        _receivers[group.Key].Session?.Dispose();
                    }
                    global::EasyBluetooth.Services.Logger.Warn(StringTable.Cay() + group.Key + StringTable.mC() + ex.Message, StringTable.Cau(), StringTable.axa());
                }
                finally
                {
                    // Handles are closed here only when they never reached a session, which covers
                    // a throw while opening and the failed-open branch.
                    if (!handedOver)
                    {
                        CloseHandle(outputHandle);
                        // Skips the second close when input and output share the same handle.
                        if ((nint)inputHandle != (nint)outputHandle)
                        {
                            CloseHandle(inputHandle);
                        }
                    }
                }
            }

        }

        /// <summary>关闭非空的设备句柄，失败时仅记录日志。</summary>
        private static void CloseHandle(HidDeviceHandle handle)
        {
            try
            {
                // A zero handle is ignored, so callers can pass a handle that was never opened.
                if ((nint)handle != IntPtr.Zero)
                {
                    HidApi.Close((nint)handle);
                }
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                global::EasyBluetooth.Services.Logger.Warn(StringTable.axH() + ex.GetType().Name + StringTable.Pz() + ex.Message, StringTable.axh(), StringTable.axa());
            }
        }

        /// <summary>为单个设备链路创建或复用会话，并按链路类型绑定句柄。</summary>
        private async Task<int> AttachDeviceAsync(HidDeviceInfo device)
        {
            // Interfaces with the default kind are not links this method handles and are ignored;
            // the method returns 0 on every path.
            var kind = HidDeviceExtensions.GetDeviceKind(device);
            if (kind == default)
            {
                return 0;
            }
            var path = HidDeviceExtensions.GetPath(device);
            // The variable named usage actually holds the product ID, and it is stored on the
            // session as such.
            var usage = device.productId;
            var known = _containerIds.TryGetValue(path, out var containerId);
            var handle = (HidDeviceHandle)IntPtr.Zero;
            // A handle is opened only to read the container ID of a new path; for a cached path
            // handle stays zero and is opened later only if a link slot needs it.
            if (!known)
            {
                handle = (HidDeviceHandle)HidApi.OpenPath(ref device);
                if ((nint)handle == IntPtr.Zero)
                {
                    global::EasyBluetooth.Services.Logger.Warn("" + StringTable.CaZ() + path, StringTable.Caz(), StringTable.axa());
                    return 0;
                }
                global::EasyBluetooth.Services.Logger.Info("" + StringTable.CBA() + ((nint)handle).ToString(StringTable.NJ()), StringTable.Caz(), StringTable.axa());
                // The ID is cached whatever GetContainerId reports, so the open-and-query step
                // runs at most once per path.
                NativeLoader.GetContainerId((nint)handle, out containerId);
                _containerIds[path] = containerId;
            }

            global::EasyBluetooth.Services.Logger.Info("" + StringTable.CBa() + path, StringTable.Caz(), StringTable.axa());
            global::EasyBluetooth.Services.Logger.Info(StringTable.CBB() + device.usagePage.ToString(StringTable.hW()) + StringTable.axf() + device.usage.ToString(StringTable.hW()) + StringTable.CBb() + kind + StringTable.CBC() + usage.ToString(StringTable.hW()) + StringTable.CBc() + containerId, StringTable.Caz(), StringTable.axa());
            // A Special interface with product 2807 whose path does not contain the configured
            // substring is dropped, and the handle opened for the lookup is closed.
            if (kind == DeviceKind.Special && usage == 2807 && path.IndexOf(StringTable.CBD(), StringComparison.OrdinalIgnoreCase) < 0)
            {
                global::EasyBluetooth.Services.Logger.Info(StringTable.CBd() + usage.ToString(StringTable.hW()) + StringTable.Wt() + path, StringTable.Caz(), StringTable.axa());
                CloseHandle(handle);
                return 0;
            }
            // Sessions are keyed by container ID, so the short, long and very-long interfaces of
            // one device share one session.
            if (!_sessions.TryGetValue(containerId, out var session))
            {
                session = new ReceiverSession(_retryTime, _pollPeriod, _disabledDevices);
                session.SetContainer(containerId, path);
                _sessions[containerId] = session;
                global::EasyBluetooth.Services.Logger.Info("" + StringTable.CBE() + containerId, StringTable.Caz(), StringTable.axa());
            }
            else
            {
                session.SetContainer(containerId, path);
                var hasShort = (nint)session.DevShort != IntPtr.Zero;
                var hasLong = (nint)session.DevLong != IntPtr.Zero;
                var incomplete = session.DeviceCollection.Values.Any((HidppDevice p0) => string.IsNullOrWhiteSpace(p0.DeviceName) || string.IsNullOrWhiteSpace(p0.Identifier));
                // A session that already has both short and long handles yet is unbound and has no
                // devices, or has devices missing a name or identifier, is treated as stuck. It is
                // disposed and replaced by a fresh session under the same key.
                if (hasShort && hasLong && !session.IsBound && (session.DeviceCollection.Count == 0 || incomplete) && !session.Disposed)
                {
                    var reason = ((session.DeviceCollection.Count == 0) ? StringTable.CBF() : StringTable.CBe());
                    global::EasyBluetooth.Services.Logger.Warn(StringTable.CBf() + reason + StringTable.CBG() + containerId, StringTable.Caz(), StringTable.axa());
                    session.Dispose();
                    session = new ReceiverSession(_retryTime, _pollPeriod, _disabledDevices);
                    session.SetContainer(containerId, path);
                    _sessions[containerId] = session;
                }
            }

            // Each kind maps to its own handle slot; the default arm can only be reached by kinds
            // outside these three.
            var needsHandle = kind switch
            {
                DeviceKind.HidppShort => (nint)session.DevShort == IntPtr.Zero,
                DeviceKind.HidppLong => (nint)session.DevLong == IntPtr.Zero,
                DeviceKind.Special => (nint)session.DevVeryLong == IntPtr.Zero,
                _ => false,
            };
            // When the slot is already filled the new interface is not attached; the session only
            // gets the product ID and a bind attempt if still unbound, and the lookup handle is
            // closed.
            if (!needsHandle)
            {
                session.SetProductId(usage);
                global::EasyBluetooth.Services.Logger.Info(StringTable.CBg() + kind + StringTable.CBC() + usage.ToString(StringTable.hW()), StringTable.Caz(), StringTable.axa());
                if (!session.IsBound)
                {
                    try
                    {
                        // Bind errors other than PauseBlockedException are logged and not
                        // rethrown, so one failing session does not stop the enumeration walk.
                        await session.BindAsync();
                    }
                    catch (Exception ex) when (ex is not PauseBlockedException)
                    {
                        global::EasyBluetooth.Services.Logger.Warn("" + StringTable.CBH() + ex.Message, StringTable.Caz(), StringTable.axa());
                    }
                }
                CloseHandle(handle);
                return 0;
            }

            // The handle opened for the container lookup is reused if there is one; otherwise the
            // path is opened now.
            var openHandle = ((nint)handle != IntPtr.Zero ? handle : (HidDeviceHandle)HidApi.OpenPath(ref device));
            if ((nint)openHandle == IntPtr.Zero)
            {
                global::EasyBluetooth.Services.Logger.Warn(StringTable.CBh() + path, StringTable.Caz(), StringTable.axa());
                return 0;
            }
            if ((nint)handle == IntPtr.Zero)
            {
                global::EasyBluetooth.Services.Logger.Info(StringTable.CBI() + ((nint)openHandle).ToString(StringTable.NJ()), StringTable.Caz(), StringTable.axa());
            }

            // After a successful attach the session owns the handle, which is why it is closed
            // here only for an unknown kind.
            switch (kind)
            {
                case DeviceKind.HidppShort:
                    await session.AttachShortAsync((nint)openHandle);
                    break;
                case DeviceKind.HidppLong:
                    await session.AttachLongAsync((nint)openHandle);
                    break;
                case DeviceKind.Special:
                    global::EasyBluetooth.Services.Logger.Info(StringTable.CBi() + usage.ToString(StringTable.hW()) + StringTable.Wt() + path + StringTable.CBJ() + ((nint)session.DevVeryLong).ToString(StringTable.NJ()), StringTable.Caz(), StringTable.axa());
                    await session.AttachVeryLongAsync((nint)openHandle);
                    break;
                default:
                    CloseHandle(openHandle);
                    break;
            }

            session.SetProductId(usage);
            return 0;
        }

        /// <summary>移除已无任何链路句柄的会话，并记录无设备的会话。</summary>
        public void RemoveStaleSessions()
        {
            // Iterates a copy, so entries can be removed from the dictionary inside the loop.
            foreach (var (key, session) in _sessions.ToList())
            {
                bool hasShort = (nint)session.DevShort != IntPtr.Zero;
                bool hasLong = (nint)session.DevLong != IntPtr.Zero;
                bool hasVeryLong = (nint)session.DevVeryLong != IntPtr.Zero;
                // Only sessions with all three slots empty are disposed and removed; a session
                // that still holds a handle but has no devices is kept and logged.
                if (!hasShort && !hasLong && !hasVeryLong)
                {
                    global::EasyBluetooth.Services.Logger.Info(StringTable.axI() + key, StringTable.axi(), StringTable.axa());
                    session.Dispose();
                    _sessions.Remove(key);
                }
                else if (session.DeviceCollection.Count == 0)
                {
                    global::EasyBluetooth.Services.Logger.Info(StringTable.axj() + key + StringTable.axK() + hasShort + StringTable.axk() + hasLong + StringTable.axL() + hasVeryLong, StringTable.axi(), StringTable.axa());
                }
            }
        }

        /// <summary>对所有会话中的每个设备调用其异步操作并等待完成。</summary>
        public async Task StopAllDevicesAsync()
        {
            // Sessions are handled one after another, while the devices within one session run
            // concurrently via Task.WhenAll.
            foreach (var (_, session) in _sessions)
            {
                await Task.WhenAll(session.DeviceCollection.Values.Select(static d => d.ReadBatteryAsync(CancellationToken.None)));
            }
        }

        /// <summary>返回按标识索引的全部会话，包括仍可用的物理接收者会话。</summary>
        public IReadOnlyDictionary<Guid, ReceiverSession> GetSessionsById()
        {
            // Starts from a copy of the per-link map, so callers cannot change internal state
            // through the result.
            var result = new Dictionary<Guid, ReceiverSession>(_sessions);
            var gpw5Receivers = _receivers;
            foreach (var gpw5Receiver in gpw5Receivers.Values)
            {
                var session = gpw5Receiver.Session;
                // Disposed receiver sessions are left out, while a receiver with no session is
                // skipped entirely.
                if (session == null || session.Disposed)
                {
                    continue;
                }
                // The GUID is the first 16 bytes of the SHA-256 hash of the UTF-8 physical key, so
                // one key always gives the same GUID; if it equals a container ID, the receiver
                // session overwrites that entry.
                var phys = SHA256.HashData(Encoding.UTF8.GetBytes(gpw5Receiver.PhysicalKey)).AsSpan(0, 16);
                result[new Guid(phys)] = session;
            }

            return result;
        }

        /// <summary>在所有会话中查找并断开指定设备链路。</summary>
        public void HandleDeviceRemoved(HidppDevice device)
        {
            foreach (var item in _sessions.Values)
            {
                // A match needs both the same index and the very same object, so a newer device
                // object that reuses the index is not removed; only the per-link sessions are
                // searched.
                if (item.DeviceCollection.TryGetValue((ushort)device.DeviceIdx, out var value) && ReferenceEquals(value, device))
                {
                    item.RemoveDevice((ushort)device.DeviceIdx);
                    global::EasyBluetooth.Services.Logger.Info(StringTable.axl() + device.DeviceName + StringTable.axM() + device.DeviceIdx + StringTable.StringAt687(), StringTable.axm(), StringTable.axa());
                    // Stops at the first match, so at most one session is changed.
                    return;
                }
            }
        }

        /// <summary>返回所有会话底层 HID 目标 identifier 并集（进程内 API 用）。</summary>
        public IReadOnlySet<string> GetDeviceIdentifiers()
        {
            // Uses the default comparer, so identifiers differing only in case stay separate,
            // while exact duplicates across sessions collapse to one.
            var hashSet = new HashSet<string>();
            foreach (var item in _sessions.Values)
            {
                foreach (var device in item.DeviceCollection.Values)
                {
                    hashSet.Add(device.Identifier);
                }
            }
            return hashSet;
        }

        public void Dispose()
        {
            // Cleanup runs only after Start, which keeps the HidApi.Exit call paired with the Init
            // there; without Start only finalization is suppressed.
            if (_started)
            {
                foreach (var item in _sessions.Values)
                {
                    item.Dispose();
                }

                _sessions.Clear();
                foreach (var gpw5Receiver in _receivers.Values)
                {
                    gpw5Receiver.Session?.Dispose();
                }

                _receivers.Clear();
                // Clearing the cache means the next cycle opens each path again to read its
                // container ID.
                _containerIds.Clear();
                HidApi.Exit();
                // Resetting the flag lets Start initialise hidapi again after disposal.
                _started = false;
                global::EasyBluetooth.Services.Logger.Info(StringTable.axN(), StringTable.acg(), StringTable.axa());
            }
            GC.SuppressFinalize(this);
        }
    }
}

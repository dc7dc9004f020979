/*
 * Enumerates devices, groups them by physical key and keeps one DeviceSession with its own
 * BatteryMonitor reader per key, so battery reads survive across refreshes. RefreshAsync picks a
 * model profile for each group, reuses or rebuilds the session, publishes a candidate and then
 * reads the battery. Readings come back through the reader's ReadingReceived event into
 * OnReadingReceived, which confirms the model, registers it with the context and upserts battery
 * state. The session dictionary and session fields are shared state guarded by _sync, and
 * _refreshGate lets only one refresh run at a time. Sessions are removed when their key
 * disappears, their model stops matching, or on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BatteryPlugins;
using BatteryProtocol;
using Core;
using DeviceProfiles;
using DeviceProtocol3;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Localization;

namespace DeviceProtocol2;

/// <summary>
/// Enumerates receiver-attached devices, keeps one reading session per physical key and
/// publishes identity and battery status through the battery provider context.
/// </summary>
internal sealed class MchoseBatteryMonitor : IDisposable
{
    /// <summary>
    /// Called once per refresh. Each returned handle is either handed to a new reader or disposed
    /// by the refresh rather than kept.
    /// </summary>
    private Func<IReadOnlyList<DeviceBase>> _enumerate;
    /// <summary>
    /// May be null; it is passed unchanged into every BatteryMonitor the refresh creates.
    /// </summary>
    private IClock? _clock;
    private const string MchosePluginId = "mchose-2.4g-plugin";
    /// <summary>
    /// Guards _sessions, _disposed and session fields, because OnReadingReceived runs from reader
    /// events while a refresh or Dispose may be running.
    /// </summary>
    private readonly object _sync;
    /// <summary>
    /// Allows one RefreshAsync at a time; it is awaited without blocking and released in the
    /// finally block.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate;
    /// <summary>
    /// Uses the same case-insensitive comparer as the GroupBy in RefreshAsync, so group keys and
    /// session keys match.
    /// </summary>
    private readonly Dictionary<string, DeviceSession> _sessions;
    private bool _disposed;

    public MchoseBatteryMonitor(Func<IReadOnlyList<DeviceBase>> enumerate, IClock? clock = null)
    {
        _enumerate = enumerate;
        _clock = clock;
        _sync = new object();
        _refreshGate = new SemaphoreSlim(1, 1);
        _sessions = new Dictionary<string, DeviceSession>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when probing the ids, and the name if given, yields at least one known profile.
    /// </summary>
    internal static bool HasKnownModel(int vendorId, int productId, string? productName = null)
    {
        return KnownDevices.FindDevicesForProbe(vendorId, productId, productName).Count != 0;
    }

    /// <summary>
    /// When filter has a value and the session already has a confirmed id, a successful
    /// TryUpdateLevel skips the read; otherwise the battery is read and NotifyBatteryLevel is sent
    /// afterwards.
    /// </summary>
    internal async Task RefreshAsync(IBatteryProviderContext context, int? filter, CancellationToken cancellationToken)
    {
        // The pause check repeats before and after taking the gate, after enumeration and for each
        // group, so a pause aborts the refresh by throwing.
        PauseGate.ThrowIfDisallowed();
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Declared outside the try so the catch block can dispose handles of groups the loop never
        // reached.
        IGrouping<string, DeviceBase>[]? groups = null;
        int processedGroups = 0;
        try
        {
            PauseGate.ThrowIfDisallowed();
            if (_disposed)
            {
                return;
            }

            IReadOnlyList<DeviceBase> devices = _enumerate();
            PauseGate.ThrowIfDisallowed();
            groups = devices
                .GroupBy(d => d.PhysicalKey, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            Logger.Debug($"{StringTable.RefreshPrefix()}{filter?.ToString() ?? StringTable.AllFilterText()}{StringTable.DevicesLabel()}{devices.Count}{StringTable.GroupsLabel()}{groups.Length}");

            HashSet<string> knownKeys = groups.Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            lock (_sync)
            {
                // ToArray snapshots the keys first, because RemoveSession changes the dictionary
                // while the loop runs.
                foreach (string key in _sessions.Keys.Where(k => !knownKeys.Contains(k)).ToArray())
                {
                    RemoveSession(key, context);
                }
            }

            foreach (IGrouping<string, DeviceBase> group in groups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                processedGroups++;

                // Sorting by path makes members[0] and the path signature the same on every
                // refresh for an unchanged set of handles.
                DeviceBase[] members = group.OrderBy(d => d.Path, StringComparer.OrdinalIgnoreCase).ToArray();
                DeviceBase device = members[0];
                bool isPrimary = KnownDevices.IsPrimaryDevice(device.VendorId, device.ProductId);
                // For a composite device, profiles are gathered from every member sharing the
                // first member's ids and deduplicated by key, so two handles naming the same
                // profile still count as one match.
                bool isComposite = isPrimary || KnownDevices.IsTertiaryDevice(device.VendorId, device.ProductId);
                IReadOnlyList<DeviceProfile> models = isComposite
                    ? members
                        .Where(d => d.VendorId == device.VendorId && d.ProductId == device.ProductId)
                        .SelectMany(d => KnownDevices.FindDevicesForProbe(d.VendorId, d.ProductId, d.ProductName))
                        .DistinctBy(m => m.Key)
                        .ToArray()
                    : KnownDevices.FindDevicesForProbe(device.VendorId, device.ProductId, device.ProductName);
                DeviceProfile? model = models.FirstOrDefault();

                // A group is skipped when no profile matches, or when a composite device matches
                // more than one. For example, a composite whose members resolve to two distinct
                // profile keys gives a count of 2 and is skipped.
                if (model == null || isComposite && models.Count != 1)
                {
                    lock (_sync)
                    {
                        if (_sessions.TryGetValue(group.Key, out DeviceSession? existing))
                        {
                            // A composite with no match keeps its session but marks it pending, so
                            // later readings are ignored, and republishes the last candidate and a
                            // flagged status. Any other skip drops the session.
                            if (isComposite && model == null)
                            {
                                existing.IsPending = true;
                                PublishCandidate(context, existing.Device, existing.Protocol, existing.ConfirmedId, existing.Model);
                                if (existing.Model != null && existing.ConfirmedId != null)
                                {
                                    BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, existing.Model.DisplayName, existing.ConfirmedId, DeviceSource.Mchose, StringTable.StatusText());
                                }
                            }
                            else
                            {
                                RemoveSession(group.Key, context);
                            }
                        }
                    }
                    // No reader takes these handles on this path, so they are released here.
                    foreach (DeviceBase member in members)
                    {
                        member.Dispose();
                    }
                    continue;
                }

                if (isComposite)
                {
                    // Keeps the first member whose own probe yields the chosen profile, disposes
                    // members with other ids, and applies the profile to the remaining HID
                    // handles.
                    device = members.First(d => KnownDevices.FindDevicesForProbe(d.VendorId, d.ProductId, d.ProductName).Any(m => m.Key == model.Key));
                    foreach (DeviceBase other in members.Where(d => d.VendorId != device.VendorId || d.ProductId != device.ProductId))
                    {
                        other.Dispose();
                    }
                    members = members.Where(d => d.VendorId == device.VendorId && d.ProductId == device.ProductId).ToArray();
                    foreach (BatteryPlugins.HidDeviceHandle handle in members.OfType<BatteryPlugins.HidDeviceHandle>())
                    {
                        handle.ApplyProfile(model, device.ProductName);
                    }
                }

                // Expects the chosen profile to list an identity for the kept device's vendor and
                // product ids.
                DeviceIdentity2 identity = model.Identities.First(i => i.VendorId == device.VendorId && i.ProductId == device.ProductId);
                DeviceFamily family = model.ResolveFamily(identity);
                Logger.Debug($"{StringTable.SessionPrefix()}{group.Key}{StringTable.VendorLabel()}{device.VendorId.ToString(StringTable.HexFormat())}{StringTable.ProductLabel()}{device.ProductId.ToString(StringTable.HexFormat())}{StringTable.LogSeparator()}{StringTable.FamilyLabel()}{(family == DeviceFamily.UsbDirect ? StringTable.UsbDirectText() : family.ToString())}{StringTable.DevicesLabel()}{members.Length}{StringTable.LogSeparator()}{StringTable.ModelsLabel()}{string.Join(StringTable.ListSeparator(), models.Select(m => m.DisplayName))}{StringTable.WirelessLabel()}{!identity.IsUsb}");

                // A headset family with more than one possible profile gets no session. Only a
                // candidate without an id or model is published.
                if (family == DeviceFamily.Headset && models.Count != 1)
                {
                    lock (_sync)
                    {
                        if (_sessions.ContainsKey(group.Key))
                        {
                            RemoveSession(group.Key, context);
                        }
                    }
                    PublishCandidate(context, device, family, null, null);
                    foreach (DeviceBase member in members)
                    {
                        member.Dispose();
                    }
                    continue;
                }

                // Sessions are reused only when this signature and the family are unchanged, so
                // any change in path, ids or product name of a kept member rebuilds the reader.
                string pathSignature = string.Join(StringTable.PathSeparator(), members.Select(DescribeDevice));
                DeviceSession session;
                lock (_sync)
                {
                    if (_disposed)
                    {
                        foreach (DeviceBase member in members)
                        {
                            member.Dispose();
                        }
                        // The refresh may be disposed while it waits. Continuing releases this
                        // group's handles without adding a session after Dispose has emptied the
                        // dictionary.
                        continue;
                    }
                    if (_sessions.TryGetValue(group.Key, out DeviceSession? existing) && existing.PathSignature == pathSignature && existing.Protocol == family)
                    {
                        // The existing reader still owns its own handles, so the freshly
                        // enumerated duplicates are disposed.
                        session = existing;
                        foreach (DeviceBase member in members)
                        {
                            member.Dispose();
                        }
                    }
                    else
                    {
                        if (existing != null)
                        {
                            RemoveSession(group.Key, context);
                        }
                        // The policy is captured now so the reader's later callbacks check pauses
                        // under the same policy.
                        IdleMonitor? policy = PauseGate.Policy;
                        // For the listed vendor/product pair, or for a primary device in the
                        // dongle family, the reader gets the profile's TrueProductId as an
                        // override. ResolveModel then rejects readings that report any other pair.
                        bool overridesProduct = device.VendorId == 14391 && device.ProductId == 8233 || isPrimary && family == DeviceFamily.Dongle;
                        ushort? overrideProductId = overridesProduct ? model.TrueProductId : null;
                        bool glw133 = family == DeviceFamily.Headset && model.GlwType == 133;
                        bool legacyReceiver = family == default(DeviceFamily) && device.VendorId == 14391 && (device.ProductId == 4116 || device.ProductId == 4120);
                        BatteryMonitor reader = new BatteryMonitor(
                            members,
                            new DeviceProfile2(family, null, !identity.IsUsb, model.UsbReportId, glw133, model.NumberedHeadset65, model.MinimumReceiverFirmware, overrideProductId, legacyReceiver),
                            () =>
                            {
                                using (PauseGate.ApplyPolicy(policy))
                                {
                                    PauseGate.ThrowIfDisallowed();
                                }
                            },
                            () => policy?.PauseVersion ?? 0L,
                            _clock,
                            reading => ResolveModel(reading, family, device, overrideProductId)?.Key);
                        session = new DeviceSession
                        {
                            Key = group.Key,
                            Device = device,
                            PathSignature = pathSignature,
                            Protocol = family,
                            Reader = reader
                        };
                        _sessions.Add(group.Key, session);
                        // The handler is attached after the session is stored. OnReadingReceived
                        // also checks that the stored session is this instance, so events from a
                        // replaced reader are dropped.
                        reader.ReadingReceived += snapshot => OnReadingReceived(session, snapshot);
                    }
                    // The latest context is stored for event handling. Clearing IsPending lets
                    // readings through again after a pending pass.
                    session.Context = context;
                    session.IsPending = false;
                }

                // Published before reading, with the confirmed id and model left from earlier
                // readings, or nulls if there are none.
                PublishCandidate(context, session.Device, family, session.ConfirmedId, session.Model);
                if (filter.HasValue && session.ConfirmedId != null && context.TryUpdateLevel(session.ConfirmedId, filter.Value))
                {
                    continue;
                }

                try
                {
                    DeviceSnapshot snapshot = await session.Reader.GetBatteryAsync(cancellationToken).ConfigureAwait(false);
                    Logger.Info($"{StringTable.ReadPrefix()}{group.Key}{StringTable.FilterLabel()}{filter?.ToString() ?? StringTable.AllFilterText()}{StringTable.LogSeparator()}{StringTable.ProtocolLabel()}{snapshot.ProtocolValidated}{StringTable.ModelLabel()}{session.Model?.DisplayName ?? StringTable.NoneText()}{StringTable.LogSeparator()}{StringTable.BatteryLabel()}{snapshot.RetainedBattery?.ToString() ?? StringTable.UnknownText()}{StringTable.CachedLabel()}{snapshot.IsCached}{StringTable.LogSeparator()}{StringTable.OutcomeLabel()}{(!snapshot.ProtocolValidated ? StringTable.UnvalidatedText() : session.Model == null ? StringTable.UnmatchedText() : StringTable.MatchedText())}");
                    // Unvalidated snapshots are forwarded here. With no validation,
                    // OnReadingReceived can only log or publish status for a model confirmed
                    // earlier.
                    if (!snapshot.ProtocolValidated)
                    {
                        OnReadingReceived(session, snapshot);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.Warn($"{StringTable.ReadFailedPrefix()}{group.Key}{StringTable.TypeSeparator()}{ex.GetType().Name}{StringTable.MessageSeparator()}{ex.Message}{StringTable.HResultLabel()}{ex.HResult.ToString(StringTable.StringAt653())}");
                    if (session.Model != null && session.ConfirmedId != null)
                    {
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, session.Model.DisplayName, session.ConfirmedId, DeviceSource.Mchose, StringTable.StatusText());
                    }
                }

                if (filter.HasValue && session.ConfirmedId != null)
                {
                    context.NotifyBatteryLevel(session.ConfirmedId, filter.Value);
                }
            }
        }
        catch
        {
            // Groups not yet reached are never handed to a session, so their handles are
            // disposed here.
            if (groups != null)
            {
                // processedGroups is incremented at the start of each iteration, so Skip leaves
                // out the group that was in progress when the exception was thrown.
                foreach (DeviceBase member in groups.Skip(processedGroups).SelectMany(g => g))
                {
                    member.Dispose();
                }
            }
            throw;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Resolution order: the reading's model token first, then the ids reported in the reading,
    /// then the device's own ids within the family. With an override, a reported pair must equal
    /// the device's vendor id and the override product id, or the result is null.
    /// </summary>
    private static DeviceProfile? ResolveModel(BatteryStatus3 reading, DeviceFamily family, DeviceBase device, ushort? overrideProductId)
    {
        if (reading.ModelKey != null)
        {
            return KnownDevices.FindByToken(reading.ModelKey);
        }
        if (reading.VendorId.HasValue && reading.ProductId.HasValue)
        {
            if (overrideProductId.HasValue
                && (reading.VendorId != device.VendorId || reading.ProductId != overrideProductId))
            {
                return null;
            }
            return KnownDevices.FindDeviceByFamilyAndId(family, reading.VendorId.Value, reading.ProductId.Value, device.ProductName);
        }
        return KnownDevices.FindDeviceInFamily(family, device.VendorId, device.ProductId, device.ProductName);
    }

    /// <summary>
    /// Runs on reader events and on unvalidated snapshots from RefreshAsync. It turns a snapshot
    /// into registry and battery updates under _sync.
    /// </summary>
    private void OnReadingReceived(DeviceSession session, DeviceSnapshot snapshot)
    {
        lock (_sync)
        {
            // Ignores snapshots after disposal, while the session is pending, or when the session
            // has been removed or replaced under its key.
            if (_disposed || session.IsPending || !_sessions.TryGetValue(session.Key, out DeviceSession? current) || !ReferenceEquals(current, session))
            {
                return;
            }
            IBatteryProviderContext? context = session.Context;
            if (context == null)
            {
                return;
            }

            DeviceProfile? model = KnownDevices.Models.FirstOrDefault(m => m.Key == snapshot.ModelKey);
            // A validated snapshot with no known model withdraws a model confirmed earlier,
            // removing its id from the context.
            if (snapshot.ProtocolValidated && model == null && session.Model != null)
            {
                context.RemoveDevice(session.ConfirmedId);
                session.Model = null;
                session.ConfirmedId = null;
            }
            if (snapshot.ProtocolValidated && model != null)
            {
                // The id joins the physical key and model key, so a new model on the same key
                // yields a new id and the old one is removed first.
                string confirmedId = StringTable.ConfirmedIdPrefix() + session.Key + StringTable.IdSeparator() + model.Key;
                if (session.ConfirmedId != null && session.ConfirmedId != confirmedId)
                {
                    context.RemoveDevice(session.ConfirmedId);
                }
                session.Model = model;
                session.ConfirmedId = confirmedId;
                DeviceBase device = session.Device;
                // Registers the confirmed model against the session's device ids and a route key
                // built from its family.
                context.ApplyRegistry(new BatteryUpdate
                {
                    PluginId = StringTable.PluginIdText(),
                    Source = DeviceSource.Mchose,
                    PhysicalKey = session.Key,
                    VendorId = (ushort)device.VendorId,
                    ProductId = (ushort)device.ProductId,
                    RouteKey = BuildRouteKey(session.Protocol),
                    ModelKey = model.Key,
                    DisplayName = model.DisplayName,
                    ConfirmedDeviceId = confirmedId
                });
            }

            // Nothing is published until a validated snapshot has confirmed a model.
            if (session.Model == null || session.ConfirmedId == null)
            {
                Logger.Debug($"{StringTable.UnpublishedPrefix()}{session.Key}{StringTable.ValidatedLabel()}{snapshot.ProtocolValidated}{StringTable.ModelKeyLabel()}{snapshot.ModelKey ?? StringTable.NoneText()}");
                return;
            }
            // Without a reading, only a flagged status is published for the confirmed device.
            if (snapshot.Reading == null)
            {
                BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, session.Model.DisplayName, session.ConfirmedId, DeviceSource.Mchose, StringTable.StatusText());
                return;
            }
            // A missing retained level is sent as -1 and an unknown charging state as false.
            context.UpsertDevice(session.Model.DisplayName, session.ConfirmedId, snapshot.RetainedBattery.GetValueOrDefault(-1), StringTable.StatusText(), DeviceSource.Mchose, false, snapshot.Reading.Sleeping, false, snapshot.Reading.Charging.GetValueOrDefault(), snapshot.IsCached, snapshot.SampleTime);
        }
    }

    private static string BuildRouteKey(DeviceFamily family)
    {
        // The route key is a fixed prefix followed by the enum name, for example the prefix plus
        // "Headset" for that family.
        return StringTable.RouteKeyPrefix() + family.ToString();
    }

    private static string DescribeDevice(DeviceBase device)
    {
        // Produces one entry of the path signature: path, hex vendor and product ids, and product
        // name.
        return $"{device.Path}{StringTable.FieldSeparator()}{device.VendorId.ToString(StringTable.HexFormat())}{StringTable.IdSeparator()}{device.ProductId.ToString(StringTable.HexFormat())}{StringTable.FieldSeparator()}{device.ProductName}";
    }

    /// <summary>
    /// Publishes as a candidate match. The id and model may be null when nothing has been confirmed
    /// yet.
    /// </summary>
    private static void PublishCandidate(IBatteryProviderContext context, DeviceBase device, DeviceFamily family, string? id, DeviceProfile? model)
    {
        CandidatePublisher.Publish(context, new global::BatteryProtocol.DeviceRegistration
        {
            PluginId = StringTable.PluginIdText(),
            Source = DeviceSource.Mchose,
            PhysicalKey = device.PhysicalKey,
            VendorId = (ushort)device.VendorId,
            ProductId = (ushort)device.ProductId,
            RouteKey = BuildRouteKey(family),
            ModelKey = model?.Key,
            CandidateDeviceId = id,
            CandidateDisplayName = model?.DisplayName,
            MatchType = MatchKind.Candidate
        }, null, null);
    }

    /// <summary>
    /// Callers hold _sync, and the key must be present because the indexer is used. The reader is
    /// disposed, and the confirmed id is removed only when a context is given.
    /// </summary>
    private void RemoveSession(string key, IBatteryProviderContext? context)
    {
        DeviceSession session = _sessions[key];
        _sessions.Remove(key);
        session.Reader.Dispose();
        if (session.ConfirmedId != null && context != null)
        {
            context.RemoveDevice(session.ConfirmedId);
        }
    }

    public void Dispose()
    {
        // Dispose holds _sync, so it cannot interleave with OnReadingReceived. Each session is
        // removed through the context it last refreshed with. An in-flight refresh checks
        // _disposed at its start and before it adds a session.
        lock (_sync)
        {
            // A second call returns without touching sessions.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            foreach (string key in _sessions.Keys.ToArray())
            {
                RemoveSession(key, _sessions[key].Context);
            }
        }
    }

    /// <summary>
    /// Per-key state: the kept device, its path signature and family, the reader, and the model and
    /// id confirmed from its readings.
    /// </summary>
    private sealed class DeviceSession
    {
        public required string Key;
        /// <summary>
        /// The first kept device of the group, used for ids in registrations and for the physical
        /// key of candidates.
        /// </summary>
        public required DeviceBase Device;
        public required string PathSignature;
        public required DeviceFamily Protocol;
        public required BatteryMonitor Reader;
        public string? ConfirmedId;
        public DeviceProfile? Model;
        /// <summary>
        /// The context from the latest refresh, used by event handling and by Dispose to remove
        /// confirmed ids.
        /// </summary>
        public IBatteryProviderContext? Context;
        /// <summary>
        /// Set while a composite group has no matching profile, which makes OnReadingReceived
        /// ignore readings.
        /// </summary>
        public bool IsPending;
    }
}

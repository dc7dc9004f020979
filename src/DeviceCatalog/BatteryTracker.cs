/*
 * Holds the identity of one physical device, keyed by physicalKey, across battery readings and
 * keeps it in sync with the provider context's device registry. ApplyReceiverIdentity registers a
 * receiver and may adopt an identity the context already knows. TryApplyReading checks each
 * reading and clears the tracked identity when the device behind a receiver changes.
 * PublishConfirmedIdentity pushes a confirmed identity once a valid sample has been accepted. Only
 * receiver specs ever touch the registry.
 */
using System;
using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;

namespace DeviceCatalog
{
    internal sealed class BatteryTracker
    {
        private string physicalKey;

        internal const string PluginKey = "atk-hid-plugin";

        private string model;

        private string deviceId;

        private bool? charging;

        private bool hasSample;

        /// <summary>
        /// physicalKey never changes; it is part of every registration and built device ID.
        /// </summary>
        public BatteryTracker(string physicalKey)
        {
            this.physicalKey = physicalKey;
        }

        public string Model
        {
            get
            {
                return model;
            }
            private set
            {
                model = value;
            }
        }

        public string DeviceId
        {
            get
            {
                return deviceId;
            }
            private set
            {
                deviceId = value;
            }
        }

        public bool? Charging
        {
            get
            {
                return charging;
            }
            private set
            {
                charging = value;
            }
        }

        public bool HasSample
        {
            get
            {
                return hasSample;
            }
            private set
            {
                hasSample = value;
            }
        }

        /// <summary>
        /// The ID is made of a prefix, the hex vendor ID, the hex product ID, physicalKey and the
        /// normalized model name, joined by separators from StringTable.
        /// </summary>
        private string BuildDeviceId(DeviceSpec spec, string modelName)
        {
            string hex = StringTable.HexFormat();
            return $"{StringTable.DeviceIdPrefix()}{spec.Vid.ToString(hex)}{StringTable.PidSeparator()}{spec.Pid.ToString(hex)}{StringTable.KeySeparator()}{physicalKey}{StringTable.ModelSeparator()}{EndpointCatalog.NormalizeName(modelName)}";
        }

        private DeviceRegistration BuildRegistration(DeviceSpec spec)
        {
            string modelName = Model;
            // With no known model, the spec name is used only for non-shared Rongyuan specs whose
            // ProductIdentity is zero.
            if (modelName == null && spec.UsesRongyuanFeature && spec.ProductIdentity == 0L && !spec.Shared)
            {
                modelName = spec.Name;
            }
            // ModelKey, CandidateDeviceId and CandidateDisplayName stay null until a model name
            // exists. An existing DeviceId is preferred over a newly built one.
            return new DeviceRegistration
            {
                PluginId = StringTable.PluginId(),
                Source = DeviceSource.Atk,
                PhysicalKey = physicalKey,
                VendorId = spec.Vid,
                ProductId = spec.Pid,
                RouteKey = spec.Route,
                RoleKey = StringTable.RolePrefix() + spec.Route,
                MatchType = (spec.Shared ? MatchKind.Shared : MatchKind.Exact),
                AllowVidPidFallback = false,
                PromoteHistoricalIdentity = false,
                ModelKey = ((modelName != null) ? EndpointCatalog.NormalizeName(modelName) : null),
                CandidateDeviceId = ((modelName != null) ? (DeviceId ?? BuildDeviceId(spec, modelName)) : null),
                CandidateDisplayName = modelName
            };
        }

        public void ApplyReceiverIdentity(IBatteryProviderContext context, DeviceSpec spec)
        {
            if (spec.Receiver)
            {
                DeviceRegistration registration = BuildRegistration(spec);
                context.RegisterDevice(registration);
                // A resolved identity is adopted only when no model is tracked and both values are
                // non-blank. It is then registered again so the registration carries the adopted
                // ID.
                if (Model == null && context.TryResolveDevice(registration.PluginId, physicalKey, registration.EffectiveRoleKey, out var resolvedId, out var resolvedModel) && !string.IsNullOrWhiteSpace(resolvedId) && !string.IsNullOrWhiteSpace(resolvedModel))
                {
                    DeviceId = resolvedId;
                    Model = resolvedModel;
                    context.RegisterDevice(BuildRegistration(spec));
                }
            }
        }

        public bool TryApplyReading(IBatteryProviderContext context, DeviceSpec spec, DeviceBatteryStatus reading)
        {
            // A foreign reading, or a model that differs from the tracked one ignoring case,
            // resets all tracked state. For example, tracked "A" and reading "a" does not reset.
            if (reading.Foreign || (reading.Model != null && Model != null && !string.Equals(reading.Model, Model, StringComparison.OrdinalIgnoreCase)))
            {
                string previousId = DeviceId;
                DeviceId = null;
                Model = null;
                HasSample = false;
                Charging = null;
                if (spec.Receiver)
                {
                    // The receiver is registered again as shared and historical identity is
                    // invalidated, so the old device's identity is not kept for the new one.
                    context.RegisterDevice(BuildRegistration(spec) with
                    {
                        MatchType = MatchKind.Shared,
                        InvalidateHistoricalIdentity = true
                    });
                }
                if (previousId != null)
                {
                    context.RemoveDevice(previousId);
                }
            }
            // Foreign readings, readings without a model and readings without a percent are
            // rejected after any reset.
            if (reading.Foreign || reading.Model == null || !reading.Percent.HasValue)
            {
                return false;
            }
            int percent = reading.Percent.GetValueOrDefault();
            if (percent < 0 || percent > 100)
            {
                return false;
            }
            Model = reading.Model;
            // Once set, the ID is kept across later readings of the same model, so it stays
            // stable.
            if (DeviceId == null)
            {
                DeviceId = BuildDeviceId(spec, Model);
            }
            // A reading with no charging value keeps the previous value; for example, true
            // followed by null stays true.
            Charging = reading.Charging ?? Charging;
            HasSample = true;
            return true;
        }

        public void PublishConfirmedIdentity(IBatteryProviderContext context, DeviceSpec spec)
        {
            // Only published after at least one accepted sample, so a model adopted from the
            // registry alone is never confirmed.
            if (spec.Receiver && HasSample && Model != null && DeviceId != null)
            {
                DeviceRegistration registration = BuildRegistration(spec);
                context.ApplyRegistry(new BatteryUpdate
                {
                    PluginId = registration.PluginId,
                    Source = registration.Source,
                    PhysicalKey = physicalKey,
                    VendorId = spec.Vid,
                    ProductId = spec.Pid,
                    RouteKey = spec.Route,
                    RoleKey = registration.RoleKey,
                    ModelKey = EndpointCatalog.NormalizeName(Model),
                    DisplayName = Model,
                    ConfirmedDeviceId = DeviceId,
                    PromoteHistoricalIdentity = false
                });
            }
        }
    }
}

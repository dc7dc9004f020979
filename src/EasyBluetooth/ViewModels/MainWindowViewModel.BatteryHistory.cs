/*
 * Adds entries for paired Bluetooth devices that are currently connected and have a stored
 * last-known battery reading, and removes such history-restored entries once the device is no
 * longer found or the feature is switched off. Classic and BLE pairing queries are merged and kept
 * only when they report a connected state. Devices already present in Devices or HiddenDevices are
 * left as they are. A flag makes overlapping calls return at once, and any discovery failure is
 * logged and swallowed.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppNotifications;
using Velopack;
using Velopack.Locators;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using CommunityToolkit.WinUI;
using CommunityToolkit.WinUI.Media;
using H.NotifyIcon.Core;
using LiveChartsCore;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using SkiaSharp.Views.Windows;
using EasyBluetooth.Models;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Windows.UI;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using EasyBluetooth.Services;
using Core;

namespace EasyBluetooth.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
        private async Task RestorePairedBatteryHistoryAsync()
        {
                // A call made while another pass is still awaiting the device queries returns
                // without doing anything. The flag is cleared in the finally block, so an
                // exception cannot leave it set.
                if (_restoringBatteryHistory)
                        return;
                _restoringBatteryHistory = true;
                try
                {
                        try
                        {
                                // With the feature off, every restored entry in both lists is
                                // removed. ToArray takes a snapshot first, so removing entries
                                // does not change the sequence being enumerated.
                                if (!LastKnownBatteryService.Enabled)
                                {
                                        foreach (var restored in Devices.Concat(HiddenDevices).Where(d => d.IsHistoryRestored).ToArray())
                                                RemoveDeviceById(restored.DeviceId);
                                        return;
                                }
                                // Naming this property in the query puts it into each result's
                                // Properties, which the connected filter below reads.
                                string[] paired = ["System.Devices.Aep.IsConnected"];
                                var classicDevices = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromPairingState(true), paired);
                                var bleDevices = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true), paired);
                                // The setting is checked again because it can change during the
                                // two awaits. Returning here does not run the cleanup above, so
                                // any restored entries stay until a later pass.
                                if (!LastKnownBatteryService.Enabled)
                                        return;

                                // A device is kept only when the property is present and is a
                                // boolean true. A missing value or a value of another type drops
                                // the device.
                                var infos = classicDevices.Concat(bleDevices)
                                        .Where(info => info.Properties.TryGetValue("System.Devices.Aep.IsConnected", out var v) &&
                                                        v is bool connected && connected)
                                        .ToArray();
                                // Restored entries whose id is no longer among the connected
                                // paired devices are removed. Ids are compared case-insensitively,
                                // and a null DeviceId is compared as an empty string.
                                var discoveredIds = infos.Select(d => d.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                                foreach (var restored in Devices.Concat(HiddenDevices)
                                        .Where(d => d.IsHistoryRestored && !discoveredIds.Contains(d.DeviceId ?? "")).ToArray())
                                        RemoveDeviceById(restored.DeviceId);
                                foreach (var info in infos)
                                {
                                        // A device that already has an entry in either list is
                                        // skipped, so restoring history never replaces an existing
                                        // entry.
                                        if (Devices.Concat(HiddenDevices).Any(d => string.Equals(d.DeviceId, info.Id, StringComparison.OrdinalIgnoreCase)))
                                                continue;
                                        // Sources are tried in the order Classic, Ble, AirPods.
                                        // The first one with a stored reading is used, and the
                                        // break stops the loop there.
                                        foreach (var source in new[] { DeviceSource.Classic, DeviceSource.Ble, DeviceSource.AirPods })
                                        {
                                                if (LastKnownBatteryService.Read(source, info.Id) is null)
                                                        continue;
                                                UpdateBattery(info.Name, info.Id, -1, "CONNECTED", false,
                                                source, false, false, false, true);
                                                // The entry is looked up by exact id and flagged, so
                                                // later passes know they may remove it.
                                                var restored = Devices.Concat(HiddenDevices).FirstOrDefault(d => d.DeviceId == info.Id);
                                                if (restored is not null)
                                                        restored.IsHistoryRestored = true;
                                                break;
                                        }
                                }
                        }
                        catch (Exception ex)
                        {
                                // The error is only logged, so the caller sees the method finish
                                // normally.
                                Logger.VerboseAsync($"[LastKnownBattery] Paired discovery failed: {ex.Message}");
                        }
                }
                finally
                {
                        _restoringBatteryHistory = false;
                }
        }
}

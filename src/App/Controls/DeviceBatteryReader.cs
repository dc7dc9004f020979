/*
 * Finds Bluetooth devices that are currently connected and reads their battery percentage from
 * Windows SetupAPI device properties. ReadBatteryLevelsAsync first lists paired devices through
 * WinRT DeviceInformation. It keeps the connected ones that are not already in the DeviceRegistry
 * service and records each one's name with a stable ID. A pool thread then runs ReadBatteryLevels,
 * which walks SetupAPI entries under the "BTHLEDevice" enumerator, matches them to those names by
 * substring, reads the battery property and merges entries that match the same device into one
 * DeviceModel. GetConnectedDevicesAsync is a lighter scan that does no SetupAPI work and returns
 * connected devices with BatteryLevel -1.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using EasyBluetooth.Models;
using UsbCapture;
using EasyBluetooth.Services;

namespace App.Controls
{
    // 经典蓝牙设备扫描和电量读取服务
    public class DeviceBatteryReader
    {
        // SetupAPI 结构
        private struct DeviceInfoData
        {
            /// <summary>
            /// Size must hold the marshalled size of this struct before the first enumeration call,
            /// as ReadBatteryLevels sets it before its loop; the fields keep the order and layout
            /// SetupAPI expects.
            /// </summary>
            public int Size;
            public Guid ClassGuid;
            public int DevInst;
            public nint Reserved;
        }

        /// <summary>
        /// Pairs a format GUID with a property index; it is copied into a local before each call
        /// because SetupDiGetDeviceProperty takes it by ref.
        /// </summary>
        private struct PropertyKey
        {
            public Guid FormatId;
            public uint PropertyId;
        }

        // SetupAPI 常量
        private const int DigcfPresent = 0x00000002;
        private const int DigcfAllClasses = 0x00000004;
        /// <summary>
        /// Both ReadBatteryLevel and IsRegisteredDevice read this same key; IsRegisteredDevice only
        /// uses the result when it comes back with type 13 and exactly 16 bytes.
        /// </summary>
        private static readonly PropertyKey BatteryLevelKey = new PropertyKey { FormatId = new Guid("104EA319-6EE2-4701-BD47-8DDBF425BBE5"), PropertyId = 2 };

        // SetupAPI P/Invoke 声明
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern nint SetupDiGetClassDevs(nint classGuid, string enumerator, nint hwndParent, int flags);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInfo", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiEnumDeviceInfo(nint deviceInfoSet, uint memberIndex, ref DeviceInfoData deviceInfoData);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiDestroyDeviceInfoList(nint deviceInfoSet);

        /// <summary>
        /// GetRegistryString calls this twice, first with a null buffer to learn the size and then
        /// with a buffer of that size.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryProperty", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceRegistryProperty(nint deviceInfoSet, ref DeviceInfoData deviceInfoData, uint property, out uint propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDevicePropertyW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceProperty(nint deviceInfoSet, ref DeviceInfoData deviceInfoData, ref PropertyKey propertyKey, out uint propertyType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize, uint flags);

        /// <summary>
        /// Writes the instance ID into a caller-sized StringBuilder; IsRegisteredDevice passes its
        /// capacity as the size in characters.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInstanceIdW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceInstanceId(nint deviceInfoSet, ref DeviceInfoData deviceInfoData, global::System.Text.StringBuilder deviceInstanceId, uint deviceInstanceIdSize, out uint requiredSize);

        // 获取经典蓝牙适配器状态
        public async Task<bool> IsBluetoothEnabledAsync()
        {
            // The first radio of kind Bluetooth decides the result. If no such radio exists or the
            // radio query throws, the method reports enabled, so false only comes back when a
            // Bluetooth radio is found in a state other than On.
            try
            {
                var radios = await Radio.GetRadiosAsync();
                foreach (var radio in radios)
                {
                    if (radio.Kind == RadioKind.Bluetooth)
                    {
                        return radio.State == RadioState.On;
                    }
                }
                return true; // 未找到蓝牙适配器时返回默认值
            }
            catch
            {
                return true; // 出错时返回默认值
            }
        }

        /// <summary>
        /// Tells whether a SetupAPI entry is already in the registry by trying two keys in turn; a
        /// null registry means nothing counts as registered.
        /// </summary>
        private static bool IsRegisteredDevice(nint deviceInfoSet, ref DeviceInfoData deviceInfoData, DeviceRegistry registry)
        {
            if (registry == null)
            {
                return false;
            }

            var key = BatteryLevelKey;
            byte[] buffer = new byte[16];
            // This key is used only if the call succeeds with type 13 and 16 bytes. Those bytes
            // become a Guid, and the key checked is \\?\BTHENUM#{ followed by the Guid in its
            // default lowercase hyphenated form and a closing brace.
            if (SetupDiGetDeviceProperty(deviceInfoSet, ref deviceInfoData, ref key, out var propertyType, buffer, 16u, out var requiredSize, 0u) && propertyType == 13 && requiredSize == 16)
            {
                if (registry.Contains("\\\\?\\BTHENUM#{" + new Guid(buffer) + "}"))
                {
                    return true;
                }
            }

            // The fallback reads the instance ID into a 512-character buffer. The registry is
            // consulted only if that call succeeds, so an ID that does not fit makes the method
            // return false.
            var instanceId = new StringBuilder(512);
            return SetupDiGetDeviceInstanceId(deviceInfoSet, ref deviceInfoData, instanceId, (uint)instanceId.Capacity, out _) && registry.Contains(instanceId.ToString());
        }

        // 扫描经典蓝牙设备
        public async Task<List<DeviceModel>> GetConnectedDevicesAsync()
        {
            // Unlike ReadBatteryLevelsAsync, this scan does not skip registered devices and reads
            // no battery data.
            List<DeviceModel> result = new List<DeviceModel>();

            try
            {
                var deviceSelector = BluetoothDevice.GetDeviceSelector();
                var stopwatch = Stopwatch.StartNew();
                var devices = await DeviceInformation.FindAllAsync(deviceSelector, [
                    "System.Devices.Aep.IsConnected",
                    "System.ItemNameDisplay"
                ]);
                stopwatch.Stop();

                foreach (var device in devices)
                {
                    try
                    {
                        // 优先使用统一的 IsConnected 属性，回退到枚举检查已连接设备
                        bool isConnected = false;

                        // IsConnected is requested from FindAllAsync. Only when that property is
                        // missing or not a bool is the device opened with FromIdAsync to read
                        // ConnectionStatus, which costs one extra call per such device, and a
                        // throw there counts as not connected.
                        if (device.Properties != null &&
                            device.Properties.TryGetValue("System.Devices.Aep.IsConnected", out var connectedProperty) &&
                            connectedProperty is bool connected)
                        {
                            isConnected = connected;
                        }
                        else
                        {
                            // 回退：枚举已连接设备（当属性不可用时）
                            try
                            {
                                var bluetoothDevice = await BluetoothDevice.FromIdAsync(device.Id);
                                isConnected = bluetoothDevice != null &&
                                              bluetoothDevice.ConnectionStatus == BluetoothConnectionStatus.Connected;
                            }
                            catch
                            {
                                // 如果检查失败，跳过此设备
                                isConnected = false;
                            }
                        }

                        // 只添加已连接的蓝牙设备（经典蓝牙扫描：显示已连接设备）
                        if (isConnected)
                        {
                            // 先获取稳定 ID，失败时回退到 device.Id
                            var stableId = DeviceIdentity.GetStableId(device) ?? device.Id;

                            // DeviceId is the stable ID when GetStableId returns one and the raw
                            // WinRT ID otherwise; the battery fields start at -1 and unread
                            // because this scan never reads them.
                            var deviceModel = new DeviceModel
                            {
                                Name = device.Name,
                                DeviceId = stableId,
                                BatteryLevel = -1,
                                LastUpdated = DateTime.Now,
                                Source = DeviceSource.Classic,
                                IsBatteryRead = false
                            };
                            result.Add(deviceModel);
                        }
                    }
                    catch
                    {
                        // 忽略过滤失败的设备
                    }
                }
            }
            catch
            {
                // 扫描失败
            }

            // An exception for one device drops only that device; an exception from the selector
            // or FindAllAsync leaves the list empty, with no logging.
            return result;
        }

        // 扫描经典蓝牙设备（优化版：包含名称匹配和电量读取）
        public async Task<List<DeviceModel>> ReadBatteryLevelsAsync(IReadOnlySet<string> alreadyReadDeviceIds = null)
        {
            // IDs in alreadyReadDeviceIds are reported as read without reading their battery
            // again; null means every matched device is read.
            List<DeviceModel> result = new List<DeviceModel>();

            try
            {
                var totalSw = Stopwatch.StartNew();

                // 设备选择器
                string[] additionalProperties = new string[]
                {
                    "System.Devices.Aep.IsConnected",
                    "System.ItemNameDisplay"
                };
                var deviceSelector = BluetoothDevice.GetDeviceSelector();
                
                // 步骤 1：获取所有已配对的设备
                var sw = Stopwatch.StartNew();
                var devices = await DeviceInformation.FindAllAsync(deviceSelector, additionalProperties);
                sw.Stop();

                // 步骤 2：筛选已连接设备，记录名称及其稳定 ID
                var connectedDeviceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Despite its name this maps a device name to a stable ID. Both this map and the
                // name set ignore case, so connected devices named "Headset" and "headset" become
                // one name, and the map keeps the ID of whichever came first.
                var deviceIdToNameMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                
                foreach (var device in devices)
                {
                    try
                    {
                        // 跳过已登记的设备（根据稳定 ID 判断）
                        var store = global::EasyBluetooth.App.Current.Services.GetService(typeof(DeviceRegistry)) as DeviceRegistry;
                        // The store is looked up from the app services on each pass. A device is
                        // skipped if either its stable ID or its raw WinRT ID is registered, and a
                        // null store makes both checks false so nothing is skipped.
                        if (store?.Contains(DeviceIdentity.GetStableId(device)) == true || store?.Contains(device.Id) == true)
                            continue;

                        // 优先使用统一的 IsConnected 属性，回退到枚举检查
                        bool isConnected = false;

                        if (device.Properties != null &&
                            device.Properties.TryGetValue("System.Devices.Aep.IsConnected", out var connectedProperty) &&
                            connectedProperty is bool connected)
                        {
                            isConnected = connected;
                        }
                        else
                        {
                            // 回退：枚举已连接设备（当属性不可用时）
                            try
                            {
                                var bluetoothDevice = await BluetoothDevice.FromIdAsync(device.Id);
                                isConnected = bluetoothDevice != null &&
                                              bluetoothDevice.ConnectionStatus == BluetoothConnectionStatus.Connected;
                            }
                            catch
                            {
                                isConnected = false;
                            }
                        }
                        
                        if (isConnected)
                        {
                            // This name set is the only thing ReadBatteryLevels uses to find
                            // SetupAPI entries, so a connected device whose name does not appear
                            // in any SetupAPI path gets no result at all.
                            connectedDeviceNames.Add(device.Name);
                            // 保存 Name -> stableId 的映射，用于后续仅有 name 可用时还原可匹配的 DeviceId
                            if (!deviceIdToNameMap.ContainsKey(device.Name))
                            {
                                var immediateStableId = DeviceIdentity.GetStableId(device) ?? device.Id;
                                deviceIdToNameMap[device.Name] = immediateStableId;
                            }
                        }
                    }
                    catch
                    {
                        // 忽略转换失败的设备
                    }
                }
                
                // 性能日志
                Logger.Info($"FindAllAsync took {sw.ElapsedMilliseconds} ms, connected={connectedDeviceNames.Count}, total={devices.Count}");
                
                // 步骤 3：在后台线程读取所有设备的电量
                if (connectedDeviceNames.Count > 0)
                {
                    var batteryReadSw = Stopwatch.StartNew();
                    // The SetupAPI calls block, so they run on a pool thread. The result list is
                    // filled there and read again only after the await completes.
                    await Task.Run(() =>
                    {
                        ReadBatteryLevels(connectedDeviceNames, deviceIdToNameMap, result, alreadyReadDeviceIds);
                    });
                    
                    batteryReadSw.Stop();
                    totalSw.Stop();
                    Logger.Info($"Battery read took {batteryReadSw.ElapsedMilliseconds} ms, devices={result.Count}, total={totalSw.ElapsedMilliseconds} ms");
                }
                else
                {
                    // With no connected names, SetupAPI is never opened and the returned list is
                    // empty.
                    totalSw.Stop();
                    Logger.Info($"No connected devices found, total={totalSw.ElapsedMilliseconds} ms");
                }
            }
            catch (Exception ex)
            {
                // If ReadBatteryLevels throws, its finally block has already added the merged
                // models, so the list returned here can still hold devices.
                Logger.Warn($"Error: {ex.Message}");
            }
            return result;
        }
        
        // 辅助方法：通过 SetupAPI 枚举设备，按名称匹配已连接的经典蓝牙设备并读取电量
        private void ReadBatteryLevels(HashSet<string> connectedNames, IReadOnlyDictionary<string, string> stableIdsByName, List<DeviceModel> results, IReadOnlySet<string> alreadyReadDeviceIds)
        {
            // If App.Current is null, deviceStore is null and IsRegisteredDevice returns false for
            // every entry, so no entry is skipped as registered.
            var deviceStore = global::EasyBluetooth.App.Current?.Services.GetService(typeof(DeviceRegistry)) as DeviceRegistry;
            // 创建 Bluetooth GATT 设备信息集
            nint infoSet = SetupDiGetClassDevs(nint.Zero, "BTHLEDevice", nint.Zero, DigcfPresent | DigcfAllClasses);
            // A failed SetupDiGetClassDevs returns either zero or all bits set (-1); in both cases
            // nothing is added to results.
            if (infoSet == nint.Zero || infoSet.ToInt64() == -1)
            {
                return;
            }

            // Several SetupAPI entries can match one connected name. Keying by stable ID, or by
            // name when there is none, merges them case-insensitively into a single model.
            var aggregated = new Dictionary<string, DeviceModel>(StringComparer.OrdinalIgnoreCase);
            int enumeratedCount = 0;
            int matchedCount = 0;
            int alreadyReadCount = 0;
            int batteryReadCount = 0;

            try
            {
                // 枚举所有 BLE/蓝牙设备
                var deviceInfo = new DeviceInfoData();
                deviceInfo.Size = Marshal.SizeOf(deviceInfo);
                uint index = 0;
                while (SetupDiEnumDeviceInfo(infoSet, index, ref deviceInfo))
                {
                    // The index advances before any continue, so a skipped entry is not fetched
                    // again; the loop ends when SetupDiEnumDeviceInfo returns false past the last
                    // entry.
                    index++;
                    enumeratedCount++;

                    if (IsRegisteredDevice(infoSet, ref deviceInfo, deviceStore))
                    {
                        continue;
                    }

                    // Property 12 is tried first, and property 0 is tried only when 12 is absent,
                    // unreadable or empty.
                    var path = GetRegistryString(infoSet, ref deviceInfo, 12);
                    if (string.IsNullOrEmpty(path))
                    {
                        path = GetRegistryString(infoSet, ref deviceInfo, 0);
                    }

                    // 过滤非 BLE 设备或无设备名称的设备
                    if (string.IsNullOrEmpty(path))
                    {
                        continue;
                    }

                    // An entry that passes here only on one of the literal markers still needs a
                    // connected name in its path below, so every entry that goes on contains some
                    // connected name.
                    if (!path.Contains("#BLE#", StringComparison.OrdinalIgnoreCase) &&
                        !path.Contains("_BLE", StringComparison.OrdinalIgnoreCase) &&
                        !path.Contains("#{00001812-", StringComparison.OrdinalIgnoreCase) &&
                        !ContainsAnyName(path, connectedNames))
                    {
                        continue;
                    }

                    // 找到匹配的经典蓝牙设备
                    string matchedName = null;
                    // string.Contains is case-sensitive here although the set ignores case. The
                    // first name the set yields wins: with "Pod" and "Pod Pro" both connected, the
                    // path "Pod Pro Hands-Free" can match either, depending on set order.
                    foreach (var name in connectedNames)
                    {
                        if (path.Contains(name))
                        {
                            matchedName = name;
                            break;
                        }
                    }

                    if (matchedName == null)
                    {
                        continue;
                    }

                    matchedCount++;

                    string stableId = null;
                    if (stableIdsByName.TryGetValue(matchedName, out var stableIdValue))
                    {
                        stableId = stableIdValue;
                    }

                    // 聚合键：优先使用稳定 ID
                    string aggregateKey = stableId ?? matchedName;

                    if (!aggregated.TryGetValue(aggregateKey, out var model))
                    {
                        model = new DeviceModel
                        {
                            Name = matchedName,
                            DeviceId = stableId,
                            BatteryLevel = -1,
                            LastUpdated = DateTime.Now,
                            Source = DeviceSource.Classic,
                            IsBatteryRead = false,
                            IsBatteryUnsupported = false
                        };
                        aggregated[aggregateKey] = model;
                    }

                    // 如果引用可用，检查是否已读取过电量
                    if (!string.IsNullOrEmpty(stableId) && alreadyReadDeviceIds != null && alreadyReadDeviceIds.Contains(stableId))
                    {
                        alreadyReadCount++;
                        model.IsBatteryRead = true;
                        model.IsBatteryUnsupported = false;
                        continue;
                    }

                    // 读取电量
                    int? level = ReadBatteryLevel(infoSet, ref deviceInfo);

                    if (level.HasValue)
                    {
                        Logger.Info($"Battery read: path={path}, name='{matchedName}', id={stableId}, level={level.Value}%");
                        // batteryReadCount counts models, not entries: it rises only when a model
                        // gets its first level, and a later matching entry overwrites the level
                        // with its own reading.
                        if (model.BatteryLevel < 0)
                        {
                            batteryReadCount++;
                        }

                        model.BatteryLevel = level.Value;
                        model.IsBatteryRead = true;
                        model.IsBatteryUnsupported = false;
                    }
                    else
                    {
                        Logger.Info($"Battery read skipped/failed: path={path}, name='{matchedName}', id={stableId}, current={model.BatteryLevel}%");
                        model.IsBatteryRead = true;

                        // 如果尚未有电量，标记为不支持
                        if (model.BatteryLevel < 0)
                        {
                            model.IsBatteryUnsupported = true;
                        }
                    }
                }
            }
            finally
            {
                // 将聚合的设备添加到结果中
                foreach (var device in aggregated.Values)
                {
                    // This finally block runs even if the loop throws, so models merged so far
                    // still reach the caller before the info set is freed.
                    Logger.Info($"Added device: {device.Name}, id={device.DeviceId}, battery={device.BatteryLevel}%, unsupported={device.IsBatteryUnsupported}, read={device.IsBatteryRead}");
                    results.Add(device);
                }

                // The info set is released once, after every property read that uses it.
                SetupDiDestroyDeviceInfoList(infoSet);
                Logger.Info($"SetupAPI summary: enumerated={enumeratedCount}, matched={matchedCount}, batteryRead={batteryReadCount}, alreadyRead={alreadyReadCount}, aggregated={aggregated.Count}");
            }
        }

        // 辅助方法：检查字符串是否包含集合中的任一名称
        private bool ContainsAnyName(string text, HashSet<string> names)
        {
            // The comparison is case-sensitive; an empty set gives false, and an empty string in
            // the set matches any text.
            foreach (var item in names)
            {
                if (text.Contains(item))
                    return true;
            }
            return false;
        }

        // 辅助方法：获取 SetupAPI 设备字符串属性
        private string GetRegistryString(nint deviceInfoSet, ref DeviceInfoData deviceInfoData, uint property)
        {
            // First call passes a null buffer only to learn the size, and its return value is
            // ignored; a required size of 0 means nothing can be read, so null is returned.
            uint regDataType;
            uint requiredSize = 0;

            // 获取所需缓冲区大小
            SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, property, out regDataType, null, 0, out requiredSize);

            if (requiredSize == 0)
            {
                return null;
            }

            byte[] buffer = new byte[requiredSize];

            if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, property, out regDataType, buffer, requiredSize, out requiredSize))
            {
                // 转换为字符串
                string value = Encoding.Unicode.GetString(buffer);

                // 移除末尾空字符
                int nullIndex = value.IndexOf('\0');
                // Only the text before the first null is kept, so for a value holding several
                // null-separated strings just the first comes back, for example "Headset\0\0"
                // gives "Headset".
                if (nullIndex >= 0)
                {
                    value = value.Substring(0, nullIndex);
                }

                return value.Trim();
            }

            return null;
        }

        // 通过 SetupAPI 电量属性读取设备电量
        private int? ReadBatteryLevel(nint deviceInfoSet, ref DeviceInfoData deviceInfoData)
        {
            // The first four of the eight bytes are read as an Int32 in machine byte order, and
            // the reported property type is not checked. On little-endian machines, bytes 4B 00 00
            // 00 give 75. A failed call or a value outside 0 to 100 gives null, which the caller
            // marks unsupported if the model has no level yet.
            uint requiredSize;
            byte[] buffer = new byte[8];
            var key = BatteryLevelKey;
            if (SetupDiGetDeviceProperty(deviceInfoSet, ref deviceInfoData, ref key, out var propertyType, buffer, (uint)buffer.Length, out requiredSize, 0))
            {
                int level = BitConverter.ToInt32(buffer, 0);
                if (level >= 0 && level <= 100)
                {
                    return level;
                }
            }

            return null;
        }
    }
}

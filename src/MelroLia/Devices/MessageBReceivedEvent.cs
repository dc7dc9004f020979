namespace MelroLia.Devices;

/// <summary>Raised by a D4X device with the payload of a B message it received.</summary>
[global::WinRT.WindowsRuntimeType("MelroLia.Devices")]
[global::WinRT.WindowsRuntimeHelperType(typeof(global::ABI.MelroLia.Devices.MessageBReceivedEvent))]
public delegate void MessageBReceivedEvent(D4XDevice device, byte[] payload);

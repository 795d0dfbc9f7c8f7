/*
 * Reports whether Bluetooth Low Energy can be used, as one BluetoothAvailability value read from
 * the Windows device APIs. It checks the default adapter for LE support and access permission. It
 * then reads a radio state from the adapter's own radio, or else from the first Bluetooth radio
 * the system lists.
 */
using System.Threading.Tasks;
using System;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth;
using ZenbeTro.Helpers;
using System.Linq;
using Windows.Devices.Radios;

namespace ZenbeTro.Services
{
    internal static class WindowsBluetoothAvailability
    {
        private const int AccessDenied = unchecked((int)0x80070005);

        internal static async Task<BluetoothAvailability> ReadAsync()
        {
            try
            {
                BluetoothAdapter adapter = await BluetoothAdapter.GetDefaultAsync();
                // A missing adapter skips the LE and permission checks; that case is settled by
                // the radio switch below.
                if (adapter is not null && !adapter.IsLowEnergySupported)
                {
                    return BluetoothAvailability.Unsupported;
                }

                if (adapter is not null)
                {
                    DeviceAccessStatus access = DeviceAccessInformation.CreateFromId(adapter.DeviceId).CurrentStatus;
                    // Allowed and unspecified access both go on to the radio check.
                    if (access is DeviceAccessStatus.DeniedByUser or DeviceAccessStatus.DeniedBySystem)
                    {
                        return BluetoothAvailability.PermissionDenied;
                    }
                }

                Radio? radio = adapter is null ? null : await adapter.GetRadioAsync();
                radio ??= (await Radio.GetRadiosAsync())
                    .FirstOrDefault(value => value.Kind == RadioKind.Bluetooth);

                // Arm order decides the result: On counts as Ready only with an adapter, and Off
                // or Disabled give Off even without one. With no adapter, any other state, or no
                // radio at all (a null state), gives Unsupported.
                return radio?.State switch
                {
                    RadioState.On when adapter is not null => BluetoothAvailability.Ready,
                    RadioState.Off or RadioState.Disabled => BluetoothAvailability.Off,
                    RadioState.Unknown => BluetoothAvailability.Unknown,
                    _ when adapter is null => BluetoothAvailability.Unsupported,
                    _ => BluetoothAvailability.Unknown
                };
            }
            catch (Exception ex) when (ex.HResult == AccessDenied)
            {
                // Access-denied failures from any of the calls map to PermissionDenied rather than
                // Unknown.
                return BluetoothAvailability.PermissionDenied;
            }
            catch (Exception ex)
            {
                LoggingHelper.LogDebug($"Unable to read Bluetooth availability: {ex.Message}", nameof(WindowsBluetoothAvailability));
                return BluetoothAvailability.Unknown;
            }
        }
    }
}

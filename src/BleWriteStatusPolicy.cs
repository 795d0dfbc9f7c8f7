using Windows.Devices.Radios;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace ZenbeTro
{
    // BLE client writes are acknowledged iff their GATT write-response status is
    // Success. Unreachable is reported as link loss.
    internal static class BleWriteStatusPolicy
    {
        /// <summary>
        /// Every status other than Success counts as not accepted, including protocol errors and
        /// access denied.
        /// </summary>
        public static bool IsWriteAccepted(GattCommunicationStatus status)
            => status == GattCommunicationStatus.Success;

        /// <summary>
        /// Only Unreachable signals link loss. Other failures are rejected writes on a link that is
        /// still present.
        /// </summary>
        public static bool ReportsLinkLoss(GattCommunicationStatus status)
            => status == GattCommunicationStatus.Unreachable;
    }
}

/*
 * Holds the latest scanner status and charging status strings and raises each as an event. It also
 * passes device removal requests straight through to their event. Each setter stores a new
 * StatusMessageArgs and fires its event at once. The base class timer then calls
 * CheckMessagesToBeSent every half second, which re-sends any stored message whose Received flag
 * is still false. Removal requests are not stored, so each fires once and is never repeated.
 */
using ZenbeTro.Models;
using System;

namespace ZenbeTro.Services
{
    public class DeviceScannerStatusHandler : MessageHandlerBase, IDeviceScannerStatusHandler
    {
        private StatusMessageArgs<string> _deviceScannerStatusMessage;
        private StatusMessageArgs<string> _lastChargingStatusMessage;
        
        public event EventHandler<StatusMessageArgs<string>> DeviceScannerStatusMessageChanged;
        public event EventHandler<StatusMessageArgs<string>> ChargingStatusChanged;
        public event EventHandler<StatusMessageArgs<string>> DeviceRemovalRequested;
        
        public void SetScannerStatusMessage(string statusMessage)
        {
            // A new args object is made on each call, resends included, so a Received flag set on
            // an earlier object does not carry over.
            _deviceScannerStatusMessage = new StatusMessageArgs<string> { Content = statusMessage };
            DeviceScannerStatusMessageChanged?.Invoke(this, _deviceScannerStatusMessage);
        }
        
        public void SetChargingStatusMessage(string statusMessage)
        {
            _lastChargingStatusMessage = new StatusMessageArgs<string> { Content = statusMessage };
            ChargingStatusChanged?.Invoke(this, _lastChargingStatusMessage);
        }
        
        public void RequestDeviceRemoval(string deviceAddress)
        {
            var args = new StatusMessageArgs<string> { Content = deviceAddress };
            DeviceRemovalRequested?.Invoke(this, args);
        }
        
        public string GetCurrentChargingStatus()
        {
            // Null until the first charging status has been set.
            return _lastChargingStatusMessage?.Content;
        }
        
        protected override void CheckMessagesToBeSent()
        {
            if (_deviceScannerStatusMessage is not null && !_deviceScannerStatusMessage.Received)
            {
                SetScannerStatusMessage(_deviceScannerStatusMessage.Content);
            }
            
            if (_lastChargingStatusMessage is not null && !_lastChargingStatusMessage.Received)
            {
                SetChargingStatusMessage(_lastChargingStatusMessage.Content);
            }
        }
    }
}

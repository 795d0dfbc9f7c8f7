/*
 * Sends one power mode command over the Bluetooth connection through BoundWriteAwaiter, with a
 * permission check that combines engine disposal, the bound target and owner, and an optional
 * caller guard. Failures are logged with the command text.
 */
using ZenbeTro.Engines;
using ZenbeTro.Engines.ManualSwitch;
using ZenbeTro.Engines.Passthrough;
using ZenbeTro.Helpers;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ZenbeTro
{
    public partial class ControlEngine : IDisposable
    {
        private Task<ManualWriteResult> SendBoundPowerModeAsync(
            BluetoothEngine connection,
            string command,
            CancellationToken token,
            PowerModeTarget target,
            long? owner,
            Func<bool>? additionalGuard = null)
        {
            // Permission is false once the engine is disposed or MayWriteBoundStep rejects the
            // target and owner. Otherwise it falls to additionalGuard, and a null guard counts as
            // true.
            bool MayWrite()
            {
                if (!ControlEngineDisposed && MayWriteBoundStep(target, owner))
                    return additionalGuard?.Invoke() ?? true;
                return false;
            }

            // The lambda maps the awaiter's text, transmit check and outcome callback onto
            // SendString, adding the token and the "ControlEngine" tag.
            return BoundWriteAwaiter.SendAsync(
                command,
                (text, mayTransmit, onOutcome) => connection.SendString(
                    text,
                    token,
                    "ControlEngine",
                    mayTransmit,
                    onOutcome),
                MayWrite,
                ManualSwitchTiming.WriteWindow,
                token,
                ex => LoggingHelper.Log(
                    "Power mode command " + command + " failed: " + ex.Message,
                    "ControlEngine"));
        }
    }
}

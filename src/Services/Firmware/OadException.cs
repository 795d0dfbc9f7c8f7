using System;

namespace ZenbeTro.Services.Firmware;

// The OAD error model.
//
// OadErrorKind names every failure so that callers can tell a precondition
// such as "not connected" apart from a fault during the transfer.

/// <summary>An OAD failure with a user message and a named kind.</summary>
public sealed class OadException : Exception
{
    /// <summary>The named failure kind.</summary>
    public OadErrorKind Kind { get; }

    /// <summary>Build an OAD failure.</summary>
    public OadException(OadErrorKind kind, string technical)
        : base(technical)
    {
        // Kind picks the user message, and the base message keeps the technical text for logs.
        Kind = kind;
    }

    /// <summary>A one-line message safe to show a user.</summary>
    public string UserMessage => Kind switch
    {
        OadErrorKind.InvalidImage => "The update file is damaged or not meant for Sysanix.",
        OadErrorKind.NotConnected => "The Sysanix is not connected.",
        OadErrorKind.Disconnected => "The connection to the Sysanix dropped.",
        OadErrorKind.Timeout => "The Sysanix stopped answering.",
        OadErrorKind.Transport => "Bluetooth problem. Check that Bluetooth is on and the Sysanix is close.",
        OadErrorKind.Server => "Could not reach the update server. Check your internet connection.",
        OadErrorKind.Protocol => "The Sysanix answered something unexpected.",
        OadErrorKind.UpdateModeNotSupported => "This Sysanix doesn’t support Bluetooth firmware updates.",
        OadErrorKind.PinRequired => "This Sysanix is protected by a PIN. Enter the PIN and try again.",
        OadErrorKind.WrongProduct => "This update is for a different Sysanix model.",
        OadErrorKind.Rejected => "The Sysanix refused this update.",
        OadErrorKind.VerifyFailed => "The update arrived damaged. Try the update again.",
        _ => "Bluetooth problem. Check that Bluetooth is on and the Sysanix is close.",
    };

    /// <summary>The link dropped mid-transfer.</summary>
    public static OadException Disconnected(string m = "link lost")
        => new(OadErrorKind.Disconnected, m);

    /// <summary>The device stopped answering.</summary>
    public static OadException Timeout(string m)
        => new(OadErrorKind.Timeout, m);
}

namespace ZenbeTro.Services.Firmware;

/// <summary>
/// Why a firmware update failed.
/// </summary>
public enum OadErrorKind
{
    /// <summary>The image is not one this update will send.</summary>
    InvalidImage,

    /// <summary>Could not connect and read the target's services — absent, or out of reach.</summary>
    NotConnected,

    /// <summary>The link dropped.</summary>
    Disconnected,

    /// <summary>No answer within the wait.</summary>
    Timeout,

    /// <summary>The transport refused an operation outright — a dropped pairing, a rejected write.</summary>
    Transport,

    /// <summary>The target refused.</summary>
    Server,

    /// <summary>The conversation went wrong — a reply of the wrong shape.</summary>
    Protocol,

    /// <summary>The part offers no update mode this programmer supports.</summary>
    UpdateModeNotSupported,

    /// <summary>The target asks for a PIN.</summary>
    PinRequired,

    /// <summary>The target says this image is for a different kind of board.</summary>
    WrongProduct,

    /// <summary>The target refused the negotiation.</summary>
    Rejected,

    /// <summary>
    /// The firmware that came back is not what this update wrote.
    /// </summary>
    VerifyFailed,
}

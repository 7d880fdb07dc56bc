namespace ElsaLor.Ibkr.Wire;

/// <summary>
/// Protocol constants of the handshake, and the sentinel test the decoders share.
/// </summary>
public static class TwsProtocol
{
    /// <summary>The raw bytes that open a session, before any length-prefixed frame.</summary>
    public const string ApiPrefix = "API\0";

    /// <summary>
    /// The server version range this client speaks. The encoders and decoders follow the layouts
    /// of version 200, so the client asks for exactly that one.
    /// </summary>
    public const int MinClientVersion = 200;
    public const int MaxClientVersion = 200;

    /// <summary>
    /// A sentinel is matched by exact equality, never by a tolerance.
    /// </summary>
    public static bool IsSentinel(double value, double sentinel) => value == sentinel;
}

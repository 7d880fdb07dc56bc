namespace ElsaLor.Contracts;

/// <summary>
/// The reduced product's hard run limits: one underlying, one expiry. They live here
/// because the wall that refuses a run asking for more and the client guidance must
/// agree about them.
/// </summary>
public static class GuestRunLimits
{
    /// <summary>The one underlying the guest product trades.</summary>
    public const string UnderlyingSymbol = "SPX";

    /// <summary>The longest tenor the guest product holds — one expiry, by tenor.</summary>
    public const int MaxDaysToExpiry = 7;
}

namespace ElsaLor.Data.Common;

/// <summary>
/// The open-interest slice could not be read.
/// </summary>
public sealed class OpenInterestLoadException(string message, Exception innerException)
    : Exception(message, innerException);

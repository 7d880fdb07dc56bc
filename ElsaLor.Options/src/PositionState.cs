namespace ElsaLor.Options;

/// <summary>
/// Where an <see cref="OptionPosition"/> is in its life. <see cref="Opening"/> comes first: a
/// position starts there and the book never sets it on opening.
/// </summary>
public enum PositionState
{
    /// <summary>The entry is working and nothing has filled.</summary>
    Opening,

    /// <summary>The entry filled.</summary>
    Open,

    /// <summary>A close of the whole position was asked for.</summary>
    Closing,

    /// <summary>No leg is left; the position is retired.</summary>
    Closed,

    /// <summary>The entry was refused, rejected or ended with nothing filled.</summary>
    Failed,
}

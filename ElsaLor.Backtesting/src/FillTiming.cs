namespace ElsaLor.Backtesting;

/// <summary>When an order submitted on a slice is first matched against the market.</summary>
public enum FillTiming
{
    /// <summary>On the next slice: what the strategy decided on one slice trades on the one after it.</summary>
    NextBar = 0,

    /// <summary>On the same slice, matched again once the strategy has seen it.</summary>
    SameBar = 1,
}

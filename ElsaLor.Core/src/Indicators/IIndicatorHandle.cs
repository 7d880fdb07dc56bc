namespace ElsaLor.Core.Indicators;

/// <summary>Detach handle.</summary>
public interface IIndicatorHandle { void Disable(); }

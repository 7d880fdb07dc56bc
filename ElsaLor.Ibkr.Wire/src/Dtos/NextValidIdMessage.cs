namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>The server's next available order id.</summary>
public sealed record NextValidIdMessage(int OrderId);

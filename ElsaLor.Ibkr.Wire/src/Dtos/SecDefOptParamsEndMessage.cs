/*
 * Immutable record holding only a request id, so two instances are equal exactly when their ids
 * match.
 */
namespace ElsaLor.Ibkr.Wire.Dtos;

public sealed record SecDefOptParamsEndMessage(int ReqId);

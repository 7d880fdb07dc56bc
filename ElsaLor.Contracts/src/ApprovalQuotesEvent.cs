/*
 * Event record that batches quotes for an approval's orders under one timestamp.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElsaLor.Contracts;

public sealed record ApprovalQuotesEvent(
    string ApprovalId,
    string At,
    IReadOnlyList<ApprovalQuoteDto> Quotes)
{
    /// <summary>
    /// Order -1 writes this constant discriminator ahead of the positional properties in JSON.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string Type => "approvalQuotes";
}

/*
 * One error as a sink receives it, exception optional.
 */
namespace ElsaLor.ErrorTracking
{
    public sealed record TrackedError(string DistinctId, Exception? Exception,
        IReadOnlyDictionary<string, object?> Properties);
}

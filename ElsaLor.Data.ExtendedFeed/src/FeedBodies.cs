namespace ElsaLor.Data.ExtendedFeed;

/// <summary>
/// Turns a fetch that returns no rows, or that the feed reports as "no data", into an empty body.
/// </summary>
internal static class FeedBodies
{
    internal static async Task<byte[]> OrEmptyAsync(Func<Task<byte[]>> fetch)
    {
        // An empty or row-less body and a no-data FeedException both yield empty; other exceptions
        // propagate.
        try
        {
            var body = await fetch();
            return body.Length != 0 && GreeksWire.HasRows(body) ? body : Array.Empty<byte>();
        }
        catch (FeedException e) when (e.IsNoData)
        {
            return Array.Empty<byte>();
        }
    }
}

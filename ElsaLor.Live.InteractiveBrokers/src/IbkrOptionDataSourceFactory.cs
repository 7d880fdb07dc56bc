/*
 * Builds an IbkrOptionDataSource in three steps: it resolves the configured underlying's contract,
 * fetches its option parameter sets, then enumerates a symbol catalog from them. One public
 * overload opens and connects its own TwsClient and marks the source as owning it. The other
 * reuses a caller's client without taking ownership. Both go through the private overload, so
 * every build runs the steps in the same order.
 */
using ElsaLor.Live.InteractiveBrokers.Client;
using ElsaLor.Options;

namespace ElsaLor.Live.InteractiveBrokers;

public static class IbkrOptionDataSourceFactory
{
    public static async Task<(IbkrOptionDataSource Source, ITwsClient Client)> CreateAsync(
        IbkrConnectionOptions conn,
        IbkrOptions options,
        TimeProvider clock,
        DateOnly today,
        Action<string>? warn,
        CancellationToken ct)
    {
        var client = new TwsClient(conn);
        await client.ConnectAsync(ct);
        try
        {
            var source = await CreateAsync(client, options, clock, today, warn, ownsClient: true, ct);
            return (source, client);
        }
        catch
        {
            // If building the source fails after the connection is made, nothing else holds the
            // client, so it is disposed here before the exception is rethrown.
            await client.DisposeAsync();
            throw;
        }
    }

    public static Task<IbkrOptionDataSource> CreateAsync(
        ITwsClient client,
        IbkrOptions options,
        TimeProvider clock,
        DateOnly today,
        Action<string>? warn,
        CancellationToken ct)
        => CreateAsync(client, options, clock, today, warn, ownsClient: false, ct);

    static async Task<IbkrOptionDataSource> CreateAsync(
        ITwsClient client,
        IbkrOptions options,
        TimeProvider clock,
        DateOnly today,
        Action<string>? warn,
        bool ownsClient,
        CancellationToken ct)
    {
        var underlier = options.Underlying;
        var underlyingDef = await client.ResolveContractAsync(IbkrContractMapper.UnderlyingContract(underlier), ct);
        var paramSets = await client.ReqSecDefOptParamsAsync(
            underlier.Symbol, IbkrContractMapper.SecType(underlier), underlyingDef.ConId, ct);
        var catalog = await IbkrSymbolCatalogBuilder.BuildAsync(
            client, options.Envelope, underlyingDef.ConId, paramSets, today, underlier, ct);
        return new IbkrOptionDataSource(client, catalog, options, clock, today, ownsClient, warn);
    }
}

// Stand-in for the market-data vendor's feed server, which can't be had here: it serves the
// endpoints ElsaLor.Data.ExtendedFeed's FeedHttpClient calls, on 127.0.0.1 at the port given as
// its only argument, with answers computed from a synthetic market (see SyntheticMarket).
//   dotnet run --project stubs/ExtendedFeed -- 5180
// then point the run at it: ELSALOR_EXTENDED_FEED_URL=http://127.0.0.1:5180/
using System.Globalization;
using ExtendedFeed;

if (args.Length != 1 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out var port))
{
    Console.Error.WriteLine("usage: ExtendedFeed <port>");
    return 2;
}

using var server = new FeedServer(port);
server.Start();
Console.WriteLine($"Extended feed stand-in listening on {server.Url}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;

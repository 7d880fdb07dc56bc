// Stand-in for the Interactive Brokers gateway (IB Gateway / TWS), which can't be had here. It
// speaks the TWS socket API on 127.0.0.1 at the port given as its first argument and answers the
// requests of ElsaLor's live runs from a synthetic market (see Market) and its own order book and
// paper account (see GatewayServer); the second argument names the account (default DU0000001).
//   dotnet run --project stubs/TwsGateway -- 4002
// then point the run at it: ELSALOR_BROKER_SETTINGS='{"port":4002,"clientId":7}'
using System.Globalization;
using TwsGateway;

if (args.Length is < 1 or > 2 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out var port))
{
    Console.Error.WriteLine("usage: TwsGateway <port> [account]");
    return 2;
}

using var server = new GatewayServer(port, args.Length == 2 ? args[1] : "DU0000001");
server.Start();
Console.WriteLine($"TWS gateway stand-in listening on 127.0.0.1:{server.Port}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;

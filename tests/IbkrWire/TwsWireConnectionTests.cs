/*
 * Drives TwsWireConnection against a raw TcpListener that plays the gateway. It checks the
 * handshake bytes, the start message, one decoded inbound message, one outbound request, and the
 * Closed event when the server hangs up. The test reads and writes frames itself, so its reads
 * must follow the order in which the client writes.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElsaLor.Ibkr.Wire;
using ElsaLor.Ibkr.Wire.Dtos;
using ElsaLor.Ibkr.Wire.Encoders;

namespace ElsaLor.Tests.IbkrWire;

public class TwsWireConnectionTests
{
    /// <summary>
    /// Caps every wait, so a stuck handshake fails the test instead of hanging it.
    /// </summary>
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Reads one frame: a four-byte big-endian length, then exactly that many payload bytes.
    /// </summary>
    static async Task<TwsFieldReader> ReadFrame(Stream s)
    {
        var header = new byte[4];
        await s.ReadExactlyAsync(header);
        var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
        await s.ReadExactlyAsync(payload);
        return new TwsFieldReader(payload);
    }

    static byte[] Frame(params string[] fields)
    {
        var w = new TwsFieldWriter();
        foreach (var f in fields) w.WriteString(f);
        return w.ToFrame();
    }

    [Fact]
    public async Task Handshake_then_one_message_each_way_then_closed_at_end_of_stream()
    {
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var connection = new TwsWireConnection("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        // RunContinuationsAsynchronously keeps the test's continuation off the connection's thread
        // that sets the result.
        var received = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        connection.MessageReceived += m => received.TrySetResult(m);
        connection.Closed += () => closed.TrySetResult();

        // ConnectAsync is started without awaiting, because it cannot finish until the server side
        // below answers.
        var connect = connection.ConnectAsync(7, CancellationToken.None);
        using var server = await listener.AcceptTcpClientAsync().WaitAsync(Bound);
        var s = server.GetStream();

        var prefix = new byte[4];
        await s.ReadExactlyAsync(prefix).AsTask().WaitAsync(Bound);
        // The client opens with the bare API prefix, then sends a length-prefixed version range
        // that allows only 200.
        Assert.Equal("API\0", Encoding.ASCII.GetString(prefix));
        var header = new byte[4];
        await s.ReadExactlyAsync(header);
        var range = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
        await s.ReadExactlyAsync(range);
        Assert.Equal("v200..200", Encoding.ASCII.GetString(range));
        // The reply carries server version 200 and a connection time.
        await s.WriteAsync(Frame("200", "20250117 09:30:00 EST"));

        var start = await ReadFrame(s).WaitAsync(Bound);
        // The client then sends message 71, version 2 and the client id 7 that was passed to
        // ConnectAsync.
        Assert.Equal((71, 2, 7), (start.ReadInt(), start.ReadInt(), start.ReadInt()));
        await connect.WaitAsync(Bound);
        Assert.True(connection.IsConnected);

        await s.WriteAsync(Frame("9", "1", "42"));
        // Message 9, version 1, with id 42 decodes to NextValidIdMessage(42) and is raised through
        // MessageReceived.
        Assert.Equal(new NextValidIdMessage(42), await received.Task.WaitAsync(Bound));

        await connection.SendAsync(TwsRequestEncoder.ReqPositions(), CancellationToken.None);
        var request = await ReadFrame(s).WaitAsync(Bound);
        // ReqPositions goes out framed as message 61, version 1.
        Assert.Equal((61, 1), (request.ReadInt(), request.ReadInt()));

        // Closing the server side ends the stream, which raises Closed and clears IsConnected.
        server.Close();
        await closed.Task.WaitAsync(Bound);
        Assert.False(connection.IsConnected);
        await connection.DisposeAsync();
    }
}

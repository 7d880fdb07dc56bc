using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using ElsaLor.Ibkr.Wire.Decoders;
using ElsaLor.Ibkr.Wire.Encoders;

namespace ElsaLor.Ibkr.Wire;

/// <summary>
/// One API session over a TCP socket to TWS or IB Gateway: the handshake, then a reader that
/// decodes every inbound frame and raises <see cref="MessageReceived"/> with it. Frames the decoder
/// does not know are dropped. Writes are serialised so whole frames never interleave.
/// </summary>
/// <remarks>
/// Events are raised on the reader task. A read error raises <see cref="Faulted"/> and then
/// <see cref="Closed"/>; the end of the stream and <see cref="DisposeAsync"/> raise
/// <see cref="Closed"/>. Closed is raised once.
/// </remarks>
public sealed class TwsWireConnection : IAsyncDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly TcpClient _tcp = new() { NoDelay = true };
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private NetworkStream? _stream;
    private Task? _reader;
    private int _closed;

    public event Action<object>? MessageReceived;
    public event Action<Exception>? Faulted;
    public event Action? Closed;

    public TwsWireConnection(string host, int port)
    {
        _host = host;
        _port = port;
    }

    public bool IsConnected => _reader is not null && Volatile.Read(ref _closed) == 0;

    /// <summary>
    /// Opens the socket, sends the version range, waits for the server's answer,
    /// starts the API under <paramref name="clientId"/> and then starts the reader.
    /// </summary>
    public async Task ConnectAsync(int clientId, CancellationToken ct)
    {
        await _tcp.ConnectAsync(_host, _port, ct).ConfigureAwait(false);
        _stream = _tcp.GetStream();

        var version = Encoding.ASCII.GetBytes($"v{TwsProtocol.MinClientVersion}..{TwsProtocol.MaxClientVersion}");
        var hello = new byte[TwsProtocol.ApiPrefix.Length + 4 + version.Length];
        Encoding.ASCII.GetBytes(TwsProtocol.ApiPrefix, hello);
        BinaryPrimitives.WriteInt32BigEndian(hello.AsSpan(TwsProtocol.ApiPrefix.Length), version.Length);
        version.CopyTo(hello, TwsProtocol.ApiPrefix.Length + 4);
        await _stream.WriteAsync(hello, ct).ConfigureAwait(false);

        // The answer (the version the server chose and its connection time) is not needed.
        _ = await ReadFrameAsync(ct).ConfigureAwait(false)
            ?? throw new IOException("The gateway closed the connection during the handshake.");

        await _stream.WriteAsync(TwsRequestEncoder.StartApi(clientId, ""), ct).ConfigureAwait(false);
        _reader = Task.Run(ReadLoopAsync);
    }

    public async Task SendAsync(byte[] frame, CancellationToken ct)
    {
        var stream = _stream ?? throw new InvalidOperationException("Not connected.");
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            while (await ReadFrameAsync(_stop.Token).ConfigureAwait(false) is { } payload)
            {
                object? message;
                try
                {
                    message = TwsMessageDecoder.Decode(payload);
                }
                catch (Exception)
                {
                    // One malformed frame is skipped rather than ending the session.
                    continue;
                }
                if (message is not null) MessageReceived?.Invoke(message);
            }
        }
        catch (Exception e) when (!_stop.IsCancellationRequested)
        {
            Faulted?.Invoke(e);
        }
        catch (Exception)
        {
            // Disposal stopped the read.
        }
        RaiseClosed();
    }

    /// <summary>Reads one length-prefixed payload; null at the end of the stream.</summary>
    private async Task<byte[]?> ReadFrameAsync(CancellationToken ct)
    {
        var header = new byte[4];
        if (!await FillAsync(header, ct).ConfigureAwait(false)) return null;
        var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
        if (!await FillAsync(payload, ct).ConfigureAwait(false))
            throw new EndOfStreamException("The connection ended inside a message.");
        return payload;
    }

    private async Task<bool> FillAsync(byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await _stream!.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
            if (n == 0)
            {
                if (read == 0) return false;
                throw new EndOfStreamException("The connection ended inside a message.");
            }
            read += n;
        }
        return true;
    }

    private void RaiseClosed()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 0) Closed?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        _tcp.Dispose();
        if (_reader is not null) await _reader.ConfigureAwait(false);
        RaiseClosed();
    }
}

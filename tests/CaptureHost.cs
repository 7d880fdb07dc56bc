/*
 * Runs an HttpListener on a loopback port that FreePort picks, answering each request with the
 * constructor's status and queuing its body text. A test can send to Url and read Bodies
 * afterwards. A background task keeps serving requests until Dispose closes the listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace ElsaLor.Tests;

/// <summary>A local HTTP listener that answers every request with one status (200 unless told) and keeps each request body.</summary>
public sealed class CaptureHost : IDisposable
{
    readonly HttpListener _listener = new();
    public ConcurrentQueue<string> Bodies { get; } = new();
    public string Url { get; }

    public CaptureHost(int status = 200)
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, GetContextAsync throws and the catch ends the
                // background loop.
                try { context = await _listener.GetContextAsync(); } catch { return; }
                using (var reader = new StreamReader(context.Request.InputStream))
                    Bodies.Enqueue(await reader.ReadToEndAsync());
                // The body is read to the end before the status is set and the response closed, so
                // a body is in Bodies before its sender gets an answer.
                context.Response.StatusCode = status;
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Binding to port 0 lets the operating system choose a free port, which is read from the bound
    /// endpoint and then released for the caller to use.
    /// </summary>
    public static int FreePort()
    {
        var socket = new TcpListener(System.Net.IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}

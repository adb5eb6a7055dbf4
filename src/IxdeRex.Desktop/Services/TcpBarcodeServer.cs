/*
 * Accepts TCP connections and raises LineReceived for each non-blank UTF-8 text line a client
 * sends. StartAsync binds the listener and starts an accept loop that spawns one reader per
 * client. StopAsync cancels the shared token, which ends the accept loop and every reader, and
 * then stops the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxdeRex.Desktop.Services;

public sealed class TcpBarcodeServer : ITcpBarcodeServer
{
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public event Action<string>? Log;
    public event Action<string>? LineReceived;

    public bool IsRunning => _listener != null;

    /// <summary>Escucha en ip:puerto; lanza si la IP no es válida o el puerto está ocupado.</summary>
    public Task StartAsync(string ip, int port)
    {
        var listener = new TcpListener(IPAddress.Parse(ip), port);
        listener.Start();
        _listener = listener;
        _cts = new CancellationTokenSource();
        // The loop is not awaited, so StartAsync returns at once while the loop runs until the
        // token is cancelled.
        _ = AcceptLoopAsync(listener, _cts.Token);
        Log?.Invoke($"Escuchando en {ip}:{port}");
        return Task.CompletedTask;
    }

    /// <summary>Cierra el puerto; la cancelación cierra también las conexiones abiertas.</summary>
    public Task StopAsync()
    {
        // Cancel must come before Stop. If stopping the listener made the pending accept throw
        // while the token was still uncancelled, the filter in the accept loop would not catch it.
        _cts?.Cancel();
        _listener?.Stop();
        _listener = null;
        Log?.Invoke("Servidor detenido");
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                // Each client gets its own reader task that is not awaited, so several phones can
                // send at the same time.
                _ = ReadLinesAsync(await listener.AcceptTcpClientAsync(ct), ct);
            }
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
    }

    private async Task ReadLinesAsync(TcpClient client, CancellationToken ct)
    {
        var remote = client.Client.RemoteEndPoint;
        Log?.Invoke($"Celular conectado: {remote}");
        try
        {
            using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            // ReadLineAsync splits on \n, \r or \r\n and returns null at end of stream, which ends
            // the loop; blank or whitespace-only lines are dropped.
            while (await reader.ReadLineAsync(ct) is { } line)
                if (!string.IsNullOrWhiteSpace(line)) LineReceived?.Invoke(line);
        }
        catch (Exception) { /* conexión cerrada o servidor detenido */ }
        finally
        {
            client.Dispose();
            Log?.Invoke($"Celular desconectado: {remote}");
        }
    }
}

using System;
using System.Threading.Tasks;

namespace IxdeRex.Desktop.Services;

/// <summary>Servidor TCP que recibe del celular un código por línea.</summary>
public interface ITcpBarcodeServer
{
    event Action<string>? Log;
    event Action<string>? LineReceived;
    bool IsRunning { get; }
    Task StartAsync(string ip, int port);
    Task StopAsync();
}

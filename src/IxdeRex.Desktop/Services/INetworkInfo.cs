using System.Collections.Generic;

namespace IxdeRex.Desktop.Services;

/// <summary>Direcciones IPv4 de este equipo.</summary>
public interface INetworkInfo
{
    IReadOnlyList<string> GetAllIPv4();
    string GetLocalIPv4();
}

namespace IxdeRex.Desktop.Services;

/// <summary>Genera el QR de emparejamiento con el celular.</summary>
public interface IQrGenerator
{
    byte[] GeneratePng(string ip, int port);
}

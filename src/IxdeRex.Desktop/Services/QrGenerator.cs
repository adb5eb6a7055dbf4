using QRCoder;

namespace IxdeRex.Desktop.Services;

public sealed class QrGenerator : IQrGenerator
{
    /// <summary>PNG de un QR cuyo texto es "ip:puerto".</summary>
    public byte[] GeneratePng(string ip, int port) =>
        PngByteQRCodeHelper.GetQRCode($"{ip}:{port}", QRCodeGenerator.ECCLevel.Q, 10);
}

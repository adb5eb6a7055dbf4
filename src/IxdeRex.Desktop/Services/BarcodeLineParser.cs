namespace IxdeRex.Desktop.Services;

/// <summary>Interpreta una línea enviada por el celular: "CODIGO" o "CODIGO|CANTIDAD".</summary>
public static class BarcodeLineParser
{
    public static (string Codigo, string Cantidad) Parse(string line)
    {
        var parts = line.Split('|', 2);
        return (parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : "");
    }
}

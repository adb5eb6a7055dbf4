namespace IxdeRex.Desktop.Services;

/// <summary>Escribe texto en la ventana activa, como un lector de códigos tipo teclado.</summary>
public interface IKeyboardInjector
{
    bool IsSupported { get; }
    void SendToActiveWindow(string text);
}

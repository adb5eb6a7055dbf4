namespace IxdeRex.Licensing
{
    /// <summary>Obtiene un serial/GUID estable para ligar a la máquina.</summary>
    public interface IMachineIdProvider
    {
        string GetSerial();
    }
}

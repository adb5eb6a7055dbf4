using System;

namespace IxdeRex.Desktop.Models;

/// <summary>Un código recibido del celular: código, cantidad (vacía si no se envió) y hora de llegada.</summary>
public sealed record ScanRecord(string Code, string Quantity, DateTime Timestamp);

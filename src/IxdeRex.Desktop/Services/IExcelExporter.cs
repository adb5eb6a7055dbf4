/*
 * Abstraction over the scan store: append, save, autosave and reset records, and report the count,
 * the folder and the last file written.
 */
using IxdeRex.Desktop.Models;

namespace IxdeRex.Desktop.Services;

/// <summary>Guarda los escaneos en archivos .xlsx.</summary>
public interface IExcelExporter
{
    int Count { get; }
    string Folder { get; }
    string? LastSavedPath { get; }
    void Append(ScanRecord record);
    string Save();
    bool TryAutoSave();
    void Reset();
}

/*
 * Keeps scan records in memory and writes all of them to .xlsx workbooks in one folder. Save makes
 * a new timestamped file on every call. TryAutoSave keeps rewriting a single session file chosen
 * on first use, until Reset clears both the rows and that choice. Each write rebuilds the whole
 * sheet from the list, so a file holds every row appended so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;
using IxdeRex.Desktop.Models;

namespace IxdeRex.Desktop.Services;

public sealed class ExcelExporter : IExcelExporter
{
    private readonly List<ScanRecord> _rows = new();
    private string? _sessionPath;

    /// <summary>
    /// The default folder is ScanCode under Documents. DoNotVerify returns that path even before
    /// the folder exists, and Write creates it.
    /// </summary>
    public ExcelExporter()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolderOption.DoNotVerify), "ScanCode")) { }

    public ExcelExporter(string folder) { Folder = folder; }

    public string Folder { get; }
    public int Count => _rows.Count;
    public string? LastSavedPath { get; private set; }

    public void Append(ScanRecord record) => _rows.Add(record);

    /// <summary>Escribe todas las filas en un archivo nuevo nombrado por fecha y hora.</summary>
    public string Save() => Write(Path.Combine(Folder, $"Escaneos_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.xlsx"));

    /// <summary>Reescribe el archivo de la sesión; false si otro programa (Excel) lo tiene abierto.</summary>
    public bool TryAutoSave()
    {
        // The session name is fixed by the first autosave and reused by each later one until Reset
        // sets it back to null.
        _sessionPath ??= Path.Combine(Folder, $"Sesion_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.xlsx");
        try { Write(_sessionPath); return true; }
        catch (IOException) { return false; }
    }

    public void Reset() { _rows.Clear(); _sessionPath = null; }

    private string Write(string path)
    {
        Directory.CreateDirectory(Folder);
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Escaneos");
        sheet.Cell(1, 1).Value = "Código";
        sheet.Cell(1, 2).Value = "Cantidad";
        sheet.Cell(1, 3).Value = "Fecha y hora";
        // Row 1 holds the header, so record i lands on row i + 2; two records fill rows 2 and 3.
        for (var i = 0; i < _rows.Count; i++)
        {
            sheet.Cell(i + 2, 1).Value = _rows[i].Code;
            sheet.Cell(i + 2, 2).Value = _rows[i].Quantity;
            sheet.Cell(i + 2, 3).Value = _rows[i].Timestamp;
        }
        // Sin compartir: falla con IOException mientras otro programa tiene el archivo abierto.
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            book.SaveAs(stream);
        LastSavedPath = path;
        return path;
    }
}

/*
 * Connects a TCP barcode server to the window: the constructor picks a listening address, sets the
 * output defaults, subscribes to the server's events and checks a license file. Each received line
 * is parsed into a ScanRecord and placed at the top of Scans. Depending on the toggles, it is also
 * appended to the Excel exporter, with an optional auto-save, and typed into the active window.
 * The commands start and stop the server, rebuild the QR image from Ip and Port, and save or open
 * the export file or its folder through the shell. The exporter's rows are shared by HandleLine
 * and the export, open and clear commands.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxdeRex.Desktop.Models;
using IxdeRex.Desktop.Services;
using IxdeRex.Licensing;

namespace IxdeRex.Desktop.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    public bool KeyboardSupported => _keyboard.IsSupported;

    private readonly ITcpBarcodeServer _server;
    private readonly IExcelExporter _excel;
    private readonly IKeyboardInjector _keyboard;
    private readonly IQrGenerator _qr;
    private readonly INetworkInfo _net;

    [ObservableProperty] private string _ip = "";
    [ObservableProperty] private int _port = 8000;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private bool _running;
    [ObservableProperty] private string _log = "";
    [ObservableProperty] private bool _toExcel;
    [ObservableProperty] private bool _toSoftware = true;
    [ObservableProperty] private bool _autoSaveExcel;
    [ObservableProperty] private Bitmap? _qrImage;

    public ObservableCollection<ScanRecord> Scans { get; } = new();
    [ObservableProperty] private string _licenseStatus = "";
    public ObservableCollection<string> AvailableIps { get; } = new();

    public string StatusText => Running ? "● En ejecución" : "○ Detenido";

    public MainWindowViewModel(ITcpBarcodeServer server, IExcelExporter excel,
        IKeyboardInjector keyboard, IQrGenerator qr, INetworkInfo net)
    {
        _server = server; _excel = excel; _keyboard = keyboard; _qr = qr; _net = net;

        foreach (var ip in _net.GetAllIPv4()) AvailableIps.Add(ip);
        // Takes the first listed address and falls back to GetLocalIPv4 only when the list is
        // empty; setting the backing field directly raises no change notification during
        // construction.
        _ip = AvailableIps.Count > 0 ? AvailableIps[0] : _net.GetLocalIPv4();

        // Sin injector (Linux): por defecto solo a Excel
        if (!_keyboard.IsSupported) { _toSoftware = false; _toExcel = true; }

        // Posting to the UI dispatcher keeps changes to the bound Log and Scans on the UI thread,
        // whatever thread the server raises its events on; handlers run later, queued, not inline.
        _server.Log += s => Dispatcher.UIThread.Post(() => AppendLog(s));
        _server.LineReceived += s => Dispatcher.UIThread.Post(() => HandleLine(s));

        // --- Licencia ---
        CheckLicense();
    }

    /// <summary>
    /// Log is never trimmed, so it grows with every appended line.
    /// </summary>
    private void AppendLog(string line) => Log += line + Environment.NewLine;

    private void CheckLicense()
    {
        try
        {
            // A missing file means evaluation mode rather than an error; the path is fixed.
            if (!File.Exists("C:\\Licencias\\Licencia-mw.lic"))
            {
                LicenseStatus = "Sin licencia (modo evaluación)";
                return;
            }
            var text = File.ReadAllText("C:\\Licencias\\Licencia-mw.lic");
            var svc = new LicenseService(MachineIdProviderFactory.Create());
            var res = svc.Validate(text);
            // Example: Valid with 15 days left shows the expiry count, while 21 days shows plain
            // "Licencia válida"; any state not listed gets the invalid text with the service
            // message.
            LicenseStatus = res.State switch
            {
                LicenseState.Valid => res.DaysRemaining <= 20
                    ? $"Licencia válida — expira en {res.DaysRemaining} días"
                    : "Licencia válida",
                LicenseState.Expired => "Licencia vencida",
                LicenseState.WrongMachine => "Licencia de otro equipo",
                _ => "Licencia inválida: " + res.Message
            };
        }
        catch (Exception ex) { LicenseStatus = "Error de licencia: " + ex.Message; }
    }

    private void HandleLine(string line)
    {
        var (codigo, cantidad) = BarcodeLineParser.Parse(line);
        var rec = new ScanRecord(codigo, cantidad, DateTime.Now);
        Scans.Insert(0, rec); // más reciente arriba

        if (ToExcel) _excel.Append(rec);
        // A failed auto-save is only logged, and the record has already been appended above.
        if (ToExcel && AutoSaveExcel && !_excel.TryAutoSave())
            AppendLog("Excel está abierto: las filas nuevas se guardarán al cerrarlo.");

        // Only the code is typed, not the quantity; the IsSupported check also guards a ToSoftware
        // value set from the UI.
        if (ToSoftware && _keyboard.IsSupported)
            _keyboard.SendToActiveWindow(codigo);
    }

    [RelayCommand]
    private async Task Start()
    {
        try
        {
            // Running mirrors the server's IsRunning rather than assuming success; if StartAsync
            // throws, neither Running nor the QR is updated.
            await _server.StartAsync(Ip, Port);
            Running = _server.IsRunning;
            GenerateQr();
        }
        catch (Exception ex) { AppendLog("Error al iniciar: " + ex.Message); }
    }

    [RelayCommand]
    private async Task Stop() { await _server.StopAsync(); Running = false; }

    [RelayCommand]
    private void GenerateQr()
    {
        try
        {
            var png = _qr.GeneratePng(Ip, Port);
            // The PNG bytes are decoded into an Avalonia Bitmap, and the stream is disposed at the
            // end of the try block.
            using var ms = new MemoryStream(png);
            QrImage = new Bitmap(ms);
        }
        catch (Exception ex) { AppendLog("Error al generar QR: " + ex.Message); }
    }

    [RelayCommand]
    private void ExportExcel()
    {
        if (_excel.Count == 0) { AppendLog("No hay datos para exportar."); return; }
        var path = _excel.Save();
        AppendLog("Exportado: " + path);
        OpenWithShell(path);
    }

    [RelayCommand]
    private void OpenExcel()
    {
        var path = _excel.LastSavedPath;
        // Reuses the last saved file if it is still on disk; otherwise it saves a new one, unless
        // there are no rows.
        if (path == null || !File.Exists(path))
        {
            if (_excel.Count == 0) { AppendLog("Aún no hay datos para abrir."); return; }
            path = _excel.Save();
        }
        OpenWithShell(path);
    }

    [RelayCommand]
    private void OpenFolder()
    {
        try
        {
            // Creating the folder first lets a fresh install open an empty folder instead of
            // failing.
            Directory.CreateDirectory(_excel.Folder);
            OpenWithShell(_excel.Folder);
        }
        catch (Exception ex) { AppendLog("No se pudo abrir la carpeta: " + ex.Message); }
    }

    [RelayCommand]
    private void ClearScans() { Scans.Clear(); _excel.Reset(); AppendLog("Lista de escaneos vaciada."); }

    /// <summary>Abre un archivo/carpeta con su app asociada (xlsx, carpeta) — multiplataforma.</summary>
    private void OpenWithShell(string path)
    {
        try
        {
            // UseShellExecute lets a document or folder path open in its associated app instead of
            // being started as an executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { AppendLog("No se pudo abrir: " + ex.Message); }
    }
}

/*
 * Drives MainWindowViewModel against the real services on Avalonia's headless platform. The phone
 * is a TcpClient connecting over loopback. Each test gets an exporter in its own temporary folder
 * and a view model on a free port. Scan sends raw text and pumps the UI dispatcher until the
 * expected number of scans appears. The tests pin down status texts, log messages, row order and
 * the files written.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using IxdeRex.Desktop.Services;
using IxdeRex.Desktop.ViewModels;
using IxdeRex.Desktop.Views;
using Xunit;

namespace IxdeRex.Tests;

public class MainWindowViewModelTests
{
    /// <summary>
    /// This is a new temp directory for each test instance. The ScanCode subfolder itself is not
    /// created here, so the folder test can check that the command creates it.
    /// </summary>
    private readonly string _folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ScanCode");
    private readonly ExcelExporter _excel;
    private readonly MainWindowViewModel _vm;

    static MainWindowViewModelTests()
    {
        // El abridor del escritorio es el de stubs/ (xdg-open), como en el README.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        // Prepending puts the stubs folder ahead of any system opener for the whole test process.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public MainWindowViewModelTests()
    {
        _excel = new ExcelExporter(_folder);
        // The port comes from FreePort, so the tests do not depend on the default 8000 being free.
        _vm = new MainWindowViewModel(new TcpBarcodeServer(), _excel, new KeyboardInjector(), new QrGenerator(), new NetworkInfo())
        {
            Ip = "127.0.0.1",
            Port = FreePort()
        };
    }

    [AvaloniaFact]
    public void Start_WindowShowsStoppedStateLicenceAndKeyboardNote()
    {
        var vm = new MainWindowViewModel(new TcpBarcodeServer(), new ExcelExporter(), new KeyboardInjector(),
            new QrGenerator(), new NetworkInfo());
        var window = new MainWindow { DataContext = vm };
        window.Show();

        Assert.Equal(8000, vm.Port);
        Assert.Equal(new NetworkInfo().GetLocalIPv4(), vm.Ip);
        Assert.DoesNotContain("127.0.0.1", vm.AvailableIps);
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("○ Detenido", texts);
        Assert.Contains(vm.LicenseStatus, texts);
        // This expects a non-Windows host: the keyboard option is disabled and the note explaining
        // why is shown.
        Assert.Contains("La inyección de teclado solo está disponible en Windows", texts);
        var keyboard = window.GetVisualDescendants().OfType<RadioButton>().Single(r => (string?)r.Content == "Ventana activa (teclado)");
        Assert.False(keyboard.IsEnabled);
    }

    [AvaloniaFact]
    public async Task StartListensAndShowsQr_StopClosesThePort()
    {
        await _vm.StartCommand.ExecuteAsync(null);
        Assert.Equal("● En ejecución", _vm.StatusText);
        Assert.NotNull(_vm.QrImage);
        using (var phone = new TcpClient()) await phone.ConnectAsync(IPAddress.Loopback, _vm.Port);

        await _vm.StopCommand.ExecuteAsync(null);
        Assert.Equal("○ Detenido", _vm.StatusText);
        // Once the listener is stopped, a fresh connection attempt to the same port is refused.
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, _vm.Port));
    }

    [AvaloniaFact]
    public async Task Start_WithBadAddress_LogsTheError()
    {
        // This is not a valid IPv4 address, so IPAddress.Parse throws inside StartAsync. The view
        // model must log the error and stay stopped.
        _vm.Ip = "999.1.1.1";
        await _vm.StartCommand.ExecuteAsync(null);
        Assert.False(_vm.Running);
        Assert.Contains("Error al iniciar: ", _vm.Log);
    }

    [AvaloniaFact]
    public async Task Scans_AppearNewestFirst_EmptyLinesAddNothing()
    {
        await _vm.StartCommand.ExecuteAsync(null);
        // One connection carries a code with a quantity, a CRLF ending and an empty line, and only
        // one scan may result.
        await Scan("ABC123|2\r\n\n", 1);
        await Scan("XYZ\n", 2);

        // The newest scan sits at index 0, and a code without '|' gets an empty quantity.
        Assert.Equal(("XYZ", ""), (_vm.Scans[0].Code, _vm.Scans[0].Quantity));
        Assert.Equal(("ABC123", "2"), (_vm.Scans[1].Code, _vm.Scans[1].Quantity));
        Assert.True(_vm.Scans[0].Timestamp >= _vm.Scans[1].Timestamp);
    }

    [AvaloniaFact]
    public async Task AutoSave_WaitsWhileTheFileIsOpen_ThenWritesEveryRow()
    {
        // With autosave on, every scan rewrites the session file, so the first scan creates the
        // only file in the folder.
        _vm.AutoSaveExcel = true;
        await _vm.StartCommand.ExecuteAsync(null);
        await Scan("A|1\n", 1);
        var path = Assert.Single(Directory.GetFiles(_folder));

        // Holding the file with FileShare.None makes the exporter's exclusive write fail, as it
        // would while Excel has the file open.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            await Scan("B|2\n", 2);
            Assert.Contains("Excel está abierto", _vm.Log);
        }
        // After the handle is released, the next rewrite includes B as well, because every write
        // dumps all rows.
        await Scan("C|3\n", 3);

        Assert.Equal(new[] { "A", "B", "C" }, ReadCodes(path));
    }

    [AvaloniaFact]
    public void GenerateQr_ShowsTheImage()
    {
        _vm.GenerateQrCommand.Execute(null);
        Assert.NotNull(_vm.QrImage);
        Assert.DoesNotContain("Error", _vm.Log);
    }

    [AvaloniaFact]
    public async Task ExportAndOpen_WritesEveryRowAndOpensIt()
    {
        // Exporting with no scans only logs a message; no file is written, which the single-file
        // check below relies on.
        _vm.ExportExcelCommand.Execute(null);
        Assert.Contains("No hay datos para exportar.", _vm.Log);

        await _vm.StartCommand.ExecuteAsync(null);
        await Scan("A|1\nB|2\n", 2);
        // With ToExcel off, K still appears in the list, which reaches 3 scans, but is kept out of
        // the exported rows.
        _vm.ToExcel = false;
        await Scan("K|9\n", 3);
        _vm.ExportExcelCommand.Execute(null);

        var path = Assert.Single(Directory.GetFiles(_folder));
        Assert.Contains("Exportado: " + path, _vm.Log);
        Assert.DoesNotContain("No se pudo abrir", _vm.Log);
        Assert.Equal(new[] { "A", "B" }, ReadCodes(path));
    }

    [AvaloniaFact]
    public async Task OpenExcel_SavesFirstWhenNothingWasWritten()
    {
        _vm.OpenExcelCommand.Execute(null);
        Assert.Contains("Aún no hay datos para abrir.", _vm.Log);

        await _vm.StartCommand.ExecuteAsync(null);
        await Scan("A|1\n", 1);
        // No file has been written yet, so the command must save first; LastSavedPath then points
        // at an existing file.
        _vm.OpenExcelCommand.Execute(null);

        Assert.True(File.Exists(_excel.LastSavedPath));
        Assert.DoesNotContain("No se pudo abrir", _vm.Log);
    }

    [AvaloniaFact]
    public void OpenFolder_CreatesAndOpensIt()
    {
        _vm.OpenFolderCommand.Execute(null);
        Assert.True(Directory.Exists(_folder));
        Assert.DoesNotContain("No se pudo abrir", _vm.Log);
    }

    [AvaloniaFact]
    public async Task Clear_EmptiesTheListAndTheExporter()
    {
        await _vm.StartCommand.ExecuteAsync(null);
        await Scan("A|1\n", 1);
        _vm.ClearScansCommand.Execute(null);

        Assert.Empty(_vm.Scans);
        Assert.Equal(0, _excel.Count);
    }

    private async Task Scan(string text, int expectedScans)
    {
        using var phone = new TcpClient();
        await phone.ConnectAsync(IPAddress.Loopback, _vm.Port);
        await phone.GetStream().WriteAsync(Encoding.UTF8.GetBytes(text));
        // Polls up to 500 times with 10 ms waits, about 5 seconds. Each round runs queued UI jobs
        // so scans posted to the dispatcher reach the list.
        for (var i = 0; i < 500 && _vm.Scans.Count < expectedScans; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.Equal(expectedScans, _vm.Scans.Count);
    }

    internal static string[] ReadCodes(string path)
    {
        using var book = new XLWorkbook(path);
        // Skips the header row and returns column A of every used row.
        return book.Worksheet(1).RowsUsed().Skip(1).Select(r => r.Cell(1).GetString()).ToArray();
    }

    internal static int FreePort()
    {
        // Port 0 lets the OS assign a free port, which is read back and released for the test to
        // bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

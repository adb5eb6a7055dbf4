/*
 * Tests the services without a UI: the line parser, the TCP server fed by a raw socket client, and
 * the Excel exporter writing to a temporary folder. The workbooks are read back with ClosedXML.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ClosedXML.Excel;
using IxdeRex.Desktop.Models;
using IxdeRex.Desktop.Services;
using Xunit;

namespace IxdeRex.Tests;

public class ServicesTests
{
    [Theory]
    [InlineData("ABC123", "ABC123", "")]
    [InlineData(" ABC123 | 2 ", "ABC123", "2")]
    public void Parser_SplitsCodeAndQuantity(string line, string code, string quantity) =>
        Assert.Equal((code, quantity), BarcodeLineParser.Parse(line));

    [Fact]
    public async Task Server_JoinsSplitLines_SkipsEmptyOnes_AndStopClosesConnections()
    {
        var server = new TcpBarcodeServer();
        var lines = new BlockingCollection<string>();
        server.LineReceived += lines.Add;
        var port = MainWindowViewModelTests.FreePort();
        await server.StartAsync("127.0.0.1", port);
        Assert.True(server.IsRunning);

        using var phone = new TcpClient();
        await phone.ConnectAsync(IPAddress.Loopback, port);
        var stream = phone.GetStream();
        // Lines are split across writes. "AB" plus "C|2\r\n" joins to ABC|2, the blank CRLF line
        // is skipped, X plus YZ joins to XYZ, and Ñ checks UTF-8 decoding.
        foreach (var part in new[] { "AB", "C|2\r\n\r\nX", "YZ\nÑ|1\n" })
        {
            await stream.WriteAsync(Encoding.UTF8.GetBytes(part));
            await Task.Delay(50);
        }
        // TryTake waits up to 5 seconds for each line, and lines must arrive in send order.
        foreach (var expected in new[] { "ABC|2", "XYZ", "Ñ|1" })
            Assert.True(lines.TryTake(out var line, 5000) && line == expected, expected);

        await server.StopAsync();
        Assert.False(server.IsRunning);
        // A read returning 0 bytes means the server closed this connection, showing that Stop also
        // ends readers that are still open.
        Assert.Equal(0, await stream.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Empty(lines);
    }

    [Fact]
    public void Exporter_WritesHeaderAndRowsInOrder_ResetStartsANewSession()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var excel = new ExcelExporter(folder);
        // The time has whole seconds only, so the value read back from the cell compares equal.
        var time = new DateTime(2026, 12, 18, 9, 30, 15);
        excel.Append(new ScanRecord("B2", "", time));
        excel.Append(new ScanRecord("A1", "3", time.AddSeconds(1)));

        var path = excel.Save();
        Assert.Equal(folder, Path.GetDirectoryName(path));
        using (var book = new XLWorkbook(path))
        {
            var sheet = book.Worksheet(1);
            Assert.Equal("Código|Cantidad|Fecha y hora", string.Join("|", sheet.Cell(1, 1).GetString(), sheet.Cell(1, 2).GetString(), sheet.Cell(1, 3).GetString()));
            // The first appended record sits on row 2 under the header, and an empty quantity
            // reads back as an empty string.
            Assert.Equal(("B2", "", time), (sheet.Cell(2, 1).GetString(), sheet.Cell(2, 2).GetString(), sheet.Cell(2, 3).GetDateTime()));
            Assert.Equal(("A1", "3"), (sheet.Cell(3, 1).GetString(), sheet.Cell(3, 2).GetString()));
            Assert.True(sheet.Cell(4, 1).IsEmpty());
        }

        Assert.True(excel.TryAutoSave());
        var session = excel.LastSavedPath;
        excel.Reset();
        Assert.Equal(0, excel.Count);
        excel.Append(new ScanRecord("C3", "1", time));
        Assert.True(excel.TryAutoSave());

        // Reset forgets the session path, so the next autosave makes a new file and leaves the old
        // one holding B2 and A1.
        Assert.NotEqual(session, excel.LastSavedPath);
        Assert.Equal(new[] { "B2", "A1" }, MainWindowViewModelTests.ReadCodes(session!));
        Assert.Equal(new[] { "C3" }, MainWindowViewModelTests.ReadCodes(excel.LastSavedPath!));
    }
}

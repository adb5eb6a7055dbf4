/*
 * Checks license validation through LicenseService and the license status the main view model
 * shows. Keys built with Generate or Encrypt are passed to Validate, covering unreadable text, a
 * wrong field count, an impossible date, another machine's serial and a past date. Two tests write
 * or delete the license file before building a view model.
 */
using System;
using System.IO;
using IxdeRex.Desktop.Services;
using IxdeRex.Desktop.ViewModels;
using IxdeRex.Licensing;
using Xunit;

namespace IxdeRex.Tests;

public class LicensingTests
{
    // En Linux el programa busca un archivo con este nombre literal en la carpeta de trabajo.
    private const string LicenseFile = "C:\\Licencias\\Licencia-mw.lic";

    private readonly LicenseService _service = new(MachineIdProviderFactory.Create());

    [Fact]
    public void Validate_TextThatIsNotALicence_IsInvalid()
    {
        Assert.StartsWith("Licencia ilegible", Invalid("esto no es una licencia"));
        // There are only three '|' fields, so the format check rejects this. The next case has
        // four fields, gets past that check, and fails on the impossible month 13 instead.
        Assert.Equal("Formato de licencia inválido", Invalid(LicenseService.Encrypt("SERIAL|PC|2030-01-01")));
        Assert.Equal("Fecha de vencimiento inválida", Invalid(LicenseService.Encrypt("SERIAL|PC|2030-13-45|1.0")));
    }

    [Fact]
    public void Validate_KeyForAnotherSerial_IsWrongMachine() =>
        Assert.Equal(LicenseState.WrongMachine,
            _service.Validate(LicenseService.Generate("OTRO-EQUIPO-0001", "PC-OTRO", DateTime.Today.AddYears(1), "1.0")).State);

    [Fact]
    public void Validate_KeyForThisMachineWithAPastDate_IsExpired()
    {
        // The key uses the serial of the machine running the test, so only the date can make it
        // fail.
        var serial = MachineIdProviderFactory.Create().GetSerial();
        var check = _service.Validate(LicenseService.Generate(serial, "PC", DateTime.Today.AddDays(-3), "1.0"));

        Assert.Equal(LicenseState.Expired, check.State);
        Assert.Equal(DateTime.Today.AddDays(-3), check.Expiry);
        // DaysRemaining counts from today, so an expiry three days back gives -3.
        Assert.Equal(-3, check.DaysRemaining);
        Assert.False(check.IsValid);
    }

    [Fact]
    public void Header_WithoutLicenceFile_ShowsEvaluationMode()
    {
        // File.Delete does not throw when the file is absent, so this works whether or not a
        // license was left behind.
        File.Delete(LicenseFile);
        Assert.Equal("Sin licencia (modo evaluación)", NewViewModel().LicenseStatus);
    }

    [Fact]
    public void Header_WithKeyForAnotherMachine_SaysSo()
    {
        File.WriteAllText(LicenseFile, LicenseService.Generate("OTRO-EQUIPO-0001", "PC-OTRO", DateTime.Today.AddYears(1), "1.0"));
        try { Assert.Equal("Licencia de otro equipo", NewViewModel().LicenseStatus); }
        finally { File.Delete(LicenseFile); }
    }

    private string Invalid(string text)
    {
        var check = _service.Validate(text);
        Assert.Equal(LicenseState.Invalid, check.State);
        return check.Message;
    }

    private static MainWindowViewModel NewViewModel() =>
        new(new TcpBarcodeServer(), new ExcelExporter(), new KeyboardInjector(), new QrGenerator(), new NetworkInfo());
}

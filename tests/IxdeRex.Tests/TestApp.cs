/*
 * Runs the real App on Avalonia's headless platform so tests can build windows without a display.
 */
using Avalonia;
using Avalonia.Headless;
using IxdeRex.Desktop;

[assembly: AvaloniaTestApplication(typeof(IxdeRex.Tests.TestApp))]

namespace IxdeRex.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/*
 * Starts the UI by loading the XAML markup. Then, only under the classic desktop lifetime, it
 * builds the main window and gives it a view model wired to the real TCP server, Excel exporter,
 * keyboard injector, QR generator and network services.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using IxdeRex.Desktop.Services;
using IxdeRex.Desktop.ViewModels;
using IxdeRex.Desktop.Views;

namespace IxdeRex.Desktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel(new TcpBarcodeServer(), new ExcelExporter(),
                    new KeyboardInjector(), new QrGenerator(), new NetworkInfo())
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}

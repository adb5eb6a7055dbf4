/*
 * Avalonia window code-behind whose constructor builds the window from its paired markup file.
 */
using Avalonia.Controls;

namespace IxdeRex.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Named controls from the markup are only available after this call.
        InitializeComponent();
    }
}

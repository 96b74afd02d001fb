/*
 * Defines the main Avalonia window, loading its markup-declared layout on construction.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Bravibex.App.ViewModels;

namespace Bravibex.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Builds the controls declared in the paired AXAML file.
        InitializeComponent();
    }
}

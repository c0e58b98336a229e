/*
 * Loads the window's XAML, then sets as data context a view model given a capture backend factory
 * and tracker list provider.
 */
using Traced.App.ViewModels;
using Traced.Capture.Windows;
using Traced.Core;
using Wpf.Ui.Controls;


namespace Traced.App;


public partial class MainWindow : FluentWindow
{
    public MainWindow()
    {
        InitializeComponent();

        // Windows capture backend plus hosts-file tracker list.
        DataContext = new MainViewModel(new WindowsCaptureBackendFactory(), new HostsFileTrackerListProvider());
    }
}

// Stand-in for WPF-UI's FluentWindow, which no registry here serves: a plain WPF window, nothing more.
using System.Windows;

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
}

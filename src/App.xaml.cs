/*
 * The application: App.xaml merges Theme.xaml into its resources and starts MainWindow.
 */
using System.Windows;

namespace FlowMonitor;

public partial class App : Application
{
}

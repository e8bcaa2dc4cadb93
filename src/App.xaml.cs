using System.Windows;

namespace Relay.Windows;

public partial class App : Application
{
    /// <summary>
    /// The store is loaded before MainWindow is created, because its constructor reads
    /// RelayStore.Config and starts a sync.
    /// </summary>
    private void App_Startup(object sender, StartupEventArgs e)
    {
        RelayStore.Initialize();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}

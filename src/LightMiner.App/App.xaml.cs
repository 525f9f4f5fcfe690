/*
 * Starts the program. It loads the user's settings, picks the render mode, builds the main view
 * model and window, and shows the window. Only then does it run the view model's startup work.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using LightMiner.App.ViewModels;
using LightMiner.Core.Infrastructure;

namespace LightMiner.App;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var paths = AppPaths.ForCurrentUser();
        var store = new SettingsStore(paths);
        var settings = store.Load();
        // Set here, before the first window exists, so the choice covers every window. Any value
        // other than "software", in any letter case, keeps the default rendering.
        if (settings.RenderMode.Equals("software", StringComparison.OrdinalIgnoreCase))
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        var viewModel = new MainWindowViewModel(paths, store, settings);
        var window = new MainWindow(viewModel);
        MainWindow = window;
        window.Show();
        // After Show: the kernel setup dialog takes the shown main window as its owner.
        await viewModel.StartAsync();
    }
}

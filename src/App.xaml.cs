using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace IxviNor;

public partial class App : Application
{
    public App()
    {
        // Runs in the constructor, before OnStartup, so these are in place before any window or
        // file is opened.
        TextFileEncoding.RegisterProviders();
        MenuPlacement.EnableLeftAlignedContextMenus();
        MenuPlacement.EnableLeftAlignedToolTips();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Normalize the launch paths here, since the running instance's
        // working directory is not necessarily this process's own —
        // relative paths would be resolved against the wrong folder.
        List<string> paths = new();
        // An argument that is not a valid path is skipped rather than failing startup.
        foreach (string arg in e.Args)
        {
            try { paths.Add(Path.GetFullPath(arg)); }
            catch (ArgumentException) { }
            catch (NotSupportedException) { }
            catch (PathTooLongException) { }
        }

        // With no paths, or when no running instance answers, this process goes on as the primary
        // instance.
        if (paths.Count > 0 && InstanceChannel.TrySend(paths))
        {
            Shutdown();
            return;
        }

        MainWindow window = new();
        MainWindow = window;

        // The server calls back on a background thread, so the window is only touched through the
        // dispatcher.
        InstanceChannel.StartServer(received => Dispatcher.BeginInvoke(new Action(() =>
        {
            window.OpenExternalFiles(received);
        })));

        window.Show();

        if (paths.Count > 0)
        {
            // Deferred until the window is shown and idle, so the files open
            // in a fully loaded window.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                window.OpenExternalFiles(paths);
            }));
        }
    }
}

using System.Runtime.CompilerServices;
using System.Windows;

namespace PdfStudioPro;

public partial class App : Application
{
    private ExplorerSelection? explorer;

    /// <summary>
    /// A chrome-extension:// origin as first argument starts the browser's native-messaging host
    /// (no window; its result is the exit code). Otherwise the main window opens, registers the
    /// Explorer drop target when COM starts it with -Embedding, and opens each path argument.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        UiText.ApplyCulture();
        if (e.Args.Length > 0 && e.Args[0].StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await BrowserBridge.RunAsync(e.Args[0]));
            return;
        }
        CommandHelp.Register();
        MainWindow window;
        try
        {
            // Pdfium's static constructor installs the library resolver that PdfEngine's imports
            // rely on, so it runs before any engine call.
            RuntimeHelpers.RunClassConstructor(typeof(Pdfium).TypeHandle);
            window = new MainWindow();
        }
        catch (TypeInitializationException failure)
        {
            MessageBox.Show((failure.InnerException ?? failure).Message, "RG-PdfPro", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        MainWindow = window;
        if (e.Args.Any(argument => argument.TrimStart('-', '/').Equals("Embedding", StringComparison.OrdinalIgnoreCase)))
            explorer = new ExplorerSelection(paths => window.Dispatcher.InvokeAsync(() => window.ImportFromExplorer(paths)));
        window.Show();
        foreach (string path in e.Args.Where(argument => !argument.StartsWith('-') && !argument.StartsWith('/') && File.Exists(argument)))
            await window.OpenFileAsync(Path.GetFullPath(path));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        explorer?.Dispose();
        base.OnExit(e);
    }
}

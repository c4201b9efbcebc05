/*
 * Starts the finder. The self-test switches run without the main window and return their own exit
 * code. Otherwise it picks a data root, which defaults to a folder under local app data and can be
 * replaced with --data-dir, and allows one instance per user and root. It then runs the WPF window
 * over an IndexStore for that root. A second launch for the same root only sets a named event,
 * which the first instance turns into a RestoreWindow call, and then exits with 0.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;

// Native libraries (kernel32, winsqlite3) load only from System32, never from the working or
// application folder.
[assembly: DefaultDllImportSearchPaths(DllImportSearchPath.System32)]

namespace Finder;

static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--self-test")) return SelfTest.Run(args);
        if (args.Contains("--ui-self-test")) return UiSelfTest.Run(args);
        // With explicit shutdown, the app keeps running after the window is closed or hidden until
        // something calls Shutdown.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FindMyDamnFile");
        var dataDirArgument = Array.IndexOf(args, "--data-dir");
        if (dataDirArgument >= 0 && dataDirArgument + 1 < args.Length) root = Path.GetFullPath(args[dataDirArgument + 1]);
        // Upper-casing before hashing makes differently cased spellings of one root share a single
        // instance. The name keeps the first 12 hex digits, or 6 bytes, of the hash.
        var identity = Environment.UserName + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Substring(0, 12);
        using var single = new Mutex(true, @"Local\FindMyDamnFile-" + identity, out var firstInstance);
        if (!firstInstance)
        {
            using var signal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\FindMyDamnFile-Reopen-" + identity);
            signal.Set();
            return 0;
        }
        using var reopen = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\FindMyDamnFile-Reopen-" + identity);
        try
        {
            var window = new MainWindow(new IndexStore(root));
            app.MainWindow = window;
            app.SessionEnding += (_, _) => window.EndSession();
            var registration = ThreadPool.RegisterWaitForSingleObject(reopen,
                (_, _) => app.Dispatcher.BeginInvoke(window.RestoreWindow), null, Timeout.Infinite, false);
            app.DispatcherUnhandledException += (_, e) =>
            {
                MessageBox.Show(e.Exception.Message, "Find My Damn File");
                e.Handled = true;
            };
            window.Show();
            app.Run();
            registration.Unregister(null);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not start the finder:\n\n" + ex.Message, "Find My Damn File");
            return 1;
        }
    }
}

/*
 * Runs an end-to-end check of the main window against a throwaway index of two text files and one
 * subfolder, then writes each pass or the first failure to ui-test-results.txt. The Test handler
 * starts on the window's Loaded event, drives the controls in order and waits on the private
 * refreshing flag between steps. Test and the dispatcher-level Fail handler both restore the
 * user's startup entry, write the report and shut the application down, which lets app.Run return
 * the exit code.
 */
using System.IO;
using System.Windows;

namespace Finder;

internal static class UiSelfTest
{
    public static int Run(string[] args)
    {
        // The second argument, when given, names the report directory; otherwise the system temp
        // folder is used.
        string reportDir = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.GetTempPath();
        Directory.CreateDirectory(reportDir);
        string root = Path.Combine(Path.GetTempPath(), "FinderUiTest-" + Guid.NewGuid().ToString("N"));
        string files = Path.Combine(root, "files");
        Directory.CreateDirectory(files);
        File.WriteAllText(Path.Combine(files, "Report_2024.txt"), "Sample one");
        File.WriteAllText(Path.Combine(files, "Report_2025.txt"), "Sample two");
        Directory.CreateDirectory(Path.Combine(files, "Case Reports"));
        var index = new IndexStore(Path.Combine(root, "profile"));
        index.Add(files);
        // Saved so the real startup entry can be put back afterwards; null means none existed, and
        // writing null back then deletes the test's entry.
        string? originalStartup = new UserStartupEntry().Read();
        // Explicit shutdown keeps the process alive when the window closes in background mode;
        // app.Run returns only once Test or Fail calls Shutdown.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var window = new MainWindow(index);
        app.MainWindow = window;
        var results = new List<string>();
        int exitCode = 1;

        // Throwing stops the sequence at the first failed check, so later checks are never
        // recorded.
        void Check(bool value, string name)
        {
            if (!value) throw new Exception(name);
            results.Add("PASS: " + name);
        }
        // Reads the window's private refreshing flag by reflection; renaming that field makes this
        // throw and the run fail.
        bool Refreshing() => (bool)typeof(MainWindow).GetField("refreshing", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(window)!;
        async Task WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 25 seconds, and puts the current status text into the
            // timeout message to show where the UI stalled.
            DateTime until = DateTime.UtcNow.AddSeconds(25);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("UI state did not settle: " + window.StatusText.Text);
                await Task.Delay(100);
            }
        }
        async void Test(object? sender, RoutedEventArgs e)
        {
            try
            {
                await WaitFor(() => !Refreshing() && window.StatusText.Text.StartsWith("Refresh complete"));
                Check(window.CopySelectedButton.Content.ToString() == "Copy selected file names", "Correct version-one copy-button wording");
                Check(window.Icon != null, "Application icon is loaded");
                Check(window.BackgroundToggle.IsChecked != true, "Background mode defaults off");

                window.LocationList.SelectedIndex = 1; // Combined: one child folder row and two files.
                await WaitFor(() => window.ResultsGrid.Items.Count == 3);
                Check(window.ResultsGrid.Items.Cast<FileRow>().Count(r => r.IsFolder) == 1, "Browse shows folder and file entries");
                window.NamesTab.IsChecked = true;
                Check(window.NamesList.FontSize == 14, "Compact names-only text size");
                window.NamesList.SelectAll();
                window.CopySelectedButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                string clipboard = Clipboard.GetText();
                // Checking that the files directory is absent confirms that only names, not full
                // paths, are copied.
                Check(clipboard.Contains("Folder - Case Reports") && clipboard.Contains("Report_2024.txt") && !clipboard.Contains(files), "Copy preserves folder prefix and file extensions without paths");
                IDataObject? data = Clipboard.GetDataObject();
                // Windows reads these two formats to keep a copy out of cloud clipboard sync and
                // clipboard history.
                Check(data != null && data.GetDataPresent("CanUploadToCloudClipboard") && data.GetDataPresent("CanIncludeInClipboardHistory"), "Actual clipboard contains privacy exclusion formats");

                window.StartupToggle.IsChecked = true;
                // The expected value is the current process path wrapped in double quotes.
                Check(new UserStartupEntry().Read() == WindowsStartup.Command(Environment.ProcessPath!), "Startup switch registers current executable");
                window.StartupToggle.IsChecked = false;
                Check(new UserStartupEntry().Read() == null, "Startup switch removes its registration");

                window.BackgroundToggle.IsChecked = true;
                window.Close();
                await WaitFor(() => !Refreshing());
                // The tray icon is also private; its visibility shows the process kept running
                // after the window was closed.
                var tray = (System.Windows.Forms.NotifyIcon)typeof(MainWindow).GetField("tray", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(window)!;
                Check(!window.IsVisible && tray.Visible, "Closing in background mode retains the tray process");
                window.RestoreWindow();
                await WaitFor(() => !Refreshing());
                Check(window.IsVisible, "Tray restore returns to the main window");
                window.BackgroundToggle.IsChecked = false;

                results.Add("All UI checks passed.");
                exitCode = 0;
            }
            catch (Exception ex)
            {
                results.Add("FAIL: " + ex);
            }
            finally
            {
                // Runs on success and failure alike, so the user's startup entry is restored and
                // the report is written even after an aborted check.
                new UserStartupEntry().Write(originalStartup);
                File.WriteAllLines(Path.Combine(reportDir, "ui-test-results.txt"), results);
                window.EndSession();
                window.Close();
                app.Shutdown();
            }
        }
        void Fail(object? sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            new UserStartupEntry().Write(originalStartup);
            results.Add("FAIL: " + e.Exception);
            File.WriteAllLines(Path.Combine(reportDir, "ui-test-results.txt"), results);
            e.Handled = true;
            window.EndSession();
            window.Close();
            app.Shutdown();
        }

        window.Loaded += Test;
        app.DispatcherUnhandledException += Fail;
        window.Show();
        app.Run();
        // Stays 1 unless Test reached the end of its checks.
        return exitCode;
    }
}

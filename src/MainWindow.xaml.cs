/*
 * Runs the finder's single window over an IndexStore: it lists locations, shows rows for the
 * selected one and runs Scanner refreshes in the background. Loaded fills the location list and
 * starts a refresh. Selecting a location, typing a search or opening a folder goes through
 * ShowResults, which calls Browse or Search on a worker thread; each call cancels the previous one
 * through the shared listing token. The refreshing flag and refresh token stop a second refresh
 * from starting and block location edits while a scan writes. explicitExit and LifetimePolicy
 * decide whether closing the window, or the end of a refresh, shuts the program down or leaves it
 * in the tray.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinForms = System.Windows.Forms;

namespace Finder;

/// <summary>Locations, browsing, search and settings over the index, with a tray icon.</summary>
internal partial class MainWindow : Window
{
    private readonly IndexStore index;
    private readonly Preferences preferences;
    /// <summary>
    /// Environment.ProcessPath is asserted non-null; WindowsStartup stores this path and uses it
    /// when it writes the startup entry.
    /// </summary>
    private readonly WindowsStartup startup = new(new UserStartupEntry(), Environment.ProcessPath!);
    private readonly WinForms.NotifyIcon tray;
    /// <summary>
    /// True from the start of Refresh until its scan task ends, even if the scan throws; Refresh
    /// and RefreshRunning both read it.
    /// </summary>
    private bool refreshing;
    // Set by the tray's Exit and by EndSession; a close or finished refresh then ends the program.
    private bool explicitExit;
    /// <summary>
    /// Null whenever no scan runs, so the null-conditional Cancel calls do nothing between
    /// refreshes.
    /// </summary>
    private CancellationTokenSource? refresh;
    /// <summary>
    /// Holds the token of the newest browse or search; it is replaced on each call and never
    /// cleared.
    /// </summary>
    private CancellationTokenSource? listing;
    // The volume-relative folder on show; null is the selected location's root.
    private string? shownFolder;

    public MainWindow(IndexStore index)
    {
        this.index = index;
        InitializeComponent();
        // The preferences live in the index's own directory; with no saved file, Load gives notify
        // on and tray and startup off.
        preferences = Preferences.Load(index.DirectoryPath);
        NotifyToggle.IsChecked = preferences.NotifyWhenComplete;
        BackgroundToggle.IsChecked = preferences.KeepInTray;
        // The startup toggle reflects the real startup entry, not the saved StartWithWindows
        // value.
        StartupToggle.IsChecked = startup.Enabled;
        // Subscribed after the initial values so loading them writes nothing.
        foreach (var toggle in new[] { NotifyToggle, BackgroundToggle, StartupToggle })
        {
            toggle.Checked += SettingChanged;
            toggle.Unchecked += SettingChanged;
        }
        // The icon appears at construction, before the window loads, and is removed only in
        // OnClosed.
        tray = new WinForms.NotifyIcon
        {
            Text = Title,
            Icon = new System.Drawing.Icon(Application.GetResourceStream(new Uri("app.ico", UriKind.Relative)).Stream),
            ContextMenuStrip = new WinForms.ContextMenuStrip(),
            Visible = true
        };
        tray.ContextMenuStrip.Items.Add("Open", null, (_, _) => RestoreWindow());
        tray.ContextMenuStrip.Items.Add("Exit", null, (_, _) => Exit());
        tray.DoubleClick += (_, _) => RestoreWindow();
        // The list is filled before the refresh starts, so saved results are visible while the
        // scan runs.
        Loaded += (_, _) =>
        {
            LoadLocations();
            Refresh();
        };
    }

    public void RestoreWindow()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Cancels any refresh and hides the icon but does not shut down; the flag lets a later close
    /// go through OnClosing uncancelled.
    /// </summary>
    public void EndSession()
    {
        explicitExit = true;
        refresh?.Cancel();
        tray.Visible = false;
    }

    private void Exit()
    {
        explicitExit = true;
        // A running refresh is stopped and its end shuts the program down.
        if (refreshing) refresh?.Cancel();
        else Application.Current.Shutdown();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The base handler runs first; an explicit exit then lets the close proceed.
        base.OnClosing(e);
        if (explicitExit) return;
        // Closing hides to the tray and refreshes; the end of that refresh decides whether to exit.
        e.Cancel = true;
        Hide();
        // If a refresh is already running this returns at once, and that refresh applies the exit
        // rule when it ends.
        Refresh();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Disposing removes the icon from the notification area once the window has really closed.
        tray.Dispose();
    }

    /// <summary>
    /// async void: if the scanner throws, the finally still clears the flags and the exception
    /// leaves the method, so status, list reload and exit check are skipped.
    /// </summary>
    private async void Refresh()
    {
        if (refreshing) return;
        refreshing = true;
        var cancel = refresh = new CancellationTokenSource();
        StatusText.Text = "Refreshing…";
        // Progress is created on the UI thread, so its callbacks update StatusText there even
        // though the scan runs on a worker thread.
        var progress = new Progress<ScanProgress>(p => StatusText.Text = $"{p.Message} — {p.Files:N0} files, {p.Remaining} locations left");
        ScanResult result;
        try
        {
            // The location list is read on the UI thread before the scan starts, so the scan works
            // from that snapshot.
            var locations = index.Locations();
            result = await Task.Run(() => new Scanner(index).Run(locations, progress, cancel.Token));
        }
        finally
        {
            refresh = null;
            refreshing = false;
        }
        // The issues file is overwritten after every refresh, including a cancelled one.
        File.WriteAllLines(Path.Combine(index.DirectoryPath, "last-scan-issues.txt"), result.Details);
        StatusText.Text = result.Cancelled
            ? "Refresh cancelled — saved results retained"
            : $"Refresh complete: {result.Completed} up to date, {result.Offline} offline, {result.Issues} issues, {result.Excluded} system folders excluded";
        LoadLocations();
        if (preferences.NotifyWhenComplete) tray.ShowBalloonTip(5000, Title, StatusText.Text, WinForms.ToolTipIcon.Info);
        // Example: the user closed the window (hidden), KeepInTray is off and no exit was asked
        // for, so the program ends; with KeepInTray on it stays in the tray.
        if (LifetimePolicy.ExitAfterRefresh(!IsVisible, preferences.KeepInTray, explicitExit))
        {
            // Set before Shutdown so OnClosing lets the window close instead of hiding it and
            // starting another refresh.
            explicitExit = true;
            Application.Current.Shutdown();
        }
    }

    private void LoadLocations()
    {
        // The selected location is remembered by Id because the list is rebuilt with new objects.
        var selected = (LocationList.SelectedItem as Location)?.Id;
        var items = new List<object> { "All locations" };
        items.AddRange(index.Locations());
        LocationList.ItemsSource = items;
        // FindIndex gives -1 when the old selection was All locations or the location is gone, and
        // Math.Max turns that into 0, the All locations entry.
        LocationList.SelectedIndex = Math.Max(0, items.FindIndex(x => x is Location l && l.Id == selected));
    }

    private void LocationSelected(object sender, SelectionChangedEventArgs e)
    {
        var location = LocationList.SelectedItem as Location;
        // LastSuccess is an empty string until a refresh completes; otherwise it is parsed as a
        // round-trip timestamp and shown as local short date and time.
        LocationInfo.Text = location is null ? "" : location.State + "\nLast complete refresh: "
            + (location.LastSuccess == "" ? "never" : DateTime.Parse(location.LastSuccess, null, DateTimeStyles.RoundtripKind).ToLocalTime().ToString("g"));
        // Changing location always goes back to its root, or reruns the current search for it.
        ShowResults(null);
    }

    /// <summary>Browses a folder of the selected location while the search box is empty, else searches.</summary>
    private async void ShowResults(string? folder)
    {
        // A newer browse or search cancels the one before, which then ends quietly.
        listing?.Cancel();
        // The local copy lets the later checks test this call's token even after a newer call has
        // replaced the field.
        var cancel = listing = new CancellationTokenSource();
        var id = (LocationList.SelectedItem as Location)?.Id;
        var query = SearchBox.Text;
        var exact = ExactBox.IsChecked == true;
        var extension = ExtensionBox.Text;
        var since = SinceBox.SelectedDate;
        // Only browsing moves shownFolder, so Up still works from the last browsed folder once a
        // search is cleared.
        if (string.IsNullOrWhiteSpace(query)) shownFolder = folder;
        (List<FileRow> rows, bool hasMore) found;
        try
        {
            // With All locations selected there is nothing to browse, and an unknown id gives no rows.
            found = await Task.Run(() => string.IsNullOrWhiteSpace(query)
                ? index.Browse(id ?? "", folder, cancel.Token)
                : index.Search(query, exact, id, extension, since, cancel.Token));
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return;
        }
        // A call that finished without throwing may still have been superseded; its rows are then
        // dropped so the newer call's rows are not overwritten.
        if (cancel.IsCancellationRequested) return;
        // The grid and the names list share one row list, so switching views needs no reload.
        ResultsGrid.ItemsSource = NamesList.ItemsSource = found.rows;
        // This replaces any refresh status text; the limit itself is applied by the store.
        if (found.hasMore) StatusText.Text = "Only the first 5000 results are shown.";
    }

    private void SearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) ShowResults(null);
    }

    private void SearchClick(object sender, RoutedEventArgs e) => ShowResults(null);

    private void SearchChanged(object sender, TextChangedEventArgs e)
    {
        // Only clearing the box acts here; it returns to browsing the location root, while a
        // non-empty search waits for Enter or the button.
        if (SearchBox.Text == "") ShowResults(null);
    }

    private void UpClick(object sender, RoutedEventArgs e)
    {
        // The location root is shown as null; Browse keeps any parent inside the location.
        var parent = Path.GetDirectoryName(shownFolder);
        // Example: shownFolder "Docs\Zed" gives "Docs"; "Docs" gives an empty string, which
        // becomes null, the root; null stays null.
        ShowResults(string.IsNullOrEmpty(parent) ? null : parent);
    }

    private void RowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if ((e.OriginalSource as FrameworkElement)?.DataContext is not FileRow row) return;
        // The offline check comes before the type check, so a file on a disconnected drive always
        // gets the offline message.
        if (row.IsFolder) ShowResults(row.Relative);
        else if (!row.Online) MessageBox.Show(this, "This file's location is offline. Connect the drive and try again.", Title);
        else if (!LocalFiles.CanOpenDocument(row.FullPath)) MessageBox.Show(this, "Files of this type are not opened from the finder.", Title);
        // Validate throws with its reason when the path is not a plain local one.
        else Process.Start(new ProcessStartInfo(LocalFiles.Validate(row.FullPath)) { UseShellExecute = true });
    }

    private void CopySelectedClick(object sender, RoutedEventArgs e)
    {
        // The selection is read from whichever view is showing.
        var selected = (NamesTab.IsChecked == true ? NamesList.SelectedItems : ResultsGrid.SelectedItems).Cast<FileRow>().ToList();
        if (selected.Count == 0)
        {
            StatusText.Text = "Select one or more results to copy their names.";
            return;
        }
        // Names are joined with CRLF, one per line; folders carry the CopyName prefix.
        PrivateClipboard.Copy(string.Join("\r\n", selected.Select(r => r.CopyName)));
        StatusText.Text = $"Copied {selected.Count} names.";
    }

    private void RefreshClick(object sender, RoutedEventArgs e) => Refresh();

    private void CancelClick(object sender, RoutedEventArgs e) => refresh?.Cancel();

    /// <summary>Locations and the index stay unchanged while a refresh writes to them.</summary>
    private bool RefreshRunning()
    {
        if (refreshing) StatusText.Text = "Wait for the refresh to finish, or cancel it.";
        return refreshing;
    }

    private void AddFolderClick(object sender, RoutedEventArgs e)
    {
        if (RefreshRunning()) return;
        var dialog = new OpenFolderDialog { Title = "Add a folder to index" };
        if (dialog.ShowDialog(this) != true) return;
        // The new location is scanned at once by the following Refresh.
        index.Add(dialog.FolderName);
        LoadLocations();
        Refresh();
    }

    private void RemoveClick(object sender, RoutedEventArgs e)
    {
        if (RefreshRunning() || LocationList.SelectedItem is not Location location) return;
        if (MessageBox.Show(this, $"Stop indexing {location.Label} and erase its saved names?", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Remove also erases rows that no remaining location covers.
        index.Remove(location.Id);
        LoadLocations();
    }

    private void ClearIndexClick(object sender, RoutedEventArgs e)
    {
        if (RefreshRunning()) return;
        if (MessageBox.Show(this, "Erase every saved file and folder name? Locations stay, and a refresh rebuilds the index.", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // Locations stay and report that they are not indexed until the next refresh.
        index.ClearIndex();
        LoadLocations();
    }

    private void SettingChanged(object sender, RoutedEventArgs e)
    {
        // Only the startup toggle touches the startup entry; every change rewrites all three
        // preferences.
        if (sender == StartupToggle) startup.SetEnabled(StartupToggle.IsChecked == true);
        preferences.NotifyWhenComplete = NotifyToggle.IsChecked == true;
        preferences.KeepInTray = BackgroundToggle.IsChecked == true;
        preferences.StartWithWindows = StartupToggle.IsChecked == true;
        preferences.Save(index.DirectoryPath);
    }
}

/*
 * Runs the built-in checks behind --self-test. It first asserts path rules, clipboard flags,
 * startup registration, preferences and name matching, then builds a real index over fixture
 * folders in a fresh run directory. Each Check either records a PASS line or throws, which stops
 * the run at the first failure. Either way the collected lines, plus the exception text on
 * failure, go to test-results.txt in the output folder, and the exit code is 0 or 1. The index
 * checks depend on the state left by earlier scans, so their order matters.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finder;

static class SelfTest
{
    public static int Run(string[] args)
    {
        // Whenever there is more than one argument, args[1] is taken as the output folder;
        // otherwise results go under the temp folder.
        var output = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "FindMyDamnFile-tests");
        // A new GUID-named folder per run keeps fixtures from earlier runs out of this one. The
        // fixtures are kept afterwards.
        var workspace = Path.Combine(output, "run-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workspace);
        var lines = new List<string>();
        // A false condition throws with the check's name, so no later check runs and the catch
        // writes the partial log.
        void Check(bool condition, string name)
        {
            if (!condition) throw new Exception($"FAILED: {name}");
            lines.Add("PASS: " + name);
        }
        try
        {
            // Only these names at the volume root, or paths under them, count as system folders.
            // The same name nested in a user folder, or used as the start of a longer name, must
            // stay in scope.
            Check(ScanExclusions.IsSystemFolder("System Volume Information") && ScanExclusions.IsSystemFolder(@"$RECYCLE.BIN\S-1-5-21-123"), "Protected volume-root system directories and descendants are excluded");
            Check(ScanExclusions.IsSystemFolder(@"system volume information\tracking") && ScanExclusions.IsSystemFolder("$recycle.bin"), "System-folder exclusion is case insensitive");
            Check(!ScanExclusions.IsSystemFolder(@"Reports\System Volume Information") && !ScanExclusions.IsSystemFolder(@"Reports\$RECYCLE.BIN") && !ScanExclusions.IsSystemFolder("System Volume Information Reports"), "Ordinary user folders and similar names remain in scope");
            Check(!LocalFiles.IsDrivePath(@"\\server\share\report.pdf") && !LocalFiles.IsDrivePath(@"\\?\UNC\server\share\file"), "Network and device path syntax rejected before file access");
            // Validate must throw IOException for a UNC path. Any other exception type escapes
            // this catch and fails the whole run.
            var remoteBlocked = false;
            try { LocalFiles.Validate(@"\\server\share\report.pdf"); } catch (IOException) { remoteBlocked = true; }
            Check(remoteBlocked, "Remote review validation fails closed");
            // Report.pdf.exe is refused because only the last extension, .exe, is looked up.
            Check(LocalFiles.CanOpenDocument("Report.PDF") && !LocalFiles.CanOpenDocument("Report.pdf.exe") && !LocalFiles.CanOpenDocument("report.url") && !LocalFiles.CanOpenDocument("report.lnk") && !LocalFiles.CanOpenDocument("report.ps1"), "Opening is limited to recognized document/media types");

            var clipboardData = PrivateClipboard.Create("Folder - Evidence\r\nReport.pdf");
            // Each flag must read back as exactly four zero bytes, matching what PrivateClipboard
            // writes.
            Check(clipboardData.GetText() == "Folder - Evidence\r\nReport.pdf" && (clipboardData.GetData("CanUploadToCloudClipboard") as MemoryStream)?.ToArray().SequenceEqual(new byte[4]) == true && (clipboardData.GetData("CanIncludeInClipboardHistory") as MemoryStream)?.ToArray().SequenceEqual(new byte[4]) == true, "Clipboard preserves names and sets no-cloud/no-history DWORD flags");
            // Reads the assembly-level attribute from the assembly that defines Sqlite and expects
            // System32 as the only search path.
            Check(typeof(Sqlite).Assembly.GetCustomAttribute<DefaultDllImportSearchPathsAttribute>()?.Paths == DllImportSearchPath.System32, "Native imports restricted to System32");
            // WindowsStartup is driven through TestStartupEntry, so these checks read and write
            // only its Value field. The expected command wraps the path in double quotes because
            // it contains a space.
            var startupEntry = new TestStartupEntry();
            var startup = new WindowsStartup(startupEntry, @"C:\My Apps\FindMyDamnFile.exe");
            Check(!startup.Enabled, "Windows startup is off when no registration exists");
            startup.SetEnabled(true);
            Check(startup.Enabled && startupEntry.Value == "\"C:\\My Apps\\FindMyDamnFile.exe\"", "Windows startup quotes executable paths containing spaces");
            startup.SetEnabled(false);
            Check(!startup.Enabled && startupEntry.Value is null, "Turning Windows startup off removes the app registration");
            // Loading from a directory that does not exist yields defaults, where StartWithWindows
            // is false.
            Check(!Preferences.Load(Path.Combine(workspace, "new-startup-settings")).StartWithWindows, "New profiles do not opt into Windows startup");
            Check(new FileRow { Name = "Report_2024.pdf" }.CopyName == "Report_2024.pdf", "Copy file name retains extension and excludes path");
            Check(new FileRow { Name = "Case Reports", IsFolder = true, FullPath = @"C:\Cases\Case Reports" }.CopyName == "Folder - Case Reports", "Copy folder name includes Folder dash prefix without path");
            // These cases trace explicitExit || (hidden && !keepInTray). Hidden with no tray
            // setting exits. A tray setting or a visible window prevents the exit, and an explicit
            // exit wins regardless.
            Check(LifetimePolicy.ExitAfterRefresh(true, false, false), "Default closing exits after refresh");
            Check(!LifetimePolicy.ExitAfterRefresh(true, true, false), "Background mode remains resident after refresh");
            Check(!LifetimePolicy.ExitAfterRefresh(false, false, false), "Restoring the window prevents automatic exit");
            Check(LifetimePolicy.ExitAfterRefresh(true, true, true), "Explicit exit overrides background mode");
            var preferencesDirectory = Path.Combine(workspace, "preferences");
            // The preferences folder does not exist yet, so Load returns defaults, and Save then
            // creates the folder.
            var defaultPreferences = Preferences.Load(preferencesDirectory);
            Check(!defaultPreferences.KeepInTray && defaultPreferences.NotifyWhenComplete, "Background mode is opt in by default");
            defaultPreferences.KeepInTray = true;
            defaultPreferences.NotifyWhenComplete = false;
            defaultPreferences.Save(preferencesDirectory);
            var savedPreferences = Preferences.Load(preferencesDirectory);
            Check(savedPreferences.KeepInTray && !savedPreferences.NotifyWhenComplete, "Background and notification settings persist together");
            var legacyDirectory = Path.Combine(workspace, "legacy-preferences");
            Directory.CreateDirectory(legacyDirectory);
            // Only the legacy file exists, holding the JSON literal false, so Load takes the
            // fallback branch and KeepInTray stays at its default.
            File.WriteAllText(Path.Combine(legacyDirectory, "notifications.json"), "false");
            Check(!Preferences.Load(legacyDirectory).NotifyWhenComplete && !Preferences.Load(legacyDirectory).KeepInTray, "Legacy notification preference preserved without enabling background mode");
            // The predicate checks expect three rules. A term without wildcards matches any
            // case-insensitive substring. A term with * or ? must match the whole name, so *.pdf
            // rejects Report.pdf.bak. Exact mode compares whole names without case and reads *
            // literally.
            Check(Matching.Predicate("report", false)("AnnualReport.pdf"), "Literal substring, case insensitive");
            Check(!Matching.Predicate("report", false)("QuarterlySummary.pdf"), "No fuzzy broadening");
            Check(Matching.Predicate("*.pdf", false)("Report.PDF") && !Matching.Predicate("*.pdf", false)("Report.pdf.bak"), "Wildcard anchored including extension");
            Check(Matching.Predicate("Report_202?.pdf", false)("Report_2024.pdf") && !Matching.Predicate("Report_202?.pdf", false)("Report_20244.pdf"), "Question mark matches one character");
            Check(Matching.Predicate("Incident*2024*", false)("Incident_Report_2024.pdf") && !Matching.Predicate("Incident*2024*", false)("OtherIncident_2024.pdf"), "Wildcard prefix and ordering");
            // % and _ are SQL LIKE wildcards; here they must match only themselves.
            Check(Matching.Predicate("Budget_100%", false)("Budget_100%.pdf") && !Matching.Predicate("Budget_100%", false)("BudgetX1000.pdf"), "SQL special characters remain literal");
            Check(Matching.Predicate("REPORT.pdf", true)("report.PDF") && !Matching.Predicate("REPORT.pdf", true)("AnnualReport.pdf"), "Exact matching");
            Check(!Matching.Predicate("*.pdf", true)("Report.pdf"), "Exact mode treats wildcard characters literally");

            // Fixture layout: Report_2024.pdf, Budget_100%.txt, sub and Empty folder at the top,
            // with Report_2023.pdf inside sub. The later counts follow from it.
            var folder = Path.Combine(workspace, "files"); Directory.CreateDirectory(folder);
            var sub = Path.Combine(folder, "sub"); Directory.CreateDirectory(sub);
            File.WriteAllText(Path.Combine(folder, "Report_2024.pdf"), "fixture");
            File.WriteAllText(Path.Combine(folder, "Budget_100%.txt"), "fixture");
            File.WriteAllText(Path.Combine(sub, "Report_2023.pdf"), "fixture");
            Directory.CreateDirectory(Path.Combine(folder, "Empty folder"));
            var store = new IndexStore(Path.Combine(workspace, "database"));
            Check(store.Locations().Count == 0, "No automatic locations");
            // sub becomes its own location even though it lies inside folder, while the repeated
            // folder is dropped, leaving 2 locations.
            store.Add(folder); store.Add(sub); store.Add(folder);
            Check(store.Locations().Count == 2, "Duplicate root prevented");
            var scanner = new Scanner(store);
            var progress = new Progress<ScanProgress>();
            var result = scanner.Run(store.Locations(), progress, CancellationToken.None);
            Check(result.Issues == 0 && !result.Cancelled, "Initial scan completes");
            var rootLocation = store.Locations().Single(l => l.LastRoot == folder);
            var driveFiles = store.Browse(rootLocation.Id, null, CancellationToken.None).rows;
            // The four immediate children are the two top-level files plus sub and Empty folder,
            // so two of them are folders.
            Check(driveFiles.Count == 4 && driveFiles.Count(r => r.IsFolder) == 2, "Drive view shows immediate files and folders, including empty folders");
            Check(driveFiles.Any(r => r.Name == "Empty folder" && !r.Name.Contains('\\')), "Folder copy name excludes path");
            var subFolder = driveFiles.Single(r => r.Name == "sub");
            var subFiles = store.Browse(rootLocation.Id, subFolder.Relative, CancellationToken.None).rows;
            Check(subFiles.Single().Name == "Report_2023.pdf", "Folder navigation shows its indexed contents");
            // Report_2023.pdf is reachable through both roots. A count of 2 therefore means each
            // file is listed once, not once per root.
            var rows = store.Search("report", false, null, "", null, CancellationToken.None).rows;
            Check(rows.Count == 2, "Overlapping roots deduplicated");
            Check(rows.All(x => File.Exists(x.FullPath)), "Paths resolve using stable volume identity");
            // Scoping to the sub location leaves only Report_2023.pdf.
            Check(store.Search("report", false, store.Locations().Single(l => l.Relative.EndsWith("sub")).Id, "", null, CancellationToken.None).rows.Count == 1, "Selected-folder scope");
            Check(store.Search("report", false, null, "txt", null, CancellationToken.None).rows.Count == 0, "Extension filter");
            Check(store.Search("Budget_100%", false, null, "", null, CancellationToken.None).rows.Count == 1, "Literal matching through SQLite");
            // Tomorrow as the date filter must exclude every fixture, since all were written
            // during this run.
            Check(store.Search("report", false, null, "", DateTime.Today.AddDays(1), CancellationToken.None).rows.Count == 0, "Modified-date filter");
            // Renaming, deleting and adding between scans means 'report' should then match only
            // Renamed_Report.pdf and Added_Report.pdf.
            File.Move(Path.Combine(folder, "Report_2024.pdf"), Path.Combine(folder, "Renamed_Report.pdf"));
            File.Delete(Path.Combine(sub, "Report_2023.pdf"));
            File.WriteAllText(Path.Combine(sub, "Added_Report.pdf"), "longer fixture");
            scanner.Run(store.Locations(), progress, CancellationToken.None);
            rows = store.Search("report", false, null, "", null, CancellationToken.None).rows;
            Check(rows.Count == 2 && rows.Any(f => f.Name == "Renamed_Report.pdf") && rows.Any(f => f.Name == "Added_Report.pdf"), "Refresh additions, renames, deletions");
            // The 14 characters of "longer fixture" are written as 14 bytes.
            Check(rows.Single(f => f.Name == "Added_Report.pdf").Bytes == 14, "Metadata saved");
            // With sub gone from disk and its location removed, the rescan through the remaining
            // root must drop its entries, leaving Renamed_Report.pdf.
            Directory.Delete(sub, true);
            store.Remove(store.Locations().Single(l => l.LastRoot == sub).Id);
            scanner.Run(store.Locations(), progress, CancellationToken.None);
            Check(store.Search("report", false, null, "", null, CancellationToken.None).rows.Count == 1, "Deleted subdirectory reconciled");
            using (var cancellation = new CancellationTokenSource())
            {
                // The token is cancelled before Run starts, so the scan should report cancellation
                // while the saved index still answers the search.
                cancellation.Cancel();
                result = scanner.Run(store.Locations(), progress, cancellation.Token);
                Check(result.Cancelled && store.Search("report", false, null, "", null, CancellationToken.None).rows.Count == 1, "Cancellation preserves saved index");
            }
            // Keeps the real volume identity so it can be written back after the offline run.
            var volume = store.Locations()[0].Volume;
            using (var db = store.Open())
            {
                // Repoints the stored volume in all three tables to a different identity. The next
                // scan is then expected to count the location as offline and keep its rows marked
                // not online.
                db.Query("UPDATE locations SET volume=?", @"\\?\Volume{00000000-0000-0000-0000-000000000000}\");
                db.Query("UPDATE files SET volume=?", @"\\?\Volume{00000000-0000-0000-0000-000000000000}\");
                db.Query("UPDATE directories SET volume=?", @"\\?\Volume{00000000-0000-0000-0000-000000000000}\");
            }
            result = scanner.Run(store.Locations(), progress, CancellationToken.None);
            rows = store.Search("report", false, null, "", null, CancellationToken.None).rows;
            Check(result.Offline == 1 && rows.Count == 1 && !rows[0].Online, "Disconnected volume preserves unavailable results");
            var offlineBrowse = store.Browse(rootLocation.Id, null, CancellationToken.None).rows;
            Check(offlineBrowse.Any(r => r.IsFolder) && offlineBrowse.All(r => !r.Online), "Offline folder browsing uses saved listings");
            // Restores the saved volume, then integrity_check must return the single row "ok".
            using (var db = store.Open()) { db.Query("UPDATE locations SET volume=?", volume); db.Query("UPDATE files SET volume=?", volume); db.Query("UPDATE directories SET volume=?", volume); Check(db.Query("PRAGMA integrity_check")[0][0] == "ok", "SQLite integrity"); }
            // A second IndexStore over the same directory shows that results come from the
            // database on disk, not from the first instance.
            var restarted = new IndexStore(store.DirectoryPath);
            Check(restarted.Search("report", false, null, "", null, CancellationToken.None).rows.Count == 1, "Index persists across restart");
            Check(!Directory.GetFiles(folder, "*.sqlite", SearchOption.AllDirectories).Any(), "No index written to searched folder");
            var location = restarted.Locations().Single();
            restarted.Remove(location.Id);
            using (var db = restarted.Open())
            {
                Check(db.Query("SELECT name FROM files").Count == 0 && db.Query("SELECT name FROM directories").Count == 0, "Removing final location erases cached file and folder names");
                Check(db.Query("PRAGMA secure_delete")[0][0] == "1", "SQLite secure deletion enabled on every connection");
            }
            // The issues log must still exist, because ReadAllText would throw if it were missing,
            // but it must be empty.
            Check(File.ReadAllText(Path.Combine(restarted.DirectoryPath, "last-scan-issues.txt")) == "", "Removal clears path-containing scan logs");
            restarted.Add(folder);
            scanner = new Scanner(restarted);
            scanner.Run(restarted.Locations(), progress, CancellationToken.None);
            // After a fresh scan, ClearIndex must keep the one location and the file on disk while
            // search finds nothing.
            restarted.ClearIndex();
            Check(restarted.Locations().Count == 1 && restarted.Search("report", false, null, "", null, CancellationToken.None).rows.Count == 0 && File.Exists(Path.Combine(folder, "Renamed_Report.pdf")), "Clear index keeps configured roots and actual files while erasing records");
            lines.Add("All checks passed. Fixtures retained at: " + workspace);
            File.WriteAllLines(Path.Combine(output, "test-results.txt"), lines);
            return 0;
        }
        catch (Exception ex)
        {
            lines.Add(ex.ToString());
            File.WriteAllLines(Path.Combine(output, "test-results.txt"), lines);
            return 1;
        }
    }

    /// <summary>
    /// Read returns Value and Write replaces it, with null meaning there is no startup
    /// registration.
    /// </summary>
    private sealed class TestStartupEntry : IStartupEntry
    {
        public string? Value;
        public string? Read() => Value;
        public void Write(string? command) => Value = command;
    }
}

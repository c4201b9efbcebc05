/*
 * Checks the rules the index and window rely on: name matching, system-folder exclusion, which
 * paths and document types may be opened, keys and containment, preferences, the exit rule, the
 * startup entry and how rows are shown and copied. A private in-memory startup entry lets
 * WindowsStartup run without the registry.
 */
using System.IO;
using Xunit;

namespace Finder;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void MatchingIsSubstringWildcardOrExact()
    {
        Assert.True(Matching.Predicate("report", false)("AnnualReport.pdf"));
        Assert.False(Matching.Predicate("report", false)("QuarterlySummary.pdf"));
        // A pattern with wildcards must match the whole name, case-insensitively, so ".pdf.bak"
        // fails.
        Assert.True(Matching.Predicate("*.pdf", false)("Report.PDF"));
        Assert.False(Matching.Predicate("*.pdf", false)("Report.pdf.bak"));
        Assert.True(Matching.Predicate("Report_202?.pdf", false)("Report_2024.pdf"));
        // ? stands for exactly one character, so the extra digit fails.
        Assert.False(Matching.Predicate("Report_202?.pdf", false)("Report_20244.pdf"));
        // The pattern is anchored at the start, so the leading "Other" fails the match.
        Assert.False(Matching.Predicate("Incident*2024*", false)("OtherIncident_2024.pdf"));
        Assert.True(Matching.Predicate("Budget_100%", false)("Budget_100%.pdf"));
        // Regex characters are matched literally: "(a+)+.?" is no pattern and only matches a name
        // containing it.
        Assert.False(Matching.Predicate("(a+)+.?", false)("aaaa.b"));
        Assert.True(Matching.Predicate("REPORT.pdf", true)("report.PDF"));
        Assert.False(Matching.Predicate("REPORT.pdf", true)("AnnualReport.pdf"));
        // Exact mode treats * literally and compares whole names ignoring case.
        Assert.False(Matching.Predicate("*.pdf", true)("Report.pdf"));
    }

    [Fact]
    public void OnlyVolumeRootSystemFoldersAreExcluded()
    {
        Assert.True(ScanExclusions.IsSystemFolder(@"system volume information\tracking"));
        Assert.True(ScanExclusions.IsSystemFolder("$Recycle.Bin/S-1-5-21"));
        // Only the first path segment counts, so a nested $RECYCLE.BIN is kept.
        Assert.False(ScanExclusions.IsSystemFolder(@"Reports\$RECYCLE.BIN"));
        // The segment must match whole, so a longer folder name is kept.
        Assert.False(ScanExclusions.IsSystemFolder("System Volume Information Reports"));
    }

    [Fact]
    public void LocalFilesAllowsDrivePathsAndListedDocumentTypes()
    {
        Assert.True(LocalFiles.IsDrivePath(@"C:\Docs") && LocalFiles.IsDrivePath("d:/Docs"));
        // Rejected: drive-relative "C:file", the \\?\ prefix and a digit in place of the letter.
        Assert.False(LocalFiles.IsDrivePath("C:file") || LocalFiles.IsDrivePath(@"\\?\C:\Docs") || LocalFiles.IsDrivePath(@"1:\Docs"));
        // UNC paths make Validate throw IOException.
        Assert.Throws<IOException>(() => LocalFiles.Validate(@"\\server\share\report.pdf"));
        Assert.True(LocalFiles.CanOpenDocument(@"C:\Docs\Report.PDF"));
        // Only the last extension counts, case-insensitively; a bare "pdf" has none and ".p" is
        // not listed.
        Assert.False(LocalFiles.CanOpenDocument("Report.pdf.exe") || LocalFiles.CanOpenDocument("report.lnk") || LocalFiles.CanOpenDocument("pdf") || LocalFiles.CanOpenDocument("report.p"));
    }

    [Fact]
    public void KeysAndContainment()
    {
        // Keys are uppercase, use backslashes and drop a trailing separator.
        Assert.Equal(@"DOCS\SUB", IndexStore.Key("docs/Sub/"));
        Assert.True(IndexStore.Under(@"Docs\x", "docs") && IndexStore.Under("DOCS", "Docs") && IndexStore.Under("anything", "."));
        // Containment works on whole segments, so "Doc" does not contain "Docs\x"; "." contains
        // everything.
        Assert.False(IndexStore.Under(@"Docs\x", "Doc"));
    }

    [Fact]
    public void PreferencesDefaultRoundTripAndLegacyFile()
    {
        var directory = Path.Combine(Path.GetTempPath(), "finder-tests-" + Guid.NewGuid().ToString("N"));
        // Loading from a missing directory gives defaults without throwing.
        var defaults = Preferences.Load(directory);
        Assert.True(defaults.NotifyWhenComplete && !defaults.KeepInTray && !defaults.StartWithWindows);

        new Preferences { NotifyWhenComplete = false, KeepInTray = true, StartWithWindows = true }.Save(directory);
        var saved = Preferences.Load(directory);
        Assert.True(!saved.NotifyWhenComplete && saved.KeepInTray && saved.StartWithWindows);

        File.WriteAllText(Path.Combine(directory, "settings.json"), "null");
        // A JSON "null" file also falls back to defaults.
        Assert.True(Preferences.Load(directory).NotifyWhenComplete);

        File.Delete(Path.Combine(directory, "settings.json"));
        File.WriteAllText(Path.Combine(directory, "notifications.json"), "false");
        var legacy = Preferences.Load(directory);
        // The legacy file sets only the notify flag; the tray setting keeps its default of off.
        Assert.True(!legacy.NotifyWhenComplete && !legacy.KeepInTray);
    }

    [Fact]
    public void ExitAfterRefreshOnlyWhenHiddenWithoutTrayOrExplicit()
    {
        Assert.True(LifetimePolicy.ExitAfterRefresh(true, false, false));
        Assert.False(LifetimePolicy.ExitAfterRefresh(true, true, false));
        Assert.False(LifetimePolicy.ExitAfterRefresh(false, false, false));
        // An explicit exit ends the program even when the window is visible and the tray is kept.
        Assert.True(LifetimePolicy.ExitAfterRefresh(false, true, true));
    }

    /// <summary>
    /// Holds the startup value in memory so SetEnabled and Enabled can be checked without the
    /// registry.
    /// </summary>
    private sealed class Entry : IStartupEntry
    {
        public string? Value;
        public string? Read() => Value;
        public void Write(string? command) => Value = command;
    }

    [Fact]
    public void StartupRegistersTheQuotedExecutable()
    {
        var entry = new Entry();
        var startup = new WindowsStartup(entry, @"C:\My Apps\Finder.exe");
        startup.SetEnabled(true);
        Assert.True(startup.Enabled);
        // The executable path is wrapped in quotes because it contains a space.
        Assert.Equal("\"C:\\My Apps\\Finder.exe\"", entry.Value);
        startup.SetEnabled(false);
        Assert.Null(entry.Value);
        entry.Value = "  ";
        // A value of only whitespace counts as disabled.
        Assert.False(startup.Enabled);
        // A path that itself contains a quote is refused.
        Assert.Throws<ArgumentException>(() => new WindowsStartup(entry, "C:\\\"x\".exe").SetEnabled(true));
        Assert.Throws<ArgumentException>(() => WindowsStartup.Command(" "));
    }

    [Fact]
    public void RowsShowSizesAndCopyNames()
    {
        Assert.Equal("1023 B", new FileRow { Bytes = 1023 }.Size);
        // 1536 is 1.5 × 1024; values under 1024 stay in bytes.
        Assert.Equal("1.5 KB", new FileRow { Bytes = 1536 }.Size);
        Assert.Equal("2.5 MB", new FileRow { Bytes = 2621440 }.Size);
        // 3 << 30 is exactly 3 GB and is shown without decimals.
        Assert.Equal("3 GB", new FileRow { Bytes = 3L << 30 }.Size);
        Assert.Equal("—", new FileRow { IsFolder = true, Bytes = 5 }.Size);
        Assert.Equal("Report.pdf", new FileRow { Name = "Report.pdf", FullPath = @"C:\Docs\Report.pdf" }.CopyName);
        // A folder's copied name carries the "Folder - " prefix; a file's is its bare name.
        Assert.Equal("Folder - Case Reports", new FileRow { Name = "Case Reports", IsFolder = true }.CopyName);
    }
}

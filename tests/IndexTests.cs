/*
 * Checks IndexStore and Scanner against a real store in a temporary directory, one per test-class
 * instance. The helpers write locations, files and folders straight into the store's tables with
 * SQL, bypassing Add. The two volume strings name no existing volume, so every location counts as
 * offline during a scan.
 */
using System.IO;
using Xunit;

namespace Finder;

/// <summary>
/// The index's jobs through IndexStore and Scanner. Rows are seeded through IndexStore.Open(),
/// since adding a folder needs a Windows volume; off Windows every location is offline.
/// </summary>
public class IndexTests
{
    /// <summary>
    /// Volume-path strings for two volumes; no such volumes exist, so scans find both offline.
    /// </summary>
    private const string C = @"\\?\Volume{c}\", D = @"\\?\Volume{d}\";
    /// <summary>
    /// A new GUID-named directory per instance keeps each test's database apart.
    /// </summary>
    private readonly IndexStore store = new(Path.Combine(Path.GetTempPath(), "finder-tests-" + Guid.NewGuid().ToString("N")));

    private void Location(string id, string volume, string relative)
    {
        using var db = store.Open();
        // lastroot is faked as a drive path built from the relative path.
        db.Query("INSERT INTO locations(id,label,volume,relative,lastroot) VALUES(?,?,?,?,?)", id, "Label " + id, volume, relative, @"C:\" + relative);
    }

    /// <summary>
    /// Nonzero ticks makes a files row, zero a directories row. Example: "Docs\Sub\b.txt" gives
    /// parent key Key("Docs\Sub"), name "b.txt", ext "txt", size 1; a top-level name gets parent
    /// key Key(".").
    /// </summary>
    private void Entry(string volume, string relative, long ticks = 0)
    {
        var cut = relative.LastIndexOf('\\');
        var parent = IndexStore.Key(cut < 0 ? "." : relative[..cut]);
        var name = relative[(cut + 1)..];
        using var db = store.Open();
        if (ticks == 0) db.Query("INSERT INTO directories(volume,relkey,relative,parentkey,name,seen) VALUES(?,?,?,?,?,'')", volume, IndexStore.Key(relative), relative, parent, name);
        else db.Query("INSERT INTO files(volume,relkey,relative,parentkey,name,ext,size,modified,seen) VALUES(?,?,?,?,?,?,1,?,'')", volume, IndexStore.Key(relative), relative, parent, name, Path.GetExtension(name).TrimStart('.'), ticks.ToString());
    }

    private List<string> Names(string table)
    {
        using var db = store.Open();
        // The table name is interpolated, so only the fixed names used here are passed.
        return db.Query($"SELECT relative FROM {table} ORDER BY relative").Select(r => r[0]).ToList();
    }

    /// <summary>
    /// Old is a fixed past UTC moment and Now is current, so a since-yesterday filter separates
    /// them.
    /// </summary>
    private static readonly long Old = new DateTime(2020, 1, 1, 12, 0, 0, DateTimeKind.Utc).Ticks, Now = DateTime.UtcNow.Ticks;

    [Fact]
    public void RemoveKeepsRowsUnderRemainingLocationsOnTheSameVolume()
    {
        Location("docs", C, "Docs");
        Location("sub", C, @"Docs\Sub");
        Location("other", D, "Other");
        Entry(C, @"Docs\a.txt", Old);
        Entry(C, @"Docs\Sub\b.txt", Old);
        Entry(D, @"Docs\Sub\c.txt", Old);
        Entry(D, @"Other\d.txt", Old);
        Entry(C, @"Docs\Sub");
        File.WriteAllText(Path.Combine(store.DirectoryPath, "last-scan-issues.txt"), @"C:\Docs\a.txt: denied");

        // Only the location "docs" is removed; "sub" on C and "other" on D remain.
        store.Remove("docs");

        Assert.Equal(["other", "sub"], store.Locations().Select(l => l.Id).Order());
        // b.txt survives because "sub" still covers Docs\Sub on C; c.txt goes because the same
        // relative path on D is covered by no location there.
        Assert.Equal([@"Docs\Sub\b.txt", @"Other\d.txt"], Names("files"));
        Assert.Equal([@"Docs\Sub"], Names("directories"));
        // The issues file may name removed paths, so Remove empties it.
        Assert.Equal("", File.ReadAllText(Path.Combine(store.DirectoryPath, "last-scan-issues.txt")));
        using var db = store.Open();
        // secure_delete is left on so deleted rows are overwritten in the database file.
        Assert.Equal("1", db.Query("PRAGMA secure_delete")[0][0]);
    }

    [Fact]
    public void ClearIndexErasesRowsAndKeepsLocations()
    {
        Location("docs", C, "Docs");
        Entry(C, @"Docs\a.txt", Old);
        Entry(C, @"Docs\Sub");

        store.ClearIndex();

        Assert.Empty(Names("files"));
        Assert.Empty(Names("directories"));
        // Clearing keeps the location but changes its state text.
        Assert.Equal("Not indexed — refresh to rebuild", Assert.Single(store.Locations()).State);
    }

    [Fact]
    public void OpeningWithoutThePrivacyMarkerPrunesRowsOnce()
    {
        Location("docs", C, "Docs");
        Entry(C, @"Docs\kept.txt", Old);
        Entry(C, @"Stray\gone.txt", Old);
        Entry(C, "Stray");
        // Emptying maintenance removes the marker that records the one-time prune.
        using (var db = store.Open()) db.Query("DELETE FROM maintenance");

        // Constructing a store is enough to run the prune: rows outside every location, including
        // the Stray folder, are deleted.
        new IndexStore(store.DirectoryPath);
        Assert.Equal([@"Docs\kept.txt"], Names("files"));
        Assert.Empty(Names("directories"));

        Entry(C, @"Stray\again.txt", Old);
        new IndexStore(store.DirectoryPath);
        // The marker is back after the first prune, so the new stray file survives this time:
        // kept.txt plus again.txt make 2.
        Assert.Equal(2, Names("files").Count);
    }

    [Fact]
    public void SearchFindsSavedFilesOfOfflineLocations()
    {
        Location("docs", C, "Docs");
        Location("sub", C, @"Docs\Sub");
        Entry(C, @"Docs\Report_2024.pdf", Old);
        Entry(C, @"Docs\Sub\annual report.txt", Now);
        Entry(C, @"Docs\Sub\Budget.pdf", Now);
        Entry(C, @"Elsewhere\report.pdf", Now);

        List<FileRow> Find(string query, bool exact = false, string? id = null, string extension = "", DateTime? since = null) =>
            store.Search(query, exact, id, extension, since, CancellationToken.None).rows;

        // Each file once, under the deepest location, ordered by name; rows outside every location are left out.
        var rows = Find("REPORT");
        // "annual report.txt" comes before "Report_2024.pdf", so the name order ignores case;
        // Elsewhere\report.pdf lies outside both locations and is missing.
        Assert.Equal(["annual report.txt", "Report_2024.pdf"], rows.Select(r => r.Name));
        // annual report.txt sits under both Docs and Docs\Sub, and is credited to the deeper
        // "sub".
        Assert.Equal(["Label sub", "Label docs"], rows.Select(r => r.Location));
        Assert.All(rows, r => Assert.False(r.Online));
        Assert.Equal(["Budget.pdf", "Report_2024.pdf"], Find("*.pdf").Select(r => r.Name));
        // An exact query must equal the whole name, and no name is just "report".
        Assert.Empty(Find("report", exact: true));
        Assert.Single(Find("budget.PDF", exact: true));
        // The extension filter ignores a leading dot and case.
        Assert.Equal("Report_2024.pdf", Assert.Single(Find("report", extension: ".PDF")).Name);
        // Only the file stamped Now is newer than yesterday.
        Assert.Equal("annual report.txt", Assert.Single(Find("report", since: DateTime.Today.AddDays(-1))).Name);
        // With an id, only files under that location count, and "*" matches every name.
        Assert.Equal(["annual report.txt", "Budget.pdf"], Find("*", id: "sub").Select(r => r.Name));
        Assert.Empty(Find("  "));
    }

    [Fact]
    public void BrowseListsFoldersThenFilesInsideTheLocation()
    {
        Location("docs", C, "Docs");
        Entry(C, @"Docs\a.txt", Old);
        Entry(C, @"Docs\Zed");
        Entry(C, @"Docs\Zed\inner.txt", Old);
        Entry(C, @"Other\outside.txt", Old);
        Entry(C, "Other");

        var (rows, hasMore) = store.Browse("docs", null, CancellationToken.None);
        // Folders come before files, so "Zed" precedes "a.txt"; inner.txt and everything under
        // Other are left out.
        Assert.Equal(["Zed", "a.txt"], rows.Select(r => r.Name));
        Assert.True(rows[0].IsFolder);
        Assert.False(hasMore || rows.Any(r => r.Online));
        Assert.Equal("inner.txt", Assert.Single(store.Browse("docs", rows[0].Relative, CancellationToken.None).rows).Name);
        // A folder outside the location falls back to the location root listing.
        Assert.Equal(["Zed", "a.txt"], store.Browse("docs", "Other", CancellationToken.None).rows.Select(r => r.Name));
        Assert.Empty(store.Browse("unknown", null, CancellationToken.None).rows);
    }

    [Fact]
    public void RefreshKeepsTheRowsOfAnOfflineLocation()
    {
        Location("docs", C, "Docs");
        Entry(C, @"Docs\a.txt", Old);

        var result = new Scanner(store).Run(store.Locations(), new Progress<ScanProgress>(), CancellationToken.None);

        // With no reachable volume the location counts as offline, not as an issue.
        Assert.Equal((0, 1, 0, false), (result.Completed, result.Offline, result.Issues, result.Cancelled));
        Assert.Equal([@"Docs\a.txt"], Names("files"));
        Assert.Equal("Offline — saved results retained", Assert.Single(store.Locations()).State);
    }
}

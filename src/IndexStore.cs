/*
 * Keeps a SQLite index of configured locations and of the files and folders found under them,
 * keyed by volume and a volume-relative path. The constructor creates the schema and runs a
 * one-time cleanup. Add and Remove manage locations, and Remove deletes every indexed row that no
 * remaining location covers. Browse lists one folder's children through the parentkey indexes,
 * while Search walks the whole files table in rowid batches and filters in memory. Both turn a
 * stored relative path into a full path under the location's current root, or under its last known
 * root when Root is null.
 */
using System.IO;

namespace Finder;

/// <summary>
/// SQLite-backed index of every file and folder across local and removable
/// volumes. The index is what makes near-instant global search possible;
/// volume identity survives drive-letter changes.
/// </summary>
internal sealed class IndexStore
{
    public string DirectoryPath { get; }
    public string DatabasePath => Path.Combine(DirectoryPath, "index.sqlite");

    public IndexStore(string folder)
    {
        DirectoryPath = folder;
        // Creates the folder first so that Open can create the database file inside it.
        Directory.CreateDirectory(folder);
        using var db = Open();
        db.Query("PRAGMA journal_mode=WAL");
        db.Query("CREATE TABLE IF NOT EXISTS locations(id TEXT PRIMARY KEY,label TEXT NOT NULL,volume TEXT NOT NULL,relative TEXT NOT NULL,lastroot TEXT NOT NULL,lastsuccess TEXT NOT NULL DEFAULT '',lastattempt TEXT NOT NULL DEFAULT '',state TEXT NOT NULL DEFAULT '')");
        db.Query("CREATE TABLE IF NOT EXISTS files(volume TEXT NOT NULL,relkey TEXT NOT NULL,relative TEXT NOT NULL,parentkey TEXT NOT NULL,name TEXT NOT NULL,ext TEXT NOT NULL,size INTEGER NOT NULL,modified INTEGER NOT NULL,seen TEXT NOT NULL,PRIMARY KEY(volume,relkey))");
        // Browse looks up children by parentkey equal to the Key of the folder, and this index
        // serves that lookup.
        db.Query("CREATE INDEX IF NOT EXISTS files_parent ON files(volume,parentkey)");
        db.Query("CREATE TABLE IF NOT EXISTS directories(volume TEXT NOT NULL,relkey TEXT NOT NULL,relative TEXT NOT NULL,parentkey TEXT NOT NULL,name TEXT NOT NULL,seen TEXT NOT NULL,PRIMARY KEY(volume,relkey))");
        db.Query("CREATE INDEX IF NOT EXISTS directories_parent ON directories(volume,parentkey)");
        db.Query("CREATE TABLE IF NOT EXISTS maintenance(name TEXT PRIMARY KEY)");
        // The marker row makes this block run once per database. Remove with an empty id matches
        // no id that Add creates, but it still prunes rows outside every remaining location and
        // then compacts.
        if (db.Query("SELECT name FROM maintenance WHERE name='privacy-v1'").Count == 0)
        {
            Remove("");
            db.Query("INSERT INTO maintenance(name) VALUES('privacy-v1')");
        }
    }

    /// <summary>
    /// Each call returns a new connection that the caller must dispose. Methods here open their
    /// own, so the constructor's call to Remove uses a second connection.
    /// </summary>
    public Sqlite Open() => new(DatabasePath);

    public List<Location> Locations()
    {
        using var db = Open();
        return db.Query("SELECT id,label,volume,relative,lastroot,lastsuccess,lastattempt,state FROM locations ORDER BY label COLLATE NOCASE")
            .Select(r => new Location(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7])).ToList();
    }

    /// <summary>
    /// Normalizes paths for comparison, so "docs/Sub/" becomes "DOCS\SUB".
    /// </summary>
    public static string Key(string relative) => relative.Replace('/', '\\').TrimEnd('\\').ToUpperInvariant();
    /// <summary>
    /// Tests for a prefix on segment boundaries and ignores case. Root "Docs" covers "Docs" and
    /// "docs\a.txt" but not "Docs2\a.txt", and root "." covers everything.
    /// </summary>
    public static bool Under(string item, string root) => root == "." || item.Equals(root, StringComparison.OrdinalIgnoreCase) || item.StartsWith(root.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase);

    public void Add(string path)
    {
        path = LocalFiles.Validate(path);
        // Only the selected folder itself is checked for a reparse point, not its subfolders.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Select the real folder instead of a symbolic link or junction.");
        }
        var (volume, relative) = Volumes.Identify(path);
        // The duplicate test applies Key on both sides, so differences in case or trailing
        // separators do not add a second entry. Nested or overlapping folders are still accepted.
        if (Locations().Any(l => l.Volume == volume && Key(l.Relative) == Key(relative))) return; // already indexed
        using var db = Open();
        // The validated path serves as both the label and the last known root, and the status
        // columns keep their empty defaults.
        db.Query("INSERT INTO locations(id,label,volume,relative,lastroot) VALUES(?,?,?,?,?)", Guid.NewGuid().ToString("N"), path, volume, relative, path);
    }

    public void Remove(string id)
    {
        using var db = Open();
        // IMMEDIATE takes the write lock before the reads, so the pruning works against a fixed
        // set of locations.
        db.Query("BEGIN IMMEDIATE");
        try
        {
            db.Query("DELETE FROM locations WHERE id=?", id);
            var remaining = db.Query("SELECT volume,relative FROM locations");
            foreach (var table in new[] { "files", "directories" })
            {
                foreach (var row in db.Query($"SELECT volume,relkey,relative FROM {table}"))
                {
                    // A row survives if any remaining location on the same volume still covers its
                    // path, so removing one of two overlapping locations keeps the rows they
                    // share. Every row is checked in memory, so the cost grows with the whole
                    // index.
                    if (!remaining.Any(r => r[0] == row[0] && Under(row[2], r[1]))) db.Query($"DELETE FROM {table} WHERE volume=? AND relkey=?", row[0], row[1]);
                }
            }
            db.Query("COMMIT");
        }
        catch
        {
            db.Query("ROLLBACK");
            throw;
        }
        // Compact so the deleted rows do not stay behind in recoverable pages.
        db.Query("PRAGMA wal_checkpoint(TRUNCATE)");
        db.Query("VACUUM");
        db.Query("PRAGMA wal_checkpoint(TRUNCATE)");
        // Reached only after a commit. On failure the rethrow skips compaction and leaves the
        // issues file untouched.
        File.WriteAllText(Path.Combine(DirectoryPath, "last-scan-issues.txt"), "");
    }

    public void SetState(string id, string state, bool complete)
    {
        using var db = Open();
        // A complete run stamps lastsuccess as well as lastattempt, and both hold UTC time as
        // round-trip text.
        db.Query(complete
            ? "UPDATE locations SET state=?,lastattempt=?,lastsuccess=? WHERE id=?"
            : "UPDATE locations SET state=?,lastattempt=? WHERE id=?",
            complete ? [state, DateTime.UtcNow.ToString("O"), DateTime.UtcNow.ToString("O"), id] : [state, DateTime.UtcNow.ToString("O"), id]);
    }

    /// <summary>Removes collected names and paths while keeping configured locations.</summary>
    public void ClearIndex()
    {
        using var db = Open();
        db.Query("BEGIN IMMEDIATE");
        try
        {
            db.Query("DELETE FROM files");
            db.Query("DELETE FROM directories");
            // Locations stay, but their timestamps and status are reset so that each one reads as
            // not indexed.
            db.Query("UPDATE locations SET lastsuccess='',lastattempt='',state='Not indexed — refresh to rebuild'");
            db.Query("COMMIT");
        }
        catch
        {
            db.Query("ROLLBACK");
            throw;
        }
        db.Query("PRAGMA wal_checkpoint(TRUNCATE)");
        db.Query("VACUUM");
        db.Query("PRAGMA wal_checkpoint(TRUNCATE)");
        File.WriteAllText(Path.Combine(DirectoryPath, "last-scan-issues.txt"), "");
    }

    public (List<FileRow> rows, bool hasMore) Browse(string id, string? relative, CancellationToken token)
    {
        var loc = Locations().FirstOrDefault(l => l.Id == id);
        // An unknown id yields an empty page rather than an error.
        if (loc is null) return ([], false);
        relative ??= loc.Relative;
        // A relative path outside the location falls back to the location's own folder.
        if (!Under(relative, loc.Relative)) relative = loc.Relative;
        string? root = loc.Root;
        var results = new List<FileRow>();
        using var db = Open();
        // Fetching 5001 rows shows whether more than the 5000 returned exist. Folders come first,
        // and files are read only while room remains.
        foreach (var d in db.Query("SELECT relative,name FROM directories WHERE volume=? AND parentkey=? ORDER BY name COLLATE NOCASE LIMIT 5001", loc.Volume, Key(relative)))
        {
            token.ThrowIfCancellationRequested();
            results.Add(Row(d[0], d[1], true, "", 0, 0));
        }
        if (results.Count <= 5000)
        {
            foreach (var f in db.Query("SELECT relative,name,ext,size,modified FROM files WHERE volume=? AND parentkey=? ORDER BY name COLLATE NOCASE LIMIT 5001", loc.Volume, Key(relative)))
            {
                token.ThrowIfCancellationRequested();
                results.Add(Row(f[0], f[1], false, f[2], long.Parse(f[3]), long.Parse(f[4])));
                // Stops at the first row past the cap. Take trims that row, and the count sets
                // hasMore.
                if (results.Count > 5000) break;
            }
        }
        return (results.Take(5000).ToList(), results.Count > 5000);

        FileRow Row(string rel, string name, bool folder, string ext, long size, long ticks)
        {
            // Both paths get the same drive prefix so that Path.GetRelativePath can work on
            // volume-relative text. Location "Docs" with rel "Docs\Sub\a.txt" gives "Sub\a.txt",
            // which is then joined to the root.
            var before = loc.Relative == "." ? @"X:\" : @"X:\" + loc.Relative;
            var child = @"X:\" + rel;
            var relName = Path.GetRelativePath(before, child);
            return new FileRow
            {
                Name = name,
                Relative = rel,
                IsFolder = folder,
                Type = folder ? "Folder" : ext,
                Bytes = size,
                ModifiedUtc = new DateTime(ticks, DateTimeKind.Utc),
                Location = loc.Label,
                FullPath = Path.GetFullPath(Path.Combine(root ?? loc.LastRoot, relName)),
                Online = root != null
            };
        }
    }

    public (List<FileRow> rows, bool hasMore) Search(string query, bool exact, string? locationId, string extension, DateTime? since, CancellationToken token)
    {
        var results = new List<FileRow>();
        // A blank query returns nothing instead of scanning the whole table.
        if (string.IsNullOrWhiteSpace(query)) return (results, false);
        var locations = Locations().Where(l => locationId == null || l.Id == locationId)
                                   .Select(l => (l, root: l.Root)).ToList();
        var matches = Matching.Predicate(query, exact);
        // ".txt" and "txt" filter the same way, and an empty string means any extension.
        string ext = extension.Trim().TrimStart('.');
        using var db = Open();
        long after = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Keyset paging by rowid in batches of 2048 keeps memory bounded. after advances for
            // every row, matched or not, so no batch repeats.
            var batch = db.Query("SELECT rowid,volume,relative,name,ext,size,modified FROM files WHERE rowid>CAST(? AS INTEGER) ORDER BY rowid LIMIT 2048", after.ToString());
            if (batch.Count == 0) break;
            foreach (var r in batch)
            {
                token.ThrowIfCancellationRequested();
                after = long.Parse(r[0]);
                if (!matches(r[3])) continue;
                if (ext != "" && !r[4].Equals(ext, StringComparison.OrdinalIgnoreCase)) continue;
                var modified = new DateTime(long.Parse(r[6]), DateTimeKind.Utc);
                // Compares calendar dates in local time, so a file modified at any time on the
                // since day is kept.
                if (since != null && modified.ToLocalTime().Date < since.Value.Date) continue;
                // With nested locations the longest relative path wins, so a file appears under
                // its innermost location. Files under no selected location are skipped.
                var matchesStored = locations.Where(x => x.l.Volume == r[1] && Under(r[2], x.l.Relative)).OrderByDescending(x => x.l.Relative.Length).ToList();
                if (matchesStored.Count == 0) continue;
                // This check runs only when a 5001st match appears, so hasMore is true exactly
                // when more matches exist. Sorting by name happens after collection, so the 5000
                // rows kept are the first by rowid, not by name.
                if (results.Count == 5000) return (results.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList(), true);
                var match = matchesStored[0];
                var before = match.l.Relative == "." ? @"X:\" : @"X:\" + match.l.Relative;
                var child = @"X:\" + r[2];
                var relName = Path.GetRelativePath(before, child);
                results.Add(new FileRow
                {
                    Name = r[3],
                    Type = r[4],
                    Bytes = long.Parse(r[5]),
                    ModifiedUtc = modified,
                    Location = match.l.Label,
                    FullPath = Path.GetFullPath(Path.Combine(match.root ?? match.l.LastRoot, relName)),
                    Online = match.root != null
                });
            }
        }
        return (results.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList(), false);
    }
}

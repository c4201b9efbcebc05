/*
 * Indexes the files and directories under each location into the index database, then deletes rows
 * from earlier runs that were not seen again. Every row written in one run gets the same random
 * stamp, and a row whose stamp differs counts as stale. Each directory is listed inside its own
 * immediate transaction, and its subdirectories are queued only after that commit succeeds. Any
 * failure marks the location incomplete, which stops all stale-row deletion for it, so existing
 * results survive a partial walk.
 */
using System.IO;
namespace Finder;
/// <summary>Walks every connected location, caching metadata to search later.</summary>
internal sealed class Scanner(IndexStore store)
{
    /// <summary>
    /// Returns counts of finished, skipped and failed locations plus up to 200 issue messages. On
    /// cancellation it returns early with the cancelled flag set, and later locations are not
    /// visited.
    /// </summary>
    public ScanResult Run(List<Location> locations, IProgress<ScanProgress> progress, CancellationToken token)
    {
        var done = 0;
        var skipped = 0;
        var failed = 0;
        var systemSkipped = 0;
        var files = 0L;
        var details = new List<string>();
        // Identifies this run. Rows whose seen column differs from it were not touched by this run
        // and become candidates for deletion.
        var stamp = Guid.NewGuid().ToString("N");

        // Locations with shorter relative paths are scanned first.
        foreach (var item in locations.OrderBy(l => l.Relative.Length))
        {
            var root = item.Root;
            // With no root available, the location is counted as skipped and its stored rows are
            // left untouched.
            if (root is null)
            {
                skipped++;
                store.SetState(item.Id, "Offline — saved results retained", false);
                continue;
            }
            // Once true for this location, it blocks the per-directory and whole-location deletes,
            // because stale rows can't be told apart from rows that failed to refresh.
            var incomplete = false;
            try
            {
                LocalFiles.Validate(root);
                store.SetState(item.Id, "Refreshing", false);
                // The explicit stack makes this a depth-first walk without recursion.
                var pending = new Stack<string>();
                pending.Push(root);
                using var connection = store.Open();
                while (pending.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    var current = pending.Pop();
                    var relative = Path.GetRelativePath(root, current);
                    // Maps the disk path to a path relative to the volume. For example, with
                    // item.Relative "docs", root gives "docs" and root/a gives "docs/a"; with
                    // item.Relative ".", root/a gives just "a".
                    var currentRelative = relative == "." ? item.Relative : item.Relative == "." ? relative : Path.Combine(item.Relative, relative);
                    if (ScanExclusions.IsSystemFolder(currentRelative))
                    {
                        systemSkipped++;
                        continue;
                    }
                    // Never indexes the store's own database folder.
                    if (IndexStore.Under(current, store.DirectoryPath))
                        continue;
                    // The remaining count is total minus done minus skipped. For example, 5
                    // locations with 2 done and 1 skipped report 3.
                    progress.Report(new ScanProgress($"Checking {item.Label} · {current}", files, locations.Count - done - skipped));
                    var descend = false;
                    var children = new List<string>();
                    try
                    {
                        // Reparse points are skipped rather than followed, and nothing under them
                        // is queued.
                        if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                            continue;
                        // Re-reads item.Root. If the location now resolves elsewhere, the
                        // IOException is caught below and the location is marked incomplete.
                        if (!string.Equals(item.Root, root, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Drive disconnected or mount point changed during refresh.");
                        connection.Query("BEGIN IMMEDIATE");
                        var changes = 0;
                        var directory = new DirectoryInfo(current);
                        foreach (var entry in directory.EnumerateFileSystemInfos())
                        {
                            token.ThrowIfCancellationRequested();
                            if (ScanExclusions.IsSystemFolder(currentRelative == "." ? entry.Name : Path.Combine(currentRelative, entry.Name)))
                            {
                                systemSkipped++;
                                continue;
                            }
                            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                                continue;
                            // A subdirectory is queued even when it lies under the store folder,
                            // but it gets no row, and it is dropped when popped at the check
                            // above.
                            var directoryEntry = (entry.Attributes & FileAttributes.Directory) != 0;
                            if (directoryEntry)
                            {
                                children.Add(entry.FullName);
                                if (!IndexStore.Under(entry.FullName, store.DirectoryPath))
                                {
                                    var next = currentRelative == "." ? entry.Name : Path.Combine(currentRelative, entry.Name);
                                    // Upserts on (volume, relkey). Updating seen to the stamp
                                    // keeps this row out of the stale deletes.
                                    connection.Query("INSERT INTO directories(volume,relkey,relative,parentkey,name,seen) VALUES(?,?,?,?,?,?) ON CONFLICT(volume,relkey) DO UPDATE SET relative=excluded.relative,parentkey=excluded.parentkey,name=excluded.name,seen=excluded.seen", item.Volume, IndexStore.Key(next), next, IndexStore.Key(currentRelative), entry.Name, stamp);
                                }
                            }
                            else
                            {
                                try
                                {
                                    var file = (FileInfo)entry;
                                    var next = currentRelative == "." ? file.Name : Path.Combine(currentRelative, file.Name);
                                    // The extension is stored without its dot, so "report.pdf"
                                    // gives "pdf". Size and last-write ticks are stored as
                                    // strings.
                                    connection.Query("INSERT INTO files(volume,relkey,relative,parentkey,name,ext,size,modified,seen) VALUES(?,?,?,?,?,?,?,?,?) ON CONFLICT(volume,relkey) DO UPDATE SET relative=excluded.relative,parentkey=excluded.parentkey,name=excluded.name,ext=excluded.ext,size=excluded.size,modified=excluded.modified,seen=excluded.seen",
                                        item.Volume, IndexStore.Key(next), next, IndexStore.Key(currentRelative), file.Name, file.Extension.TrimStart('.'), file.Length.ToString(), file.LastWriteTimeUtc.Ticks.ToString(), stamp);
                                    files++;
                                }
                                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                                {
                                    // A single unreadable file marks the location incomplete but
                                    // does not abort the rest of the directory.
                                    incomplete = true;
                                    failed++;
                                    // The details list is capped at 200 messages, while failed
                                    // keeps counting past the cap.
                                    if (details.Count < 200)
                                        details.Add($"{entry.FullName}: {ex.Message}");
                                }
                                // Counts file entries, failed ones included. Every 500 it commits
                                // and opens a new transaction, so a later ROLLBACK undoes only the
                                // rows written since the last commit.
                                if (++changes >= 500)
                                {
                                    connection.Query("COMMIT");
                                    progress.Report(new ScanProgress($"Checking {item.Label}", files, locations.Count - done - skipped));
                                    connection.Query("BEGIN IMMEDIATE");
                                    changes = 0;
                                }
                            }
                        }
                        // Checked again after enumeration, because the drive may have changed
                        // while the directory was being listed.
                        if (!string.Equals(item.Root, root, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Drive disconnected during refresh.");
                        // Removes file rows in this directory that were not seen this run.
                        // Directory rows are pruned only at the end.
                        if (!incomplete)
                            connection.Query("DELETE FROM files WHERE volume=? AND parentkey=? AND seen<>?", item.Volume, IndexStore.Key(currentRelative), stamp);
                        connection.Query("COMMIT");
                        // Subdirectories are queued only after this directory committed
                        // successfully.
                        descend = true;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // A failure in ROLLBACK is ignored so that the original error is the one
                        // recorded.
                        try { connection.Query("ROLLBACK"); } catch { }
                        incomplete = true;
                        failed++;
                        if (details.Count < 200)
                            details.Add($"{current}: {ex.Message}");
                    }
                    catch
                    {
                        // Any other error, cancellation included, rolls back and propagates to the
                        // per-location handlers below.
                        try { connection.Query("ROLLBACK"); } catch { }
                        throw;
                    }
                    // Children are pushed in enumeration order, so they are popped and visited in
                    // reverse.
                    if (descend)
                        foreach (var child in children)
                            pending.Push(child);
                }
                // The whole-location prune runs only when every directory and file in this
                // location succeeded.
                if (!incomplete)
                {
                    token.ThrowIfCancellationRequested();
                    if (!string.Equals(item.Root, root, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Drive disconnected during refresh.");
                    connection.Query("BEGIN IMMEDIATE");
                    try
                    {
                        // Stale rows are selected across the whole volume, then filtered with
                        // IndexStore.Under, so rows outside this location's relative path are
                        // kept.
                        foreach (var row in connection.Query("SELECT relkey,relative FROM files WHERE volume=? AND seen<>?", item.Volume, stamp))
                            if (IndexStore.Under(row[1], item.Relative))
                                connection.Query("DELETE FROM files WHERE volume=? AND relkey=?", item.Volume, row[0]);
                        foreach (var row in connection.Query("SELECT relkey,relative FROM directories WHERE volume=? AND seen<>?", item.Volume, stamp))
                            if (IndexStore.Under(row[1], item.Relative))
                                connection.Query("DELETE FROM directories WHERE volume=? AND relkey=?", item.Volume, row[0]);
                        connection.Query("COMMIT");
                    }
                    catch
                    {
                        // The rollback is not guarded here, and the error propagates to the
                        // generic handler, which marks the location incomplete.
                        connection.Query("ROLLBACK");
                        throw;
                    }
                }
                // The final flag is true only for a complete scan.
                store.SetState(item.Id, incomplete ? "Incomplete — see scan issues" : "Up to date", !incomplete);
                done++;
            }
            catch (OperationCanceledException)
            {
                store.SetState(item.Id, "Cancelled — saved results retained", false);
                // Returns immediately with cancelled set to true, so the current location does not
                // count as done.
                return new ScanResult(done, skipped, failed, true, details, systemSkipped);
            }
            catch (Exception ex)
            {
                // An error that escapes the walk, such as validation failing or a changed drive,
                // fails only this location, and the loop continues with the next one.
                failed++;
                if (details.Count < 200)
                    details.Add($"{item.Label}: {ex.Message}");
                store.SetState(item.Id, "Incomplete — saved results retained", false);
            }
        }
        // Reached only without cancellation, so the cancelled flag is false.
        return new ScanResult(done, skipped, failed, false, details, systemSkipped);
    }
}

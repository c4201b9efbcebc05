/*
 * Decides whether a volume-relative path sits inside a top-level system folder.
 */
namespace Finder;

internal static class ScanExclusions
{
    public static bool IsSystemFolder(string volumeRelativePath)
    {
        // Only the first segment is compared, so nested folders with these names are not matched.
        string top = volumeRelativePath.Replace('/', '\\').Split('\\', StringSplitOptions.None)[0];
        return top.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
            || top.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase);
    }
}

/*
 * Checks paths before the app touches them. IsDrivePath is a purely syntactic test for a drive
 * letter, a colon and a separator. Validate builds on it by normalizing the path, asking Windows
 * for the root's drive type and refusing any reparse point along the way. CanOpenDocument
 * separately limits which extensions may be opened.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Finder;

/// <summary>Restricts file access to an enumerated local drive and rejects link-style paths.</summary>
static class LocalFiles
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern uint GetDriveType(string root);

    /// <summary>
    /// UNC and device forms such as \\server or \\?\ fail at index 0 or 1, so they are rejected
    /// without any file access.
    /// </summary>
    public static bool IsDrivePath(string path) => path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':'
        && (path[2] == '\\' || path[2] == '/');

    public static string Validate(string path)
    {
        if (!IsDrivePath(path)) throw new IOException("Only local drive paths are allowed. Network and device paths are blocked.");
        var full = Path.GetFullPath(path);
        var type = GetDriveType(Path.GetPathRoot(full)!);
        // Only the four listed drive-type codes pass; any other code returned for the root ends
        // the call with an IOException.
        if (type is not (2 or 3 or 5 or 6)) throw new IOException("This is not an available local drive. Network locations are blocked.");
        var current = Path.GetPathRoot(full)!;
        // Each ancestor is checked from the root down, so a link anywhere in the chain is
        // rejected, not only at the leaf.
        foreach (var part in full[current.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Links, junctions and cloud placeholders are blocked for offline file access.");
        }
        return full;
    }

    public static bool CanOpenDocument(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension != "" && "|.pdf|.txt|.csv|.log|.json|.xml|.md|.docx|.xlsx|.pptx|.odt|.ods|.odp|.rtf|.jpg|.jpeg|.png|.gif|.bmp|.tif|.tiff|.webp|.mp3|.wav|.flac|.mp4|.mkv|.mov|.avi|.wmv|".Contains("|" + extension + "|");
    }
}

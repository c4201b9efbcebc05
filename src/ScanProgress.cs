namespace Finder;

/// <summary>Coarse scanner events for the progress UI.</summary>
internal sealed record ScanProgress(string Message, long Files, int Remaining);

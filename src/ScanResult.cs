namespace Finder;

/// <summary>Final result of scanning all available storage locations.</summary>
internal sealed record ScanResult(int Completed, int Offline, int Issues, bool Cancelled, List<string> Details, int Excluded = 0);

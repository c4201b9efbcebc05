/*
 * Holds one search result row and derives its display text: a size with binary-unit steps, a local
 * modified time, an availability status, and a folder-marked copy name.
 */
namespace Finder;

/// <summary>
/// Size picks the largest unit below the next threshold, so 1536 bytes gives "1.5 KB"; folders show
/// a dash for size and modified time.
/// </summary>
internal sealed class FileRow { public string Name {get;set;}="";public string FullPath {get;set;}="";public string Location {get;set;}="";public string Type {get;set;}="";public string Relative {get;set;}=""; public long Bytes {get;set;} public DateTime ModifiedUtc {get;set;} public bool Online {get;set;} public bool IsFolder {get;set;} public string CopyName=>IsFolder?"Folder - "+Name:Name; public string Size=>IsFolder?"—":Bytes<1024?$"{Bytes} B":Bytes<1048576?$"{Bytes/1024.0:0.#} KB":Bytes<1073741824?$"{Bytes/1048576.0:0.##} MB":$"{Bytes/1073741824.0:0.##} GB"; public string Modified=>IsFolder?"—":ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"); public string Status=>Online?"Available":"Offline";
}

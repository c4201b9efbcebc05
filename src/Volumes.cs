/*
 * Records a location as a stable volume identity plus a relative path, and later finds where that
 * volume is mounted now. Identify turns a selected folder into the volume GUID name and the path
 * under its mount point. Location.Root calls Resolve, which tries each current mount of that
 * volume and returns the first candidate that exists as a directory, or null when the volume is
 * absent, which ToString shows as offline.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Finder;
internal sealed record Location(string Id,string Label,string Volume,string Relative,string LastRoot,string LastSuccess,string LastAttempt,string State){
 public string? Root=>Volumes.Resolve(Volume,Relative,LastRoot);
 public override string ToString()=>Label+(Root==null?"  ·  Offline":"");
}
internal static class Volumes{
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool GetVolumeNameForVolumeMountPoint(string root,StringBuilder name,int size);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool GetVolumePathName(string path,StringBuilder root,int size);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool GetVolumePathNamesForVolumeName(string volume,[Out] char[] paths,uint length,out uint needed);
 public static (string Id,string Relative) Identify(string path){
  var root=new StringBuilder(1024); if(!GetVolumePathName(path,root,root.Capacity)) throw new IOException("Cannot identify this local volume. Select a connected local drive or folder.");
  var volume=new StringBuilder(1024); if(!GetVolumeNameForVolumeMountPoint(root.ToString(),volume,volume.Capacity)) throw new IOException("Cannot establish a stable volume identity for this location.");
  // For D:\Photos\Trips on a volume mounted at D:\, the stored relative part is Photos\Trips.
  return (volume.ToString(),Path.GetRelativePath(root.ToString(),path));
 }
 public static string? Resolve(string volume,string relative,string last){
  var paths=new char[32768]; if(!GetVolumePathNamesForVolumeName(volume,paths,(uint)paths.Length,out _)) return null;
  // The buffer holds nul-separated mount paths ended by a double nul, so removing empty entries
  // leaves just the paths.
  var candidates=new string(paths).Split('\0',StringSplitOptions.RemoveEmptyEntries);
  foreach(var mount in candidates){ if(Path.IsPathRooted(relative))continue;
   if(relative.Split('\\','/').Any(part=>part=="..")) continue;
   try{var c=LocalFiles.Validate(Path.GetFullPath(Path.Combine(mount,relative))); if(Directory.Exists(c))return c;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){}
  }
  return null;
 }
}

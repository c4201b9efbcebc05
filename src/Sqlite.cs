using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Finder;

internal sealed class Sqlite:IDisposable{
 private const string Lib="winsqlite3.dll"; private nint db;
 [DllImport(Lib,CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_open_v2(byte[] name,out nint db,int flags,nint vfs);
 [DllImport(Lib,CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_close_v2(nint db);
 [DllImport(Lib,CallingConvention=CallingConvention.Cdecl)] private static extern nint sqlite3_errmsg(nint db);
 [DllImport(Lib,CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_prepare_v2(nint db,byte[] sql,int len,out nint stmt,nint tail);
 [DllImport(Lib,CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_step(nint stmt);
 [DllImport(Lib,CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_finalize(nint stmt);
 [DllImport(Lib,CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_bind_text(nint stmt,int index,byte[] value,int len,nint destructor);
 [DllImport(Lib,CallingConvention=CallingConvention.Cdecl)] private static extern nint sqlite3_column_text(nint stmt,int col);
 [DllImport(Lib,CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_column_count(nint stmt);
 [DllImport(Lib,CallingConvention=CallingConvention.Cdecl)] private static extern int sqlite3_busy_timeout(nint db,int ms);
 /// <summary>
 /// Appends a nul terminator because the native open and prepare calls read nul-terminated UTF-8.
 /// </summary>
 private static byte[] Utf(string s)=>Encoding.UTF8.GetBytes(s+"\0");
 /// <summary>
 /// Flags open read-write, create if absent, with full mutex. The busy timeout lets a second writer
 /// wait up to 10 seconds instead of failing at once. SQLite hands back a handle even when the open
 /// fails, so any failure here closes it before rethrowing.
 /// </summary>
 public Sqlite(string path){ try{ if(sqlite3_open_v2(Utf(path),out db,0x06|0x00010000,nint.Zero)!=0) throw new IOException("Cannot open local file index."); sqlite3_busy_timeout(db,10000); Query("PRAGMA secure_delete=ON"); } catch{ Dispose(); throw; } }
 public List<string[]> Query(string sql,params string[] args){
  // A prepare failure throws before the try block, so only a prepared statement is ever finalized.
  if(sqlite3_prepare_v2(db,Utf(sql),-1,out var stmt,nint.Zero)!=0) throw new IOException(Marshal.PtrToStringUTF8(sqlite3_errmsg(db))!);
  // Parameters bind to positions 1 upward in order; the length leaves out the added nul, and -1 is
  // SQLITE_TRANSIENT, so SQLite copies the bytes.
  try{ for(int i=0;i<args.Length;i++){ var v=Utf(args[i]); if(sqlite3_bind_text(stmt,i+1,v,v.Length-1,new nint(-1))!=0)throw new IOException("Cannot bind index value."); }
   // Step returns 100 (SQLITE_ROW) for each row and 101 (SQLITE_DONE) at the end; any other code
   // becomes an error, and NULL columns come back as empty strings.
   var rows=new List<string[]>(); int rc; while((rc=sqlite3_step(stmt))==100){ var r=new string[sqlite3_column_count(stmt)]; for(int i=0;i<r.Length;i++)r[i]=Marshal.PtrToStringUTF8(sqlite3_column_text(stmt,i))??""; rows.Add(r);} if(rc!=101)throw new IOException(Marshal.PtrToStringUTF8(sqlite3_errmsg(db))!); return rows;
  } finally{ sqlite3_finalize(stmt); }
 }
 public void Dispose(){ if(db!=nint.Zero) sqlite3_close_v2(db); db=nint.Zero; }
}

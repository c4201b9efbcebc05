// Stand-ins for the tests off Windows only, compiled into the test assembly: the index imports
// Windows' winsqlite3.dll and kernel32.dll, which this machine lacks. winsqlite3.dll hands on to
// the native e_sqlite3 from the SQLitePCLRaw.lib.e_sqlite3 package; kernel32.dll to the C stand-in
// stubs/kernel32.c, built into the test output. On Windows nothing is registered, so the real
// libraries load.
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Finder;

internal static class NativeStandIns
{
    [ModuleInitializer]
    internal static void Register()
    {
        if (OperatingSystem.IsWindows()) return;
        NativeLibrary.SetDllImportResolver(typeof(IndexStore).Assembly, (name, _, _) => name switch
        {
            "winsqlite3.dll" => NativeLibrary.Load("e_sqlite3", typeof(NativeStandIns).Assembly, null),
            "kernel32.dll" => NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libkernel32.so")),
            _ => nint.Zero
        });
    }
}

/*
 * Turns launch at logon on or off by storing or removing a quoted executable path under the
 * current user's Run registry key. WindowsStartup builds the command and reads state through
 * IStartupEntry, and UserStartupEntry stores it in the registry.
 */
using Microsoft.Win32;

namespace Finder;

internal sealed class WindowsStartup
{
    private readonly IStartupEntry entry;
    private readonly string executable;

    public WindowsStartup(IStartupEntry entry, string executable)
    {
        this.entry = entry;
        this.executable = executable;
    }

    /// <summary>
    /// Any nonblank stored value counts as enabled, whatever path it names.
    /// </summary>
    public bool Enabled => !string.IsNullOrWhiteSpace(entry.Read());
    public void SetEnabled(bool enabled) => entry.Write(enabled ? Command(executable) : null);
    internal static string Command(string executable)
    {
        // A quote would break the wrapping below, so paths containing one, and blank paths, are
        // refused.
        if (string.IsNullOrWhiteSpace(executable) || executable.Contains('"'))
            throw new ArgumentException("Cannot register this application path for Windows startup.");
        return '"' + executable + '"';
    }
}

internal interface IStartupEntry
{
    string? Read();
    void Write(string? command);
}

internal sealed class UserStartupEntry : IStartupEntry
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string EntryName = "FindMyDamnFile";

    public string? Read()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, false);
        return key?.GetValue(EntryName) as string;
    }

    public void Write(string? command)
    {
        // Null means remove; a missing key or value is ignored rather than raising an error.
        if (command == null)
        {
            using RegistryKey? remove = Registry.CurrentUser.OpenSubKey(RunKey, true);
            remove?.DeleteValue(EntryName, false);
            return;
        }
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey, true)!;
        key.SetValue(EntryName, command, RegistryValueKind.String);
    }
}

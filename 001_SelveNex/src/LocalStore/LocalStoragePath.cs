/*
 * Reports whether a storage path is a reparse point, and treats a missing path as not redirected.
 * Off Windows it reads managed file attributes. On Windows it calls GetFileAttributesW on an
 * extended-length path and throws IOException for any other failure.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace SelveNex.LocalStore;

internal static class LocalStoragePath
{
    internal static bool IsRedirected(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        var full = Path.GetFullPath(path);
        // Examples: C:\data becomes \\?\C:\data, and \\server\share becomes \\?\UNC\server\share.
        var value = GetFileAttributes(full.StartsWith(@"\\?\", StringComparison.Ordinal) ? full
            : full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full[2..] : @"\\?\" + full);
        // uint.MaxValue signals failure; 0x400 is the reparse-point bit, matching
        // FileAttributes.ReparsePoint.
        if (value != uint.MaxValue) return (value & 0x400) != 0;
        var error = Marshal.GetLastPInvokeError();
        // Win32 errors 2 and 3 mean file or path not found.
        if (error is 2 or 3) return false;
        throw new IOException($"Local storage path attributes could not be verified (Windows error {error}).");
    }

    /// <summary>
    /// SetLastError lets GetLastPInvokeError read the failure code.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetFileAttributesW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFileAttributes(string path);
}

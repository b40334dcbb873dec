using Microsoft.Win32;

namespace SelveNex.Shell;

/// <summary>
/// "Start with Windows": the program's entry under the current user's Run key.
/// </summary>
internal sealed class MailStartupRegistration : IMailStartupRegistration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "SelveNex";

    /// <summary>The quoted path of this program, as Windows runs it at sign-in.</summary>
    static string? Command => Environment.ProcessPath is { Length: > 0 } path ? $"\"{path}\"" : null;

    /// <summary>True only when the entry starts this program; an entry for another copy does not count.</summary>
    public bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                return Command is { } command && key?.GetValue(ValueName) is string value
                    && string.Equals(value, command, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                return false;
            }
        }
    }

    public bool TrySetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (!enabled)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                return true;
            }
            if (Command is not { } command) return false;
            key.SetValue(ValueName, command, RegistryValueKind.String);
            return true;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}

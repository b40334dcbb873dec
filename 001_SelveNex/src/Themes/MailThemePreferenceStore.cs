using System.Security.Cryptography;

namespace SelveNex.Themes;

public enum MailThemePreference
{
    Light,
    Dark,
    NeutralLight,
    NeutralDark
}

interface IMailThemePreferenceStore
{
    /// <summary>
    /// Falls back to NeutralLight unless a fallback is passed in.
    /// </summary>
    MailThemePreference LoadOrDefault(MailThemePreference fallback = MailThemePreference.NeutralLight);
    /// <summary>
    /// False means the theme was not stored, and the current theme stays as it is.
    /// </summary>
    bool TrySave(MailThemePreference preference);
}

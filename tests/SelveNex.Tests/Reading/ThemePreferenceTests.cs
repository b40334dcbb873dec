using SelveNex.Themes;

namespace SelveNex.Tests.Reading;

public sealed class ThemePreferenceTests
{
    [Fact]
    public void ThemeChoiceIsSavedAndReadBackWhileUndefinedOrDamagedValuesAreRefused()
    {
        var folder = Path.Combine(Path.GetTempPath(), "selvenex-theme-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(folder, "theme.json");
        try
        {
            Assert.Equal(MailThemePreference.NeutralLight, new MailThemePreferenceStore(path).LoadOrDefault());
            Assert.Equal(MailThemePreference.Dark, new MailThemePreferenceStore(path).LoadOrDefault(MailThemePreference.Dark));

            Assert.True(new MailThemePreferenceStore(path).TrySave(MailThemePreference.NeutralDark));
            Assert.Equal(MailThemePreference.NeutralDark, new MailThemePreferenceStore(path).LoadOrDefault(MailThemePreference.Light));

            // An undefined value is not stored, so the earlier choice stays.
            Assert.False(new MailThemePreferenceStore(path).TrySave((MailThemePreference)42));
            Assert.Equal(MailThemePreference.NeutralDark, new MailThemePreferenceStore(path).LoadOrDefault());

            foreach (var damaged in new[] { "{\"Theme\":\"7\"}", "{\"Theme\":\"Purple\"}", "not json" })
            {
                File.WriteAllText(path, damaged);
                Assert.Equal(MailThemePreference.Light, new MailThemePreferenceStore(path).LoadOrDefault(MailThemePreference.Light));
            }
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}

/*
 * Builds the MailApplicationServices object graph in one of three modes: an in-memory preview, a
 * preview backed by a local file, or the real service wiring. Startup arguments and the preview
 * path choose the mode. CreateReal shares one account session among the archive key callback and
 * the capture, rules and responder authorizations. Each authorization gets its own transport flag
 * and refresh token store. The mailbox database archive is wired only when a feature flag and the
 * account's capabilities allow it. The preview preference stores keep their values in memory only.
 */
using System.IO;
using SelveNex.Accounts;
using SelveNex.Archives;
using SelveNex.ArchiveRead;
using SelveNex.ArchiveUpload;
using SelveNex.Rules;
using SelveNex.Responders;
using SelveNex.Intelligence;
using SelveNex.Providers;
using SelveNex.Preview;
using SelveNex.Themes;
using SelveNex.Workspace;
using SelveNex.Shell;

namespace SelveNex.Composition;

internal static class MailCompositionRoot
{
    internal static string LocalPreviewPath
    {
        get
        {
            // The path is rooted at local application data, for example
            // <LocalAppData>/SelveNex/PreviewStore/v1/mail.db.
            ReadOnlySpan<string> segments =
            [
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelveNex", "PreviewStore", "v1", "mail.db",
            ];
            return Path.Combine(segments);
        }
    }

    public static Task<MailApplicationServices> CreateForStartupAsync(
        IReadOnlyCollection<string> arguments,
        string? previewPath = null,
        CancellationToken cancellationToken = default)
    {
        // Either flag, matched case-insensitively, forces the in-memory preview even when
        // previewPath is given. Otherwise a null previewPath selects the real services, and any
        // other value opens the local preview store at that path.
        if (arguments.Contains("--background-startup-smoke", StringComparer.OrdinalIgnoreCase)
            || arguments.Contains("--ephemeral-preview", StringComparer.OrdinalIgnoreCase))
        {
            return Task.FromResult(CreatePreview());
        }

        return previewPath is null
            ? Task.FromResult(CreateReal())
            : CreateLocalPreviewAsync(previewPath, cancellationToken);
    }

    internal static MailApplicationServices CreateReal(
        IProviderMailboxManagerFactory? factory = null,
        bool enableSharedSignIn = true)
    {
        IMailAccountSession account = enableSharedSignIn
            ? new SharedMailAccountSession(
                new MailOAuthTransport(),
                new SystemMailAuthorizationBrowser(),
                new LoopbackMailAuthorizationFactory(),
                new ProtectedMailRefreshTokenStore())
            : new PreviewMailAccountSession();
        PortableArchiveService? archive = null;
        // When the caller supplies a factory, preferences stay in memory and no archive service,
        // folder sort store, startup registration or protected AI settings store is created.
        var useReal = factory is null;
        IMailAppearancePreferencesStore preferences = useReal
            ? new MailAppearancePreferencesStore()
            : new PreviewAppearancePreferences();
        if (factory is null)
        {
            archive = new PortableArchiveService(
                new ArchiveKeyRecoveryTransport(),
                async token =>
                {
                    // The callback yields null unless a profile is signed in and the account
                    // session can provide read access.
                    if (account.Profile is not { } profile || account is not IMailReadAccessSession source)
                    {
                        return null;
                    }
                    var access = await source.GetReadAccessAsync(profile.Subject, token);
                    // When no read access is available, the account session is resumed once and
                    // the request retried; a second null ends in a null result.
                    if (access is null)
                    {
                        await account.ResumeAsync(token);
                        access = await source.GetReadAccessAsync(profile.Subject, token);
                    }
                    // Access is returned only if its scope equals this exact string and the
                    // profile subject did not change during the awaits, so a sign-out or account
                    // switch mid-call yields null.
                    return access is
                            {
                                Scope: "mail/archive.read mail/archive.keys",
                            } && account.Profile?.Subject == profile.Subject
                        ? new ArchiveKeyAccess(
                            access.Subject,
                            access.Token,
                            access.ExpiresAt,
                            access.Revoked)
                        : null;
                });
            factory = new PortableMailboxManagerFactory(
                archive,
                getMailAtStartup: () => preferences.LoadOrDefault().GetMailAtStartup);
        }
        // Folder sort preferences are stored only when the archive service exists, which is the
        // case only for the default factory.
        var workspace = new RealMailboxWorkspace(
            factory,
            archive is null
                ? null
                : new MailFolderSortPreferencesStore());
        // The capture, rules and responder sessions each reuse the main account session but keep
        // their own token store at a separate default path. All three are null when shared sign-in
        // is disabled.
        var captureAuthorization = enableSharedSignIn
            ? new SharedMailCaptureSession(
                account,
                new MailOAuthTransport(captureChoice: true),
                new ProtectedMailRefreshTokenStore(
                    ProtectedMailRefreshTokenStore.CaptureDefaultPath,
                    captureChoice: true))
            : null;
        var rulesAuthorization = enableSharedSignIn
            ? new SharedMailRulesSession(
                account,
                new MailOAuthTransport(rulesChoice: true),
                new ProtectedMailRefreshTokenStore(
                    ProtectedMailRefreshTokenStore.RulesDefaultPath,
                    rulesChoice: true))
            : null;
        var ruleAuthoring = rulesAuthorization is null
            ? null
            : new HttpRuleAuthoringService(account, rulesAuthorization);
        var responderAuthorization = enableSharedSignIn
            ? new SharedMailResponderSession(
                account,
                new MailOAuthTransport(responderChoice: true),
                new ProtectedMailRefreshTokenStore(
                    ProtectedMailRefreshTokenStore.RespondersDefaultPath,
                    responderChoice: true))
            : null;
        var responderCoordinator = responderAuthorization is null
            ? null
            : new MailResponderCoordinator(
                factory,
                archive,
                new HttpResponderAiService(account, responderAuthorization));
        // The disabled archive remains unless the feature is enabled, capture authorization
        // exists, and the account supports renewable read access.
        IMailboxDatabaseArchive databaseArchive = new DisabledMailboxDatabaseArchive();
        if (DatabaseArchiveFeature.Enabled &&
            captureAuthorization is not null &&
            account is IMailRenewableReadAccessSession renewableAccount)
        {
            // The same capture API instance serves the archive service directly and backs its
            // bound capture transport.
            var archiveApi = new HttpArchiveCaptureApi(
                DatabaseArchiveFeature.Origin,
                captureAuthorization);
            databaseArchive = new MailboxDatabaseArchiveService(
                factory,
                account,
                archiveApi,
                new HttpBoundArchiveCaptureTransport(
                    DatabaseArchiveFeature.Origin,
                    archiveApi),
                new HttpMailArchiveReader(
                    DatabaseArchiveFeature.Origin,
                    new RenewingSessionArchiveReadAuthorizationProvider(
                        renewableAccount,
                        DatabaseArchiveFeature.Origin)),
                automaticUploads: true);
        }
        // Even in real mode, the composer factory is the preview one and search is
        // RetainedSearchLauncherOnly.
        return new MailApplicationServices(
            workspace,
            new RetainedSearchLauncherOnly(),
            new PreviewComposerSessionFactory(),
            preferences,
            useReal
                ? new MailThemePreferenceStore()
                : new PreviewThemePreferences(),
            account,
            new RealMailboxArchiveStatusSource(workspace, databaseArchive),
            factory,
            archive,
            databaseArchive,
            captureAuthorization,
            ruleAuthoring,
            rulesAuthorization,
            responderCoordinator,
            responderAuthorization,
            enableSharedSignIn,
            archive is null ? null : new MailStartupRegistration(),
            useReal ? new ProtectedMailAiSettingsStore() : new MemoryMailAiSettingsStore());
    }

    public static async Task<MailApplicationServices> CreateLocalPreviewAsync(
        string? path = null,
        CancellationToken cancellationToken = default,
        bool enableSharedSignIn = true)
    {
        // A null path falls back to LocalPreviewPath. The account session is created only when
        // shared sign-in is enabled, and provider mailboxes come from WorkMailManagerFactory.
        var preview = await LocalPreviewMailboxDataSource.CreateAsync(
            path ?? LocalPreviewPath,
            cancellationToken);
        return new MailApplicationServices(
            preview,
            new PreviewEmailIntelligenceSearch(preview.Messages),
            new PreviewComposerSessionFactory(),
            new PreviewAppearancePreferences(),
            new PreviewThemePreferences(),
            enableSharedSignIn
                ? new SharedMailAccountSession(
                    new MailOAuthTransport(),
                    new SystemMailAuthorizationBrowser(),
                    new LoopbackMailAuthorizationFactory(),
                    new ProtectedMailRefreshTokenStore())
                : null,
            providerMailboxes: new WorkMailManagerFactory());
    }

    public static MailApplicationServices CreatePreview()
    {
        var preview = new PreviewMailboxDataSource();
        // Arguments not passed here take the constructor's defaults.
        return new MailApplicationServices(
            preview,
            new PreviewEmailIntelligenceSearch(preview.Messages),
            new PreviewComposerSessionFactory(),
            new PreviewAppearancePreferences(),
            new PreviewThemePreferences());
    }

    /// <summary>
    /// The layout starts as ClassicBottom and lives only as long as this instance.
    /// </summary>
    private sealed class PreviewAppearancePreferences : IMailAppearancePreferencesStore
    {
        private MailLayoutState _layout = MailLayoutState.ClassicBottom;
        public MailLayoutState LoadOrDefault() => _layout;

        public bool TrySave(MailLayoutState state)
        {
            ArgumentNullException.ThrowIfNull(state);
            _layout = state;
            return true;
        }
    }

    private sealed class PreviewThemePreferences : IMailThemePreferenceStore
    {
        private MailThemePreference? _preference;
        /// <summary>
        /// A saved preference wins. Otherwise the fallback is used only if it is a defined enum
        /// value; for example, an undefined casted number returns NeutralLight.
        /// </summary>
        public MailThemePreference LoadOrDefault(
            MailThemePreference fallback = MailThemePreference.NeutralLight) =>
            _preference ?? (Enum.IsDefined(fallback)
                ? fallback
                : MailThemePreference.NeutralLight);

        public bool TrySave(MailThemePreference preference)
        {
            // An undefined value is rejected and leaves the stored preference unchanged.
            if (!Enum.IsDefined(preference))
            {
                return false;
            }
            _preference = preference;
            return true;
        }
    }
}

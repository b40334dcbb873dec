/*
 * Drives the custom-server part of the mailbox setup form and the per-mailbox database-saving
 * card. For custom servers it fills the IMAP, POP3 or Exchange fields from a saved connection and
 * shows, hides or locks them. It turns the fields into a selector string, with an optional
 * combined SMTP secret, and marks the field a failure code points to. For the database card it
 * listens for archive and identity changes, redraws the card on the dispatcher and runs toggle,
 * retry and refresh calls. The busy flag, a generation counter and checks on the selected mailbox
 * keep late results from overwriting the card for a different mailbox.
 */
using System;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using SelveNex.Accounts;
using SelveNex.Providers;
using SelveNex.LocalStore;
using SelveNex.Scrolling;
using SelveNex.ArchiveUpload;

namespace SelveNex.Shell;

public partial class MailboxesWindow : Window
{
	private readonly ProviderMailboxManager _manager;
	private readonly bool _ownsManager;
	private readonly Guid? _initialMailboxId;
	private readonly bool _returnToMainAfterConnect;
	private readonly MessageTableScrollController _scrolling;
	/// <summary>
	/// A non-null _connect marks a connection attempt in progress; UpdateCustomPresentation locks
	/// the fields while it is set.
	/// </summary>
	private CancellationTokenSource? _selection, _message, _connect;
	/// <summary>
	/// When set, CustomSelector returns this mailbox's stored Region and the server fields become
	/// read-only.
	/// </summary>
	private ProviderMailbox? _reconnect;
	private ProviderPageCursor? _next;
	private string? _cachedBefore;
	private bool _usingCache, _updating, _closed;
	/// <summary>
	/// _databaseUpdating is true while UpdateDatabaseArchive writes IsChecked, so the checkbox
	/// handler ignores that change; _databaseBusy stops a toggle and a retry from overlapping.
	/// </summary>
	private bool _databaseUpdating, _databaseBusy;
	/// <summary>
	/// Raised by each queued refresh; an older refresh that finishes late must not report an error
	/// or redraw.
	/// </summary>
	private int _databaseGeneration;
	private string? _databaseError;
	/// <summary>
	/// The error text is shown only while this id matches the selected mailbox.
	/// </summary>
	private Guid _databaseErrorOwner;
	/// <summary>
	/// Linked to the window lifetime; cancelled and replaced by each new refresh and cancelled on
	/// close.
	/// </summary>
	private CancellationTokenSource? _databaseRefresh;
	private IMailboxDatabaseArchive? _databaseArchive;
	private SelveNex.Accounts.IMailCaptureAuthorizationSession? _captureAuthorization;
	private SelveNex.Accounts.IMailAccountSession? _databaseIdentity;
	/// <summary>
	/// The mailbox and folder whose page is loaded, compared by ShowingReviewedPage.
	/// </summary>
	private ProviderMailbox? _headerOwner;
	private string? _headerFolder;
	private int _pageGeneration;
	private Control? _failedField;
	private int _fieldErrorRevision;
	private System.Windows.Controls.TreeViewItem? _pressedFolder;
	private ContextMenu? _folderActionsMenu;
	private ProviderMailbox? _shownFolderOwner;
	private int _folderInventoryGeneration;
	private int _folderRefreshPosted;
	private bool _folderCountsDirty;
	private bool _updatingFolderInventory;
	private Guid? _coverageRun;
	private int _coverageNext;
	private Task? _shutdown;
	private MailboxPresentationPreferences? _presentation;
	private MailboxOrderWindow? _orderWindow;
	private bool _updatingMain;
	private bool _savingMain;
	private int _presentationGeneration;
	private RemoveMailboxWindow? _removeWindow;
	private Task? _removalTask;
	private bool _removalActive;
	private System.Windows.Threading.DispatcherTimer? _retentionTimer;
	private bool _retentionRefreshing;
	private string? _shownFolderRemovalStatus;
	private Guid? _shownFolderRemovalOwner;
	private FolderRetention? _shownRetention;
	private MailSearchPanel? _searchPanel;
	private MailSearchWindow? _searchWindow;
	private long _searchOpenGeneration;

	/// <summary>
	/// True only for the three server-configured provider ids; any other picker entry hides the
	/// custom fields.
	/// </summary>
	private bool IsCustomProvider => ProviderPicker.SelectedItem is MailboxSetupProvider provider && provider.Id is "imap" or "pop3" or "exchange";

	/// <summary>
	/// A null mailbox maps to the fallback id, and Gmail is checked before any custom protocol; a
	/// missing connection or an unlisted protocol also gives the fallback id.
	/// </summary>
	private string ProviderId(ProviderMailbox? box) => box == null ? "workmail" : box.IsGmail ? "gmail" : box.CustomConnection?.Protocol switch
	{
		CustomMailProtocol.Imap => "imap",
		CustomMailProtocol.Pop3 => "pop3",
		CustomMailProtocol.Exchange => "exchange",
		_ => "workmail"
	};

	/// <summary>
	/// A null mailbox or a mailbox without a custom connection gets blank fields, port 993
	/// incoming, port 587 SMTP, authentication on, shared credentials and NTLM off.
	/// </summary>
	private void LoadCustomSettings(ProviderMailbox? box)
	{
		// Cleared first so an SMTP password typed for another mailbox is not carried over.
		SmtpPassword.Clear();
		var connection = box?.CustomConnection;
		IncomingServer.Text = connection?.Server ?? "";
		IncomingUsername.Text = connection?.Username ?? "";
		IncomingPort.Text = (connection?.Port ?? 993).ToString();
		// Only StartTls selects index 1; any other mode, or no connection, selects index 0 (SSL on
		// connect).
		IncomingTls.SelectedIndex = connection?.Security == MailTlsMode.StartTls ? 1 : 0;
		SmtpServer.Text = connection?.SmtpServer ?? "";
		SmtpPort.Text = (connection?.SmtpPort ?? 587).ToString();
		// The reverse of the incoming mapping: only SslOnConnect selects index 0, so a blank form
		// defaults SMTP to STARTTLS.
		SmtpTls.SelectedIndex = connection?.SmtpSecurity == MailTlsMode.SslOnConnect ? 0 : 1;
		SmtpUsername.Text = connection?.SmtpUsername ?? "";
		// Uses != true so that a missing connection leaves the shared-credentials box checked.
		SmtpSameCredentials.IsChecked = connection?.SeparateSmtpPassword != true;
		SmtpAuthentication.IsChecked = connection?.SmtpAuthenticate ?? true;
		ExchangeNtlm.IsChecked = connection?.ExchangeNtlm ?? false;
	}

	private void UpdateCustomPresentation()
	{
		// Returns early while the named controls are still null, so a change event raised before
		// the form has loaded does nothing.
		if (CustomServerFields is null || SmtpPassword is null) return;
		var custom = IsCustomProvider;
		var exchange = ProviderPicker.SelectedItem is MailboxSetupProvider { Id: "exchange" };
		CustomServerFields.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
		IncomingServerLabel.Content = exchange ? "Exchange server / EWS URL" : "Server";
		IncomingPortField.Visibility = IncomingTlsField.Visibility = exchange ? Visibility.Collapsed : Visibility.Visible;
		ExchangeNtlm.Visibility = exchange ? Visibility.Visible : Visibility.Collapsed;
		IncomingServerHint.Text = exchange ? "Enter the server hostname or full HTTPS EWS address, such as https://ews.mail.us-east-1.awsapps.com/EWS/Exchange.asmx for Amazon WorkMail. Leave NTLM off for WorkMail." : ProviderPicker.SelectedItem is MailboxSetupProvider { Id: "pop3" } ? "POP3 downloads the Inbox and keeps server copies. Other folders and read status belong to your local archive." : "Use the IMAP hostname supplied by your mail provider. TLS and required STARTTLS are supported.";
		// Fields are editable only when no reconnect and no connect is in progress; the SMTP
		// password stays usable during a reconnect and is locked only while connecting.
		var editable = _reconnect == null && _connect == null;
		foreach (var box in new[] { IncomingServer, IncomingPort, IncomingUsername, SmtpServer, SmtpPort, SmtpUsername }) box.IsReadOnly = !editable;
		IncomingTls.IsEnabled = SmtpTls.IsEnabled = ExchangeNtlm.IsEnabled = SmtpAuthentication.IsEnabled = SmtpSameCredentials.IsEnabled = editable;
		SmtpPassword.IsEnabled = _connect == null;
		SmtpSameCredentials.Visibility = SmtpAuthentication.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
		// The separate SMTP fields appear only when authentication is on and shared credentials
		// are off.
		SeparateSmtpFields.Visibility = SmtpAuthentication.IsChecked == true && SmtpSameCredentials.IsChecked != true ? Visibility.Visible : Visibility.Collapsed;
	}

	private void CustomAuthentication_Changed(object? sender, RoutedEventArgs args) => UpdateCustomPresentation();

	private string CustomSelector()
	{
		// A reconnect reuses the saved selector unchanged, so edits in the form are ignored.
		if (_reconnect != null) return _reconnect.Region;
		var protocol = (ProviderPicker.SelectedItem as MailboxSetupProvider)?.Id switch
		{
			"pop3" => CustomMailProtocol.Pop3,
			"exchange" => CustomMailProtocol.Exchange,
			_ => CustomMailProtocol.Imap
		};
		// The port must parse and lie in 1–65535, so "0", "70000" or "abc" throws invalid_port,
		// and ShowCustomServerError then marks IncomingPort. The incoming port is checked even for
		// Exchange.
		if (!int.TryParse(IncomingPort.Text, out var port) || port is < 1 or > 65535) throw new ProviderMailboxException("invalid_port");
		if (!int.TryParse(SmtpPort.Text, out var smtpPort) || smtpPort is < 1 or > 65535) throw new ProviderMailboxException("invalid_smtp_port");
		// A blank username falls back to the trimmed address.
		var username = string.IsNullOrWhiteSpace(IncomingUsername.Text) ? Address.Text.Trim() : IncomingUsername.Text.Trim();
		var sameCredentials = SmtpSameCredentials.IsChecked == true;
		var authenticate = SmtpAuthentication.IsChecked == true;
		var smtpUsername = sameCredentials ? username : SmtpUsername.Text.Trim();
		// Exchange always uses port 443. A separate SMTP password is flagged only when
		// authentication is on and shared credentials are off: authentication on with the box
		// cleared gives true, and authentication off gives false.
		return new CustomMailConnection(protocol, IncomingServer.Text.Trim(), protocol == CustomMailProtocol.Exchange ? 443 : port,
			IncomingTls.SelectedIndex == 1 ? MailTlsMode.StartTls : MailTlsMode.SslOnConnect, username, SmtpServer.Text.Trim(), smtpPort,
			SmtpTls.SelectedIndex == 1 ? MailTlsMode.StartTls : MailTlsMode.SslOnConnect, smtpUsername, authenticate && !sameCredentials,
			authenticate, ExchangeNtlm.IsChecked == true).Selector();
	}

	private SecureString? CustomSecret(SecureString incoming, string selector)
	{
		// Parses the selector just built; unless it asks for a separate SMTP password, null is
		// returned and the caller uses the incoming secret alone.
		if (CustomMailConnection.Parse(selector)?.SeparateSmtpPassword != true) return null;
		// The SMTP SecureString obtained here is disposed when the method returns, after Combine
		// has used it.
		using var smtp = SmtpPassword.SecurePassword;
		if (smtp.Length == 0) throw new ProviderMailboxException("smtp_password_required");
		return MailConnectionSecrets.Combine(incoming, smtp);
	}

	private void ShowCustomServerError(string code)
	{
		// Maps a failure code to the control it concerns; any unlisted code marks the incoming
		// server field.
		Control control = code switch
		{
			"smtp_authentication_failed" => SmtpSameCredentials.IsChecked == true ? SmtpSameCredentials : SmtpPassword,
			"smtp_password_required" => SmtpPassword,
			"invalid_smtp_username" => SmtpUsername,
			"smtp_connection_failed" or "invalid_smtp_server" => SmtpServer,
			"invalid_smtp_port" => SmtpPort,
			"invalid_port" => IncomingPort,
			"invalid_username" => IncomingUsername,
			_ => IncomingServer
		};
		control.SetResourceReference(Control.BorderBrushProperty, "DangerBrush");
		control.BorderThickness = new(2);
		CustomServerError.Text = SafeMessage(new ProviderMailboxException(code));
		CustomServerError.Visibility = Visibility.Visible;
		// For an SMTP sign-in failure with shared credentials, extra text explains how to enter
		// separate SMTP credentials.
		if (code == "smtp_authentication_failed" && SmtpSameCredentials.IsChecked == true) CustomServerError.Text += " SMTP is using the incoming sign-in. Clear ‘Use the incoming mail username and password’ to enter different SMTP credentials.";
		// Remembers which control was marked with the danger border.
		_failedField = control;
		control.BringIntoView();
	}

	private void DatabaseError(ProviderMailbox mailbox, string message)
	{
		// The mailbox id is stored with the message so the error appears only while that mailbox
		// is selected.
		_databaseErrorOwner = mailbox.Id;
		_databaseError = message;
	}

	private void InitializeDatabaseArchive(IMailboxDatabaseArchive? service, SelveNex.Accounts.IMailCaptureAuthorizationSession? capture, IMailAccountSession? identity)
	{
		_databaseArchive = service;
		_captureAuthorization = capture;
		_databaseIdentity = identity;
		// Without an archive service the card is hidden and nothing is subscribed.
		if (service == null)
		{
			DatabaseArchiveCard.Visibility = Visibility.Collapsed;
			return;
		}
		service.Changed += DatabaseArchive_Changed;
		if (identity != null) identity.Changed += DatabaseArchive_Changed;
		// On close, both subscriptions are removed and any running refresh is cancelled.
		Closed += (_, _) =>
		{
			service.Changed -= DatabaseArchive_Changed;
			if (identity != null) identity.Changed -= DatabaseArchive_Changed;
			_databaseRefresh?.Cancel();
			_databaseRefresh?.Dispose();
			_databaseRefresh = null;
		};
		UpdateDatabaseArchive();
	}

	private void DatabaseArchive_Changed(object? sender, EventArgs args)
	{
		// Posts the redraw to the window dispatcher at Background priority instead of touching
		// controls inside the event.
		if (!_closed) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(UpdateDatabaseArchive));
	}

	private void UpdateDatabaseArchive()
	{
		if (_closed || _databaseArchive == null) return;
		var box = Selected;
		// With no selection, a placeholder state with zero counts and a prompt replaces the cached
		// state.
		var state = box == null ? new MailboxDatabaseState(false, false, false, false, false, 0, 0, 0, null, 0, "Choose a mailbox to manage its database saving.", false, false, default) : _databaseArchive.CachedState(box.Id);
		_databaseUpdating = true;
		try
		{
			SaveMailboxToDatabase.IsChecked = state.Enabled;
			// The box can always be cleared once saving is on. Turning it on needs a signed-in
			// profile plus either a pending authorization or an available mailbox that is eligible
			// or needs enrollment.
			SaveMailboxToDatabase.IsEnabled = !_databaseBusy && _databaseArchive.IsConfigured && box != null && (state.Enabled || (_databaseIdentity?.Profile != null && (state.AuthorizationNeeded || (state.Available && (state.Eligible || state.EnrollmentNeeded)))));
			DatabaseRetry.IsEnabled = !_databaseBusy && _databaseArchive.IsConfigured && box != null;
			var action = state.AuthorizationNeeded ? "Authorize database storage" : "Retry / Check status";
			if (DatabaseRetry.Content is TextBlock text) text.Text = action;
			AutomationProperties.SetName(DatabaseRetry, action);
			var error = _databaseErrorOwner == box?.Id ? _databaseError : null;
			// The counts line is added only when Local+Queued+Retained+Failed is above zero; Local
			// 3 and Retained 2 give 5, so it is shown. A null Projected prints "not checked".
			DatabaseArchiveStatus.Text = (error ?? state.Notice) + (state.Local + state.Queued + state.Retained + state.Failed <= 0 ? "" : $"\nLocal originals checked: {state.Local:N0} · Queued: {state.Queued:N0} · Saved on server: {state.Retained:N0} · Saved in database: {(state.Projected is long projected ? projected.ToString("N0") : "not checked")} · Needs attention: {state.Failed:N0}");
			if (state.KeptLocal.Total > 0) DatabaseArchiveStatus.Text += "\n" + MailboxDatabaseArchiveService.KeptLocalNotice(state.KeptLocal);
			// Any own error, attention flag or failed item switches the text and the card border
			// to the danger brush.
			var danger = error != null || state.NeedsAttention || state.Failed > 0;
			DatabaseArchiveStatus.Foreground = (Brush)FindResource(danger ? "DangerBrush" : "TextSecondaryBrush");
			DatabaseArchiveCard.BorderBrush = (Brush)FindResource(danger ? "DangerBrush" : "BorderStrongBrush");
		}
		finally { _databaseUpdating = false; }
	}

	private async void QueueDatabaseArchiveRefresh()
	{
		var generation = ++_databaseGeneration;
		_databaseRefresh?.Cancel();
		_databaseRefresh?.Dispose();
		_databaseRefresh = null;
		_databaseError = null;
		// Even when no refresh can start, the card is redrawn so it matches the current selection.
		if (_databaseArchive == null || Selected is not { } selected || _closed) { UpdateDatabaseArchive(); return; }
		_databaseRefresh = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
		var token = _databaseRefresh.Token;
		UpdateDatabaseArchive();
		try { await _databaseArchive.RefreshAsync(selected, token); }
		catch (OperationCanceledException) { }
		catch { if (!_closed && generation == _databaseGeneration) DatabaseError(selected, "Database status could not be checked. Your local archive is preserved."); }
		// The final redraw is skipped if a newer refresh started or the selection changed during
		// the await.
		if (!_closed && generation == _databaseGeneration && Selected == selected) UpdateDatabaseArchive();
	}

	private async void SaveMailboxToDatabase_Changed(object? sender, RoutedEventArgs args)
	{
		// _databaseUpdating stops the redraw's own IsChecked write from re-entering this handler.
		if (_databaseUpdating || _databaseBusy || _closed || _databaseArchive == null || Selected is not { } selected) return;
		var enabled = SaveMailboxToDatabase.IsChecked == true;
		_databaseBusy = true;
		_databaseError = null;
		UpdateDatabaseArchive();
		try
		{
			// Authorization is needed only for turning saving on. If it is declined, the finally
			// block redraws from the cached state and IsChecked falls back to state.Enabled.
			if (enabled && !await DatabaseArchiveAuthorization.EnsureAsync(this, _databaseIdentity, _captureAuthorization, () => !_closed && Selected == selected, _lifetime.Token, DatabaseAuthorizationDialogPresenter)) return;
			// The selection may have changed during authorization; the change is then dropped for
			// the earlier mailbox.
			if (Selected != selected) return;
			await _databaseArchive.SetEnabledAsync(selected, enabled, _lifetime.Token);
			await _databaseArchive.RefreshAsync(selected, _lifetime.Token);
		}
		catch (OperationCanceledException) { }
		catch (DatabaseArchiveException e) { if (!_closed && Selected == selected) DatabaseError(selected, MailboxDatabaseArchiveService.Describe(e.Code)); }
		catch { if (!_closed && Selected == selected) DatabaseError(selected, "Database saving could not finish. Local originals are unchanged; choose Retry."); }
		finally
		{
			_databaseBusy = false;
			if (!_closed) UpdateDatabaseArchive();
		}
	}

	private async void DatabaseRetry_Click(object? sender, RoutedEventArgs args)
	{
		if (_databaseBusy || _closed || _databaseArchive == null || Selected is not { } selected) return;
		_databaseBusy = true;
		_databaseError = null;
		UpdateDatabaseArchive();
		try
		{
			// A retry always passes authorization first, and the closed and selection checks are
			// repeated after each await.
			if (!await DatabaseArchiveAuthorization.EnsureAsync(this, _databaseIdentity, _captureAuthorization, () => !_closed && Selected == selected, _lifetime.Token, DatabaseAuthorizationDialogPresenter)) return;
			if (_closed || Selected != selected) return;
			await _databaseArchive.RetryAsync(selected, _lifetime.Token);
			if (!_closed && Selected == selected) await _databaseArchive.RefreshAsync(selected, _lifetime.Token);
		}
		catch (OperationCanceledException) { }
		catch (DatabaseArchiveException e) { if (!_closed && Selected == selected) DatabaseError(selected, MailboxDatabaseArchiveService.Describe(e.Code)); }
		catch { if (!_closed && Selected == selected) DatabaseError(selected, "Database status is unavailable. Saved local mail is preserved."); }
		finally
		{
			_databaseBusy = false;
			if (!_closed) UpdateDatabaseArchive();
		}
	}

	/// <summary>
	/// Matches only when both the mailbox id and its ConnectionId agree. A null box never matches,
	/// and the same mailbox with a different ConnectionId counts as different.
	/// </summary>
	private static bool SameConnection(ProviderMailbox? box, ProviderMailbox other) =>
		box?.Id == other.Id && box.ConnectionId == other.ConnectionId;

	/// <summary>
	/// True only when the selection and the loaded header page both belong to the reviewed mailbox
	/// connection and folder.
	/// </summary>
	private bool ShowingReviewedPage(FolderRemovalReview review) =>
		SameConnection(Selected, review.Mailbox) && SelectedFolder?.Path == review.Folder &&
		SameConnection(_headerOwner, review.Mailbox) && _headerFolder == review.Folder;
}

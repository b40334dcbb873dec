/*
 * Loads the stored mail AI settings into the form, shows or hides fields to match the chosen mode,
 * can take the user through IxberexAI sign-in and responder authorization, and writes the edited
 * values back when saved. Every async call gets the token of one window-lifetime cancellation
 * source, which is cancelled when the window closes. After each await the handlers check _closed,
 * so they touch no control once the window is gone. _loaded keeps mode changes and saving idle
 * until the form has been filled, either from stored settings or from defaults after a failed
 * read.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelveNex.Intelligence;

namespace SelveNex.Shell;

public partial class MailAiSettingsWindow : Window
{
    private readonly Composition.MailApplicationServices _services;
    /// <summary>
    /// Cancelled and then disposed in Window_Closed, so closing the window aborts any pending load,
    /// save or authorization check.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Setting SelectedIndex during loading raises Mode_Changed, which does nothing while this is
    /// false; Save_Click also refuses to write a form that was never filled.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Handlers resume after awaits and may run after the window has closed; this flag makes them
    /// stop instead of touching controls.
    /// </summary>
    private bool _closed;

    internal MailAiSettingsWindow(Composition.MailApplicationServices services)
    {
        _services = services;
        InitializeComponent();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs args)
    {
        try
        {
            var settings = await _services.Ai.Settings.LoadAsync(_lifetime.Token);
            if (_closed) { return; }
            // The picker's item order must match MailAiMode's numeric values, because the index is
            // cast to the enum and back.
            ModePicker.SelectedIndex = (int)settings.Mode;
            ModelInput.Text = settings.Model;
            ApiKeyInput.Password = settings.ApiKey;
            ReplyInstructionsInput.Text = settings.ReplyInstructions;
            LanguageInput.Text = settings.TranslationLanguage;
            // Set after the fields are filled, so PresentMode below lays out the form once, for
            // the loaded mode.
            _loaded = true;
            PresentMode();
        }
        catch (OperationCanceledException) { }
        catch
        {
            // A failed read still marks the form as loaded and fills defaults, so the user can
            // re-enter details and save; the API key stays empty. Cancellation is ignored because
            // it only follows a close.
            if (!_closed)
            {
                _loaded = true;
                ModePicker.SelectedIndex = 0;
                ModelInput.Text = "gpt-5.4-mini";
                LanguageInput.Text = "English";
                StatusText.Text = "Saved settings could not be read. Re-enter your connection details.";
            }
        }
    }

    private void Mode_Changed(object sender, SelectionChangedEventArgs args)
    {
        if (_loaded) { PresentMode(); }
    }

    private void PresentMode()
    {
        // An index of -1 (no selection) is clamped to the first mode.
        var mode = (MailAiMode)Math.Max(0, ModePicker.SelectedIndex);
        // Only the key mode shows the key fields and only IxberexAI shows the connect button;
        // ChatGPT shows neither.
        KeyFields.Visibility = mode == MailAiMode.OpenAIKey ? Visibility.Visible : Visibility.Collapsed;
        ConnectButton.Visibility = mode == MailAiMode.IxberexAI ? Visibility.Visible : Visibility.Collapsed;
        ConnectionDescription.Text = mode switch
        {
            MailAiMode.OpenAIKey => "Use your own OpenAI account for translations and replies.",
            MailAiMode.ChatGPT => "ChatGPT account sign-in is awaiting OpenAI approval for SelveNex. This connection will become available after registration.",
            _ => _services.AccountSession.Profile is { } identity
                ? "Use IxberexAI’s AI service as " + identity.DisplayName + "."
                : "Sign in to IxberexAI and authorize AI responses."
        };
    }

    private async void Connect_Click(object sender, RoutedEventArgs args)
    {
        // Disabled for the whole flow so a second click cannot start another one; the finally
        // block turns it back on only if the window is still open.
        ConnectButton.IsEnabled = false;
        try
        {
            // The sign-in dialog is modal. The profile is read again afterwards, so a cancelled
            // sign-in leaves it null and the method returns.
            if (_services.AccountSession.Profile is null)
            {
                new MailSignInWindow(_services.AccountSession) { Owner = this }.ShowDialog();
            }
            if (_closed || _services.AccountSession.Profile is not { } identity)
            {
                return;
            }
            var authorization = _services.ResponderAuthorization;
            if (authorization is null)
            {
                StatusText.Text = "AI access is unavailable in this preview.";
                return;
            }
            // If no access is stored, the authorization dialog is shown. Access is then queried
            // again, so the status reports the actual result and not just the fact that the dialog
            // closed.
            if (await authorization.GetAccessAsync(identity.Subject, _lifetime.Token) is null)
            {
                new MailSignInWindow(authorization, identity.Subject, identity.Email) { Owner = this }.ShowDialog();
            }
            if (!_closed)
            {
                StatusText.Text = await authorization.GetAccessAsync(identity.Subject, _lifetime.Token) is null
                    ? "AI authorization is required to use IxberexAI."
                    : "IxberexAI is connected. Save your settings to use it.";
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_closed) { StatusText.Text = "IxberexAI could not connect. Please try again."; }
        }
        finally
        {
            if (!_closed)
            {
                ConnectButton.IsEnabled = true;
                PresentMode();
            }
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs args)
    {
        if (!_loaded) { return; }
        SaveButton.IsEnabled = false;
        try
        {
            // The model, key and language are trimmed; reply instructions are saved exactly as
            // typed.
            await _services.Ai.Settings.SaveAsync(new MailAiSettings(
                (MailAiMode)Math.Max(0, ModePicker.SelectedIndex),
                ModelInput.Text.Trim(),
                ApiKeyInput.Password.Trim(),
                ReplyInstructionsInput.Text,
                LanguageInput.Text.Trim()), _lifetime.Token);
            if (_closed) { return; }
            StatusText.Text = "Settings saved.";
            // Clears the key box before closing; Window_Closed clears it again on every close
            // path.
            ApiKeyInput.Clear();
            Close();
        }
        catch (OperationCanceledException) { }
        catch (MailAiException exception)
        {
            // A MailAiException carries a message meant for the user; any other failure gets a
            // generic one.
            if (!_closed) { StatusText.Text = exception.Message; }
        }
        catch
        {
            if (!_closed) { StatusText.Text = "Settings could not be saved. Try again."; }
        }
        finally
        {
            if (!_closed) { SaveButton.IsEnabled = true; }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs args) => Close();
    private void Caption_Drag(object sender, MouseButtonEventArgs args)
    {
        if (args.LeftButton == MouseButtonState.Pressed) { DragMove(); }
    }

    private void Window_Closed(object sender, EventArgs args)
    {
        // The flag is set first so continuations still pending bail out, then the token is
        // cancelled, and only then disposed.
        _closed = true;
        ApiKeyInput.Clear();
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}

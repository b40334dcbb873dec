/*
 * Defines the contract that account sessions implement, the profile a successful sign-in yields,
 * and the exception that sign-in failures raise.
 */
namespace SelveNex.Accounts;
using System.Security;

internal interface IMailAccountSession : IAsyncDisposable
{
    bool IsEnabled { get; }
    bool IsBusy { get; }
    MailAccountProfile? Profile { get; }
    string? Notice { get; }
    event EventHandler? Changed;
    Task SignInAsync(bool createAccount = false, CancellationToken cancellationToken = default);
    Task SignInWithPasswordAsync(string userId, SecureString password, CancellationToken cancellationToken = default);
    Task ResumeAsync(CancellationToken cancellationToken = default);
    Task SignOutAsync(CancellationToken cancellationToken = default);
    void Cancel();
    /// <summary>
    /// Default member: implementers that do not override it report false.
    /// </summary>
    bool IsIdentitySuspended => false;
}

internal sealed record MailAccountProfile(string Subject, string Email, string DisplayName);

internal sealed class MailSignInException : Exception
{
    /// <summary>
    /// IsTransient stays false unless the thrower passes true.
    /// </summary>
    public MailSignInException(string message, bool isTransient = false) : base(message)
        => IsTransient = isTransient;

    internal bool IsTransient { get; }
}

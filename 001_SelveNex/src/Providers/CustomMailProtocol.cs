/*
 * Protocol choices for a custom mail account: IMAP, POP3 or Exchange.
 */
namespace SelveNex.Providers;

internal enum CustomMailProtocol
{
    Imap,
    Pop3,
    Exchange
}

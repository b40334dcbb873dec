/*
 * How a mail connection starts TLS: at connect, or by a STARTTLS upgrade.
 */
namespace SelveNex.Providers;

internal enum MailTlsMode
{
    SslOnConnect,
    StartTls
}

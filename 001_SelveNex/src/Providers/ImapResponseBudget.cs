/*
 * A MailKit protocol logger used only as a byte budget. It adds up the bytes the server sends and
 * aborts with response_limit once the total passes the maximum set by Reset. Its other callbacks
 * do nothing.
 */
#nullable enable
using System.Threading;
using MailKit;

namespace SelveNex.Providers
{
    internal sealed class ImapResponseBudget : IProtocolLogger, IDisposable
    {
        private long _received;
        private long _maximum;

        public IAuthenticationSecretDetector? AuthenticationSecretDetector { get; set; }

        /// <summary>
        /// Until Reset is called the maximum is 0, so any server data throws. Call Reset before
        /// each budgeted exchange.
        /// </summary>
        internal void Reset(long maximum)
        {
            _maximum = maximum;
            _received = 0;
        }

        public void LogConnect(Uri uri)
        {
        }

        public void LogClient(byte[] buffer, int offset, int count)
        {
        }

        public void LogServer(byte[] buffer, int offset, int count)
        {
            // Interlocked keeps the running total exact even if the callback runs on more than one
            // thread.
            if (Interlocked.Add(ref _received, count) > _maximum)
                throw new ProviderMailboxException("response_limit");
        }

        public void Dispose()
        {
        }
    }
}

/*
 * Runs an email search request and exposes the capabilities the search supports.
 */
namespace SelveNex.Intelligence;

public interface IEmailIntelligenceSearch
{
    EmailSearchCapabilities Capabilities { get; }
    ValueTask<EmailSearchResult> SearchAsync(
        EmailSearchRequest request,
        CancellationToken cancellationToken = default);
}

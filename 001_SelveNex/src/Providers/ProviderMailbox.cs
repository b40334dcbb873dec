using System.Text.Json.Serialization;
namespace SelveNex.Providers;

/// <summary>
/// A connected mailbox. Region is the provider selector: a WorkMail region, the Gmail selector or a
/// custom connection selector.
/// </summary>
internal sealed record ProviderMailbox(Guid Id, Guid ConnectionId, string Name, string Address, string Region)
{
    [JsonIgnore] internal bool IsGmail => Region == MailProviderEndpoint.Gmail;
    [JsonIgnore] internal CustomMailConnection? CustomConnection => CustomMailConnection.Parse(Region);
    [JsonIgnore] internal bool IsPop3 => CustomConnection?.Protocol == CustomMailProtocol.Pop3;
    [JsonIgnore] internal string DisplayLabel => MailboxLabel.Format(Name, Address);
}

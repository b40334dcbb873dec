/*
 * Declares layout options for the folder pane, reading pane, density and separators. It also
 * declares a store keyed by mailbox and folder, whose Load may return no sort and whose TrySave
 * reports success.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SelveNex.Workspace;

public enum FolderPaneMode { Expanded, Compact, Hidden }
public enum ReadingPanePlacement { Bottom, Right, Hidden }
public enum MessageDensity { Compact, Comfortable }
public enum MessageSeparatorMode { None, Subtle, Defined }

interface IMailFolderSortPreferencesStore
{
	Providers.MailFolderSort? Load(Guid mailbox, string folder);
	bool TrySave(Guid mailbox, string folder, Providers.MailFolderSort sort);
}

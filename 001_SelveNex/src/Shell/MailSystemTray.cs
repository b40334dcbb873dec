namespace SelveNex.Shell;

internal interface IMailStartupRegistration
{
	bool IsEnabled { get; }

	/// <summary>
	/// Returns false when the start-with-Windows setting could not be changed, so IsEnabled is left
	/// as before.
	/// </summary>
	bool TrySetEnabled(bool enabled);
}

enum MailTrayCommand
{
	Open,
	Exit
}

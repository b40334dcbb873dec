namespace SelveNex.Ui
{
    /// <summary>Texts the reading pane shows in place of a message body.</summary>
    internal static class ReaderText
    {
        internal const string OpenMessageLoading = "Opening this message…";
    }
}

namespace SelveNex.Workspace
{
    /// <summary>Timings of the mailbox view.</summary>
    internal static class RuntimeEnvironment
    {
        /// <summary>
        /// An opening message shows the loading note only when its body takes longer than this,
        /// so a quick open never flashes the note.
        /// </summary>
        internal const int OpenMessageLoadingNoteDelayMilliseconds = 400;
    }
}

using System.Runtime.CompilerServices;
using SelveNex.Composition;
using SelveNex.Intelligence;

namespace SelveNex.Shell;

/// <summary>
/// The program's entry point. The modes that need no window run first and touch no WPF type, so
/// they also run where WPF is absent.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The local search document worker runs this program again to read one attachment.
        if (args.Length == 2 && args[0] == SearchDocumentWorker.Argument)
            return SearchDocumentWorker.Run(args[1]);
        if (args.Length == 2 && args[0] == DownloadCoverageReport.Argument)
            return DownloadCoverageReport.RunAsync(args[1]).GetAwaiter().GetResult();
        // The smoke, the in-memory preview and the normal start.
        return RunWindows(args);
    }

    /// <summary>
    /// Kept out of Main's body so that Main never loads a WPF type: only reaching this method does.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunWindows(string[] args) => App.Start(args);
}

using SelveNex.Composition;

namespace SelveNex.Shell;

public static partial class Program
{
    /// <summary>The diagnostic command: writes the download coverage report and exits with its code.</summary>
    static partial void RunCommand(string[] args, ref int? exit)
    {
        if (args.Length == 2 && args[0] == DownloadCoverageReport.Argument)
            exit = DownloadCoverageReport.RunAsync(args[1]).GetAwaiter().GetResult();
    }
}

namespace SelveNex.Shell;

/// <summary>The program's entry point. The window modes join here as their parts come into the build.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The local search document worker runs this program again to read one attachment.
        if (args.Length == 2 && args[0] == SelveNex.Intelligence.SearchDocumentWorker.Argument)
            return SelveNex.Intelligence.SearchDocumentWorker.Run(args[1]);
        return 0;
    }
}

using System.Runtime.CompilerServices;
using SelveNex.Intelligence;

namespace SelveNex.Shell;

/// <summary>
/// The program's entry point. The modes that need no window run first and touch no WPF type, so
/// they also run where WPF is absent; the windowed start is compiled apart (Program.Window.cs).
/// </summary>
public static partial class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The local search document worker runs this program again to read one attachment.
        if (args.Length == 2 && args[0] == SearchDocumentWorker.Argument)
            return SearchDocumentWorker.Run(args[1]);
        int? exit = null;
        // --download-coverage-report <absolute .json path> (Program.Commands.cs).
        RunCommand(args, ref exit);
        if (exit is { } code) return code;
        // The smoke, the in-memory preview and the normal start open WPF (Program.Window.cs).
        RunWindows(args, ref exit);
        return exit ?? 0;
    }

    static partial void RunCommand(string[] args, ref int? exit);

    static partial void RunWindows(string[] args, ref int? exit);
}

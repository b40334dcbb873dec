using System.Runtime.CompilerServices;

namespace SelveNex.Shell;

public static partial class Program
{
    /// <summary>
    /// Kept out of Main's body so that Main never loads a WPF type: only reaching this method does.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static partial void RunWindows(string[] args, ref int? exit) => exit = App.Start(args);
}

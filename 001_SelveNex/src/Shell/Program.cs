namespace SelveNex.Shell;

/// <summary>The program's entry point. The window modes join here as their parts come into the build.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        return 0;
    }
}

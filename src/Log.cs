using System.IO;
using System.Runtime.InteropServices;

namespace Dordenor.Setup;

/// <summary>
/// Keeps a text log of everything that happened, and - with <c>/silent</c>, whose outcome is read
/// back through the exit code - writes the same text to the console, for a deployment job list.
/// </summary>
internal sealed class Log
{
    private readonly object gate = new();
    private string? file;
    private readonly bool toConsole;

    public Log(string? file, bool toConsole)
    {
        this.file = file;
        this.toConsole = toConsole;
        if (toConsole) AttachConsoleIfNeeded();

        if (file != null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.AppendAllText(file, $"---- {DateTime.Now:yyyy-MM-dd HH:mm:ss}  " +
                    $"DORDENOR Setup {SetupPaths.Version} ----\r\n");
            }
            catch { this.file = null; }     // the log may never stop an install or a removal
        }
    }

    public void Line(string text)
    {
        // The lock keeps lines from different threads whole; every write swallows its errors so
        // the log never stops the work.
        lock (gate)
        {
            if (toConsole)
                try { Console.Out.WriteLine(text); Console.Out.Flush(); } catch { }
            if (file != null)
                try { File.AppendAllText(file, text + "\r\n"); } catch { }
        }
    }

    /// <summary>
    /// A deployment job list runs this program, and its output has to land in that job's log - so
    /// attach to the calling console when there is no output handle yet.
    /// </summary>
    private static void AttachConsoleIfNeeded()
    {
        try
        {
            // When started from a console with no output handle, the silent output would otherwise
            // be lost.
            IntPtr h = GetStdHandle(-11);           // STD_OUTPUT_HANDLE
            if (h == IntPtr.Zero || h == new IntPtr(-1))
                AttachConsole(-1);                  // ATTACH_PARENT_PROCESS
        }
        catch { }
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AttachConsole(int processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr GetStdHandle(int nStdHandle);
}

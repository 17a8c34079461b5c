using System.IO;

namespace Dordenor.Setup;

/// <summary>
/// The switches (the first character is <c>/</c>, <c>-</c> is also taken):
/// <code>
/// /silent                    install, or remove with /uninstall; writes a log and a result code
/// /uninstall                 remove the DORDENOR tab
/// /testroot "&lt;folder&gt;"        everything happens under this folder instead of the user's profile (for testing)
/// /renderpages "&lt;folder&gt;"     build every wizard page offscreen and save it as a PNG (for checking the design)
/// /simulaterevitopen         a test only: pretend Revit is open, so the Revit checks can be shown
/// </code>
/// </summary>
internal sealed class Options
{
    public bool Silent { get; private set; }
    public bool Uninstall { get; private set; }
    public string? TestRoot { get; private set; }
    public string? RenderPagesDir { get; private set; }
    public bool SimulateRevitOpen { get; private set; }

    /// <exception cref="ArgumentException">An argument that was not understood.</exception>
    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i].Trim();
            // Only the first character is checked; "//silent" or "-/silent" also pass, because
            // every leading slash and dash is trimmed below.
            if (a.Length < 2 || (a[0] != '/' && a[0] != '-'))
                throw new ArgumentException("Unknown argument: " + args[i]);

            switch (a.TrimStart('/', '-').ToLowerInvariant())
            {
                case "silent": case "quiet": o.Silent = true; break;
                case "uninstall": o.Uninstall = true; break;
                case "testroot": o.TestRoot = Path.GetFullPath(Value(args, ref i, a)); break;
                case "renderpages": o.RenderPagesDir = Path.GetFullPath(Value(args, ref i, a)); break;
                case "simulaterevitopen": o.SimulateRevitOpen = true; break;
                default: throw new ArgumentException("Unknown switch: " + args[i]);
            }
        }
        // Refused without a test root, so a test switch cannot make a real install report that
        // Revit is open.
        if (o.SimulateRevitOpen && o.TestRoot == null)
            throw new ArgumentException("/simulaterevitopen works only together with /testroot.");
        return o;
    }

    private static string Value(string[] args, ref int i, string sw)
    {
        // A following switch such as "/silent" is taken as the folder, since only a missing or
        // blank value is refused.
        if (i + 1 >= args.Length || string.IsNullOrWhiteSpace(args[i + 1]))
            throw new ArgumentException(sw + " needs a folder after it.");
        // Strips quotes a caller may have left around the folder.
        return args[++i].Trim().Trim('"');
    }
}

using System.Diagnostics;
using System.IO;
using System.Windows;
using Dordenor.Setup.Ui;

namespace Dordenor.Setup;

/// <summary>What the screens share: the folders used, the log, and whether Revit is open.</summary>
internal sealed class SetupContext(SetupPaths paths, Log log, Options options)
{
    public SetupPaths Paths { get; } = paths;
    public Log Log { get; } = log;
    public Options Options { get; } = options;

    /// <summary>Set during uninstall when the saved copy of this setup could not be deleted because it is running.</summary>
    public bool SelfDeletePending { get; set; }

    public bool RevitIsRunning()
    {
        // The simulated state wins over the test root, so a test can still show the Revit checks.
        if (Options.SimulateRevitOpen) return true;
        if (Options.TestRoot != null) return false;     // a test run never looks at the real Revit
        // Any Revit process counts, whatever its version.
        var procs = Process.GetProcessesByName("Revit");
        bool running = procs.Length > 0;
        foreach (var p in procs) p.Dispose();
        return running;
    }

    public bool RevitFound(int year) => File.Exists(Paths.RevitExe(year));
}

/*
 * Parses the switches, opens the log and runs one of three modes: offscreen page rendering, a
 * silent install or removal, or the setup window. Each outcome becomes an exit code that a
 * deployment job can read. A SetupStopException becomes a warning with its own text, and any other
 * exception is logged in full. After the work, if a removal had to leave this running program
 * behind, the delayed clean-up is started just before returning.
 */
using System.IO;
using System.Windows;
using Dordenor.Setup.Ui;

namespace Dordenor.Setup;

internal static class Program
{
    /// <summary>Shown instead of a crash when Revit is open and a tab file would have to be replaced.</summary>
    public const string CloseRevitInstall =
        "Please close Revit first, then press Install again.";

    public const string CloseRevitRemove =
        "Please close Revit first, then press Remove again.";

    /// <summary>0 = done, 1 = stopped, 2 = Revit open, 3 = nothing to install.</summary>
    [STAThread]
    private static int Main(string[] args)
    {
        Options options;
        try
        {
            options = Options.Parse(args);
        }
        catch (Exception ex)
        {
            // Parsing failed, so there are no Options yet: the log goes to the temp folder, and
            // /silent is found by hand in the raw arguments so a silent run still writes to the
            // console and shows no message box.
            var earlyLog = new Log(Path.Combine(Path.GetTempPath(), SetupPaths.LogName),
                args.Any(a => a.TrimStart('/', '-').Equals("silent", StringComparison.OrdinalIgnoreCase)));
            earlyLog.Line("ERROR: " + ex.Message);
            if (!args.Any(a => a.TrimStart('/', '-').Equals("silent", StringComparison.OrdinalIgnoreCase)))
                MessageBox.Show(ex.Message, "DORDENOR Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return 1;
        }

        var paths = new SetupPaths(options.TestRoot);
        // Page rendering shows no window either, so its log lines also go to the console.
        bool headless = options.Silent || options.RenderPagesDir != null;
        var log = new Log(paths.LogFile, toConsole: headless);
        log.Line("Arguments: " + (args.Length == 0 ? "(none)" : string.Join(" ", args)));
        if (options.TestRoot != null) log.Line("TEST ROOT: " + options.TestRoot);

        var ctx = new SetupContext(paths, log, options);
        int exitCode;
        try
        {
            if (options.RenderPagesDir != null)
                exitCode = PageRenderer.Run(ctx, options.RenderPagesDir);
            else if (options.Silent)
                exitCode = options.Uninstall ? SilentUninstall(ctx) : SilentInstall(ctx);
            else
                exitCode = RunWindow(ctx);
        }
        catch (Installer.SetupStopException ex)
        {
            // Only the inner exception's message is logged here, and the person sees just the
            // outer text.
            log.Line("STOPPED: " + ex.Message + (ex.InnerException != null ? " (" + ex.InnerException.Message + ")" : ""));
            if (!options.Silent && options.RenderPagesDir == null)
                MessageBox.Show(ex.Message, "DORDENOR Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            exitCode = 1;
        }
        catch (Exception ex)
        {
            // Logs the whole exception, stack trace included, while the message box shows only its
            // message.
            log.Line("ERROR: " + ex);
            if (!options.Silent && options.RenderPagesDir == null)
                MessageBox.Show("Something went wrong: " + ex.Message, "DORDENOR Setup",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            exitCode = 1;
        }

        // Runs after every mode, even after an error. A failure to start the clean-up is only
        // logged and does not change the exit code.
        if (ctx.SelfDeletePending)
        {
            try { Installer.ScheduleSelfDelete(paths, log); }
            catch (Exception ex) { log.Line("  could not start the clean-up: " + ex.Message); }
        }

        log.Line("Exit code " + exitCode);
        return exitCode;
    }

    private static int RunWindow(SetupContext ctx)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        // Errors on the UI thread are logged and shown, and the application keeps running.
        app.DispatcherUnhandledException += (s, e) =>
        {
            ctx.Log.Line("ERROR: " + e.Exception);
            MessageBox.Show("Something went wrong: " + e.Exception.Message, "DORDENOR Setup",
                MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;                       // keep the window open so the person can read it
        };

        Window window;
        if (ctx.Options.Uninstall)
        {
            var view = new UninstallView(ctx);
            // canClose reads IsBusy when the window closes, so a close asked for by the view
            // during work is refused too.
            window = MakeWindow("Remove DORDENOR", view, () => !view.IsBusy);
            view.CloseRequested += (s, e) => window.Close();
        }
        else
        {
            var view = new WizardView(ctx);
            window = MakeWindow("DORDENOR Setup", view, () => !view.IsBusy);
            view.CloseRequested += (s, e) => window.Close();
        }
        return app.Run(window);
    }

    /// <summary>
    /// A window sized to its content that can be minimised but not resized, and cannot be closed while busy.
    /// </summary>
    private static Window MakeWindow(string title, FrameworkElement content, Func<bool> canClose)
    {
        var w = new Window
        {
            Title = title,
            Content = content,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.CanMinimize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            UseLayoutRounding = true,
        };
        w.Closing += (s, e) => { if (!canClose()) e.Cancel = true; };
        return w;
    }

    internal static int SilentInstall(SetupContext ctx)
    {
        var log = ctx.Log;
        var years = new List<int>();
        foreach (int year in SetupPaths.Years)
        {
            // A year is chosen only when its Revit program file exists and this setup embeds the
            // main DLL for it. For example, if Revit 2025 and 2026 are both found but only 2026 is
            // embedded, only 2026 is installed.
            bool revitFound = ctx.RevitFound(year);
            bool contains = Payload.Has(year);
            log.Line($"Revit {year}: " + (!revitFound ? "not found on this PC" : !contains ? "found, but not in this setup file" : "found"));
            if (revitFound && contains) years.Add(year);
        }

        // Nothing to install (3) is checked before Revit running (2), so a PC with no matching
        // year gets 3 even while Revit is open.
        if (years.Count == 0)
        {
            log.Line("Nothing to install: no Revit 2025 or 2026 found that this setup file covers.");
            return 3;
        }
        if (ctx.RevitIsRunning())
        {
            log.Line("Please close Revit first, then run the setup again.");
            return 2;
        }

        // Each step message is logged with a DONE prefix, and progress is ignored. Passing
        // RevitIsRunning lets Install check again before it replaces an existing folder. A
        // SetupStopException from Install reaches Main and gives exit code 1.
        Installer.Install(ctx.Paths, years, log, s => log.Line("DONE: " + s), _ => { }, ctx.RevitIsRunning);
        log.Line("Finished: the DORDENOR tab is installed for " + Installer.YearsText(years) + ".");
        return 0;
    }

    internal static int SilentUninstall(SetupContext ctx)
    {
        // Checked before anything is deleted, so exit code 2 means nothing was changed.
        if (ctx.RevitIsRunning())
        {
            ctx.Log.Line("Please close Revit first, then run the remove again.");
            return 2;
        }
        // True when this program runs from inside the install folder, which makes Main start the
        // delayed clean-up.
        ctx.SelfDeletePending = Installer.Uninstall(ctx.Paths, ctx.Log, s => ctx.Log.Line("DONE: " + s),
            ctx.RevitIsRunning);
        ctx.Log.Line("Finished: DORDENOR is removed.");
        return 0;
    }
}

using System.Diagnostics;
using System.IO;
using System.Linq;
using Dordenor.Setup.Ui;

namespace Dordenor.Setup;

/// <summary>Installs and removes the DORDENOR tab. Everything that writes a file is in this class.</summary>
internal static class Installer
{
    /// <summary>
    /// The start-up file Revit reads: CRLF line ends, no byte-order mark, no empty line at the end.
    /// </summary>
    public static readonly string AddinXml = string.Join("\r\n",
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>",
        "<RevitAddIns>",
        "  <AddIn Type=\"Application\">",
        "    <Name>DORDENOR</Name>",
        "    <Assembly>DordenorTab\\DordenorTab.dll</Assembly>",
        "    <AddInId>12b2cdaf-2954-481c-a2df-fbab572a317d</AddInId>",
        "    <FullClassName>Dordenor.Tab.App</FullClassName>",
        "    <VendorId>DORDENOR</VendorId>",
        "    <VendorDescription>DORDENOR BIM Automation and Scripting</VendorDescription>",
        "  </AddIn>",
        "</RevitAddIns>",
        "");

    /// <summary>Words on the screen and in the silent log, shared so both say the same.</summary>
    public static class Msg
    {
        public const string ExeSaved = "Saved a copy of this setup, used to remove the tab later";
        public const string EntryAdded = "Added \"DORDENOR\" to Windows Settings > Apps";
        public const string LegacyRemoved = "Removed the earlier DORDENOR Beta / Test Tab entry";
        public const string EntryRemoved = "Removed \"DORDENOR\" from Windows Settings > Apps";
        public const string Kept = "Kept your licence and your firm's Drafting Standard files";
        public const string CopyRemoved = "Removed the saved copy of this setup";
        public const string CopyRemovedLater = "The saved copy of this setup is removed when this program closes";

        public static string Copied(int year, int n) =>
            $"Revit {year}: copied the DORDENOR tab ({n} file{(n == 1 ? "" : "s")})";

        public static string AddinWritten(int year) =>
            $"Revit {year}: added the start-up file, so Revit loads the tab";

        public static string Removed(int year) => $"Revit {year}: removed the DORDENOR tab";

        public static string NothingToRemove(int year) => $"Revit {year}: nothing to remove";
    }

    /// <summary>Shown as a window message instead of the crash screen.</summary>
    public sealed class SetupStopException : Exception
    {
        public SetupStopException(string message, Exception? inner = null) : base(message, inner) { }
    }

    /// <summary>The firm's style: “Revit 2025 and Revit 2026”.</summary>
    public static string YearsText(IEnumerable<int> years)
    {
        var names = years.Select(y => "Revit " + y).ToList();
        return names.Count switch
        {
            0 => "",
            1 => names[0],
            _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
        };
    }

    /// <param name="progress">How far along the work is, from 0 to 1.</param>
    /// <exception cref="SetupStopException">A message for the person; nothing was damaged.</exception>
    public static void Install(SetupPaths p, IReadOnlyList<int> years, Log log, Action<string> say,
        Action<double> progress, Func<bool>? revitRunning = null)
    {
        if (years.Count == 0) throw new InvalidOperationException("No Revit version was chosen.");

        var files = years.ToDictionary(y => y, Payload.For);
        // Each year adds one step per copied file plus one for its start-up file, and two more
        // cover the saved copy and the entry; with 10 and 12 files for two years the total is 10 +
        // 12 + 2 + 2 = 26.
        int total = files.Values.Sum(f => f.Count) + years.Count + 2;   // + the saved copy + the entry
        int done = 0;
        void step() => progress(++done / (double)total);

        log.Line($"Install for {YearsText(years)}");

        foreach (int year in years)
        {
            var list = files[year];
            // Checked before anything is deleted, so a setup without a tab for this year leaves
            // the earlier install of that year untouched.
            if (!list.Any(f => f.RelativePath.Equals(Payload.MainDll,
                StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"This setup file has no DORDENOR tab for Revit {year}.");

            string folder = p.AddinFolder(year);
            if (Directory.Exists(folder))
            {
                // Throws SetupStopException when Revit is running or a file is held open; years
                // handled before this one stay installed.
                DeleteAddinFolder(folder, year, revitRunning, log);    // replace a previous install
                log.Line("  replaced the old folder " + folder);
            }
            Directory.CreateDirectory(folder);

            foreach (var f in list)
            {
                string dest = Path.Combine(folder, f.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                using (var src = Payload.Open(f))
                using (var dst = File.Create(dest)) src.CopyTo(dst);
                log.Line($"  copied {dest} ({f.Length} bytes)");
                step();
            }
            say(Msg.Copied(year, list.Count));

            string manifest = p.AddinManifest(year);
            // UTF8Encoding(false) writes no byte-order mark, matching the format described on
            // AddinXml.
            File.WriteAllText(manifest, AddinXml, new System.Text.UTF8Encoding(false));
            log.Line("  wrote " + manifest);
            say(Msg.AddinWritten(year));
            step();
        }

        // Keep a copy of this setup on disk, so the tab can be removed later.
        string self = Environment.ProcessPath
            ?? throw new InvalidOperationException("Could not find this setup program's own file.");
        Directory.CreateDirectory(p.InstallDir);
        // Copying a file onto itself fails, which happens when the saved copy is the one running.
        if (SetupPaths.SamePath(self, p.InstalledExe))
            log.Line("  running from " + self + " - the saved copy is already in place");
        else
        {
            File.Copy(self, p.InstalledExe, overwrite: true);
            log.Line("  copied " + self + " -> " + p.InstalledExe);
        }
        say(Msg.ExeSaved);
        step();

        // The entry lists every year that has both a start-up file and the main dll on disk, not
        // only the years chosen now, so an install for 2026 alone keeps 2025 in the entry.
        var installed = SetupPaths.Years.Where(y => File.Exists(p.AddinManifest(y)) &&
            File.Exists(Path.Combine(p.AddinFolder(y), Payload.MainDll))).ToList();
        // The size covers the saved setup, each installed tab folder and its start-up file.
        long size = FolderBytes(p.InstallDir);
        foreach (int year in installed)
            size += FolderBytes(p.AddinFolder(year)) + new FileInfo(p.AddinManifest(year)).Length;

        var entry = p.CreateEntry();
        entry.Write(EntryValues.For(p, installed, size));
        log.Line($"  wrote the uninstall entry {entry.Where} (InstalledRevit {string.Join(";", installed)})");
        say(Msg.EntryAdded);
        step();

        // Runs last, so a failure to remove the earlier edition cannot stop the new install;
        // folder errors are only logged.
        if (RemoveLegacy(p, log)) say(Msg.LegacyRemoved);   // a leftover Beta / Test Tab entry and folder
    }

    /// <summary>Removes an earlier Beta / Test Tab install along the way (silent: writes the log).</summary>
    public static bool RemoveLegacy(SetupPaths p, Log log)
    {
        bool removed = false;
        string? running = Environment.ProcessPath;

        // Each pair is removed on its own; a missing entry or folder is skipped.
        foreach ((string keyName, string folderName) in SetupPaths.Legacy)
        {
            var entry = p.CreateLegacyEntry(keyName);
            if (entry.Exists())
            {
                entry.Delete();
                log.Line("  removed the earlier entry " + entry.Where);
                removed = true;
            }

            string folder = p.LegacyInstallDir(folderName);
            if (!Directory.Exists(folder)) continue;
            // This copy is running from that folder, so the folder is left as it is.
            if (running != null && SetupPaths.IsInside(running, folder))
                continue;
            try
            {
                Directory.Delete(folder, recursive: true);
                log.Line("  removed the earlier folder " + folder);
                removed = true;
            }
            catch (Exception ex)      // a file is held open, e.g. by a running Revit
            {
                log.Line("  could not remove " + folder + ": " + ex.Message);
            }
        }
        return removed;
    }

    /// <returns>True when the saved copy of this setup could not be deleted because it is running.</returns>
    /// <exception cref="SetupStopException">A per-year folder is held open.</exception>
    public static bool Uninstall(SetupPaths p, Log log, Action<string> say, Func<bool>? revitRunning = null)
    {
        log.Line("Remove");
        foreach (int year in SetupPaths.Years)
        {
            bool had = false;
            string folder = p.AddinFolder(year);
            string manifest = p.AddinManifest(year);
            // Start-up file goes before the folder, so Revit never finds a start-up file pointing
            // to a half-deleted folder.
            if (File.Exists(manifest)) { File.Delete(manifest); log.Line("  removed " + manifest); had = true; }
            // A held-open file stops the removal here, before the Apps entry is removed, so the
            // entry stays and the removal can be run again.
            if (Directory.Exists(folder)) { DeleteAddinFolder(folder, year, revitRunning, log); log.Line("  removed " + folder); had = true; }
            say(had ? Msg.Removed(year) : Msg.NothingToRemove(year));
        }

        var entry = p.CreateEntry();
        if (entry.Exists()) { entry.Delete(); log.Line("  removed the uninstall entry " + entry.Where); }
        say(Msg.EntryRemoved);

        RemoveLegacy(p, log);   // a leftover DORDENOR Beta / Test Tab entry and its folder

        bool pendingDeletion = false;
        string installDir = p.InstallDir;
        if (Directory.Exists(installDir))
        {
            string? running = Environment.ProcessPath;
            // The running program file cannot be deleted, so everything else goes now and the
            // folder is left for ScheduleSelfDelete.
            if (running != null && SetupPaths.IsInside(running, installDir))
            {
                // This copy is running from here - delete what can be deleted now, the rest when this program closes.
                foreach (string file in Directory.GetFiles(installDir, "*", SearchOption.AllDirectories))
                    if (!SetupPaths.SamePath(file, running))
                    {
                        try { File.Delete(file); log.Line("  removed " + file); }
                        catch (Exception ex) { log.Line("  could not remove " + file + ": " + ex.Message); }
                    }
                pendingDeletion = true;
                log.Line("  " + installDir + " is deleted after this program exits");
                say(Msg.CopyRemovedLater);
            }
            else
            {
                Directory.Delete(installDir, recursive: true);
                log.Line("  removed " + installDir);
                // Removes the parent folder only when it is then empty.
                TryRemoveEmptyDir(Path.GetDirectoryName(installDir), log);
                say(Msg.CopyRemoved);
            }
        }

        log.Line("  kept: the licence record and the firm's Drafting Standard files (never touched by this setup)");
        say(Msg.Kept);
        return pendingDeletion;
    }

    /// <summary>
    /// Deletes ...\DORDENOR\Setup (and the then empty DORDENOR folder) once this program has exited.
    /// cmd.exe is a separate process, so it keeps running when this program closes.
    /// </summary>
    public static void ScheduleSelfDelete(SetupPaths p, Log log)
    {
        string setup = Path.GetFullPath(p.InstallDir).TrimEnd('\\');
        // Guards the recursive rmdir: the path must end in DORDENOR\Setup, be at least 20
        // characters and have no quote that could break out of the quoted cmd argument.
        if (!setup.EndsWith("\\DORDENOR\\Setup", StringComparison.OrdinalIgnoreCase) ||
            setup.Contains('"') || setup.Length < 20)
        {
            log.Line("  self-delete skipped: unexpected folder " + setup);
            return;
        }
        string dordenor = Path.GetDirectoryName(setup)!;
        string cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        // The ping gives this program time to exit before the folders are removed.
        string args = "/c ping 127.0.0.1 -n 3 >nul & "
                    + "rmdir /s /q \"" + setup + "\" >nul 2>&1 & "
                    + "rmdir \"" + dordenor + "\" >nul 2>&1";
        var psi = new ProcessStartInfo(cmd, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetTempPath(),
        };
        using (Process.Start(psi)) log.Line("  started the clean-up of " + setup);
    }

    /// <exception cref="SetupStopException">Revit is running, or a file of the folder is in use.</exception>
    private static void DeleteAddinFolder(string folder, int year, Func<bool>? revitRunning, Log log)
    {
        // Never remove a folder while Revit is running.
        if (revitRunning != null && revitRunning())
        {
            log.Line("  stopped: Revit is running, so " + folder + " was left as it was");
            throw new SetupStopException($"Revit is running, so the DORDENOR tab for Revit {year} was left as it was. Close Revit first.");
        }
        try
        {
            Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            log.Line("  could not delete " + folder + ": " + ex.Message);
            throw new SetupStopException(
                $"A file of the DORDENOR tab for Revit {year} is in use (Revit or another program " +
                "still has it open), so it could not be replaced. Close Revit and any window showing that folder.", ex);
        }
    }

    /// <summary>
    /// Returns 0 for a folder that does not exist.
    /// </summary>
    private static long FolderBytes(string dir) =>
        Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)
            : 0;

    private static void TryRemoveEmptyDir(string? dir, Log log)
    {
        try
        {
            // Any error only goes to the log; this clean-up never stops a removal.
            if (dir != null && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
                log.Line("  removed the empty folder " + dir);
            }
        }
        catch (Exception ex) { log.Line("  could not remove " + dir + ": " + ex.Message); }
    }
}

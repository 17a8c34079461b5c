/*
 * Tests drive Installer, Program and Options against a GUID-named temporary root, which each
 * test-class instance builds its SetupPaths and Log on and Dispose deletes afterwards. The Install
 * and ContextFor helpers repeat how the real code is called. Messages reported through said.Add
 * are collected in order. The tests then check the files, the entry text, the message sequence and
 * the exit codes left behind.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Dordenor.Setup.Tests;

/// <summary>Every test works under its own fresh test root, so the entry is a file, never the registry.</summary>
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own folder and
    /// tests share no files.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "dordenor-test-" + Guid.NewGuid().ToString("N"));
    private readonly SetupPaths paths;
    private readonly Log log;
    /// <summary>
    /// Receives each reporting message in call order, so tests can compare the whole sequence or
    /// its last item.
    /// </summary>
    private readonly List<string> said = new();

    public InstallerTests()
    {
        paths = new SetupPaths(root);
        log = new Log(paths.LogFile, toConsole: false);
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// The progress callback throws its values away; use Installer.Install directly when progress
    /// or the running-Revit check matters.
    /// </summary>
    private void Install(params int[] years) => Installer.Install(paths, years, log, said.Add, _ => { });

    /// <summary>
    /// Creating the entry object only to read its backing file through Where gives the raw "name
    /// (REG_SZ) = value" lines.
    /// </summary>
    private string EntryText() => File.ReadAllText(paths.CreateEntry().Where);

    /// <summary>Builds what Program.Main builds from the switches, below its WPF calls.</summary>
    private static SetupContext ContextFor(params string[] args)
    {
        var options = Options.Parse(args);
        var p = new SetupPaths(options.TestRoot!);
        // Unlike the field log, this one also writes to the console.
        return new SetupContext(p, new Log(p.LogFile, toConsole: true), options);
    }

    [Fact]
    public void InstallLeavesTheTabTheStartUpFileTheSavedCopyAndTheEntry()
    {
        var progress = new List<double>();
        Installer.Install(paths, new[] { 2025, 2026 }, log, said.Add, progress.Add);

        // Checks every year in SetupPaths.Years, so the test holds only while that list contains
        // no year beyond 2025 and 2026.
        foreach (int year in SetupPaths.Years)
        {
            Assert.True(File.Exists(Path.Combine(paths.AddinFolder(year), Payload.MainDll)));
            Assert.Equal(Encoding.UTF8.GetBytes(Installer.AddinXml), File.ReadAllBytes(paths.AddinManifest(year)));
        }
        // The saved copy must match byte for byte the executable of the running process, here the
        // test host.
        Assert.Equal(File.ReadAllBytes(Environment.ProcessPath!), File.ReadAllBytes(paths.InstalledExe));

        string entry = EntryText();
        // Installed years are joined with ';' in ascending order, and each line ends with CRLF.
        Assert.Contains("InstalledRevit (REG_SZ) = 2025;2026\r\n", entry);
        Assert.Contains($"UninstallString (REG_SZ) = \"{paths.InstalledExe}\" /uninstall /testroot \"{root}\"\r\n", entry);
        Assert.Contains($"QuietUninstallString (REG_SZ) = \"{paths.InstalledExe}\" /uninstall /silent /testroot \"{root}\"\r\n", entry);

        // The expected order is copy then manifest for each year, and only after that the saved
        // exe and the entry.
        Assert.Equal(new[]
        {
            Installer.Msg.Copied(2025, 1), Installer.Msg.AddinWritten(2025),
            Installer.Msg.Copied(2026, 1), Installer.Msg.AddinWritten(2026),
            Installer.Msg.ExeSaved, Installer.Msg.EntryAdded,
        }, said);
        Assert.Equal(1.0, progress[^1]);
    }

    [Fact]
    public void UninstallRemovesTheTabTheSavedCopyAndTheEntry()
    {
        Install(2025, 2026);
        // Clearing drops the install messages, so only uninstall output is checked below.
        said.Clear();

        Assert.False(Installer.Uninstall(paths, log, said.Add));

        foreach (int year in SetupPaths.Years)
        {
            Assert.False(Directory.Exists(paths.AddinFolder(year)));
            Assert.False(File.Exists(paths.AddinManifest(year)));
        }
        Assert.False(Directory.Exists(paths.InstallDir));
        Assert.False(paths.CreateEntry().Exists());
        Assert.Contains(Installer.Msg.CopyRemoved, said);
        Assert.Equal(Installer.Msg.Kept, said[^1]);
    }

    [Fact]
    public void SilentInstallWithNoCoveredRevitExitsThree()
    {
        var ctx = ContextFor("/silent", "/testroot", root);

        Assert.Equal(3, Program.SilentInstall(ctx));
        Assert.False(Directory.Exists(paths.InstallDir));
    }

    [Fact]
    public void SilentUninstallExitsTwoWhileRevitRunsAndZeroOnceRemoved()
    {
        Install(2025);

        // /simulaterevitopen makes the uninstall stop with exit code 2 and leave the manifest in
        // place. The later run without it exits 0 and removes everything.
        Assert.Equal(2, Program.SilentUninstall(ContextFor("/uninstall", "/silent", "/testroot", root, "/simulaterevitopen")));
        Assert.True(File.Exists(paths.AddinManifest(2025)));

        Assert.Equal(0, Program.SilentUninstall(ContextFor("/uninstall", "/silent", "/testroot", root)));
        Assert.False(File.Exists(paths.AddinManifest(2025)));
        Assert.False(paths.CreateEntry().Exists());
    }

    /// <summary>
    /// The cases are an unknown switch, a switch without its slash, /testroot with no path, and
    /// /simulaterevitopen without /uninstall.
    /// </summary>
    [Theory]
    [InlineData("/bogus")]
    [InlineData("silent")]
    [InlineData("/testroot")]
    [InlineData("/silent", "/simulaterevitopen")]
    public void AWrongSwitchIsRefused(params string[] args)
    {
        Assert.Throws<ArgumentException>(() => Options.Parse(args));
    }

    [Fact]
    public void InstallRetiresAnEarlierBetaEntryAndFolder()
    {
        // Seeds an old entry and a non-empty old folder, so the install must remove both.
        paths.CreateLegacyEntry("DORDENOR.Beta").Write(EntryValues.For(paths, new[] { 2025 }, 0));
        string betaFolder = paths.LegacyInstallDir("Beta");
        Directory.CreateDirectory(betaFolder);
        File.WriteAllText(Path.Combine(betaFolder, "old.txt"), "old");

        Install(2025);

        Assert.False(paths.CreateLegacyEntry("DORDENOR.Beta").Exists());
        Assert.False(Directory.Exists(betaFolder));
        Assert.Equal(Installer.Msg.LegacyRemoved, said[^1]);
    }

    [Fact]
    public void InstallOverAnEarlierOneStopsWhileRevitRunsAndKeepsTheOldFolder()
    {
        Install(2025);
        string oldFile = Path.Combine(paths.AddinFolder(2025), "kept.txt");
        File.WriteAllText(oldFile, "old");

        Assert.Throws<Installer.SetupStopException>(() =>
            Installer.Install(paths, new[] { 2025 }, log, said.Add, _ => { }, () => true));
        Assert.True(File.Exists(oldFile));
    }

    [Fact]
    public void InstallForOneYearKeepsTheOtherInstalledYearInTheEntry()
    {
        Install(2025);
        Install(2026);

        // The second install keeps 2025 from the existing entry and adds 2026.
        Assert.Contains("InstalledRevit (REG_SZ) = 2025;2026\r\n", EntryText());
    }

    [Fact]
    public void AYearWithoutATabIsRefusedBeforeAnythingIsWritten()
    {
        // The failure must come before any folder for 2024 is created.
        var ex = Assert.Throws<InvalidOperationException>(() => Install(2024));
        Assert.Contains("Revit 2024", ex.Message);
        Assert.False(Directory.Exists(paths.AddinsDir(2024)));
    }
}

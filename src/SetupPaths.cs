using System;
using System.IO;
using System.Reflection;

namespace Dordenor.Setup;

/// <summary>
/// Everything about where this setup puts things. In live use these are the real folders;
/// in /testroot they all move under one folder the test harness owns.
///
/// Why not Program Files: the app writes to these folders while it is running, and a normal
/// (non-administrator) install cannot touch them. Everything lives inside the user's own
/// folders instead.
/// </summary>
sealed class SetupPaths {
  /// <summary>
  /// DisplayName and Publisher in the Settings &gt; Apps entry both come from these two values.
  /// </summary>
  public const string ProductName = "DORDENOR";
  public const string Publisher   = "DORDENOR";
  /// <summary>
  /// The key name under HKEY_CURRENT_USER Uninstall, and in the harness the file name of the entry;
  /// renaming it leaves the old entry behind unless it is added to Legacy.
  /// </summary>
  public const string UninstallKeyName = "DORDENOR.Tab";
  public const string ExeName     = "DORDENOR-Setup.exe";
  public const string LogName     = "DORDENOR-Setup-log.txt";

  // Earlier beta builds wrote under these keys. When one is still there, installing the
  // new build retires it, so the firm's Settings > Apps list shows one DORDENOR and not two.
  public static readonly (string keyName, string folder)[] Legacy = {
    ("DORDENOR.TestTab", "TestTab"),
    ("DORDENOR.Beta",    "Beta"),
  };

  /// <summary>
  /// Every year listed here gets an addins folder and a manifest, and the remove page names them
  /// all, for example "Revit 2025 and 2026".
  /// </summary>
  public static readonly int[] Years = { 2025, 2026 };

  public string TestRoot { get; }   // null in the real installer
  public string Roaming  { get; }   // %APPDATA%
  public string Local    { get; }   // %LOCALAPPDATA%
  public string ProgramFiles { get; } // %ProgramFiles%, used only to find Revit itself
  public string LogFile  { get; }

  public static readonly string Version = ReadVersion();

  /// <summary>
  /// A null test root means live folders; any other value moves AppData and the log under that
  /// folder, but Program Files stays real so Revit can still be found.
  /// </summary>
  public SetupPaths(string testRoot) {
    TestRoot = testRoot;
    if (testRoot == null) {
      Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      Local   = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      LogFile = Path.Combine(Path.GetTempPath(), LogName);
    } else {
      Roaming = Path.Combine(testRoot, "APPDATA");
      Local   = Path.Combine(testRoot, "LOCALAPPDATA");
      LogFile = Path.Combine(testRoot, "setup-log.txt");
    }
    // GetFolderPath returns an empty string when a folder cannot be resolved; every later path
    // hangs off these two, so stopping here is better than writing relative to the working folder.
    if (string.IsNullOrEmpty(Roaming) || string.IsNullOrEmpty(Local))
      throw new InvalidOperationException("Could not find the user's AppData folders.");

    string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    // Used only to look for Revit.exe, so a guessed default is enough when the lookup comes back
    // empty.
    ProgramFiles = string.IsNullOrEmpty(pf) ? @"C:\Program Files" : pf;
  }

  // ---- Where Revit looks for .addin lists -------------------------------------------------

  /// <summary>%APPDATA%\Autodesk\Revit\Addins\{year} — roaming, so it follows the user around.</summary>
  public string AddinsDir(int year) =>
    Path.Combine(Roaming, "Autodesk", "Revit", "Addins", year.ToString());

  /// <summary>Where our plugin files live for one Revit year.</summary>
  public string AddinFolder(int year) => Path.Combine(AddinsDir(year), "DordenorTab");

  /// <summary>The one file per year that Revit reads to find the tab.</summary>
  public string AddinManifest(int year) => Path.Combine(AddinsDir(year), "DordenorTab.addin");

  // ---- Where this setup itself lives ------------------------------------------------------

  /// <summary>%LOCALAPPDATA%\DORDENOR\Setup — local, so each machine keeps its own copy.</summary>
  public string InstallDir => Path.Combine(Local, ProductName, "Setup");

  /// <summary>Where an earlier beta put its files (used only when removing it).</summary>
  public string LegacyInstallDir(string folder) => Path.Combine(Local, ProductName, folder);

  /// <summary>The copy of this exe that the Settings &gt; Apps entry points at. It is NOT the
  /// exe the user double-clicked — it is the copy we put in place, so that the downloaded file
  /// can be deleted and a future update can run while this build is no longer installed.</summary>
  public string InstalledExe => Path.Combine(InstallDir, ExeName);

  // ---- Finding Revit itself ----------------------------------------------------------------

  public string RevitExe(int year) =>
    Path.Combine(ProgramFiles, "Autodesk", "Revit " + year, "Revit.exe");

  /// <summary>
  /// Both entries come from the same switch, so a harness run never touches the registry for the
  /// current key or the legacy ones.
  /// </summary>
  public IUninstallEntry CreateEntry() => EntryFor(UninstallKeyName);
  public IUninstallEntry CreateLegacyEntry(string keyName) => EntryFor(keyName);

  IUninstallEntry EntryFor(string keyName) =>
    TestRoot == null
      ? new RegistryUninstallEntry(keyName)
      : new FileUninstallEntry(Path.Combine(TestRoot, "registry", keyName + ".txt"), keyName);

  /// <summary>
  /// Anything after '+' is dropped, for example "0.3.1+abc123" becomes "0.3.1", so the version
  /// shown in Settings &gt; Apps stays short.
  /// </summary>
  static string ReadVersion() {
    // Set from the assembly's informational version; the fallback only matters if that is missing.
    var info = typeof(SetupPaths).Assembly
      .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
    if (string.IsNullOrEmpty(info)) return "0.3.0";
    int plus = info.IndexOf('+');
    return plus > 0 ? info.Substring(0, plus) : info;
  }

  // Compare paths the way Windows treats them: no case, no trailing slash.
  public static bool SamePath(string a, string b) =>
    string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                  StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// The trailing backslash is added before comparing so that "C:\A\Setup2\x" is not counted as
  /// inside "C:\A\Setup".
  /// </summary>
  public static bool IsInside(string file, string dir) =>
    Path.GetFullPath(file).StartsWith(Path.GetFullPath(dir).TrimEnd('\\') + @"\",
                                      StringComparison.OrdinalIgnoreCase);
}

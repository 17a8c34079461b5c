using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Dordenor.Setup;

/// <summary>
/// The one row for DORDENOR in Windows Settings &gt; Apps &gt; Installed apps for the current
/// user. It is not a copy of the same row for each Revit year — HKEY_CURRENT_USER is one per
/// signed-in user, so a firm running 2025 and 2026 has one entry, not "DORDENOR 2025" and
/// "DORDENOR 2026".
/// </summary>
sealed class RegistryUninstallEntry : IUninstallEntry {
  readonly string keyPath;

  /// <summary>
  /// The key name is appended as given, so it must not start with a backslash or it would leave the
  /// Uninstall key.
  /// </summary>
  public RegistryUninstallEntry(string keyName) =>
    keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + keyName;

  public string Where => @"HKEY_CURRENT_USER\" + keyPath;

  public void Write(IReadOnlyList<EntryValue> values) {
    // CreateSubKey opens the key when it already exists, so a reinstall overwrites values in
    // place; values from an older build that this list no longer holds stay.
    using var key = Registry.CurrentUser.CreateSubKey(keyPath, writable: true)
                    ?? throw new System.InvalidOperationException("Could not write " + Where);
    foreach (var v in values) key.SetValue(v.Name, v.Value, v.Kind);
  }

  public bool Exists() {
    using var key = Registry.CurrentUser.OpenSubKey(keyPath);
    return key != null;
  }

  /// <summary>
  /// Deleting a key that is already gone is not an error, so removal can be run twice.
  /// </summary>
  public void Delete() => Registry.CurrentUser.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
}

/// <summary>Writes the entry's values to a text file instead of the registry, so the
/// test harness can read them back without touching the real registry.</summary>
sealed class FileUninstallEntry : IUninstallEntry {
  readonly string file;
  readonly string keyName;

  public FileUninstallEntry(string file, string keyName) { this.file = file; this.keyName = keyName; }

  public string Where => file;

  public void Write(IReadOnlyList<EntryValue> values) {
    var sb = new StringBuilder();
    // The header mirrors a .reg section so the file reads like the real key; the entry always
    // lands under the Uninstall key whatever the file path is.
    sb.Append(@"[HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\")
      .Append(keyName).Append("]\r\n");
    foreach (var v in values)
      sb.Append(v.Name).Append(" (").Append(v.Kind == RegistryValueKind.DWord ? "REG_DWORD" : "REG_SZ")
        .Append(") = ").Append(v.Value).Append("\r\n");
    // The file name is known to have a folder, so the null-forgiving operator is used.
    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
    File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
  }

  public bool Exists() => File.Exists(file);

  /// <summary>
  /// The registry folder is removed only once it is empty, so deleting one entry leaves the file of
  /// another entry in place.
  /// </summary>
  public void Delete() {
    if (File.Exists(file)) File.Delete(file);
    string dir = Path.GetDirectoryName(file);
    if (dir != null && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
      Directory.Delete(dir);
  }
}

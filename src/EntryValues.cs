using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Dordenor.Setup;

/// <summary>One value in our Programs and Features entry.</summary>
sealed record EntryValue(string Name, RegistryValueKind Kind, object Value);

/// <summary>The values are pure — the test harness checks them without a registry.</summary>
static class EntryValues {
  /// <summary>
  /// installedYears is written as "2025;2026", or as an empty string when no year got the tab.
  /// </summary>
  public static IReadOnlyList<EntryValue> For(SetupPaths p, IReadOnlyList<int> installedYears, long bytes) {
    string exe = p.InstalledExe;
    // The silent copies pass the test root token, so a harness uninstall never reaches the
    // real HKEY_CURRENT_USER even if the path has gone stale.
    string rootToken = p.TestRoot == null ? "" : " /testroot \"" + p.TestRoot + "\"";
    // Windows counts this in 1024-byte units; capped so it fits in a DWORD value.
    int kb = (int)Math.Min(int.MaxValue, Math.Ceiling(bytes / 1024.0));
    // Both uninstall commands quote the exe path, since the install folder sits under the user
    // profile and that path can contain spaces.
    return new[] {
      new EntryValue("DisplayName",          RegistryValueKind.String, SetupPaths.ProductName),
      new EntryValue("DisplayVersion",       RegistryValueKind.String, SetupPaths.Version),
      new EntryValue("Publisher",            RegistryValueKind.String, SetupPaths.Publisher),
      new EntryValue("InstallLocation",      RegistryValueKind.String, p.InstallDir),
      new EntryValue("DisplayIcon",          RegistryValueKind.String, exe),
      new EntryValue("UninstallString",      RegistryValueKind.String, "\"" + exe + "\" /uninstall" + rootToken),
      new EntryValue("QuietUninstallString", RegistryValueKind.String, "\"" + exe + "\" /uninstall /silent" + rootToken),
      new EntryValue("NoModify",             RegistryValueKind.DWord, 1),
      new EntryValue("NoRepair",             RegistryValueKind.DWord, 1),
      new EntryValue("EstimatedSize",        RegistryValueKind.DWord, kb),
      // Which Revit years actually got the tab.
      new EntryValue("InstalledRevit",       RegistryValueKind.String, string.Join(";", installedYears)),
    };
  }
}

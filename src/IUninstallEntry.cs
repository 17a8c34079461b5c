/*
 * Declares the contract for an uninstall entry that can be written, checked and deleted.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using Microsoft.Win32; namespace Dordenor.Setup {
    interface IUninstallEntry { string Where { get; } void Write(IReadOnlyList<EntryValue> values); bool Exists(); void Delete(); }
}

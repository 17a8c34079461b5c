using System.IO;
using System.Reflection;

namespace Dordenor.Setup;

/// <summary>One shipped file: where it was embedded, where it lands, how big it is.</summary>
internal sealed record PayloadFile(string ResourceName, string RelativePath, long Length);

/// <summary>The DORDENOR tab files, as embedded in the setup, with the path each one gets.</summary>
internal static class Payload
{
    /// <summary>The one file that marks a real tab.</summary>
    public const string MainDll = "DordenorTab.dll";

    private static readonly Assembly Asm = typeof(Payload).Assembly;

    /// <param name="year">2025 or 2026.</param>
    public static IReadOnlyList<PayloadFile> For(int year)
    {
        string prefix = "payload/" + year + "/";
        var found = new List<PayloadFile>();
        foreach (string name in Asm.GetManifestResourceNames())
        {
            // Resources are named "payload/<year>/<path>"; other years and other resources are
            // skipped.
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            string rel = name.Substring(prefix.Length).Replace('/', '\\');
            // Debug symbol files are never shipped.
            if (rel.Length == 0 || rel.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)) continue;
            // No rooted path and no empty, "." or ".." segment.
            if (Path.IsPathRooted(rel) || rel.Split('\\').Any(s => s.Length == 0 || s == "." || s == ".."))
                continue;
            using var stream = Asm.GetManifestResourceStream(name)!;
            found.Add(new PayloadFile(name, rel, stream.Length));
        }
        // Sorted so files are copied and listed in the same order on every run.
        found.Sort((a, b) => string.Compare(a.RelativePath, b.RelativePath, StringComparison.OrdinalIgnoreCase));
        return found;
    }

    /// <summary>True when the setup really has a tab for this year.</summary>
    public static bool Has(int year) =>
        For(year).Any(f => f.RelativePath.Equals(MainDll, StringComparison.OrdinalIgnoreCase));

    /// <exception cref="InvalidOperationException">The embedded resource is missing.</exception>
    public static Stream Open(PayloadFile f) =>
        Asm.GetManifestResourceStream(f.ResourceName)
        ?? throw new InvalidOperationException("Missing file inside the setup: " + f.ResourceName);
}

/*
 * Gives this installation a stable GUID that is stored in a file and created on first use.
 */
using System.IO;

namespace ObmeLor.Services;

public static class ProblemReportInstallationId
{
    private static readonly string StoragePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObmeLor", "support-installation-id");

    public static Guid GetOrCreate()
    {
        // A missing file or folder throws an IOException subtype and lands here. Content that is
        // not a GUID also falls through, and the file is rewritten with a new ID.
        try { if (Guid.TryParse(File.ReadAllText(StoragePath), out var existing)) return existing; }
        catch (IOException) { }
        var installationId = Guid.NewGuid();
        Directory.CreateDirectory(Path.GetDirectoryName(StoragePath)!);
        File.WriteAllText(StoragePath, installationId.ToString("D"));
        return installationId;
    }
}

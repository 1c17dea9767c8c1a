using System.IO;

namespace ObmeLor.Services;

public static class AppDataPaths
{
    /// <summary>
    /// CommonApplicationData\ObmeLor, which the elevated and the normal instance both resolve to
    /// the same folder.
    /// </summary>
    public static string CommonRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObmeLor");
}

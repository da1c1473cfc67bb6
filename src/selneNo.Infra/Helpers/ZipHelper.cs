using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;

namespace selneNo.Infra.Helpers;

[ExcludeFromCodeCoverage]
public static class ZipHelper
{
    /// <summary>
    /// Extracts every entry into the destination. An entry whose path would land outside it, such
    /// as "../x.exe", throws an IOException before anything is written for that entry.
    /// </summary>
    public static void ExtractZipSafely(string zipPath, string destinationFolder)
    {
        ZipFile.ExtractToDirectory(zipPath, destinationFolder, overwriteFiles: true);
    }
}

using System.IO.Compression;

namespace HTTPProtocol.Helpers;

public static class ZipHelper
{
    /// <summary>
    /// Writes a zip holding each file (Item2) under its folder (Item1), whose backslashes become
    /// the zip's separators.
    /// </summary>
    public static void CompressFolders(List<Tuple<string, string>> files, string zipPath)
    {
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (folder, file) in files)
            zip.CreateEntryFromFile(file, $"{folder.Replace('\\', '/')}/{Path.GetFileName(file)}");
    }
}

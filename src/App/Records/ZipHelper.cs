/*
 * Thin wrappers over System.IO.Compression that zip a whole directory, unpack an archive into a
 * directory, or build an archive that holds one file under a chosen entry name.
 */
using System.IO.Compression;

namespace App.Records;

/// <summary>
/// Explodes and compresses folders and archives.
/// </summary>
public static class ZipHelper
{
    public static void CreateZip(string sourcePath, string destinationPath)
	{
		ZipFile.CreateFromDirectory(sourcePath, destinationPath);
    }

    public static void ExtractZip(string sourcePath, string destinationPath)
	{
		ZipFile.ExtractToDirectory(sourcePath, destinationPath);
    }

    /// <summary>
    /// FileMode.Create overwrites any existing file at outputPath, and inputPath is stored as the
    /// single entry archiveName.
    /// </summary>
    public static void CreateZipWithEntry(string inputPath, string archiveName, string outputPath)
	{
		using FileStream from = new(outputPath, FileMode.Create);
        using ZipArchive compressed = new(from, ZipArchiveMode.Create);
        compressed.CreateEntryFromFile(inputPath, archiveName);
		compressed.Dispose();
        from.Dispose();
    }
}

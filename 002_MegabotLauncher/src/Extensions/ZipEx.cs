/*
 * Thin helpers over System.IO.Compression for zipping a folder, zipping a chosen list of files,
 * and extracting an archive.
 */
using System.IO;
using System.IO.Compression;

namespace Megabot.Launcher.Extensions
{
    public class ZipEx
    {
        public static void Zip(string folderPath, string archivePath, CompressionLevel compressionLevel, bool includeBaseRootDirectory = false)
            => ZipFile.CreateFromDirectory(folderPath, archivePath, compressionLevel, includeBaseRootDirectory);

        public static void Zip(string[] files, string archivePath)
        {
            // A null or empty list returns early, so no archive file is created.
            if (files == null || files.Length == 0)
                return;

            using (var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
            {
                foreach (var path in files)
                {
                    var file = new FileInfo(path);
                    // Entries use only the file name, so folder structure is flattened into the
                    // archive root.
                    archive.CreateEntryFromFile(file.FullName, file.Name);
                }
            }
        }

        public static void Unzip(string archivePath, string destinationFolderPath)
            => ZipFile.ExtractToDirectory(archivePath, destinationFolderPath);
    }
}

/*
 * Wraps System.IO.Compression helpers for zipping a folder, adding chosen files to an archive, and
 * extracting one.
 */
using System.IO;
using System.IO.Compression;
using Humanlights.Extensions;

namespace Megabot.Launcher.Extensions
{
	public class ZipEx
	{
		public static void Zip (string folderPath, string archivePath, CompressionLevel compressionLevel, bool includeBaseRootDirectory = false)
		{
			System.IO.Compression.ZipFile.CreateFromDirectory(folderPath, archivePath, compressionLevel, includeBaseRootDirectory);
		}
		public static void Zip (string[] files, string archivePath)
		{
			if (files == null || files.Length == 0)
				return;
			// Update mode creates the archive if it is missing and otherwise adds to it. Entries
			// are named by file name only, so two files with the same name in different folders
			// give duplicate entry names.
			using (ZipArchive archive = ZipFile.Open(archivePath, ZipArchiveMode.Update))
			{
				foreach (var file in files)
				{
					FileInfo fInfo = new FileInfo(file);
					archive.CreateEntryFromFile(fInfo.FullName, fInfo.Name);
				}
			}
		}
		public static void Unzip (string archivePath, string destinationFolderPath)
		{
			// This two-argument overload does not overwrite files that already exist in the
			// destination.
			ZipFile.ExtractToDirectory(archivePath, destinationFolderPath);
		}
	}
}

// Replacement for the 7-Zip plugin's `lzma` class (the members SevenZipManager calls), handing the work to
// the SharpCompress package: reads a .7z archive from bytes, lists its files, extracts one or all of them.
#pragma warning disable CS8981 // the plugin's class name is lower-case
using System;
using System.Collections.Generic;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;

public class lzma
{
	// The file names (with their folder path inside the archive) listed by get7zInfo; folders are left out.
	public static List<string> ninfo = new List<string>();

	// Fills ninfo from the archive in fileBuffer (or at filePath) and returns the total uncompressed size
	// of its files; 0 or less when the archive cannot be read.
	public static long get7zInfo(string filePath, string tempPath, byte[] fileBuffer)
	{
		ninfo.Clear();
		try
		{
			using (SevenZipArchive archive = Open(filePath, fileBuffer))
			{
				long total = 0;
				foreach (SevenZipArchiveEntry entry in archive.Entries)
				{
					if (entry.IsDirectory)
						continue;
					ninfo.Add(entry.Key.Replace('\\', '/'));
					total += entry.Size;
				}
				return total;
			}
		}
		catch (Exception e) when (IsArchiveError(e))
		{
			ninfo.Clear();
			return -1;
		}
	}

	// Extracts the archive's files (or only `entry`) into extractionPath; fullPaths keeps their folders.
	// progress[0] counts the files extracted so far. Returns 1 on success, a negative code on failure.
	public static int doDecompress7zip(string filePath, string extractionPath, int[] progress, bool largeFiles = false, bool fullPaths = false, string entry = null, byte[] fileBuffer = null)
	{
		if (string.IsNullOrEmpty(entry))
			entry = null;
		try
		{
			Directory.CreateDirectory(extractionPath);
			using (SevenZipArchive archive = Open(filePath, fileBuffer))
			{
				var options = new ExtractionOptions { ExtractFullPath = fullPaths, Overwrite = true };
				bool found = false;
				foreach (SevenZipArchiveEntry e in archive.Entries)
				{
					if (e.IsDirectory)
						continue;
					if (entry != null && e.Key.Replace('\\', '/') != entry)
						continue;
					e.WriteToDirectory(extractionPath, options);
					found = true;
					if (progress != null && progress.Length > 0)
						progress[0]++;
				}
				return found ? 1 : -3;
			}
		}
		catch (Exception e) when (IsArchiveError(e))
		{
			return -2;
		}
	}

	static SevenZipArchive Open(string filePath, byte[] fileBuffer)
	{
		Stream stream = fileBuffer != null ? new MemoryStream(fileBuffer, false) : File.OpenRead(filePath);
		return SevenZipArchive.Open(stream, new SharpCompress.Readers.ReaderOptions { LeaveStreamOpen = false });
	}

	static bool IsArchiveError(Exception e)
		=> e is IOException || e is InvalidOperationException || e is ArgumentException || e is NotSupportedException
			|| e is UnauthorizedAccessException || e is SharpCompressException || e is IndexOutOfRangeException;
}

/*
 * Lists the files in one folder that match a search pattern, without searching subfolders, sorted
 * by creation time; a missing folder gives an empty list rather than an exception.
 */
using ELDADEXRealTimeResponseData;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ELDADEXRealTimeResponseConsole.Data
{
	class Files
	{
		public static List<ELDADEXEvent> GetELDADEXEvents(string path, string filter)
		{
			List<ELDADEXEvent> FileList = new List<ELDADEXEvent>();
			if (Directory.Exists(path))
			{
				// Oldest first, so events are built in the order their files were created, each
				// from the full path with UTF-8 encoding.
				foreach (var file in Directory.EnumerateFiles(path, filter, SearchOption.TopDirectoryOnly).OrderBy(d => new FileInfo(d).CreationTime)) { FileList.Add(new ELDADEXEvent(file, Encoding.UTF8, null, null)); }
			}
			return FileList;
		}

		public static List<string> GetELDADEXJobFiles(string path, string filter)
		{
			List<string> FileList = new List<string>();
			if (Directory.Exists(path))
			{
				// Newest first, the reverse of the event order; only the full path strings are
				// returned.
				foreach (var file in Directory.EnumerateFiles(path, filter, SearchOption.TopDirectoryOnly).OrderByDescending(d => new FileInfo(d).CreationTime)) { FileList.Add(file); }
			}
			return FileList;
		}

		public static List<FileInfo> GetTextFiles(string path, string filter)
		{
			List<FileInfo> FileList = new List<FileInfo>();
			if (Directory.Exists(path))
			{
				// Same newest-first order as the job files, but each entry is returned as a
				// FileInfo instead of a path string.
				foreach (string file in Directory.EnumerateFiles(path, filter, SearchOption.TopDirectoryOnly).OrderByDescending(d => new FileInfo(d).CreationTime)) { FileList.Add(new FileInfo(file)); }
			}
			return FileList;
		}
	}
}

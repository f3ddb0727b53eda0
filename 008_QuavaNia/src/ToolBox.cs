using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace QuavaNia
{
    public static class ToolBox
    {
        public static string CreateUniqueId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Cuts the extension off the end of the name; a name not ending in it is returned as it is.
        /// </summary>
        public static string RemoveFileExtension(string fileName, string extension)
        {
            if (!string.IsNullOrEmpty(extension) && fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                return fileName.Substring(0, fileName.Length - extension.Length);
            }
            return fileName;
        }

        public static void CreateDirectories(string[] paths)
        {
            foreach (string path in paths.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// The path itself while no file or folder holds it, else the first free "name (n).ext".
        /// </summary>
        public static string GetFilenameWithCounter(string path)
        {
            string directory = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            string candidate = path;
            for (int counter = 1; File.Exists(candidate) || Directory.Exists(candidate); counter++)
            {
                candidate = Path.Combine(directory, $"{name} ({counter}){extension}");
            }
            return candidate;
        }

        /// <summary>
        /// The files of the folder matching the pattern, oldest first; none for a missing folder.
        /// </summary>
        public static FileInfo[] GetFiles(string path, string searchPattern)
        {
            DirectoryInfo directory = new DirectoryInfo(path);
            if (!directory.Exists)
            {
                return new FileInfo[0];
            }
            return directory.GetFiles(searchPattern).OrderBy(f => f.CreationTimeUtc).ThenBy(f => f.Name).ToArray();
        }

        public static string ToJsonString(object data)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(data.GetType());
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, data);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// The text inside the first such element, e.g. "title" for &lt;title&gt;; null when there is none.
        /// </summary>
        public static string ParseHTMLElement(string html, string element)
        {
            Match match = Regex.Match(html ?? "", $"<{element}(\\s[^>]*)?>(.*?)</{element}\\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? match.Groups[2].Value.Trim() : null;
        }

        /// <summary>
        /// Off and a blank address always pass; "*@domain" stands for every address of a domain.
        /// </summary>
        public static bool ValidateEMailAddress(string address, EmailValidationLevel level)
        {
            if (level == EmailValidationLevel.Off || string.IsNullOrWhiteSpace(address))
            {
                return true;
            }
            return Regex.IsMatch(address.Trim(), @"^([A-Za-z0-9!#$%&'+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'+/=?^_`{|}~-]+)*|\*)@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}$");
        }

        /// <summary>
        /// The characters of the name that a file name may not hold, joined by the separator; null when none.
        /// </summary>
        public static string GetInvalidFilenameCharacters(string fileName, string separator)
        {
            char[] invalid = Path.GetInvalidFileNameChars().Union(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();
            string[] found = (fileName ?? "").Where(c => invalid.Contains(c)).Distinct().Select(c => c.ToString()).ToArray();
            return found.Length == 0 ? null : string.Join(separator, found);
        }

        /// <summary>
        /// Opens the file with the application registered for its type, else for the fallback extension's type.
        /// </summary>
        public static void OpenFileWithAssociatedApplication(FileInfo file, string fallbackExtension)
        {
            try
            {
                Process.Start(new ProcessStartInfo(file.FullName) { UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                string copy = Path.Combine(Path.GetTempPath(), RemoveFileExtension(file.Name, file.Extension) + fallbackExtension);
                file.CopyTo(copy, true);
                Process.Start(new ProcessStartInfo(copy) { UseShellExecute = true });
            }
        }
    }
}

// Stand-in for the mail host behind the EWS Managed API and Microsoft Graph: a mailbox store on disk
// (root in MAILBOX_STORE; a folder per mailbox address, mail folders as subfolders, one .eml file per message).
// Compiled into both stand-in assemblies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MailboxStore
{
    internal static class Store
    {
        public const string ReadHeader = "X-Read";

        // The well-known folders' names in a mailbox, by their EWS or Graph name; "" is the mailbox root.
        public static readonly Dictionary<string, string> WellKnownFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        { ["msgfolderroot"] = "", ["inbox"] = "Inbox", ["deleteditems"] = "Deleted Items", ["drafts"] = "Drafts", ["junkemail"] = "Junk Email", ["sentitems"] = "Sent Items" };

        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("MAILBOX_STORE");
                if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("MAILBOX_STORE is not set.");
                if (!Directory.Exists(root)) throw new DirectoryNotFoundException($"Mailbox store {root} does not exist.");
                return Path.GetFullPath(root);
            }
        }

        // Folder names compare without case, as on the mail host.
        private static string Child(string dir, string name) =>
            Directory.Exists(Path.Combine(dir, name)) ? Path.Combine(dir, name)
            : Directory.GetDirectories(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase));

        public static bool MailboxExists(string address) => !string.IsNullOrWhiteSpace(address) && Child(Root, address.Trim()) != null;

        public static string MailboxPath(string address) =>
            (string.IsNullOrWhiteSpace(address) ? null : Child(Root, address.Trim())) ?? throw new DirectoryNotFoundException($"Mailbox {address} does not exist.");

        public static string FolderPath(string address, string relativeFolder)
        {
            string path = MailboxPath(address);
            foreach (string part in (relativeFolder ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                path = Child(path, part) ?? throw new DirectoryNotFoundException($"Folder {relativeFolder} does not exist in mailbox {address}.");
            }
            return path;
        }

        public static string[] ChildFolders(string folderPath) => Directory.GetDirectories(folderPath).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToArray();

        public static string[] AllFolders(string folderPath) => ChildFolders(folderPath).SelectMany(d => new[] { d }.Concat(AllFolders(d))).ToArray();

        // The mailbox address of a folder or message path.
        public static string AddressOf(string path) => Relative(path).Split('/')[0];

        // A folder's path below its mailbox, "" for the mailbox root.
        public static string RelativeFolder(string folderPath)
        {
            string rel = Relative(folderPath);
            int i = rel.IndexOf('/');
            return i < 0 ? "" : rel.Substring(i + 1);
        }

        private static string Relative(string path)
        {
            string root = Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(root, StringComparison.Ordinal)) throw new ArgumentException($"{path} is not in the mailbox store.");
            return full.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/').TrimEnd('/');
        }

        public static string FolderId(string folderPath) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(Relative(folderPath))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static string PathFromId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Empty id.");
            string b64 = id.Replace('-', '+').Replace('_', '/');
            string rel = Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')));
            return Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        public static StoredMessage[] Messages(string folderPath) =>
            Directory.GetFiles(folderPath, "*.eml").OrderBy(f => f, StringComparer.Ordinal).Select(Load).ToArray();

        public static StoredMessage[] FindByMessageId(string address, string internetMessageId)
        {
            string root = MailboxPath(address);
            string wanted = (internetMessageId ?? "").Trim().Trim('<', '>');
            return new[] { root }.Concat(AllFolders(root)).SelectMany(Messages)
                .Where(m => m.MessageId.Trim().Trim('<', '>') == wanted).ToArray();
        }

        public static StoredMessage Load(string filePath) => new StoredMessage(filePath);

        /// <summary>
        /// Only addresses with a mailbox folder in this store get a copy. Any other recipient is
        /// skipped with no error or bounce, whereas a real mail host would route the mail on or
        /// report it as undeliverable.
        /// </summary>
        public static void Send(string from, string[] to, string subject, string body, bool html, bool saveToSentItems)
        {
            string domain = (from ?? "").Contains("@") ? from.Substring(from.IndexOf('@') + 1) : "localhost";
            string text = $"Message-ID: <{Guid.NewGuid():N}@{domain}>\r\nDate: {DateTime.UtcNow:r}\r\nFrom: {from}\r\nTo: {string.Join(", ", to)}\r\n"
                + $"Subject: {subject}\r\nContent-Type: text/{(html ? "html" : "plain")}; charset=utf-8\r\n";
            if (saveToSentItems && MailboxExists(from))
            {
                Write(FolderPath(from, "Sent Items"), text + ReadHeader + ": true\r\n\r\n" + body);
            }
            foreach (string address in to.Where(MailboxExists))
            {
                Write(FolderPath(address, "Inbox"), text + "\r\n" + body);
            }
        }

        private static void Write(string folderPath, string text) =>
            File.WriteAllText(Path.Combine(folderPath, Guid.NewGuid().ToString("N") + ".eml"), text, new UTF8Encoding(false));
    }

    internal class StoredMessage
    {
        public string FilePath { get; }
        public string Id => Store.FolderId(FilePath);
        public string FolderPath => Path.GetDirectoryName(FilePath);
        public string MessageId => Header("Message-ID");
        public string Subject => Header("Subject");
        public string From => Addresses(Header("From")).FirstOrDefault() ?? "";
        public string[] To => Addresses(Header("To"));
        public DateTime Date => DateTimeOffset.TryParse(Header("Date").Replace("GMT", "+00:00"), out DateTimeOffset d) ? d.UtcDateTime : Created;
        public DateTime Created => File.GetCreationTimeUtc(FilePath);
        public bool IsRead => string.Equals(Header(Store.ReadHeader).Trim(), "true", StringComparison.OrdinalIgnoreCase);
        public bool Html => Header("Content-Type").IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0;
        public string Body { get; private set; }

        private List<string> headerLines = new List<string>();

        public StoredMessage(string filePath)
        {
            if (!File.Exists(filePath)) throw new FileNotFoundException($"Message {filePath} does not exist.", filePath);
            FilePath = Path.GetFullPath(filePath);
            string text = File.ReadAllText(FilePath).Replace("\r\n", "\n");
            int end = text.IndexOf("\n\n", StringComparison.Ordinal);
            foreach (string line in (end < 0 ? text : text.Substring(0, end)).Split('\n'))
            {
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && headerLines.Count > 0) headerLines[headerLines.Count - 1] += " " + line.Trim();
                else if (line.Length > 0) headerLines.Add(line);
            }
            Body = end < 0 ? "" : text.Substring(end + 2);
        }

        public string Header(string name) =>
            headerLines.Where(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(name.Length + 1).Trim()).FirstOrDefault() ?? "";

        private static string[] Addresses(string value) =>
            value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Contains("<") ? a.Substring(a.IndexOf('<') + 1).TrimEnd(' ', '>') : a.Trim()).Where(a => a.Length > 0).ToArray();

        public void SetRead(bool read)
        {
            headerLines.RemoveAll(l => l.StartsWith(Store.ReadHeader + ":", StringComparison.OrdinalIgnoreCase));
            headerLines.Add($"{Store.ReadHeader}: {(read ? "true" : "false")}");
            File.WriteAllText(FilePath, string.Join("\r\n", headerLines) + "\r\n\r\n" + Body, new UTF8Encoding(false));
        }

        public StoredMessage MoveTo(string folderPath)
        {
            if (!Directory.Exists(folderPath)) throw new DirectoryNotFoundException($"Folder {folderPath} does not exist.");
            string target = Path.Combine(folderPath, Path.GetFileName(FilePath));
            if (File.Exists(target)) target = Path.Combine(folderPath, Guid.NewGuid().ToString("N") + ".eml");
            File.Move(FilePath, target);
            return new StoredMessage(target);
        }

        public void Delete() => File.Delete(FilePath);
    }
}

/*
 * Loads and saves the application's Configuration object as XML, builds a default configuration in
 * memory, lays out the working folder tree under one data folder, and copies the config file into
 * a backup folder. ELDADEXConfiguration and the path properties are the shared state.
 * CreateDirectories fills the blank paths and ConfigFileName. The parameterless Read, Write,
 * DefaultConfig and BackupConfigFile all depend on ConfigFileName being set that way or directly.
 * Read and Write report failures through ResultSet codes instead of throwing.
 */
using QuavaNia;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
namespace ELDADEXRealTimeResponseData.Config
{
	public class BaseConfig : Data.BaseObject
	{
		/// <summary>
		/// Folder name that CreateDirectories appends to a caller's base path to form AppDataPath.
		/// </summary>
		private const string mainDataFolder = "ELDADEXRealTimeResponse";
		public Configuration ELDADEXConfiguration { get; set; }
		/// <summary>
		/// Written only by Read, so it reflects the last read attempt; Write and DefaultConfig
		/// leave it unchanged.
		/// </summary>
		private bool validConfigRead = false;
		public bool ValidConfigRead { get { return validConfigRead; } }
		public string AppDataPath { get; set; }
		public string QueuePath { get; set; }
		public string LogPath { get; set; }
		public string ErrorPath { get; set; }
		public string DataPath { get; set; }
		public string RetryPath { get; set; }
		public string DigestPath { get; set; }
		public string TemplatePath { get; set; }
		public string ConfigBackupPath { get; set; }
		public string ConfigFileName { get; set; }
		public BaseConfig() : this(null) { }
		/// <summary>
		/// Read does not store the name it is given, so ConfigFileName stays null here. The default
		/// constructor reads with null, which gives FileNameError and an empty Configuration. Until
		/// ConfigFileName is set, the parameterless Read and Write return FileNameError.
		/// </summary>
		public BaseConfig(string fileName) { Read(fileName); }
		public ResultSet Read() { return Read(ConfigFileName); }
		/// <summary>
		/// Always replaces ELDADEXConfiguration with a fresh Configuration before reading, so a failed
		/// read leaves defaults rather than the previous settings. ValidConfigRead follows the
		/// result of the last call.
		/// </summary>
		public ResultSet Read(string fileName)
		{
			ResultSet resultSet = new ResultSet();
			ELDADEXConfiguration = new Configuration();
			if (!string.IsNullOrWhiteSpace(fileName))
			{
				if (File.Exists(fileName))
				{
					try
					{
						XmlSerializer xmlSerializer = new XmlSerializer(typeof(Configuration));
						// The using block closes the reader even when Deserialize throws, so the
						// catch below never leaves the file open.
						using (XmlTextReader xmlReader = new XmlTextReader(fileName))
							ELDADEXConfiguration = (Configuration)xmlSerializer.Deserialize(xmlReader);
						resultSet.ReturnCode = ResultSet.ReturnCodes.OK;
					}
					catch (Exception ex) { resultSet.ReturnCode = ResultSet.ReturnCodes.XMLDeserializationError; resultSet.LastException = ex; }
				}
				else resultSet.ReturnCode = ResultSet.ReturnCodes.FileNotFound;
			}
			else resultSet.ReturnCode = ResultSet.ReturnCodes.FileNameError;
			validConfigRead = resultSet.IsOK;
			return resultSet;
		}
		/// <summary>
		/// With writeToTempFile the target becomes a sibling with a tilde prefix, e.g.
		/// C:\App\cfg.xml is written to C:\App\~cfg.xml, leaving the real file untouched.
		/// </summary>
		public ResultSet Write(bool writeToTempFile = false) { return Write(ConfigFileName, writeToTempFile); }
		public ResultSet Write(string fileName, bool writeToTempFile = false)
		{
			// BuildTempFileName runs before the blank check, so a null or empty name throws from
			// FileInfo instead of returning FileNameError.
			if (writeToTempFile) fileName = BuildTempFileName(fileName);
			ResultSet resultSet = new ResultSet();
			if (!string.IsNullOrWhiteSpace(fileName))
			{
				try
				{
					// XmlTextWriter creates or truncates the file; any exception from opening or
					// serializing is reported as XMLSerializationError with the exception
					// attached.
					using (XmlTextWriter xmlWriter = new XmlTextWriter(fileName, Encoding.UTF8))
					{
						XmlSerializer xmlSerializer = new XmlSerializer(typeof(Configuration));
						xmlSerializer.Serialize(xmlWriter, ELDADEXConfiguration);
					}
					resultSet.ReturnCode = ResultSet.ReturnCodes.OK;
				}
				catch (Exception ex) { resultSet.ReturnCode = ResultSet.ReturnCodes.XMLSerializationError; resultSet.LastException = ex; }
			}
			else resultSet.ReturnCode = ResultSet.ReturnCodes.FileNameError;
			return resultSet;
		}
		public void DefaultConfig() { DefaultConfig(ConfigFileName); }
		/// <summary>
		/// Replaces the whole configuration and ConfigFileName in memory only; nothing is written
		/// to disk and ValidConfigRead is not changed. The parameterless overload passes
		/// ConfigFileName back in, so only the settings are reset.
		/// </summary>
		public void DefaultConfig(string fileName)
		{
			ConfigFileName = fileName;
			ELDADEXConfiguration = new Configuration();
			ELDADEXConfiguration.ApplicationLogLevel = LogLevel.Information;
			ELDADEXConfiguration.WindowsEventLogLevel = LogLevel.Error;
			ELDADEXConfiguration.LogRetentionTime = 30;
			ELDADEXConfiguration.DataRetentionTime = 30;

			ServerConnection dravotecConnection = new ServerConnection();
			Credential dravotecCredential = new Credential();
			// Only the Dravotec credential gets an explicit empty id; the Exchange credential
			// keeps whatever Credential's constructor sets.
			dravotecCredential.DecryptedId = "";
			dravotecConnection.Credential = dravotecCredential;
			dravotecConnection.Url = "wss://events.mailsecurity.example/email/siem/v1/websocket?channel=default";
			dravotecConnection.Port = 443;
			ELDADEXConfiguration.DravotecWebService = dravotecConnection;
			ExchangeConnection exchangeServer = new ExchangeConnection();
			Credential exchangeCredential = new Credential();
			exchangeServer.Version = ExchangeVersion.GraphApi;
			exchangeServer.Credential = exchangeCredential;
			exchangeServer.Port = 25;
			// The default has exactly one Exchange connection, using the Graph API version and
			// port 25, and one rule, the move-to-junk preset from Rule.GetDefaultRule.
			ELDADEXConfiguration.ExchangeServers = new ExchangeConnection[] { exchangeServer };
			ELDADEXConfiguration.Rules = new Rule[] { Rule.GetDefaultRule() };
		}
		public bool CreateDirectories() { return CreateDirectories(null); }
		/// <summary>
		/// Without a base path the AppDataPath set before is kept. Returns false in every case;
		/// success is shown only by the path properties.
		/// </summary>
		public bool CreateDirectories(string baseDataPath)
		{
			// The backslash added here is removed again below, so a normal path passes through
			// unchanged. An empty string becomes a single backslash, passes the blank check, and
			// ends as the bare relative folder name.
			if (baseDataPath != null) baseDataPath += "\\";
			bool returnValue = false;
			if (!string.IsNullOrWhiteSpace(baseDataPath))
			{
				// Trailing backslash weg
				if (baseDataPath.Substring(baseDataPath.Length - 1, 1) == "\\") baseDataPath = baseDataPath.Substring(0, baseDataPath.Length - 1);
				// The fixed folder name is appended only once: "C:\Data" gives
				// "C:\Data\ELDADEXRealTimeResponse", and a path already ending in it is kept.
				if (Path.GetFileName(baseDataPath) != mainDataFolder) baseDataPath = Path.Combine(baseDataPath, mainDataFolder);
				AppDataPath = baseDataPath;
			}
			if (!string.IsNullOrWhiteSpace(AppDataPath))
				if (!Directory.Exists(AppDataPath))
					Directory.CreateDirectory(AppDataPath);
			// Directory.Exists is false for a null path, so when no AppDataPath is known none of
			// the paths are filled.
			if (Directory.Exists(AppDataPath))
			{
				// Only blank paths are filled, so paths assigned earlier survive, and a second
				// call with another base keeps the earlier subfolders.
				if (string.IsNullOrWhiteSpace(LogPath)) LogPath = Path.Combine(AppDataPath, "Logs");
				if (string.IsNullOrWhiteSpace(DataPath)) DataPath = Path.Combine(AppDataPath, "Data");
				if (string.IsNullOrWhiteSpace(QueuePath)) QueuePath = Path.Combine(AppDataPath, "Queue");
				if (string.IsNullOrWhiteSpace(ErrorPath)) ErrorPath = Path.Combine(AppDataPath, "Errors");
				if (string.IsNullOrWhiteSpace(RetryPath)) RetryPath = Path.Combine(AppDataPath, "Retries");
				if (string.IsNullOrWhiteSpace(DigestPath)) DigestPath = Path.Combine(AppDataPath, "Digest");
				if (string.IsNullOrWhiteSpace(TemplatePath)) TemplatePath = Path.Combine(AppDataPath, "Templates");
				if (string.IsNullOrWhiteSpace(ConfigBackupPath)) ConfigBackupPath = Path.Combine(AppDataPath, "ConfigBackup");
				ToolBox.CreateDirectories(new string[] { QueuePath, LogPath, DataPath, RetryPath, DigestPath, ConfigBackupPath, ErrorPath });
				if (string.IsNullOrWhiteSpace(ConfigFileName)) ConfigFileName = Path.Combine(AppDataPath, "ELDADEXRealTimeResponseConfig.xml");
			}
			return returnValue;
		}
		/// <summary>
		/// Returns false when either name is blank or the source file is missing. Up to three
		/// copies are tried, each to a name from ToolBox.GetFilenameWithCounter. The first two
		/// failures wait 500 ms each, and the third gives up with false.
		/// </summary>
		public bool BackupConfigFile()
		{
			if (string.IsNullOrWhiteSpace(ConfigFileName) || string.IsNullOrWhiteSpace(ConfigBackupPath) || !File.Exists(ConfigFileName)) return false;
			FileInfo configInfo = new FileInfo(ConfigFileName);
			string destFilename = Path.Combine(ConfigBackupPath, configInfo.Name);
			bool retry = true;
			int tries = 0;
			while (retry)
			{
				tries++;
				string filename = ToolBox.GetFilenameWithCounter(destFilename);
				try { File.Copy(ConfigFileName, filename); retry = false; }
				catch (Exception)
				{
					if (tries <= 2) Thread.Sleep(500); else return false;
				}
			}
			return true;
		}
		public static string BuildTempFileName(string fileName)
		{
			// let's create a hidden temp filename from the destination filename and write it to the temp file
			FileInfo fileInfo = new FileInfo(fileName);
			// Example: C:\App\cfg.xml becomes C:\App\~cfg.xml. FileInfo resolves a relative name
			// against the current directory, so the result is always absolute.
			string tempFileName = string.Format("~{0}", fileInfo.Name);
			return Path.Combine(fileInfo.DirectoryName, tempFileName);
		}
	}
}

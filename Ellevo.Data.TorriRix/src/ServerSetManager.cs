using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// Read-only provider for server sets used to log in to TorriRix.
	/// </summary>
	public class ServerSetManager
	{
		// Methods...

		public static bool TryLoadFromAppData(out ServerSetManager serverSetManager)
		{
			serverSetManager = LoadFromUsersFolder();
			return serverSetManager != null;
		}

		public static bool TryLoadLastUsedServerSet(out ServerSet serverSet)
		{
			ServerSetManager serverSetManager;
			if (TryLoadFromAppData(out serverSetManager))
			{
				serverSet = serverSetManager.LastUsedServerSet;
				return serverSet != null;
			}
			serverSet = null;
			return false;
		}

		public static ServerSetManager LoadFromUsersFolder()
		{
			const string configName = ServerSetsFileName;
			const string backupFileName = configName + ".backup";
			try
			{
				// Server sets are stored as an XML file in the user's Application Data folder.
				var dataFilePath = AppDataPlainTextFileStore.GetAppDataFilePath(configName);
				if (File.Exists(dataFilePath))
				{
					// BUG-23180 GetLastUsed name from file and remove the registry aspect - move forward.
					// But must remain hybrid version for backward compatible reads in case user only uses legacy builds.
					var lastUsedServerSetName = LastUsedServerSetStore.Get();
					using (var streamReader = new StreamReader(dataFilePath))
					{
						var document = XDocument.Load(streamReader);
						int? version;
						var serverSetManager = Deserialize(ServerSetSource.File, lastUsedServerSetName, document.Root, out version);
						// Create a backup on first pass with new version (if there is valid data).
						// Stay on version until user's get new build, then convert all to new version,
						// possibly losing cloud sets if any.
						if (serverSetManager != null && version != 1)
						{
							try
							{
								File.Copy(dataFilePath, AppDataPlainTextFileStore.GetAppDataFilePath(backupFileName), overwrite: true);
							}
							catch { }
						}
						return serverSetManager;
					}
				}
			}
			catch (Exception ex)
			{
				TraceExt.TraceError("ServerSetManager", "Error reading server sets: " + ex);
			}
			return null; // depends on caller's context
		}

		public static void SaveLastUsedSetName(string lastUsedSetName)
		{
			// Called when a non-Empty server set is logged in.
			// BUG-23180 Remove registry aspect - move forward.
			LastUsedServerSetStore.TrySet(lastUsedSetName); // not fail on null or exception
		}

		public bool TryGetServerSet(string serverSetName, out ServerSet serverSet)
		{
			if (serverSetName == null)
			{
				throw new ArgumentNullException("serverSetName");
			}
			// O(n) ok - serverSets list is small
			foreach (var set in AvailableServerSets)
			{
				if (string.Equals(serverSetName, set.Name))
				{
					serverSet = set;
					return true;
				}
			}
			serverSet = null;
			return false;
		}

		private static ServerSetManager Deserialize(ServerSetSource source, string lastUsedSetName, XElement xml, out int? version)
		{
			if (xml == null)
			{
				version = null;
				return null;
			}
			version = xml.GetAttributeAsInt("Version", true);
			var setsXml = xml.TryGetElement("AvailableServerSets", true);
			if (setsXml == null)
			{
				return null;
			}
			var lastUsedName = xml.GetElementAsString("LastUsedName", true);
			if (lastUsedName != null && version == null)
			{
				version = 1; // sanity
			}
			var list = new List<ServerSet>();
			ServerSet matchingLastUsed = null, matchingRegistryLastUsed = null;
			foreach (var xSet in setsXml.GetElements("ServerSet", true))
			{
				ServerSet serverSet;
				if (ServerSet.Deserialize(source, xSet, out serverSet))
				{
					if (string.Equals(serverSet.Name, lastUsedSetName))
					{
						matchingRegistryLastUsed = serverSet;
					}
					if (string.Equals(serverSet.Name, lastUsedName))
					{
						matchingLastUsed = serverSet;
					}
					list.Add(serverSet);
				}
			}
			// Progressively less desired/default if the name is no in found in the list
			var lastUsedMatch = matchingRegistryLastUsed ?? matchingLastUsed ?? (list.Count > 0 ? list[0] : null);
			return lastUsedMatch != null ? new ServerSetManager(lastUsedMatch.Name, list) : null;
		}

		// Construction...

		private ServerSetManager(string lastUsedSetName, IEnumerable<ServerSet> serverSets)
		{
			LastUsedSetName = lastUsedSetName;
			AvailableServerSets = serverSets != null ? serverSets.ToReadOnlyArray() : EmptyReadOnlyArray<ServerSet>.Instance;
		}

		// Members...

		public const string ServerSetsFileName = "Servers.xml";

		public ServerSet this[string serverSetName]
		{
			get
			{
				ServerSet set;
				return TryGetServerSet(serverSetName, out set) ? set : null;
			}
		}

		public int Count
		{
			get { return AvailableServerSets.Length; }
		}

		public ServerSet LastUsedServerSet
		{
			get
			{
				return string.IsNullOrEmpty(LastUsedSetName) ? null : this[LastUsedSetName];
			}
		}

		public string LastUsedSetName { get; private set; }

		public ReadOnlyArray<ServerSet> AvailableServerSets { get; private set; }

		public IEnumerable<string> AvailableServerSetNames
		{
			get
			{
				foreach (var set in AvailableServerSets)
				{
					if (!string.IsNullOrEmpty(set.Name))
					{
						yield return set.Name;
					}
				}
			}
		}
	} // ServerSetManager
}

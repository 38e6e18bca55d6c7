/*
 * Holds process-wide settings in static properties: a registry root key, a user data folder and an
 * assembly data store folder, each with a default value. Initialize may replace these values once.
 * The path helpers build file, folder and store paths from whatever values are current when they
 * run, so paths built before Initialize use the defaults. AssemblyDataStoreFolder is always
 * derived from UserDataFolder, both in its initializer and in Initialize. TraceEnvironmentData
 * writes a header of runtime and machine facts to a trace listener.
 */
using QuadeRex.Diagnostics;
using System;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Reflection;

namespace QuadeRex
{
    /// <summary>
    /// An immutable type that is used to set and access the common properties of an application
    /// that uses the framework.  These properties are applied globally so different
    /// instances of the type would just conflict with one another.
    /// </summary>
    public static class MvEnvironment
    {
        public static string RegistryRootKey { get; private set; } = "BraveTia";
        /// <summary>
        /// The default folder is named after the default registry key and sits under the user's
        /// ApplicationData special folder.
        /// </summary>
        public static string UserDataFolder { get; private set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraveTia");

        /// <summary>
        /// Static initializers run in textual order, so this relies on UserDataFolder being
        /// declared and set above it.
        /// </summary>
        public static string AssemblyDataStoreFolder { get; private set; } =
            Path.Combine(UserDataFolder, "AssemblyDataStores");

        public const string StoreExtension = ".store";
        /// <summary>
        /// Only Initialize sets this flag, and once it is set a second call throws.
        /// </summary>
        private static bool _initialized;

        public static void Initialize(string registryRootKey, string userDataFolder)
        {
            // All checks run before any assignment, so a rejected call leaves the current values
            // unchanged.
            ExceptionHelpers.ThrowIfNull(registryRootKey, "registryRootKey");
            ExceptionHelpers.ThrowIfNull(userDataFolder, "userDataFolder");
            if (_initialized) ExceptionHelpers.ThrowInvalidOperation("MvEnvironment already initialized.");

            RegistryRootKey = registryRootKey;
            UserDataFolder = userDataFolder;
            // This is recomputed from the new folder, so the store folder follows userDataFolder
            // instead of keeping the default.
            AssemblyDataStoreFolder = Path.Combine(userDataFolder, "AssemblyDataStores");
            _initialized = true;
        }

        /// <summary>Returns the path within the UserDataFolder based on the 'relativeFilePath'.</summary>
        public static string GetUserFilePath(string relativeFilePath, bool tryCreateFoldersOnPath = true)
        {
            ExceptionHelpers.ThrowIfNull(relativeFilePath, "relativeFilePath");
            string absolutePath = Path.Combine(UserDataFolder, relativeFilePath);
            // Only the parent folder is created, because the last segment is a file name. For
            // example, "logs/app.txt" creates UserDataFolder/logs.
            if (tryCreateFoldersOnPath) TryCreateFoldersOnPath(Path.GetDirectoryName(absolutePath));
            return absolutePath;
        }

        /// <summary>Returns the path within the UserDataFolder based on 'relativePath'.</summary>
        public static string GetUserFolderPath(string relativePath, bool tryCreateFoldersOnPath = true)
        {
            ExceptionHelpers.ThrowIfNull(relativePath, "relativePath");
            string absolutePath = Path.Combine(UserDataFolder, relativePath);
            // Unlike GetUserFilePath, the whole combined path is treated as a folder to create.
            if (tryCreateFoldersOnPath) TryCreateFoldersOnPath(absolutePath);
            return absolutePath;
        }

        public static string GetAssemblyStorePath(string storeName)
        {
            ExceptionHelpers.ThrowIfNull(storeName, "storeName");

            storeName = storeName.Trim();
            // For example, " cache " becomes "cache.store", and "cache.store" is left unchanged.
            // No folder is created here.
            if (!storeName.EndsWith(StoreExtension)) storeName = storeName + StoreExtension;
            string storePath = Path.Combine(AssemblyDataStoreFolder, storeName);
            return storePath;
        }

        /// <summary>
        /// Writes lines of text to the specified TextWriter that describe the current application
        /// environment.
        /// </summary>
        public static void TraceEnvironmentData(TimedTextWriterTraceListener listener,
            Assembly mainAssembly, string fullProductName)
        {
            // A failure partway through is reported with Trace.TraceError rather than thrown.
            // Lines already written stay in the log.
            try
            {
                listener.WriteLineDirect(fullProductName + " Application Log");
                listener.WriteLineDirect("--------------------------------------------------------------------");
                listener.WriteLineDirect("Time                : " + DateTimeHelpers.ToLoggingString(DateTimeOffset.Now));
                listener.WriteLineDirect("Username            : " + Environment.UserName);
                listener.WriteLineDirect("User domain name    : " + Environment.UserDomainName);
                listener.WriteLineDirect(string.Format("Executable version  : {0}", mainAssembly.GetName().Version));
                listener.WriteLineDirect(string.Format("Runtime version     : {0}", Environment.Version));
                listener.WriteLineDirect("OS version          : " + Environment.OSVersion.VersionString);
                listener.WriteLineDirect(string.Format("Is 64 bit process   : {0}", Environment.Is64BitProcess));
                listener.WriteLineDirect(string.Format("Is 64 bit OS        : {0}", Environment.Is64BitOperatingSystem));
                listener.WriteLineDirect("Current culture     : " + CultureInfo.CurrentCulture.Name);
                listener.WriteLineDirect(string.Format("PID                 : {0}", Process.GetCurrentProcess().Id));
                // Environment.WorkingSet is reported in bytes, hence the B suffix.
                listener.WriteLineDirect(string.Format("Mapped phys memory  : {0}B", Environment.WorkingSet));
                listener.WriteLineDirect(string.Format("Number of CPU cores : {0}", Environment.ProcessorCount));
                listener.WriteLineDirect("Branding            : " + fullProductName);
                listener.WriteLineDirect("=============================================================================================");
            }
            catch (Exception e)
            {
                Trace.TraceError(string.Format("Unable to trace environment data due to:{0}{1}", Environment.NewLine, e));
            }
        }

        private static void TryCreateFoldersOnPath(string folderPath)
        {
            // Creation errors are swallowed, so callers still get their path and only find a
            // missing folder when they use it.
            if (!Directory.Exists(folderPath)) { try { Directory.CreateDirectory(folderPath); } catch { } }
        }
    }
}

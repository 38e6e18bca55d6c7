/*
 * Keeps the name of the server set the client last logged into, stored as one line in an
 * application data file via AppDataPlainTextFileStore, separate from the environment name's file.
 * Get and Set surface file errors, while TryGet and TrySet catch every exception, trace it and
 * carry on.
 */
using System;
using System.Diagnostics;

using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// A store for remembering which ServerSet the client logged into last.
    /// </summary>
    public static class LastUsedServerSetStore
    {
        /// <summary>
        /// Only a file name; the store turns it into a path under the application data folder, and
        /// GetAppDataFilePath gives that path for the log messages.
        /// </summary>
        public const string FileName = @"LastUsedServerSet.txt";

        /// <exception cref="IOException">An error occurred while accessing the file.</exception>
        /// <exception cref="UnauthorizedAccessException">The current user doesn't have permission to access this file.</exception>
        public static string Get()
        {
            return AppDataPlainTextFileStore.LoadSingleLine(FileName);
        }

        /// <summary>
        /// On any exception the error is traced with the full file path and null is returned in
        /// place of a name.
        /// </summary>
        public static string TryGet()
        {
            try
            {
                return AppDataPlainTextFileStore.LoadSingleLine(FileName);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"An error occured trying to read last used Server Set name from file \"{AppDataPlainTextFileStore.GetAppDataFilePath(FileName)}\":\n  > {ex}");
                return null;
            }
        }

        /// <exception cref="IOException">An error occurred while accessing the file.</exception>
        /// <exception cref="UnauthorizedAccessException">The current user doesn't have permission to access this file.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="serverSetName"/> is <see langword="null"/>.</exception>
        public static void Set(string serverSetName)
        {
            AppDataPlainTextFileStore.Write(FileName, serverSetName);
        }

        /// <summary>
        /// Write errors, and a null name, are traced and dropped; the caller gets no signal that
        /// nothing was stored.
        /// </summary>
        public static void TrySet(string serverSetName)
        {
            try
            {
                AppDataPlainTextFileStore.Write(FileName, serverSetName);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"An error occured trying to write last used Server Set name to file \"{AppDataPlainTextFileStore.GetAppDataFilePath(FileName)}\":\n  > {ex}");
            }
        }
    }
}

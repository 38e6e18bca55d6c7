/*
 * Persists the name of the last used server environment as a single line in a file under the
 * application data folder, through AppDataPlainTextFileStore. Get and Set let I/O and permission
 * errors reach the caller. TryGet and TrySet trace any exception instead, so callers need no
 * handler of their own.
 */
using System;
using System.Diagnostics;

using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// A store for remembering which environment the client logged into last.
    /// </summary>
    public static class LastUsedServerEnvironmentStore
    {
        /// <summary>
        /// File name only; AppDataPlainTextFileStore resolves it to a full path, which the error
        /// messages also print.
        /// </summary>
        public const string FileName = @"LastUsedEnvironment.txt";

        /// <exception cref="IOException">An error occurred while accessing the file.</exception>
        /// <exception cref="UnauthorizedAccessException">The current user doesn't have permission to access this file.</exception>
        public static string Get()
        {
            return AppDataPlainTextFileStore.LoadSingleLine(FileName);
        }

        /// <summary>
        /// Any exception is traced as an error and turned into a null result; the file path in the
        /// message comes from GetAppDataFilePath.
        /// </summary>
        public static string TryGet()
        {
            try
            {
                return AppDataPlainTextFileStore.LoadSingleLine(FileName);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"An error occured trying to read last used Server Environment name from file \"{AppDataPlainTextFileStore.GetAppDataFilePath(FileName)}\":\n  > {ex}");
                return null;
            }
        }

        /// <exception cref="IOException">An error occurred while accessing the file.</exception>
        /// <exception cref="UnauthorizedAccessException">The current user doesn't have permission to access this file.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="environmentName"/> is <see langword="null"/>.</exception>
        public static void Set(string environmentName)
        {
            AppDataPlainTextFileStore.Write(FileName, environmentName);
        }

        /// <summary>
        /// Swallows every failure after tracing it, including the ArgumentNullException that Set
        /// documents for a null name, so a failed write does not reach the caller.
        /// </summary>
        public static void TrySet(string environmentName)
        {
            try
            {
                AppDataPlainTextFileStore.Write(FileName, environmentName);
            }
            catch (Exception ex)
            {
                Trace.TraceError($"An error occured trying to write last used Server Environment name to file \"{AppDataPlainTextFileStore.GetAppDataFilePath(FileName)}\":\n  > {ex}");
            }
        }
    }
}

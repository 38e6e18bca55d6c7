/*
 * Classifies paths as local or remote and finds the parent of either kind.
 */
using System;
using System.Linq;
using System.IO;

namespace Storm.Ui
{
    public static class FileUtilities
    {
        #region IsLocalPath

        /// <summary>
        /// Any path starting with "http" (case-sensitive) is remote; otherwise the string must
        /// parse as an absolute file URI, and a parse failure also counts as not local.
        /// </summary>
        public static bool IsLocalPath(string path)
        {
            if (path.StartsWith("http"))
            {
                return false;
            }

            try
            {
                return new Uri(path).IsFile;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region IsRemotePath

        public static bool IsRemotePath(string path)
        {
            return !IsLocalPath(path);
        }

        #endregion

        #region GetParentPath

        public static string GetParentPath(string path)
        {
            if (IsLocalPath(path))
            {
                return Path.GetDirectoryName(path);
            }

            var parent = new Uri(path);
            var segments = parent.Segments.Take(parent.Segments.Length - 1).ToArray();
            if (segments.Length > 0)
            {
                segments[segments.Length - 1] = segments[segments.Length - 1].TrimEnd('/');
            }
            return new UriBuilder(path) {Path = string.Concat(segments)}.Uri.AbsoluteUri;
        }

        #endregion
    }
}

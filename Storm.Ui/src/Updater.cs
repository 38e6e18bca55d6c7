/*
 * Checks a remote update location for a newer build, downloads its setup package into the folder
 * of the running assembly, and starts an external updater to install it. Both sides use a
 * Manifest.xml whose root carries a version attribute and whose setup element gives the package
 * name, size and hash. The saved local copy of that manifest is what later marks a package on disk
 * as valid. DownloadUpdates and InstallUpdates share one static lock so that an install is skipped
 * while a download runs, and failures are swallowed throughout.
 */
using System.Xml.Linq;
using QuadeRex.Collections;

namespace Storm.Ui
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    public class Updater
    {
        private readonly string _updateLocation;
        private readonly string _currentDir;
        /// <summary>
        /// Path of the saved manifest; its presence and the size and hash it lists decide whether a
        /// downloaded package counts as ready.
        /// </summary>
        private readonly string _localManifest;
        private readonly string _currentVersion;
        private static readonly string VERSION = "version";
        private static readonly string SETUP = "setup";
        private static readonly string NAME = "name";
        private static readonly string SIZE = "size";
        private static readonly string HASH = "hash";
        /// <summary>
        /// Static, so it serializes downloading and installing across every Updater instance in the
        /// process.
        /// </summary>
        private static Object _updaterLock = new Object();
        private IWebProxy _proxy;

        public Updater(string updateLocation)
        {
            _updateLocation = updateLocation;
            _currentDir = Path.GetDirectoryName(typeof(Updater).Assembly.Location);
            _localManifest = Path.Combine(_currentDir, "Manifest.xml");
            _currentVersion = typeof(Updater).Assembly.GetName().Version.ToString();
        }

        public string ServerAddress { get { return _updateLocation; } }

        public IWebProxy Proxy
        {
            set { _proxy = value; }
        }

        /// <summary>
        /// Compares the remote root version with the running assembly only, not with a package
        /// already downloaded; network, XML, attribute or version-parse errors all return false.
        /// </summary>
        public bool UpdatesAvailable()
        {
            var result = false;
            try
            {
                string remoteManifest;
                using (var client = GetWebClient())
                {
                    remoteManifest = client.DownloadString(Path.Combine(_updateLocation, "Manifest.xml"));
                }

                var version = XDocument.Parse(remoteManifest).Root.Attribute(VERSION).Value;
                if (CompareVersions(_currentVersion, version) < 0)
                {
                    result = true;
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Conditional on RELEASE, so calls compiled without that symbol are removed. The work runs
        /// on a background task and the caller learns nothing of its outcome.
        /// </summary>
        [Conditional("RELEASE")]
        public void DownloadUpdates()
        {
            Task.Factory.StartNew(DownloadUpdatesImpl);
        }

        private void DownloadUpdatesImpl()
        {
            lock (_updaterLock)
            {
                try
                {
                    var currentVersion = _currentVersion;
                    var localMsiVersion = GetLocalMsiVersion();
                    if (localMsiVersion != null && CompareVersions(currentVersion, localMsiVersion) < 0)
                    {
                        currentVersion = localMsiVersion;
                    }
                    else DeleteFiles();
                    string remoteManifest;
                    using (var client = GetWebClient())
                    {
                        remoteManifest = client.DownloadString(Path.Combine(_updateLocation, "Manifest.xml"));
                    }

                    var doc = XDocument.Parse(remoteManifest);

                    var version = doc.Root.Attribute(VERSION).Value;
                    if (CompareVersions(currentVersion, version) < 0)
                    {
                        // Get setup file url
                        var setupUrl = doc.Root.Element(SETUP).Attribute(NAME).Value;
                        // A name that resolves outside the application folder throws here, before
                        // anything is downloaded.
                        var setupPath = GetSetupPath(setupUrl);

                        // Download
                        using (var client = GetWebClient())
                        {
                            // The manifest is saved only after this download completes, so a
                            // failed download leaves no manifest pointing at a partial package.
                            client.DownloadFile(Path.Combine(_updateLocation, setupUrl), setupPath);
                        }

                        // Write local (ok)
                        doc.Save(Path.Combine(_currentDir, "Manifest.xml"));
                    }
                }
                catch { }
            }
        }

        [Conditional("RELEASE")]
        public void InstallUpdates()
        {
            bool lockWasTaken = false;
            try
            {
                // TryEnter without a timeout returns at once, so while a download holds the lock
                // the install is skipped rather than delayed.
                Monitor.TryEnter(_updaterLock, ref lockWasTaken);
                if (lockWasTaken)
                {
                    var localMsiVersion = GetLocalMsiVersion();
                    if (localMsiVersion != null && CompareVersions(_currentVersion, localMsiVersion) < 0)
                    {
                        var setupUrl = XDocument.Load(_localManifest)
                            .Root
                            .Element(SETUP)
                            .Attribute(NAME)
                            .Value;

                        // The updater receives the setup file name as its argument; ?. covers
                        // Start returning null, and the process handle is disposed without
                        // waiting.
                        System.Diagnostics.Process.Start(Path.Combine(_currentDir, "Storm.Updater.exe"), setupUrl)?.Dispose();
                    }
                }
            }
            catch { }
            finally
            {
                if (lockWasTaken) Monitor.Exit(_updaterLock);
            }

        }

        private WebClient GetWebClient()
        {
            var client = new WebClient();
            var proxy = _proxy;
            if (proxy != null)
            {
                client.Proxy = proxy;
            }
            return client;
        }

        /// <summary>
        /// The trailing separator stops a sibling folder from passing the prefix test: with base
        /// C:\App\, the name ..\AppX\s.msi resolves to C:\AppX\s.msi, which fails the test and
        /// throws.
        /// </summary>
        private string GetSetupPath(string setupFileName)
        {
            var baseDir = Path.GetFullPath(_currentDir);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                baseDir += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, setupFileName));
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Setup file name points outside the application folder.");
            return fullPath;
        }

        /// <summary>
        /// System.Version throws on malformed strings and ranks missing components lower, so 1.2
        /// compares less than 1.2.0.0.
        /// </summary>
        private int CompareVersions(string first, string second)
        {
            return new Version(first).CompareTo(new Version(second));
        }

        /// <summary>
        /// The first failed deletion stops the remaining ones and is swallowed.
        /// </summary>
        private void DeleteFiles()
        {
            try
            {
                File.Delete(Path.Combine(_currentDir, "Manifest.xml"));
                Directory.EnumerateFiles(_currentDir, "*.msi")
                    .Iter(file => File.Delete(file));
            }
            catch { }
        }

        /// <summary>
        /// Returns the manifest version only if the named file has exactly the listed size and the
        /// same hash, otherwise null. The size test runs first, so a mismatched file is never
        /// hashed, and the ordinal hash comparison needs lowercase hex in the manifest.
        /// </summary>
        private string GetLocalMsiVersion()
        {
            string resultVersion = null;
            try
            {
                if (File.Exists(_localManifest))
                {
                    var manifest = XDocument.Load(_localManifest);
                    var setup = manifest.Root.Element(SETUP);
                    var setupFileName = setup.Attribute(NAME).Value;
                    var size = setup.Attribute(SIZE).Value;
                    var hash = setup.Attribute(HASH).Value;
                    var msi = new FileInfo(GetSetupPath(setupFileName));

                    if (long.Parse(size, CultureInfo.InvariantCulture) == msi.Length)
                    {
                        using (var stream = msi.OpenRead())
                        {
                            if (GetHash(stream) == hash)
                                resultVersion = manifest.Root.Attribute(VERSION).Value;
                        }
                    }
                }
            }
            catch { }
            return resultVersion;
        }

        /// <summary>
        /// Two lowercase hex characters per byte, so a byte of 10 becomes 0a and the 16-byte digest
        /// becomes 32 characters.
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA5351:Do Not Use Broken Cryptographic Algorithms", Justification = "We are using MD5 because it's enough for the purpose we need (only to check deployment integrity)")]
        private static string GetHash(Stream input)
        {
            byte[] bytes = MD5.Create().ComputeHash(input);

            StringBuilder hash = new StringBuilder();
            bytes.Iter(b =>
            {
                hash.Append(b.ToString("x2"));
            });
            return hash.ToString();
        }
    }
}

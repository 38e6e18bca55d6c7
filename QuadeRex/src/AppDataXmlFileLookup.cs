using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace QuadeRex
{
    /// <summary>
    /// Reads values of an XML file of the user's data folder (<see cref="MvEnvironment.UserDataFolder"/>) by path:
    /// "/A/B" is the element B under the element A under the root element.
    /// </summary>
    public sealed class AppDataXmlFileLookup
    {
        private readonly XElement _root;

        private AppDataXmlFileLookup(XElement root)
        {
            _root = root;
        }

        /// <summary>Loads the file; when it does not exist, <see cref="SuccessfullyLoaded"/> is false.</summary>
        public static AppDataXmlFileLookup LoadFromFile(string fileName)
        {
            var path = AppDataPlainTextFileStore.GetAppDataFilePath(fileName);
            return new AppDataXmlFileLookup(File.Exists(path) ? XDocument.Load(path).Root : null);
        }

        public bool SuccessfullyLoaded => _root != null;

        /// <summary>The value of the element at the path, or null when there is none.</summary>
        public string this[string path] => Find(path)?.Value;

        public bool TryGetChildElements(string path, string childName, out IEnumerable<XElement> children)
        {
            var element = Find(path);
            children = element?.Elements(childName).ToList();
            return element != null;
        }

        private XElement Find(string path)
        {
            var element = _root;
            foreach (var name in path.Split('/').Where(n => n.Length > 0))
                element = element?.Element(name);
            return element;
        }
    }
}

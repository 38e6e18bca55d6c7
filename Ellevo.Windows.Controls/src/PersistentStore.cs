using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using QuadeRex;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// User settings of one assembly, as named values under key paths, kept in the assembly's
    /// XML store file (<see cref="MvEnvironment.GetAssemblyStorePath"/>).
    /// </summary>
    public sealed class PersistentStore
    {
        private static readonly ConcurrentDictionary<string, PersistentStore> __stores =
            new ConcurrentDictionary<string, PersistentStore>(StringComparer.OrdinalIgnoreCase);

        private readonly string _path;
        private readonly object _lock = new object();
        private XElement _root;

        private PersistentStore(string path)
        {
            _path = path;
        }

        public static PersistentStore ForAssembly(Assembly assembly)
            => __stores.GetOrAdd(assembly.GetName().Name, name => new PersistentStore(MvEnvironment.GetAssemblyStorePath(name)));

        /// <summary>The store of the assembly that declares the type of <paramref name="obj"/>.</summary>
        public static PersistentStore ForThis(object obj) => ForAssembly(obj.GetType().Assembly);

        public Key this[params string[] path] => new Key(this, string.Join("/", path));

        private XElement Root
        {
            get
            {
                if (_root == null)
                {
                    try
                    {
                        _root = File.Exists(_path) ? XElement.Load(_path) : null;
                    }
                    catch (Exception)
                    {
                        _root = null;
                    }
                    _root ??= new XElement("Store");
                }
                return _root;
            }
        }

        private XElement FindValue(string keyPath, string name)
            => Root.Elements("Key").Where(k => (string)k.Attribute("path") == keyPath)
                .Elements("Value").FirstOrDefault(v => (string)v.Attribute("name") == name);

        private string Read(string keyPath, string name)
        {
            lock (_lock)
                return FindValue(keyPath, name)?.Value;
        }

        private void Delete(string keyPath, string name)
        {
            lock (_lock)
            {
                var element = FindValue(keyPath, name);
                if (element != null)
                {
                    element.Remove();
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    Root.Save(_path);
                }
            }
        }

        private void Write(string keyPath, string name, string value)
        {
            lock (_lock)
            {
                var element = FindValue(keyPath, name);
                if (element == null)
                {
                    var key = Root.Elements("Key").FirstOrDefault(k => (string)k.Attribute("path") == keyPath);
                    if (key == null)
                        Root.Add(key = new XElement("Key", new XAttribute("path", keyPath)));
                    key.Add(element = new XElement("Value", new XAttribute("name", name)));
                }
                element.Value = value;

                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                Root.Save(_path);
            }
        }

        /// <summary>A key path in a store; values under it are read and written by name.</summary>
        public sealed class Key
        {
            private readonly PersistentStore _store;
            private readonly string _path;

            internal Key(PersistentStore store, string path)
            {
                _store = store;
                _path = path;
            }

            /// <returns>The stored value, or <paramref name="defaultValue"/> when none is stored or it does not convert.</returns>
            public T GetValue<T>(string name, T defaultValue = default)
            {
                string text = _store.Read(_path, name);
                if (text == null)
                    return defaultValue;
                try
                {
                    return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                }
                catch (Exception)
                {
                    return defaultValue;
                }
            }

            public void SetValue<T>(string name, T value)
                => _store.Write(_path, name, TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value));

            /// <returns>Whether a value is stored under <paramref name="name"/> and converts.</returns>
            public bool TryGetValue<T>(string name, out T value)
            {
                value = default;
                string text = _store.Read(_path, name);
                if (text == null)
                    return false;
                try
                {
                    value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            public void Remove(string name) => _store.Delete(_path, name);
        }
    }
}

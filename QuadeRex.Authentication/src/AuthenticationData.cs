using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace QuadeRex.Authentication
{
    /// <summary>
    /// The user's saved credentials and session payload, in an XML file of the user's data folder.
    /// A saved password is protected for the current Windows user.
    /// </summary>
    public sealed class AuthenticationData
    {
        private const string RootTag = "Authentication";
        private const string CredentialsTag = "Credentials";
        private const string PayloadTag = "Payload";
        private const string UsernameTag = "Username";
        private const string PasswordTag = "Password";
        private const string SaveMethodTag = "SaveMethod";

        private readonly string _filePath;
        private readonly object _lock = new object();

        public AuthenticationData(string filePath)
        {
            _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        }

        /// <summary>Returns the saved credentials, or null when none are saved.</summary>
        public CredentialsData LoadCredentialsData()
        {
            var element = Load().Element(CredentialsTag);
            if (element == null)
            {
                return null;
            }
            var username = (string)element.Element(UsernameTag);
            var saveMethod = Enum.TryParse((string)element.Element(SaveMethodTag), out PasswordSaveMethod method) ? method : PasswordSaveMethod.None;
            var protectedPassword = (string)element.Element(PasswordTag);
            if (protectedPassword == null)
            {
                return new CredentialsData(username, null, saveMethod);
            }
            using (var password = Unprotect(protectedPassword))
            {
                return new CredentialsData(username, SecureCredentials.TryMake(username, password), saveMethod);
            }
        }

        public void SaveCredentialsData(SecureCredentials credentials, PasswordSaveMethod saveMethod)
        {
            using (var password = credentials?.GetPassword())
            {
                SaveCredentialsData(credentials?.Username, password, saveMethod);
            }
        }

        /// <summary>Saves the user name and, when the method says so, the password.</summary>
        public void SaveCredentialsData(string username, SecureString password, PasswordSaveMethod saveMethod)
        {
            lock (_lock)
            {
                var root = Load();
                var element = root.GetOrAdd(CredentialsTag);
                element.SetElementValue(UsernameTag, username);
                element.SetElementValue(SaveMethodTag, saveMethod);
                if (password != null && (saveMethod == PasswordSaveMethod.Remember || saveMethod == PasswordSaveMethod.AutoLogin))
                {
                    element.SetElementValue(PasswordTag, Protect(password));
                }
                else
                {
                    element.RemoveElement(PasswordTag);
                }
                Save(root);
            }
        }

        public void RemoveCredentialsData()
        {
            lock (_lock)
            {
                var root = Load();
                root.RemoveElement(CredentialsTag);
                Save(root);
            }
        }

        /// <summary>Opens the payload (named values saved with the credentials); disposing it saves the changes.</summary>
        public PayloadDataAccessObject GetPayloadDataAccessObject()
        {
            return new PayloadDataAccessObject(this);
        }

        public sealed class PayloadDataAccessObject : IDisposable
        {
            private readonly AuthenticationData _owner;
            private readonly XElement _root;
            private bool _changed;

            internal PayloadDataAccessObject(AuthenticationData owner)
            {
                _owner = owner;
                _root = owner.Load();
            }

            public bool TryGet(string key, out string value)
            {
                value = (string)_root.Element(PayloadTag)?.Element(XmlConvert.EncodeLocalName(key));
                return value != null;
            }

            /// <summary>Gets or sets a value; null removes it.</summary>
            public string this[string key]
            {
                get => TryGet(key, out var value) ? value : null;
                set
                {
                    var name = XmlConvert.EncodeLocalName(key);
                    if (value == null)
                    {
                        _root.Element(PayloadTag)?.RemoveElement(name);
                    }
                    else
                    {
                        _root.GetOrAdd(PayloadTag).GetOrAdd(name).Value = value;
                    }
                    _changed = true;
                }
            }

            public void Dispose()
            {
                if (_changed)
                {
                    lock (_owner._lock)
                    {
                        var root = _owner.Load();
                        root.RemoveElement(PayloadTag);
                        var payload = _root.Element(PayloadTag);
                        if (payload != null)
                        {
                            root.Add(new XElement(payload));
                        }
                        _owner.Save(root);
                    }
                    _changed = false;
                }
            }
        }

        private XElement Load()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var root = XElement.Load(_filePath);
                    if (root.Name == RootTag)
                    {
                        return root;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (XmlException)
            {
            }
            return new XElement(RootTag);
        }

        private void Save(XElement root)
        {
            root.Save(_filePath);
        }

        private static string Protect(SecureString password)
        {
            var bytes = Encoding.UTF8.GetBytes(SecureCredentialsHelpers.ToUnsecureString(password));
            try
            {
                return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        private static SecureString Unprotect(string protectedPassword)
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), null, DataProtectionScope.CurrentUser);
            try
            {
                return SecureCredentialsHelpers.ToSecureString(Encoding.UTF8.GetString(bytes));
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }
    }
}

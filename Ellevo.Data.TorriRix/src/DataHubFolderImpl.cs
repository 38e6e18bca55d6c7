/*
 * Holds a Data Hub folder's properties in a mutable record whose permission flag is fixed when it
 * is constructed. Equality covers Id, Name, ParentId, Description, Namespace, BareName and
 * TableSupported. The hash uses only Id, so equal records always hash alike. CopyFrom also takes
 * the attributes and the exchange, security-type and provider sets, but these are not compared,
 * and it leaves OriginalId and IsUserPermissioned as they are.
 */
using System;
using System.Collections.Generic;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    internal sealed class DataHubFolderImpl : DataHubFolder, IEquatable<DataHubFolder>
    {
        public Suid? Id { get; set; }
        public Suid? ParentId { get; set; }
        public string OriginalId { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public bool TableSupported { get; set; }
        public string Namespace { get; set; }
        public string BareName { get; set; }
        public bool IsUserPermissioned { get; private set; }
        public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; private set; }
        public HashSet<string> Exchanges { get; private set; }
        public HashSet<string> SecurityTypes { get; private set; }
        public HashSet<string> DataProviders { get; private set; }
        /// <summary>
        /// These folders never allow creating formulas or subfolders and have no visibility
        /// setting.
        /// </summary>
        public bool CanCreateFormula { get { return false; } }
        public bool CanCreateFolder { get { return false; } }
        public UserDefinedFormulaVisibility? Visibility { get { return null; } }
        
        private DataHubFolderImpl(LocalSymbolsAccessPermission.AccessPermission permissions)
        {
            // Either flag is enough: a value with only WriteAccess still gives true.
            IsUserPermissioned = permissions.HasFlag(LocalSymbolsAccessPermission.AccessPermission.ReadAccess) || permissions.HasFlag(LocalSymbolsAccessPermission.AccessPermission.WriteAccess);
        }

        public DataHubFolderImpl(LocalSymbolsAccessPermission.AccessPermission permissions, ReadOnlyArray<SymbolTreeNodeAttribute> attributes) : this(permissions)
        {
            NodeAttributes = attributes;
        }

        public DataHubFolderImpl(DataHubFolder folder, LocalSymbolsAccessPermission.AccessPermission permissions) : this(permissions)
        {
            // Permission comes from the argument, not from the copied folder.
            CopyFrom(folder);
        }

        public bool Equals(DataHubFolder other)
        {
            return other != null && 
                    Nullable.Equals(Id, other.Id) &&
                    string.Equals(Name, other.Name) &&
                    Nullable.Equals(ParentId, other.ParentId) &&
                    string.Equals(Description, other.Description) &&
                    string.Equals(Namespace, other.Namespace) &&
                    string.Equals(BareName, other.BareName) &&
                    TableSupported == other.TableSupported;
        }

        public void CopyFrom(DataHubFolder other) 
        {
            Id = other.Id;
            Name = other.Name;
            Description = other.Description;
            ParentId = other.ParentId;
            Namespace = other.Namespace;
            BareName = other.BareName;
            TableSupported = other.TableSupported;
            NodeAttributes = other.NodeAttributes;
            Exchanges = other.Exchanges;
            SecurityTypes = other.SecurityTypes;
            DataProviders = other.DataProviders;
        }
        
        public override bool Equals(object obj)
        {
            return Equals(obj as DataHubFolder);
        }

        public override string ToString()
        {
            // Shows Name, else Description, else "<n/a>".
            return Name ?? Description ?? "<n/a>";
        }

        public override int GetHashCode()
        {
            // A null Id hashes to 0.
            return Id?.GetHashCode() ?? 0;
        }
    }    
}

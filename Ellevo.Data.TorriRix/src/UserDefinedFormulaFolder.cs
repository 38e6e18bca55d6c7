/*
 * Holds a formula folder's fields as a mutable object that can be filled from any
 * UserDefinedFormulaFolderInfo. Equality compares Id, Name, Namespace, ParentId, Description,
 * Visibility and TableSupported. The hash uses only Id, which equal folders always share, so
 * hashing agrees with equality. The exchange, security type and data provider sets take part in
 * neither.
 */
using System;
using System.Collections.Generic;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    public class UserDefinedFormulaFolder : UserDefinedFormulaFolderInfo, IEquatable<UserDefinedFormulaFolderInfo>
    {
        public Suid? Id { get; set; }
        public Suid? ParentId { get; set; }
        public string OriginalId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public UserDefinedFormulaVisibility? Visibility { get; set; }
        public string Namespace { get; set; }
        public bool TableSupported { get; set; }
        /// <summary>
        /// Not stored per folder; read from the MarketScript provider's folder attributes on each
        /// access.
        /// </summary>
        public QuadeRex.Collections.ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => NodeAttributeProviders.MarketScript.FolderAttributes;
        public HashSet<string> Exchanges { get; private set; }
        public HashSet<string> SecurityTypes { get; private set; }
        public HashSet<string> DataProviders { get; private set; }
        public bool CanCreateFormula { get; private set; }
        public bool CanCreateFolder { get; private set; }

        public UserDefinedFormulaFolder()
        {
        }

        public UserDefinedFormulaFolder(UserDefinedFormulaFolderInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            CopyFrom(info);
        }

        /// <summary>
        /// The ParentId copied from info is then replaced by the parentId argument, which may be
        /// null.
        /// </summary>
        public UserDefinedFormulaFolder(UserDefinedFormulaFolderInfo info, Suid? parentId)
            : this(info)
        {
            ParentId = parentId;
        }

        /// <summary>
        /// info must not be null here; only the constructor checks it. The three sets are assigned
        /// as info returns them, with no new set made. OriginalId, CanCreateFormula and
        /// CanCreateFolder keep their current values.
        /// </summary>
        public void CopyFrom(UserDefinedFormulaFolderInfo info)
        {
            this.Id = info.Id;
            this.Name = info.Name;
            this.Description = info.Description;
            this.ParentId = info.ParentId;
            this.Visibility = info.Visibility;
            this.Namespace = info.Namespace;
            this.TableSupported = info.TableSupported;
            this.Exchanges = info.Exchanges;
            this.SecurityTypes = info.SecurityTypes;
            this.DataProviders = info.DataProviders;
        }

        public override int GetHashCode()
        {
            return Id?.GetHashCode() ?? 0;
        }

        public bool Equals(UserDefinedFormulaFolderInfo other)
        {
            return Equals(this, other);
        }

        /// <summary>
        /// The reference check covers two nulls as equal; exactly one null gives false.
        /// </summary>
        public static bool Equals(UserDefinedFormulaFolderInfo x, UserDefinedFormulaFolderInfo y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return Nullable.Equals(x.Id, y.Id)
                && String.Equals(x.Name, y.Name)
                && String.Equals(x.Namespace, y.Namespace)
                && Nullable.Equals(x.ParentId, y.ParentId)
                && String.Equals(x.Description, y.Description)
                && x.Visibility == y.Visibility
                && x.TableSupported == y.TableSupported;
        }
    }
}

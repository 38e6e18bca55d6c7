/*
 * Holds the mutable metadata of one entry in a symbol tree, covering both folders and leaves, with
 * nullable fields for instrument, option and formula details. Equality depends on the kind of
 * entry. When neither item has Type "Leaf", only Id is compared. Otherwise every property is
 * compared, and the string arrays are compared element by element. GetHashCode uses Id alone,
 * which fits both rules because every equal pair has equal Ids.
 */
using System;
using System.Linq;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix;

/// <summary>
/// Declaring Equals(TreeItem?) replaces the equality the record would otherwise generate, so the
/// rules below are also the ones == and != use.
/// </summary>
internal record TreeItem : IEquatable<TreeItem>
{
    public TreeItem()
    {
    }

    public TreeItem(
        string? id,
        string? description,
        string? name,
        string? type,
        string? parentFolderId,
        string? category,
        string? currency,
        string? lotUnits,
        string? proprietary,
        DateTime? expirationDate,
        DateTime? displayDate,
        string?[]? securityType,
        double? conversionFactor,
        string? putCall,
        double? strikePrice,
        string? optionRoot,
        string? underlier,
        int? session,
        string? fidGroup,
        string?[]? dataProviders,
        string?[]? exchanges,
        int? rightId,
        DateTime? dateUpdated,
        string? dataSource,
        string? namespc,
        string? copyrightLink)
    {
        this.Id = id;
        this.Description = description;
        this.Name = name;
        this.Type = type;
        this.ParentFolderId = parentFolderId;
        this.Category = category;
        this.Currency = currency;
        this.LotUnits = lotUnits;
        this.Proprietary = proprietary;
        this.ExpirationDate = expirationDate;
        this.DisplayDate = displayDate;
        // Arrays are stored by reference, so later changes to the caller's array show through this
        // item and its Equals result.
        this.SecurityType = securityType;
        this.ConversionFactor = conversionFactor;
        this.PutCall = putCall;
        this.StrikePrice = strikePrice;
        this.OptionRoot = optionRoot;
        this.Underlier = underlier;
        this.Session = session;
        this.FidGroup = fidGroup;
        this.DataProvider = dataProviders;
        this.Exchange = exchanges;
        this.RightId = rightId;
        this.DateUpdated = dateUpdated;
        this.DataSource = dataSource;
        this.Namespace = namespc;
        this.Url = copyrightLink;
    }

    public string? Id { get; set; }

    public string? Description { get; set; }

    public string? Name { get; set; }

    public string? Type { get; set; }

    public string? ParentFolderId { get; set; }

    public string? Category { get; set; }

    public string? SubCategory { get; set; }

    public string? Currency { get; set; }

    public string? LotUnits { get; set; }

    public string? Proprietary { get; set; }

    public DateTime? ExpirationDate { get; set; }

    public DateTime? DisplayDate { get; set; }

    public string?[]? SecurityType { get; set; }

    public double? ConversionFactor { get; set; }

    /// <summary>
    /// True only when Type is exactly "Leaf", compared case-sensitively; null, empty or any other
    /// value marks a non-symbol entry, which Equals compares by Id only.
    /// </summary>
    public bool IsSymbol => !string.IsNullOrEmpty(this.Type) && this.Type == "Leaf";

    public string? PutCall { get; set; }

    public double? StrikePrice { get; set; }

    public string? OptionRoot { get; set; }

    public string? Underlier { get; set; }

    public int? Session { get; set; }

    public string? FidGroup { get; set; }

    public string?[]? DataProvider { get; set; }

    public string?[]? Exchange { get; set; }

    public int? RightId { get; set; }

    public DateTime? DateUpdated { get; set; }

    public string? DataSource { get; set; }

    public string? Namespace { get; set; }

    public int? Visibility { get; set; }

    public int? TableSupported { get; set; }

    public int? SyntaxVersion { get; set; }

    public string? Formula { get; set; }

    public string? Folder { get; set; }
    public PermissionType PermissionType { get; set; }
    public string? OriginalId { get; set; }
    public string? Url { get; set; }

    public CdhFolderType FolderType { get; set; }

    public virtual bool Equals(TreeItem? other)
    {
        if (other is null)
        {
            return false;
        }

        // Two non-leaf entries are equal when their Ids match, so a folder whose Name changed
        // still equals an older object with the same Id.
        if (!other.IsSymbol && !this.IsSymbol)
        {
            return this.Id == other.Id;
        }
        else
        {
            // If either side is a leaf, every property must match; a leaf and a non-leaf with the
            // same Id differ in Type, so they are never equal.
            return this.Id == other.Id
                && this.Description == other.Description
                && this.Name == other.Name
                && this.Type == other.Type
                && this.ParentFolderId == other.ParentFolderId
                && this.Category == other.Category
                && this.SubCategory == other.SubCategory
                && this.Currency == other.Currency
                && this.LotUnits == other.LotUnits
                && this.Proprietary == other.Proprietary
                && this.ExpirationDate == other.ExpirationDate
                && this.DisplayDate == other.DisplayDate
                && ArrayEquals(this.SecurityType, other.SecurityType)
                && this.ConversionFactor == other.ConversionFactor
                && this.PutCall == other.PutCall
                && this.StrikePrice == other.StrikePrice
                && this.OptionRoot == other.OptionRoot
                && this.Underlier == other.Underlier
                && this.Session == other.Session
                && this.FidGroup == other.FidGroup
                && ArrayEquals(this.DataProvider, other.DataProvider)
                && ArrayEquals(this.Exchange, other.Exchange)
                && this.RightId == other.RightId
                && this.DateUpdated == other.DateUpdated
                && this.DataSource == other.DataSource
                && this.Namespace == other.Namespace
                && this.Visibility == other.Visibility
                && this.TableSupported == other.TableSupported
                && this.SyntaxVersion == other.SyntaxVersion
                && this.Formula == other.Formula
                && this.Folder == other.Folder
                && object.Equals(this.PermissionType, other.PermissionType)
                && this.OriginalId == other.OriginalId
                && this.Url == other.Url
                && object.Equals(this.FolderType, other.FolderType);
        }
    }

    /// <summary>
    /// Two nulls or the same instance are equal, and one null against a non-null is not. Otherwise
    /// elements are compared in order, so ["A","B"] equals a separate ["A","B"] but not ["B","A"]
    /// or ["A"].
    /// </summary>
    private static bool ArrayEquals(string?[]? a, string?[]? b)
    {
        return ReferenceEquals(a, b) || (a is not null && b is not null && a.SequenceEqual(b));
    }

    /// <summary>
    /// Hashing Id alone keeps items that are equal under either rule in the same bucket; every item
    /// with a null Id hashes to 0.
    /// </summary>
    public override int GetHashCode()
    {
        return this.Id?.GetHashCode() ?? 0;
    }
}

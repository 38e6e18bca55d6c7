using System;
using Ellevo.Data;
using static Storm.Ui.VeldeliaConversion.AuxGdmData;

namespace Storm.Ui.VeldeliaConversion;

public class GdmModelData : IWithSymbolMapping
{
    public GdmModelData(
        int row,
        int column,
        ICachedSheet cachedSheet,
        string category,
        string code,
        string profile,
        DateTime? onDate,
        string? version = null,
        string? curveTenor = null,
        string? cellOnDate = null,
        string? parameters = null)
    {
        Row = row;
        Column = column;
        Category = category;
        Code = code;
        Profile = profile;
        CurveOnDate = onDate;
        CachedSheet = cachedSheet;
        CurveTenor = curveTenor;
        Version = version;
        CellOnDate = cellOnDate;
        Parameters = parameters;
    }

    public int Row { get; }

    public int Column { get; }

    public ICachedSheet CachedSheet { get; }

    public string Category { get; init; }

    public string Code { get; init; }

    public string Profile { get; init; }

    public string? Version { get; init; }

    public DateTime? CurveOnDate { get; init; }
    public string? CellOnDate { get; init; }

    public string? Parameters { get; init; }

    public string? CurveTenor { get; init; }


    public SymbolMapping SymbolMapping { get; set; }

    public string MvSymbol => SymbolMapping.TranslatedSymbol;

    public string MvField => SymbolMapping.TranslatedMvField;

    public string Uri => ToString();

    /// <summary>
    /// &amp;&amp; binds tighter than ||. A null or empty Version counts as final, as does "FINAL"
    /// in any letter case, or "ALL" for any profile other than CURVE. The empty check comes first,
    /// which keeps ToUpper from running on a null Version.
    /// </summary>
    public bool IsFinalVersion => string.IsNullOrEmpty(Version)
        || Profile != CurveProfile && Version.ToUpper() == "ALL"
        || Version.ToUpper() == "FINAL";

    public bool HasParameters => !string.IsNullOrEmpty(Parameters);


    public override string ToString()
    {
        var uri = ModelGdmPrefix + Category + "/" + Code + "/" + Profile;

        // A date segment, written as dd-MM-yyyy, is added only when the date in yyyyMMdd form
        // differs from Version. Otherwise the tenor, if any, takes that slot, so a URI never
        // carries both.
        if (CurveOnDate.HasValue && CurveOnDate.Value.ToString("yyyyMMdd") != Version)
        {
            uri += "/" + CurveOnDate.Value.ToString("dd-MM-yyyy");
        }
        else if (!string.IsNullOrEmpty(CurveTenor))
        {
            uri += "/" + CurveTenor;
        }

        if (Version != null)
        {
            uri += "/" + Version;
        }

        return uri;
    }
}

/*
 * Uploads a symbol's properties as a quoted NAME/VALUE table. MakeRequest targets the properties
 * upload filtered to this symbol, and PrepareBody pairs each key with the field-column cell at the
 * same index.
 */
using System.Linq;
using Ellevo.Connectivity.AvalancheClient;
using System;
using System.Globalization;
using System.Text;

namespace Storm.Ui.Upload
{
  public sealed class PropertiesDataUpload : SymbolDataUpload
  {
    private readonly FieldColumn _fieldColumn;

    public PropertiesDataUpload(TableUploads table, string symbol, FieldColumn fieldColumn) 
      : base(table, symbol)
    {
      // A null or empty symbol marks this upload as an error through SetStatus.
      if (String.IsNullOrEmpty(symbol))
      {
        SetStatus(UploadStatus.Error, "Missing symbol.");
      }
        
      _fieldColumn = fieldColumn;
    }

    public FieldColumn PropertiesColumn 
    {
      get
      {
        return _fieldColumn;
      }
    }
    
    protected override AvalancheRequestWithBody<AvalancheKnownFields> MakeRequest(IAvalancheConnection avalancheConnection)
    {
      return AvalancheQueries.UploadSymbolProperties(avalancheConnection).Where(fields => fields.Symbol == Symbol);
    }

    protected override string PrepareBody(TableReader reader, string[] keys)
    {
      var stringBuilder = new StringBuilder();
      var values = _fieldColumn.GetValues<Microsoft.Office.Interop.Excel.Range>(reader, CellTransformers.PassThrough);

      AppendQuoted(stringBuilder, "NAME");
      AppendSeparator(stringBuilder);
      AppendQuoted(stringBuilder, "VALUE");
      stringBuilder.AppendLine();

      // Values are matched to keys by position, so the field column must yield at least
      // keys.Length cells.
      for (int i = 0; i < keys.Length; i++)
      {
        var key = keys[i];
        // A cell with a null Value2 becomes an empty string, so a key with a blank cell still gets
        // a row, with an empty quoted value.
        dynamic value = values[i].Value2?.ToString(CultureInfo.InvariantCulture) ?? "";

        AppendQuoted(stringBuilder, key);
        AppendSeparator(stringBuilder);
        AppendQuoted(stringBuilder, value);
        stringBuilder.AppendLine();
      }

      return stringBuilder.ToString();
    }
  }
}

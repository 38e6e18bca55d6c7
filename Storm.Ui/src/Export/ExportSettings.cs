/*
 * Carries init-only export options, set once in an object initialiser and only read after that.
 */
namespace Storm.Ui.Export;

public class ExportSettings
{
    public string SavePath { get; init; }

    public bool OpenAfterExport { get; init; }

    public bool BreakLinks { get; init; }

    public bool RemoveStormFormulasOnly { get; init; }
}

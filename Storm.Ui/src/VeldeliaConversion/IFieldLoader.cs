using System.Threading;
using System.Threading.Tasks;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// Loads the fields of symbols from the server for the conversion (<see cref="FieldLoader"/>).
    /// </summary>
    public interface IFieldLoader
    {
        Task<FieldValueTypes> ResolveFieldValueTypes(IHistoryOptions options, CancellationToken cancellationToken);

        Task<IFieldCollection<ResolvedField>> GetTableFieldsAsync(string symbol, CancellationToken token);

        Task<IFieldCollection<FieldSpec>> GetCurveFieldsAsync(string symbol, CancellationToken token);

        Task<IFieldCollection<FieldSpec>> GetDailyHistoryFieldsAsync(string symbol, CancellationToken cancellationToken);

        Task<IFieldCollection<FieldSpec>> GetIntradayHistoryFieldsAsync(string symbol, CancellationToken cancellationToken);
    }
}


namespace Storm.Layout
{
    public delegate void QueryContextChangedHandler(object sender, QueryContext oldValue, QueryContext newValue);

    public interface IQueryContextSource
    {
        QueryContext QueryContext { get; }

        event QueryContextChangedHandler QueryContextChanged;
    }
}

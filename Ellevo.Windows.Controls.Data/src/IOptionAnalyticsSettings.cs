namespace Ellevo.Windows.Controls.Data
{
    /// <summary>Settings that carry option analytics choices (see <see cref="IBindableQuoteSharedSettings"/>).</summary>
    public interface IOptionAnalyticsSettings
    {
    }
}

/*
 * Provides the quote view spec wrapped in a SynchronizedResult.
 */
namespace Ellevo.Data
{
  public interface WithQuoteViewSpec 
  {
    Ellevo.Data.SynchronizedResult<Ellevo.Data.QuoteViewSpec> GetViewSpec();
  }
}

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Hands out a new view of the data it holds.
    /// </summary>
    internal interface ViewProducer<out V>
    {
        V GetView();
    }
}

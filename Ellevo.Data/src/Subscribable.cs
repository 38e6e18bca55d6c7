namespace Ellevo.Data
{
    /// <summary>
    /// Something that can be used in subscribing to narrative data.
    /// </summary>
    public interface Subscribable
    {
        /// <summary>
        /// UNique representation of the information needed to 
        /// fetch or represent a domain object.
        /// </summary>
        string Render();
    }
}

/*
 * Base for table specs; TableType names the concrete kind that is read back from JSON.
 */
namespace Storm.Layout.Spec
{
    public abstract class TableSpecBase
    {
        public abstract string TableType { get; }
    }
}
